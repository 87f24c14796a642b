// Stand-in for what BepInEx ships of MonoMod (MonoMod.Utils.DynamicMethodDefinition,
// MonoMod.Cil.ILContext) and of HarmonyX (Harmony.Patch with an ILManipulator), built on the served
// Mono.Cecil and Lib.Harmony. Only the opcodes and operands of plain method bodies are carried;
// anything else throws NotSupportedException naming it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.Utils;
using OpCode = System.Reflection.Emit.OpCode;
using OpCodes = System.Reflection.Emit.OpCodes;

namespace MonoMod.Utils
{
    /// <summary>A method's Cecil body, read from its assembly file, that can be emitted again.</summary>
    public sealed class DynamicMethodDefinition : IDisposable
    {
        private static readonly Dictionary<short, OpCode> EmitOpCodes = typeof(OpCodes)
            .GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(field => (OpCode)field.GetValue(null)!)
            .ToDictionary(opcode => opcode.Value);

        /// <summary>References that ILContext.Import made, with the member they stand for.</summary>
        internal static readonly ConditionalWeakTable<MemberReference, MemberInfo> Imported = new();

        private readonly MethodBase _original;
        private readonly AssemblyDefinition _assembly;

        public DynamicMethodDefinition(MethodBase method)
        {
            _original = method;
            _assembly = AssemblyDefinition.ReadAssembly(method.Module.Assembly.Location);
            Definition = (MethodDefinition)_assembly.MainModule.LookupToken(method.MetadataToken);
        }

        public MethodDefinition Definition { get; }

        /// <summary>Emits the body as a DynamicMethod and finalizes it.</summary>
        public MethodInfo Generate()
        {
            // Bodies with try blocks throw here; MonoMod's DynamicMethodDefinition generates those
            // too.
            if (Definition.Body.HasExceptionHandlers)
                throw new NotSupportedException("Exception handlers in " + Definition.FullName);
            var parameters = _original.GetParameters().Select(parameter => parameter.ParameterType).ToList();
            if (!_original.IsStatic)
                parameters.Insert(0, _original.DeclaringType!);
            var returnType = (_original as MethodInfo)?.ReturnType ?? typeof(void);
            var method = new DynamicMethod("DMD<" + _original.Name + ">", returnType, parameters.ToArray(),
                _original.Module, true);
            var il = method.GetILGenerator();
            foreach (var local in _original.GetMethodBody()!.LocalVariables)
                il.DeclareLocal(local.LocalType, local.IsPinned);
            var labels = Definition.Body.Instructions.ToDictionary(instruction => instruction, _ => il.DefineLabel());
            foreach (var instruction in Definition.Body.Instructions)
            {
                il.MarkLabel(labels[instruction]);
                Emit(il, ToEmit(instruction.OpCode), instruction.Operand, labels);
            }
            method.CreateDelegate(Expression.GetDelegateType(parameters.Append(returnType).ToArray()));
            return method;
        }

        internal static OpCode ToEmit(Mono.Cecil.Cil.OpCode opcode) =>
            EmitOpCodes.TryGetValue(opcode.Value, out var emit) ? emit : throw new NotSupportedException("Opcode " + opcode.Name);

        /// <summary>A member operand as reflection sees it: what Import made, or the token of the file.</summary>
        internal MemberInfo Resolve(MemberReference member) =>
            Imported.TryGetValue(member, out var imported) ? imported
            : member.MetadataToken.RID != 0 ? _original.Module.ResolveMember(member.MetadataToken.ToInt32())!
            : throw new MissingMemberException("Cannot resolve " + member.FullName);

        private void Emit(ILGenerator il, OpCode opcode, object? operand, Dictionary<Instruction, Label> labels)
        {
            switch (operand)
            {
                case null: il.Emit(opcode); break;
                case Instruction target: il.Emit(opcode, labels[target]); break;
                case string text: il.Emit(opcode, text); break;
                case sbyte value: il.Emit(opcode, value); break;
                case int value: il.Emit(opcode, value); break;
                case long value: il.Emit(opcode, value); break;
                case float value: il.Emit(opcode, value); break;
                case double value: il.Emit(opcode, value); break;
                case VariableDefinition variable: EmitIndex(il, opcode, variable.Index); break;
                case ParameterDefinition parameter: EmitIndex(il, opcode, parameter.Sequence); break;
                case MemberReference member:
                    switch (Resolve(member))
                    {
                        case ConstructorInfo constructor: il.Emit(opcode, constructor); break;
                        case MethodInfo method: il.Emit(opcode, method); break;
                        case FieldInfo field: il.Emit(opcode, field); break;
                        case Type type: il.Emit(opcode, type); break;
                        default: throw new NotSupportedException("Operand " + member.FullName);
                    }
                    break;
                default: throw new NotSupportedException("Operand " + operand.GetType().Name + " of " + opcode.Name);
            }
        }

