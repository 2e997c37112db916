// Stands in for the half of these 12 serializers that PurrNet's IL weaver generates in Unity: Write/Read pack the
// type's serialized fields in order; WriteDelta writes a changed bit, then the value when it changed.
using PurrNet.Packing;

/// <summary>
/// Visible only in this file, WeaverDelta holds the shared bodies of every WriteDelta and ReadDelta
/// below and the single-value read their Read methods use.
/// </summary>
file static class WeaverDelta
{
    /// <summary>
    /// Change is judged by PurrEquality on the whole value, and the return says whether a value
    /// followed the flag: with old 5 and new 5 only false goes out and it returns false, while with
    /// old 5 and new 7 true goes out followed by 7.
    /// </summary>
    public static bool Write<T>(BitPacker packer, T oldValue, T newValue, WriteFunc<T> write)
    {
        bool changed = !PurrEquality<T>.Equals(oldValue, newValue);
        // The flag is written even when nothing changed, because Read always consumes it first.
        Packer<bool>.Write(packer, changed);
        if (changed) write(packer, newValue);
        return changed;
    }

    /// <summary>
    /// Mirrors Write by reading the flag, then either a full value or a copy of oldValue; the
    /// reader's oldValue therefore has to equal the value the writer compared against, since an
    /// unchanged flag carries no data.
    /// </summary>
    public static void Read<T>(BitPacker packer, T oldValue, ref T value, ReadFunc<T> read)
    {
        bool changed = false;
        Packer<bool>.Read(packer, ref changed);
        if (changed) read(packer, ref value);
        else value = oldValue;
    }

    /// <summary>
    /// Reads one value into a default-initialised local and returns it, so fields and constructor
    /// arguments can be filled from a single expression.
    /// </summary>
    public static T Get<T>(BitPacker packer)
    {
        T value = default;
        Packer<T>.Read(packer, ref value);
        return value;
    }
}

namespace Actors.PurrNet.CodeGen.Serializers
{
    using Entry = global::Actors.ActorInventory.Entry;
    using ActorTaskResult = global::Actors.ActorTaskResult;
    using ObservedActor = global::Actors.ObservedActor;
    using PointOfInterestPose = global::Actors.PointOfInterestPose;

    public static partial class Actors_ActorInventory_Entry_Serializer
    {
        /// <summary>
        /// Entry writes prefab first and count second, and Read takes them back in that order,
        /// because the stream carries no field names.
        /// </summary>
        static void Write(BitPacker packer, Entry value) { Packer<global::Physical.PhysicalItem>.Write(packer, value.prefab); Packer<int>.Write(packer, value.count); }
        static void Read(BitPacker packer, ref Entry value) { value.prefab = WeaverDelta.Get<global::Physical.PhysicalItem>(packer); value.count = WeaverDelta.Get<int>(packer); }
        /// <summary>
        /// The comparison covers the whole Entry, so a change in count alone resends both prefab
        /// and count after the flag.
        /// </summary>
        static bool WriteDelta(BitPacker packer, Entry oldValue, Entry newValue) => WeaverDelta.Write(packer, oldValue, newValue, Write);
        static void ReadDelta(BitPacker packer, Entry oldValue, ref Entry value) => WeaverDelta.Read(packer, oldValue, ref value, Read);
    }

    public static partial class Actors_ActorTaskResult_Serializer
    {
        /// <summary>
        /// Enums travel as one byte, cast to byte on write and back on read, so only values 0
        /// through 255 come back unchanged.
        /// </summary>
        static void Write(BitPacker packer, ActorTaskResult value) => Packer<byte>.Write(packer, (byte)value);
        static void Read(BitPacker packer, ref ActorTaskResult value) => value = (ActorTaskResult)WeaverDelta.Get<byte>(packer);
        static bool WriteDelta(BitPacker packer, ActorTaskResult oldValue, ActorTaskResult newValue) => WeaverDelta.Write(packer, oldValue, newValue, Write);
        static void ReadDelta(BitPacker packer, ActorTaskResult oldValue, ref ActorTaskResult value) => WeaverDelta.Read(packer, oldValue, ref value, Read);
    }

