/*
 * Provides shared server-side behaviour for networked interactions with an item a player is
 * holding. An interaction may start only while that player holds the item and has enough free
 * hands, and starting plays the item's swing. Optional condition and noise components found in
 * Awake drive effectiveness, use gating, repair on reload and wear. Focus-target hooks default to
 * accepting every target.
 */
using Player;
using UnityEngine;
using UnityEngine.Scripting;

namespace Interaction
{
 [RequireComponent(typeof(Physical.PhysicalItem))]
 [Preserve] public class HeldItemInteraction : NetworkInteraction
 {
 protected Physical.PhysicalItem item;
 private Perception.ActionStimulusEmitter noise;
 private Physical.ItemCondition condition;
 protected virtual void Awake(){item=GetComponent<Physical.PhysicalItem>();noise=GetComponent<Perception.ActionStimulusEmitter>();condition=GetComponent<Physical.ItemCondition>();}
/// <summary>
/// Without an ItemCondition component the item counts as fully effective (1f) and usable, with an
/// empty reason.
/// </summary>
protected float ConditionEffectiveness=>condition?condition.CurrentEffectiveness:1f;protected bool ConditionAllowsUse(out string reason){if(!condition||condition.IsUsable){reason=string.Empty;return true;}reason=condition.BrokenReason;return false;}
 /// <summary>
 /// Only positive amounts repair, and only on the server.
 /// </summary>
 protected void RestoreConditionOnReload(float amount){if(isServer&&condition&&amount>0f)condition.ServerRepair(amount);}
 /// <summary>
 /// The item breaks only when ServerConsume returns true and AtZero is Break. It is then dropped
 /// from the holder first and despawned even if there is no holder.
 /// </summary>
 protected void ConsumeCondition(InteractionController holder,float uses=1f){if(!isServer||!condition)return;if(!condition.ServerConsume(uses))return;if(condition.AtZero!=Physical.ConditionFailure.Break)return;if(item&&holder)item.ServerDrop(holder);if(item)item.Despawn();}
 public virtual bool RequiresFocusedTarget => false;
 public virtual bool IsValidFocusedTarget(InteractionController player, InteractionOption option) => true;
 internal virtual bool ServerCaptureFocusedTarget(InteractionController player, NetworkInteraction focused, ushort subTargetId, Vector3 worldPoint, Rigidbody hitBody) => true;
 internal virtual void ServerReleaseFocusedTarget() {}
 protected override bool CanInteractWith(InteractionController player, out string reason)
 {
 // All four checks must pass: the player can start, has at least RequiredHands free, and the item
 // exists and is held by this player.
 if (player && player.CanStartInteraction && player.AvailableHands >= RequiredHands && item && item.IsHeldBy(player))
 {
 reason = string.Empty;
 return true;
 }

 reason = "Item is not held by this player.";
 return false;
 }

 public override bool CanContinueInteraction(InteractionController player, out string reason)
 {
 // Continuing goes through the same CanInteract gate as starting.
 return CanInteract(player, out reason);
 }

 protected override void OnInteractionStarted(InteractionController player)
 {
        if (item) item.ServerPlaySwing();
 }

 protected void EmitActionNoise(float scale=1f){if(isServer&&noise)noise.Emit(scale);}
 }
}