        private static void EmitIndex(ILGenerator il, OpCode opcode, int index)
        {
            if (opcode.OperandType == System.Reflection.Emit.OperandType.ShortInlineVar)
                il.Emit(opcode, (byte)index);
            else
                il.Emit(opcode, (short)index);
        }

        public void Dispose() => _assembly.Dispose();
    }
}

namespace MonoMod.Cil
{
    public sealed class ILContext : IDisposable
    {
        public delegate void Manipulator(ILContext il);

        public ILContext(MethodDefinition method) => Method = method;

        public MethodDefinition Method { get; }
        public Mono.Cecil.Cil.MethodBody Body => Method.Body;

        public void Invoke(Manipulator manipulator) => manipulator(this);

        public MethodReference Import(MethodBase method)
        {
            var reference = Method.Module.ImportReference(method);
            DynamicMethodDefinition.Imported.AddOrUpdate(reference, method);
            return reference;
        }

        public void Dispose()
        {
        }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's Patch overload that takes an ILManipulator.</summary>
    public static class HarmonyXExtensions
    {
        private static readonly Dictionary<MethodBase, List<(int index, OpCode opcode, object? operand)>> Changes = new();

        /// <summary>
        /// The manipulator works on the original's Cecil body; each instruction that it changed is
        /// then carried, by a transpiler, to the same place in Harmony's list of the same body.
        /// </summary>
        public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod? prefix,
            HarmonyMethod? postfix, HarmonyMethod? transpiler, HarmonyMethod? finalizer, HarmonyMethod? ilmanipulator)
        {
            if (ilmanipulator == null)
                return harmony.Patch(original, prefix, postfix, transpiler, finalizer);
            // A transpiler beside a manipulator, or a manipulator that adds or removes
            // instructions, throws here; HarmonyX applies both kinds together and keeps any such
            // edit.
            if (transpiler != null)
                throw new NotSupportedException("A transpiler beside an ILManipulator");
            var changes = new List<(int, OpCode, object?)>();
            using (var definition = new DynamicMethodDefinition(original))
            {
                var instructions = definition.Definition.Body.Instructions;
                var before = instructions.Select(instruction => (instruction.OpCode, instruction.Operand)).ToList();
                using (var context = new ILContext(definition.Definition))
                    context.Invoke(il => ilmanipulator.method.Invoke(null, new object[] { il }));
                if (instructions.Count != before.Count)
                    throw new NotSupportedException("An ILManipulator that adds or removes instructions");
                for (var i = 0; i < before.Count; i++)
                {
                    var operand = instructions[i].Operand;
                    if (instructions[i].OpCode == before[i].OpCode && Equals(operand, before[i].Operand))
                        continue;
                    // Only a changed opcode or member operand carries over; a changed branch
                    // target, local or constant throws, though HarmonyX keeps those edits.
                    changes.Add((i, DynamicMethodDefinition.ToEmit(instructions[i].OpCode), operand == null ? null
                        : operand is MemberReference member ? definition.Resolve(member)
                        : throw new NotSupportedException("A changed " + operand.GetType().Name + " operand")));
                }
            }
            lock (Changes)
                Changes[original] = changes;
            return harmony.Patch(original, prefix, postfix,
                new HarmonyMethod(typeof(HarmonyXExtensions).GetMethod(nameof(CarryOver), BindingFlags.NonPublic | BindingFlags.Static)),
                finalizer);
        }

        private static IEnumerable<CodeInstruction> CarryOver(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            var list = instructions.ToList();
            lock (Changes)
                foreach (var (index, opcode, operand) in Changes[original])
                {
                    list[index].opcode = opcode;
                    list[index].operand = operand;
                }
            return list;
        }
    }
}