    public static partial class Actors_ObservedActor_Serializer
    {
        static void Write(BitPacker packer, ObservedActor value)
        {
            // Subject, Position and Time go out in this order and are read back in the same order.
            Packer<global::UnityEngine.GameObject>.Write(packer, value.Subject);
            Packer<global::UnityEngine.Vector3>.Write(packer, value.Position);
            Packer<float>.Write(packer, value.Time);
        }

        /// <summary>
        /// C# evaluates constructor arguments left to right, so the three Get calls read Subject,
        /// Position and Time in the order Write put them; reordering the arguments would misread
        /// the stream.
        /// </summary>
        static void Read(BitPacker packer, ref ObservedActor value) => value = new ObservedActor(WeaverDelta.Get<global::UnityEngine.GameObject>(packer),
            WeaverDelta.Get<global::UnityEngine.Vector3>(packer), WeaverDelta.Get<float>(packer));
        static bool WriteDelta(BitPacker packer, ObservedActor oldValue, ObservedActor newValue) => WeaverDelta.Write(packer, oldValue, newValue, Write);
        static void ReadDelta(BitPacker packer, ObservedActor oldValue, ref ObservedActor value) => WeaverDelta.Read(packer, oldValue, ref value, Read);
    }

    public static partial class Actors_PointOfInterestPose_Serializer
    {
        /// <summary>
        /// PointOfInterestPose uses the same one-byte scheme as the other enums here.
        /// </summary>
        static void Write(BitPacker packer, PointOfInterestPose value) => Packer<byte>.Write(packer, (byte)value);
        static void Read(BitPacker packer, ref PointOfInterestPose value) => value = (PointOfInterestPose)WeaverDelta.Get<byte>(packer);
        static bool WriteDelta(BitPacker packer, PointOfInterestPose oldValue, PointOfInterestPose newValue) => WeaverDelta.Write(packer, oldValue, newValue, Write);
        static void ReadDelta(BitPacker packer, PointOfInterestPose oldValue, ref PointOfInterestPose value) => WeaverDelta.Read(packer, oldValue, ref value, Read);
    }
}

namespace Debugging.PurrNet.CodeGen.Serializers
{
    using PrototypeRunControlAction = global::Debugging.PrototypeRunControlAction;

    public static partial class Debugging_PrototypeRunControlAction_Serializer
    {
        /// <summary>
        /// The run control action also goes as one byte, so the Start, Reset and AdvancePhase
        /// values need to fit in 0 to 255.
        /// </summary>
        static void Write(BitPacker packer, PrototypeRunControlAction value) => Packer<byte>.Write(packer, (byte)value);
        static void Read(BitPacker packer, ref PrototypeRunControlAction value) => value = (PrototypeRunControlAction)WeaverDelta.Get<byte>(packer);
        static bool WriteDelta(BitPacker packer, PrototypeRunControlAction oldValue, PrototypeRunControlAction newValue) => WeaverDelta.Write(packer, oldValue, newValue, Write);
        static void ReadDelta(BitPacker packer, PrototypeRunControlAction oldValue, ref PrototypeRunControlAction value) => WeaverDelta.Read(packer, oldValue, ref value, Read);
    }
}

namespace Gameplay.PurrNet.CodeGen.Serializers
{
    using PlayerCountScalingValues = global::Gameplay.PlayerCountScalingValues;
    using QuotaPeriod = global::Gameplay.QuotaPeriod;
    using QuotaRolloverMode = global::Gameplay.QuotaRolloverMode;
    using RunTransition = global::Gameplay.RunTransition;
    using RunTransitionOutcome = global::Gameplay.RunTransitionOutcome;
    using RunTransitionTrigger = global::Gameplay.RunTransitionTrigger;
    using TimerRequirementMode = global::Gameplay.TimerRequirementMode;

