/*
 * Lets a held tool sever a ragdoll part the player is focused on while the main interaction is
 * held. On the server, ServerCaptureFocusedTarget checks the hit and records shared state: the
 * user, the handle, the body, the part id, the hit point in the body's local space and the
 * player's action direction. CanContinueInteraction resolves that stored point again on each
 * check. OnInteractionCompleted asks the handle to sever the part with an impulse along the stored
 * direction. Completion or cancellation by the capturing user, a release and a despawn all reset
 * the state through Clear.
 */
using Interaction;
using UnityEngine;
using UnityEngine.Scripting;

namespace Physical
{
	[RequireComponent(typeof(PhysicalItem))]
	[Preserve]
	public sealed class SeveringToolInteraction : HeldItemInteraction
	{
		[SerializeField, Min(0.5f)]
		private float range = 3f;

		[SerializeField, Min(0f)]
		private float separationImpulse = 2f;

		private InteractionController user;
		private RagdollHandle handle;
		private Rigidbody targetBody;
		private ushort targetPartId;
		private Vector3 targetLocalPoint;
		private Vector3 separationDirection;

		public override string Prompt => "Cut";
		public override InteractionChannel Channel => InteractionChannel.Main;
		public override InteractionMode Mode => InteractionMode.Hold;
		public override int RequiredHands => 1;
		public override bool RequiresFocusedTarget => true;

		public RagdollHandle CapturedHandle => handle;
		public Rigidbody CapturedBody => targetBody;
		public ushort CapturedPartId => targetPartId;

		public override bool IsValidFocusedTarget(InteractionController player, InteractionOption option)
		{
			return option.Target is RagdollHandle target && target.CanSeverWithTool(target.GetDraggableBody(option.SubTargetId), item);
		}

		internal override bool ServerCaptureFocusedTarget(
			InteractionController player,
			NetworkInteraction focused,
			ushort subTargetId,
			Vector3 worldPoint,
			Rigidbody hitBody)
		{
			// Clearing first means a failed capture leaves no target from an earlier capture.
			Clear();
			if (focused is not RagdollHandle target)
				return false;

			var targetBody = target.GetDraggableBody(subTargetId);
			// The part's body must be the one actually hit, so a part id that maps to a different
			// body is refused.
			if (!targetBody || targetBody != hitBody || !target.CanSeverWithTool(targetBody, item) ||
			    !IsReachable(target, player, worldPoint))
			{
				return false;
			}

			user = player;
			handle = target;
			this.targetBody = targetBody;
			targetPartId = subTargetId;
			// Stored in local space so the point follows the body as the ragdoll moves, and it is
			// handed back to the handle in TryResolveTarget to get a current point.
			targetLocalPoint = targetBody.transform.InverseTransformPoint(worldPoint);
			separationDirection = player.ActionDirection;
			return true;
		}

		internal override void ServerReleaseFocusedTarget()
		{
			Clear();
		}

		public override bool CanContinueInteraction(InteractionController player, out string reason)
		{
			if (!base.CanContinueInteraction(player, out reason))
				return false;
			// Only the player who captured the target may continue.
			if (user == player && TryResolveTarget(player))
				return true;

			reason = "Cut target is no longer valid.";
			return false;
		}

		protected override void OnInteractionCompleted(InteractionController player)
		{
			if (user != player)
				return;
			if (isServer && item && TryResolveTarget(player))
				handle.ServerTrySeverWithTool(targetBody, item, separationDirection.normalized * separationImpulse);
			Clear();
		}

		protected override void OnInteractionCancelled(InteractionController player)
		{
			if (user == player)
				Clear();
		}

		private bool TryResolveTarget(InteractionController player)
		{
			// Fails if the handle or body is gone, severing is no longer allowed, or the stored
			// part and point now resolve to a different body.
			if (!handle || !targetBody || !handle.CanSeverWithTool(targetBody, item) ||
			    !handle.TryResolveInteractionHit(targetPartId, targetLocalPoint, default, out var point, out var body) ||
			    body != targetBody)
			{
				return false;
			}

			return IsReachable(handle, player, point);
		}

		private bool IsReachable(RagdollHandle target, InteractionController player, Vector3 worldPoint)
		{
			// Comparing squared lengths avoids a square root: with range 3, a point 2.9 away gives
			// 8.41, which is within 9 and passes before the handle's own check.
			return player && (worldPoint - player.InteractionOrigin).sqrMagnitude <= range * range &&
			       target.CanInteractAt(player, worldPoint, out _);
		}

		private void Clear()
		{
			user = null;
			handle = null;
			targetBody = null;
			targetPartId = 0;
			targetLocalPoint = Vector3.zero;
			separationDirection = Vector3.zero;
		}

		protected override void OnDespawned()
		{
			Clear();
			base.OnDespawned();
		}
	}
}
