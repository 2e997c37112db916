/*
 * Declares the byte enum of run control actions and a serializable row that pairs a label with an
 * objective requirement.
 */
using System;
using PurrNet.Packing;
using UnityEngine;

namespace Debugging
{
    public enum PrototypeRunControlAction : byte
    {
        Start,
        Reset,
        AdvancePhase
    }

    [Serializable]
    public struct PrototypeRequirementRow
    {
        public string label;
        public global::Gameplay.ObjectiveRequirement requirement;
    }
}