    public static partial class Gameplay_PlayerCountScalingValues_Serializer
    {
        /// <summary>
        /// The six multipliers are written at full float width in this fixed order.
        /// </summary>
        static void Write(BitPacker packer, PlayerCountScalingValues value)
        {
            Packer<float>.Write(packer, value.objectiveCountMultiplier);
            Packer<float>.Write(packer, value.npcCountMultiplier);
            Packer<float>.Write(packer, value.workDurationMultiplier);
            Packer<float>.Write(packer, value.incidentFrequencyMultiplier);
            Packer<float>.Write(packer, value.failureSpeedMultiplier);
            Packer<float>.Write(packer, value.availableTimeMultiplier);
        }

        /// <summary>
        /// Read assigns all six fields into the value passed by ref, in the same order Write wrote
        /// them.
        /// </summary>
        static void Read(BitPacker packer, ref PlayerCountScalingValues value)
        {
            value.objectiveCountMultiplier = WeaverDelta.Get<float>(packer);
            value.npcCountMultiplier = WeaverDelta.Get<float>(packer);
            value.workDurationMultiplier = WeaverDelta.Get<float>(packer);
            value.incidentFrequencyMultiplier = WeaverDelta.Get<float>(packer);
            value.failureSpeedMultiplier = WeaverDelta.Get<float>(packer);
            value.availableTimeMultiplier = WeaverDelta.Get<float>(packer);
        }

        /// <summary>
        /// Changing only incidentFrequencyMultiplier from 1 to 1.5 still sends the flag plus all
        /// six floats, because the comparison and the write cover the whole struct.
        /// </summary>
        static bool WriteDelta(BitPacker packer, PlayerCountScalingValues oldValue, PlayerCountScalingValues newValue) => WeaverDelta.Write(packer, oldValue, newValue, Write);
        static void ReadDelta(BitPacker packer, PlayerCountScalingValues oldValue, ref PlayerCountScalingValues value) => WeaverDelta.Read(packer, oldValue, ref value, Read);
    }

    public static partial class Gameplay_QuotaPeriod_Serializer
    {
        /// <summary>
        /// A period packs as one float and one int; the periods 50 over 1 day and 100 over 1 day
        /// each take that same shape.
        /// </summary>
        static void Write(BitPacker packer, QuotaPeriod value) { Packer<float>.Write(packer, value.targetAmount); Packer<int>.Write(packer, value.deadlineDays); }
        static void Read(BitPacker packer, ref QuotaPeriod value) { value.targetAmount = WeaverDelta.Get<float>(packer); value.deadlineDays = WeaverDelta.Get<int>(packer); }
        /// <summary>
        /// If old and new are both 50 and 1, only the false flag goes out.
        /// </summary>
        static bool WriteDelta(BitPacker packer, QuotaPeriod oldValue, QuotaPeriod newValue) => WeaverDelta.Write(packer, oldValue, newValue, Write);
        static void ReadDelta(BitPacker packer, QuotaPeriod oldValue, ref QuotaPeriod value) => WeaverDelta.Read(packer, oldValue, ref value, Read);
    }

    public static partial class Gameplay_QuotaRolloverMode_Serializer
    {
        /// <summary>
        /// The rollover mode is one byte, like the other enums.
        /// </summary>
        static void Write(BitPacker packer, QuotaRolloverMode value) => Packer<byte>.Write(packer, (byte)value);
        static void Read(BitPacker packer, ref QuotaRolloverMode value) => value = (QuotaRolloverMode)WeaverDelta.Get<byte>(packer);
        static bool WriteDelta(BitPacker packer, QuotaRolloverMode oldValue, QuotaRolloverMode newValue) => WeaverDelta.Write(packer, oldValue, newValue, Write);
        static void ReadDelta(BitPacker packer, QuotaRolloverMode oldValue, ref QuotaRolloverMode value) => WeaverDelta.Read(packer, oldValue, ref value, Read);
    }

