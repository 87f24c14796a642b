/*
 * Checks WelteraCraftyBoxes, and optionally Build Camera, before anything is patched, then
 * rewrites the ore patch's RPC calls. Discover reads each assembly with Mono.Cecil and rejects any
 * call to one of three obsolete game API shapes. It requires exact call-site counts, and it
 * collects the methods of SmelterOnAddOrePatch that call ZNetView.InvokeRPC(string, object[]).
 * Prepare dry-runs every target through ProbeTarget and throws one aggregate error if any fails,
 * so Install only ever receives a fully validated list. Install then attaches an IL manipulator
 * that redirects those calls to MachineTransferMetadata.InvokeRPC.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using BepInEx.Bootstrap;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.Utils;
namespace PelteNo
{
    internal static class WelteraGameApiAdapter
    {
        /// <summary>
        /// Returns (method, ore) pairs. Callers are expected to pass the result to Install only
        /// after this returns normally.
        /// </summary>
        internal static List<Tuple<MethodBase, bool>> Prepare(Assembly weltera, StartupSequence startup)
        {
            var targets = new List<Tuple<MethodBase, bool>>();
            startup.Step("discovering Weltera compatibility targets", () => targets.AddRange(Discover(weltera)));
            PluginInfo buildCamera;
            // Build Camera is looked at only when its plugin is loaded. The info line is logged
            // only when TryOptionalCheck returns true, and the third argument logs its warnings.
            if (Chainloader.PluginInfos.TryGetValue("Azumatt.BuildCameraCHE", out buildCamera) && startup.TryOptionalCheck("checking optional Build Camera compatibility", delegate
                {
                    if (buildCamera == null || buildCamera.Instance == null)
                        throw new InvalidOperationException("Build Camera is present but has no initialized instance.");
                    var assembly = buildCamera.Instance.GetType().Assembly;
                    startup.Step("discovering optional Build Camera targets", delegate
                    {
                        // Discover still checks Build Camera's version and call counts, and probes
                        // its Message and UpdatePlacement methods, but it must return no patch
                        // targets.
                        if (Discover(assembly).Count != 0)
                            throw new NotSupportedException("Optional camera validation must not install dependency adapters.");
                    });
                    startup.Step("checking optional Build Camera hooks", () => BaseModHealth.RequireInstalledCallbacks(assembly, "Azumatt.BuildCameraCHE", new[] { "Player_Update_Patch", "PlayerController_TakeInput_Patch", "GameCamera_UpdateCamera_Patch" }));
                }, message => Plugin.Log?.LogWarning(message)))
                Plugin.Log?.LogInfo("Optional Build Camera API and installed hooks checked. Placement uses the normal Player material safeguards.");
            // Failures are collected instead of thrown one by one, so every target is probed and
            // all problems are reported together.
            var failures = new List<Exception>();
            foreach (var target in targets)
                startup.Step("preflighting compatibility target " + PatchSession.Describe(target.Item1), delegate
                {
                    try
                    {
                        ProbeTarget(target.Item1, target.Item2);
                    }
                    catch (Exception exception)
                    {
                        failures.Add(new NotSupportedException("Cannot read/adapt the original method " + PatchSession.Describe(target.Item1) + " with " + typeof(Harmony).Assembly.GetName() + " and " + typeof(DynamicMethodDefinition).Assembly.GetName() + ". A later ILManipulator cannot repair a failure that occurs before it runs.", exception));
                    }
                });
            // Throwing here, before the return, means no target list reaches Install when even one
            // probe failed.
            if (failures.Count != 0)
                throw new AggregateException("Compatibility preflight rejected " + failures.Count + " method(s). No add-on patches or ServerSync registrations were attempted. The installed dependency must have runtime-readable methods before this adapter can be used.", failures);
            return targets;
        }
        /// <summary>
        /// Dry run of the rewrite on a copy of the method body. Every field and method operand must
        /// have resolved, AdaptCore is applied, and Generate compiles the result. The live method
        /// is not patched, and any exception reaches the caller.
        /// </summary>
        internal static void ProbeTarget(MethodBase target, bool ore)
        {
            using (var definition = new DynamicMethodDefinition(target))
            {
                foreach (var instruction in definition.Definition.Body.Instructions)
                    if (instruction.OpCode.OperandType == Mono.Cecil.Cil.OperandType.InlineMethod || instruction.OpCode.OperandType == Mono.Cecil.Cil.OperandType.InlineField)
                    {
                        if (instruction.Operand == null)
                            throw new MissingMemberException("MonoMod left an unresolved member at IL_" + instruction.Offset.ToString("x4") + ".");
                    }
                using (var context = new ILContext(definition.Definition))
                    context.Invoke(innerContext => AdaptCore(innerContext, ore));
                // Compiling the adapted copy makes IL errors appear now, rather than when Harmony
                // installs the real manipulator.
                definition.Generate();
            }
        }
        /// <summary>
        /// Passes a HarmonyMethod naming AdaptOre for ore targets and Adapt otherwise as the last
        /// argument to PatchSession.Apply.
        /// </summary>
        internal static void Install(PatchSession patches, List<Tuple<MethodBase, bool>> targets)
        {
            foreach (var target in targets)
                patches.Apply(target.Item1, null, null, null, null, new HarmonyMethod(typeof(WelteraGameApiAdapter), target.Item2 ? "AdaptOre" : "Adapt"));
        }
        private static List<Tuple<MethodBase, bool>> Discover(Assembly assembly)
        {
            // Only two assemblies are accepted: WelteraCraftyBoxes, validated by BaseModCompatibility,
            // and Build Camera, pinned to exactly 1.2.10.0.
            var isBaseMod = assembly.GetName().Name == "WelteraCraftyBoxes";
            // Any other assembly name is rejected before it is read.
            if (!isBaseMod && assembly.GetName().Name != "Build Camera") throw new NotSupportedException("Unknown compatibility assembly " + assembly.GetName().Name);
            if (isBaseMod) BaseModCompatibility.Resolve(assembly.GetName());
            else if (assembly.GetName().Version != new Version(1, 2, 10, 0)) throw new NotSupportedException("This compatibility profile requires Build Camera 1.2.10.0; detected " + assembly.GetName().Version + ".");
            // Counters for the exact-count check further down, which rejects a partial match.
            int rpcCalls = 0, messageCalls = 0, placementCalls = 0;
            // A set, so a method with several matching calls counts once toward the three distinct
            // methods required.
            var additional = new HashSet<MethodBase>();
            var targets = new List<Tuple<MethodBase, bool>>();
            // Reads the assembly file from disk, because the runtime reflection objects do not
            // expose IL instructions.
            using (var cecil = AssemblyDefinition.ReadAssembly(assembly.Location))
                foreach (var type in AllTypes(cecil.MainModule.Types))
                    foreach (var method in type.Methods)
                    {
                        if (!method.HasBody) continue;
                        // Only methods declared in this one type can become ore targets.
                        bool target = false, ore = type.FullName == "WelteraCraftyBoxes.Patches.SmelterOnAddOrePatch";
                        foreach (var instruction in method.Body.Instructions)
                        {
                            int kind = Classify(instruction.Operand as MethodReference);
                            // A single obsolete call anywhere in the assembly rejects the whole
                            // assembly.
                            if (kind >= 1 && kind <= 3) throw new NotSupportedException("Obsolete game API in " + method.FullName + ". Replace the original dependency with the supported Valheim 1.0 rebuild; this add-on does not patch unreadable legacy methods.");
                            var reference = instruction.Operand as MethodReference;
                            // The five-parameter Message overload is counted. For Build Camera,
                            // the method containing it is resolved to its runtime MethodBase
                            // through its metadata token.
                            if (reference != null && reference.DeclaringType.FullName == "Character" && reference.Name == "Message" && reference.Parameters.Count == 5) { messageCalls++; if (!isBaseMod) additional.Add(assembly.ManifestModule.ResolveMethod(method.MetadataToken.ToInt32())); }
                            if (!isBaseMod && reference != null && reference.DeclaringType.FullName == "Player" && reference.Name == "UpdatePlacement" && reference.Parameters.Count == 2 && reference.Parameters[0].ParameterType.FullName == "System.Boolean" && reference.Parameters[1].ParameterType.FullName == "System.Single") { placementCalls++; additional.Add(assembly.ManifestModule.ResolveMethod(method.MetadataToken.ToInt32())); }
                            if (kind == 4 && ore) { target = true; rpcCalls++; }
                        }
                        // A method is added once, however many InvokeRPC calls it holds.
                        if (target) targets.Add(Tuple.Create(assembly.ManifestModule.ResolveMethod(method.MetadataToken.ToInt32()), ore));
                    }
            // Exact counts are required. WelteraCraftyBoxes needs 2 InvokeRPC calls in exactly 1
            // method. Build Camera needs none, plus 2 Message calls and 1 UpdatePlacement call
            // spread over 3 distinct methods.
            if (rpcCalls != (isBaseMod ? 2 : 0) || targets.Count != (isBaseMod ? 1 : 0) || (!isBaseMod && (messageCalls != 2 || placementCalls != 1 || additional.Count != 3))) throw new InvalidOperationException("Unexpected " + assembly.GetName().Name + " API call-site counts; no partial adaptation is accepted.");
            // Probed with ore false, which makes AdaptCore a no-op, so this only proves the Build
            // Camera methods can be read and recompiled. They are not returned, so Install never
            // patches them.
            foreach (var method in additional) ProbeTarget(method, false);
            return targets;
        }
        /// <summary>
        /// Recursive because a module's Types collection holds only top-level types. Each type is
        /// yielded before its nested types.
        /// </summary>
        private static IEnumerable<TypeDefinition> AllTypes(IEnumerable<TypeDefinition> roots)
        {
            foreach (var type in roots)
            {
                yield return type;
                foreach (var nested in AllTypes(type.NestedTypes)) yield return nested;
            }
        }
        /// <summary>
        /// Matches a call operand by declaring type, name and parameter shape. Kinds 1–3 are the
        /// rejected API shapes, 4 is InvokeRPC(string, object[]), and 0 means anything else,
        /// including instructions with no method operand.
        /// </summary>
        private static int Classify(MethodReference method)
        {
            if (method == null) return 0;
            var declaring = method.DeclaringType.FullName;
            if (declaring == "Character" && method.Name == "Message" && method.Parameters.Count == 4) return 1;
            if (declaring == "Inventory" && method.Name == "Changed" && method.Parameters.Count == 0) return 2;
            if (declaring == "SEMan" && method.Name == "AddStatusEffect" && method.Parameters.Count == 4 && method.Parameters[0].ParameterType.FullName == "StatusEffect") return 3;
            if (declaring == "ZNetView" && method.Name == "InvokeRPC" && method.Parameters.Count == 2 && method.Parameters[0].ParameterType.FullName == "System.String" && method.Parameters[1].ParameterType.FullName == "System.Object[]") return 4;
            return 0;
        }
        /// <summary>
        /// Harmony ILManipulator entry points. They differ only in the ore flag they pass on.
        /// </summary>
        private static void Adapt(ILContext il) { AdaptCore(il, false); }
        private static void AdaptOre(ILContext il) { AdaptCore(il, true); }
        private static void AdaptCore(ILContext il, bool ore)
        {
            // Non-ore targets are left untouched.
            if (!ore) return;
            foreach (var instruction in il.Body.Instructions)
                if (Classify(instruction.Operand as MethodReference) == 4)
                {
                    // The replacement is static, so callvirt becomes call. The stack already holds
                    // view, method name and array, in the order of InvokeRPC(ZNetView, string,
                    // object[]), so no other instruction needs to change.
                    instruction.OpCode = Mono.Cecil.Cil.OpCodes.Call;
                    instruction.Operand = il.Import(typeof(MachineTransferMetadata).GetMethod("InvokeRPC", new[] { typeof(ZNetView), typeof(string), typeof(object[]) }));
                }
        }
    }
}
