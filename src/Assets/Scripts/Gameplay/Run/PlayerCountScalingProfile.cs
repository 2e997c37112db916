/*
 * Stores one set of six gameplay multipliers for each player count from one to four in an asset,
 * and Resolve picks the set for a given count. The values struct is serializable for the inspector
 * and implements PurrNet's equality interface by exact field comparison.
 */
using System;
using UnityEngine;

namespace Gameplay
{
    /// <summary>Replicable multipliers selected once at run start; a mid-run player change waits for the next run.</summary>
    [Serializable]
    public struct PlayerCountScalingValues : global::PurrNet.Packing.IPurrEquatable<PlayerCountScalingValues>
    {
        [Min(0)] public float objectiveCountMultiplier;
        [Min(0)] public float npcCountMultiplier;
        /// <summary>
        /// [Min] bounds inspector edits only; this multiplier is kept above zero, while the others
        /// may reach 0.
        /// </summary>
        [Min(0.01f)] public float workDurationMultiplier;
        [Min(0)] public float incidentFrequencyMultiplier;
        [Min(0)] public float failureSpeedMultiplier;
        [Min(0)] public float availableTimeMultiplier;

        /// <summary>
        /// Every multiplier is 1, so a count left at its defaults scales nothing.
        /// </summary>
        public static PlayerCountScalingValues Default => new PlayerCountScalingValues
        {
            objectiveCountMultiplier = 1f,
            npcCountMultiplier = 1f,
            workDurationMultiplier = 1f,
            incidentFrequencyMultiplier = 1f,
            failureSpeedMultiplier = 1f,
            availableTimeMultiplier = 1f
        };

        public bool PurrEquals(PlayerCountScalingValues other)
        {
            // Uses exact float equality, unlike ObjectiveRequirement.Compare, so any changed
            // multiplier makes two sets unequal.
            return other.objectiveCountMultiplier == objectiveCountMultiplier
                && other.npcCountMultiplier == npcCountMultiplier
                && other.workDurationMultiplier == workDurationMultiplier
                && other.incidentFrequencyMultiplier == incidentFrequencyMultiplier
                && other.failureSpeedMultiplier == failureSpeedMultiplier
                && other.availableTimeMultiplier == availableTimeMultiplier;
        }
    }

    [CreateAssetMenu(menuName = "Project S/Scaling/Player Count Profile")]
    public sealed class PlayerCountScalingProfile : ScriptableObject
    {
        /// <summary>
        /// New assets start neutral for every count until edited.
        /// </summary>
        [SerializeField] private PlayerCountScalingValues onePlayer = PlayerCountScalingValues.Default;
        [SerializeField] private PlayerCountScalingValues twoPlayers = PlayerCountScalingValues.Default;
        [SerializeField] private PlayerCountScalingValues threePlayers = PlayerCountScalingValues.Default;
        [SerializeField] private PlayerCountScalingValues fourPlayers = PlayerCountScalingValues.Default;

        public PlayerCountScalingValues Resolve(int playerCount)
        {
            // Counts outside 1–4 are clamped: 0 or a negative count uses onePlayer, and 6 uses
            // fourPlayers.
            return Mathf.Clamp(playerCount, 1, 4) switch
            {
                1 => onePlayer,
                2 => twoPlayers,
                3 => threePlayers,
                _ => fourPlayers
            };
        }
    }
}