    public static partial class Gameplay_RunTransition_Serializer
    {
        static void Write(BitPacker packer, RunTransition value)
        {
            // The two enum fields go through Packer for their own types, then targetPhase as an
            // int and advanceQuotaPeriod as a bool.
            Packer<RunTransitionTrigger>.Write(packer, value.trigger);
            Packer<RunTransitionOutcome>.Write(packer, value.outcome);
            Packer<int>.Write(packer, value.targetPhase);
            Packer<bool>.Write(packer, value.advanceQuotaPeriod);
        }

        static void Read(BitPacker packer, ref RunTransition value)
        {
            // The fields are read back in Write's order: trigger, outcome, targetPhase,
            // advanceQuotaPeriod.
            value.trigger = WeaverDelta.Get<RunTransitionTrigger>(packer);
            value.outcome = WeaverDelta.Get<RunTransitionOutcome>(packer);
            value.targetPhase = WeaverDelta.Get<int>(packer);
            value.advanceQuotaPeriod = WeaverDelta.Get<bool>(packer);
        }

        /// <summary>
        /// For a transition of ObjectivesMet, Phase, targetPhase 2 and advanceQuotaPeriod true, a
        /// delta against an identical transition is just the false flag, while any differing field
        /// resends all four.
        /// </summary>
        static bool WriteDelta(BitPacker packer, RunTransition oldValue, RunTransition newValue) => WeaverDelta.Write(packer, oldValue, newValue, Write);
        static void ReadDelta(BitPacker packer, RunTransition oldValue, ref RunTransition value) => WeaverDelta.Read(packer, oldValue, ref value, Read);
    }

    public static partial class Gameplay_RunTransitionOutcome_Serializer
    {
        /// <summary>
        /// The transition outcome goes as one byte, so its values need to fit in 0 to 255.
        /// </summary>
        static void Write(BitPacker packer, RunTransitionOutcome value) => Packer<byte>.Write(packer, (byte)value);
        static void Read(BitPacker packer, ref RunTransitionOutcome value) => value = (RunTransitionOutcome)WeaverDelta.Get<byte>(packer);
        static bool WriteDelta(BitPacker packer, RunTransitionOutcome oldValue, RunTransitionOutcome newValue) => WeaverDelta.Write(packer, oldValue, newValue, Write);
        static void ReadDelta(BitPacker packer, RunTransitionOutcome oldValue, ref RunTransitionOutcome value) => WeaverDelta.Read(packer, oldValue, ref value, Read);
    }

    public static partial class Gameplay_RunTransitionTrigger_Serializer
    {
        /// <summary>
        /// The transition trigger uses the same one-byte scheme.
        /// </summary>
        static void Write(BitPacker packer, RunTransitionTrigger value) => Packer<byte>.Write(packer, (byte)value);
        static void Read(BitPacker packer, ref RunTransitionTrigger value) => value = (RunTransitionTrigger)WeaverDelta.Get<byte>(packer);
        static bool WriteDelta(BitPacker packer, RunTransitionTrigger oldValue, RunTransitionTrigger newValue) => WeaverDelta.Write(packer, oldValue, newValue, Write);
        static void ReadDelta(BitPacker packer, RunTransitionTrigger oldValue, ref RunTransitionTrigger value) => WeaverDelta.Read(packer, oldValue, ref value, Read);
    }

    public static partial class Gameplay_TimerRequirementMode_Serializer
    {
        /// <summary>
        /// The timer mode likewise goes as one byte.
        /// </summary>
        static void Write(BitPacker packer, TimerRequirementMode value) => Packer<byte>.Write(packer, (byte)value);
        static void Read(BitPacker packer, ref TimerRequirementMode value) => value = (TimerRequirementMode)WeaverDelta.Get<byte>(packer);
        static bool WriteDelta(BitPacker packer, TimerRequirementMode oldValue, TimerRequirementMode newValue) => WeaverDelta.Write(packer, oldValue, newValue, Write);
        /// <summary>
        /// As with every type here, an unchanged flag sets value to oldValue and ignores what value
        /// held before.
        /// </summary>
        static void ReadDelta(BitPacker packer, TimerRequirementMode oldValue, ref TimerRequirementMode value) => WeaverDelta.Read(packer, oldValue, ref value, Read);
    }
}
