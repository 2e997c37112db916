/*
 * Supplies the startup and RPC-receipt hooks for four gameplay network classes: SocketRequirement,
 * TimerRequirement, Workable and Workstation. Only Workable has state to set up. Its initializer
 * registers its two SyncVar fields, workProgress and completed, as network modules under their
 * field names, then initializes each one with that same name. Every OnReceivedRpc override here
 * passes the packet straight to the base class, so none of these classes adds an RPC id of its
 * own.
 */
using System.Runtime.CompilerServices;
using PurrNet;
using PurrNet.Codegen;
using PurrNet.Logging;
using PurrNet.Modules;
using PurrNet.Packing;
using PurrNet.Packets;
using PurrNet.Pooling;
using PurrNet.Transports;
using PurrNet.Utils;
using Debugging;
using Gameplay;
namespace PurrNet.Generated
{
    #pragma warning disable 0612
    #pragma warning disable 0618

}
namespace Gameplay
{
    public partial class SocketRequirement : ObjectiveRequirement
    {
        /// <summary>
        /// The Preserve attribute keeps this empty method from being removed by Unity's managed
        /// code stripping.
        /// </summary>
        [global::UnityEngine.Scripting.PreserveAttribute]
        public void __SocketRequirement_CodeGen_Initialize()
        {

        }
        
        /// <summary>
        /// Adds no RPC ids of its own, so every id, packet and sender info goes to the base
        /// dispatch unchanged.
        /// </summary>
        public override void OnReceivedRpc(int id, RPCPacket packet, RPCInfo info, bool asServer)
        {
             base.OnReceivedRpc(id, packet, info, asServer);
        }
    }
}
namespace Gameplay
{
    public partial class TimerRequirement : ObjectiveRequirement
    {
        [global::UnityEngine.Scripting.PreserveAttribute]
        public void __TimerRequirement_CodeGen_Initialize()
        {

        }
        
        public override void OnReceivedRpc(int id, RPCPacket packet, RPCInfo info, bool asServer)
        {
             base.OnReceivedRpc(id, packet, info, asServer);
        }
    }
}
namespace Gameplay
{
    public partial class Workable : Interaction.NetworkInteraction
    {
        [global::UnityEngine.Scripting.PreserveAttribute]
        public void __Workable_CodeGen_Initialize()
        {
            // Registration uses the field name as the module key, and the initializer below is
            // given that same name, so the two must stay in step if the field is renamed.
            RegisterModuleInternal(nameof(workProgress), "SyncVar`1", workProgress, true);
            // The type pattern fails on null as well as on a different type, so initialization
            // runs only when workProgress really holds a SyncVar<float>.
            if (workProgress is global::PurrNet.SyncVar<float> __SyncVar_1_t__0)
            {
                __SyncVar_1_t__0.__SyncVar_1_CodeGen_Initialize(nameof(workProgress));
            }
            
            // The same register-then-initialize order as workProgress, applied to the boolean
            // completed flag.
            RegisterModuleInternal(nameof(completed), "SyncVar`1", completed, true);
            if (completed is global::PurrNet.SyncVar<bool> __SyncVar_1_t__1)
            {
                __SyncVar_1_t__1.__SyncVar_1_CodeGen_Initialize(nameof(completed));
            }
            
        }
        
        public override void OnReceivedRpc(int id, RPCPacket packet, RPCInfo info, bool asServer)
        {
             base.OnReceivedRpc(id, packet, info, asServer);
        }
    }
}
namespace Gameplay
{
    public partial class Workstation : Interaction.OccupiedStation
    {
        [global::UnityEngine.Scripting.PreserveAttribute]
        public void __Workstation_CodeGen_Initialize()
        {

        }
        
        public override void OnReceivedRpc(int id, RPCPacket packet, RPCInfo info, bool asServer)
        {
             base.OnReceivedRpc(id, packet, info, asServer);
        }
    }
}
namespace Gameplay
{
    #pragma warning disable CS0630
}
