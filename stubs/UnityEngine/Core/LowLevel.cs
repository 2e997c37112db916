// Stand-in for UnityEngine.LowLevel.PlayerLoop and the UnityEngine.PlayerLoop system types: the tree of systems that
// the stand-in engine runs each frame, into which UniTask's PlayerLoopHelper inserts its own.
using System;

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();

        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        public IntPtr updateFunction;
        public IntPtr loopConditionFunction;

        public override string ToString() => type?.Name;
    }

    public static class PlayerLoop
    {
        static PlayerLoopSystem? current;

        public static PlayerLoopSystem GetDefaultPlayerLoop() => Engine.DefaultPlayerLoop();
        public static PlayerLoopSystem GetCurrentPlayerLoop() => current ??= Engine.DefaultPlayerLoop();
        public static void SetPlayerLoop(PlayerLoopSystem loop) => current = loop;
    }
}

namespace UnityEngine.PlayerLoop
{
    /// <summary>
    /// Unity declares many more systems under each phase than these few types, and any system not
    /// declared here does not exist in this stub.
    /// </summary>
    public struct TimeUpdate { }
    public struct Initialization { }
    public struct EarlyUpdate { public struct UpdatePreloading { } public struct ScriptRunDelayedStartupFrame { } }
    public struct FixedUpdate { public struct ScriptRunBehaviourFixedUpdate { } }
    public struct PreUpdate { }
    public struct Update { public struct ScriptRunBehaviourUpdate { } public struct ScriptRunDelayedTasks { } }
    public struct PreLateUpdate { public struct ScriptRunBehaviourLateUpdate { } }
    public struct PostLateUpdate { public struct FinishFrameRendering { } }
}
