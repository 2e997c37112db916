// Stand-in for PurrNet's weaver (the IL post-processor PurrNet runs on Unity's compiled assemblies): in the built game
// assembly, each instance method of a network identity marked [ServerRpc], [ObserversRpc] or [TargetRpc] keeps its body
// under the name NAME_Local, and NAME gets a new body that hands the call to the PurrNet stand-in:
// NetworkIdentity.CallRpc(the NAME_Local method, its arguments), which runs it where PurrNet would.
// Usage: Weaver ASSEMBLY [REFERENCE...]; an assembly woven before is left as it is.
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Weaver
{
    public static class Program
    {
        const string Suffix = "_Local";
        static readonly string[] RpcAttributes = { "PurrNet.ServerRpcAttribute", "PurrNet.ObserversRpcAttribute", "PurrNet.TargetRpcAttribute" };

        public static int Main(string[] args)
        {
            if (args.Length == 0) { Console.Error.WriteLine("Usage: Weaver ASSEMBLY [REFERENCE...]"); return 2; }
            var resolver = new DefaultAssemblyResolver();
            foreach (string reference in args.Skip(1)) resolver.AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(reference)));
            bool symbols = File.Exists(Path.ChangeExtension(args[0], ".pdb"));
            using var assembly = AssemblyDefinition.ReadAssembly(args[0], new ReaderParameters { ReadWrite = true, ReadSymbols = symbols, AssemblyResolver = resolver });
            ModuleDefinition module = assembly.MainModule;
            var rpcs = module.GetTypes().Where(IsNetworkIdentity).SelectMany(t => t.Methods)
                .Where(m => m.CustomAttributes.Any(a => RpcAttributes.Contains(a.AttributeType.FullName))).ToList();
            if (rpcs.Count == 0 || rpcs.Any(m => m.Name.EndsWith(Suffix, StringComparison.Ordinal))) return 0;

            var identity = new TypeReference("PurrNet", "NetworkIdentity", module, rpcs[0].DeclaringType.Module.AssemblyReferences.First(r => r.Name == "Stubs"));
            var callRpc = new MethodReference("CallRpc", module.TypeSystem.Void, identity) { HasThis = true };
            callRpc.Parameters.Add(new ParameterDefinition(new TypeReference("System", "RuntimeMethodHandle", module, module.TypeSystem.CoreLibrary, true)));
            callRpc.Parameters.Add(new ParameterDefinition(new ArrayType(module.TypeSystem.Object)));

            foreach (MethodDefinition rpc in rpcs)
            {
                if (rpc.IsStatic || rpc.ReturnType.MetadataType != MetadataType.Void || rpc.HasGenericParameters || rpc.DeclaringType.HasGenericParameters)
                {
                    Console.Error.WriteLine($"warning: {rpc.FullName} is not woven: an RPC here is a void instance method of a non-generic type.");
                    continue;
                }
                MethodDefinition call = Weave(module, rpc, callRpc);
                foreach (MethodDefinition caller in module.GetTypes().SelectMany(t => t.Methods).Where(m => m.HasBody && m != call))
                    foreach (Instruction instruction in caller.Body.Instructions)
                        if (instruction.Operand == rpc) instruction.Operand = call;
            }
            assembly.Write(new WriterParameters { WriteSymbols = symbols });
            Console.WriteLine($"Weaver: {rpcs.Count} RPC methods woven in {Path.GetFileName(args[0])}.");
            return 0;
        }

        static bool IsNetworkIdentity(TypeDefinition type)
        {
            try
            {
                for (TypeReference t = type.BaseType; t != null; t = t.Resolve()?.BaseType)
                    if (t.FullName == "PurrNet.NetworkIdentity") return true;
            }
            catch (AssemblyResolutionException) { }
            return false;
        }

        // The RPC method keeps its body, attributes and symbols as NAME_Local; NAME is a new method in its place whose
        // body is CallRpc(NAME_Local, new object[] { the arguments }), and every call of the RPC now calls NAME.
        static MethodDefinition Weave(ModuleDefinition module, MethodDefinition rpc, MethodReference callRpc)
        {
            var call = new MethodDefinition(rpc.Name, rpc.Attributes, rpc.ReturnType);
            foreach (ParameterDefinition p in rpc.Parameters)
            {
                var copy = new ParameterDefinition(p.Name, p.Attributes, p.ParameterType) { Constant = p.HasConstant ? p.Constant : null };
                if (!p.HasConstant) copy.HasConstant = false;
                call.Parameters.Add(copy);
            }
            rpc.Name += Suffix;
            rpc.DeclaringType.Methods.Add(call);

            ILProcessor il = call.Body.GetILProcessor();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldtoken, rpc);
            il.Emit(OpCodes.Ldc_I4, rpc.Parameters.Count);
            il.Emit(OpCodes.Newarr, module.TypeSystem.Object);
            for (int i = 0; i < rpc.Parameters.Count; i++)
            {
                il.Emit(OpCodes.Dup);
                il.Emit(OpCodes.Ldc_I4, i);
                il.Emit(OpCodes.Ldarg, call.Parameters[i]);
                if (call.Parameters[i].ParameterType.IsValueType) il.Emit(OpCodes.Box, call.Parameters[i].ParameterType);
                il.Emit(OpCodes.Stelem_Ref);
            }
            il.Emit(OpCodes.Call, callRpc);
            il.Emit(OpCodes.Ret);
            return call;
        }
    }
}
