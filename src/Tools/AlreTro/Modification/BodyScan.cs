/*
 * Indexes a method body's instructions into lookup tables. It records which instructions read or
 * write each field, argument or local, which instructions name each instruction as a branch or
 * switch target, and which instructions are branches or local loads and stores. The tables start
 * empty and are filled by one forward pass in InitializeVariantCaches. ClearVariantCaches empties
 * them and resets the lazily built try-block list, so the scan can be rebuilt after the body
 * changes. Queries made before initialization return empty results rather than failing.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Mono.Linker;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Unity.IL2CPP.Common;
using AlreTro.Modification.ExceptionHandlers;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification
{
    public class BodyScan : IContainModificationCaches
    {
        private readonly MethodBody _body;
        private ReadOnlyCollection<TryBlock> _tryBlocks;
        /// <summary>
        /// Keyed by the object KeyForLoad returns for an instruction: the field operand, a
        /// parameter definition or a local variable definition. Each list holds that key's store
        /// instructions in body order, and Reads holds the loads the same way.
        /// </summary>
        public readonly Dictionary<object, List<Instruction>> Writes = new Dictionary<object, List<Instruction>>();
        public readonly Dictionary<object, List<Instruction>> Reads = new Dictionary<object, List<Instruction>>();
        /// <summary>
        /// Maps a target instruction to every instruction whose operand names it; a switch that
        /// lists the same target twice appears twice in that target's list.
        /// </summary>
        public readonly Dictionary<Instruction, List<Instruction>> InstructionsTargetted = new Dictionary<Instruction, List<Instruction>>();
        public readonly List<Instruction> Branches = new List<Instruction>();
        public readonly List<Instruction> LocalsUsages = new List<Instruction>();

        private bool _initialized = false;
        internal bool Initialized { get { return _initialized; } }

        public BodyScan(MethodBody body)
        {
            _body = body;
        }

        public ReadOnlyCollection<TryBlock> TryBlocks
        {
            get
            {
                // Built on first use and kept until ClearVariantCaches sets it back to null.
                if (_tryBlocks == null)
                    _tryBlocks = _body.TryBlocks().AsReadOnly();
                return _tryBlocks;
            }
        }

        /// <summary>
        /// Returns a read-only view over the live list, so later population shows through it; an
        /// untargeted instruction gets a new empty collection.
        /// </summary>
        public ReadOnlyCollection<Instruction> TargetedBy(Instruction ins)
        {
            List<Instruction> targetingUs;
            if (InstructionsTargetted.TryGetValue(ins, out targetingUs))
                return targetingUs.AsReadOnly();
            return new Instruction[0].AsReadOnly();
        }

        public bool IsTargeted(Instruction ins)
        {
            return InstructionsTargetted.ContainsKey(ins);
        }

        /// <summary>
        /// Takes any instruction that touches a variable, for example an ldloc, and returns every
        /// store to that same variable, such as the matching stloc instructions.
        /// </summary>
        public List<Instruction> WritesFor(Instruction ins)
        {
            return GetTableListValue(KeyForLoad(ins), Writes);
        }

        public List<Instruction> ReadsFor(Instruction ins)
        {
            return GetTableListValue(KeyForLoad(ins), Reads);
        }

        private List<TValue> GetTableListValue<TKey, TValue>(TKey key, Dictionary<TKey, List<TValue>> table)
        {
            List<TValue> writeInstructions;
            // A null key or a missing entry yields a fresh empty list; otherwise the table's own
            // list is returned, so adding to it changes the cache.
            return (key == null || !table.TryGetValue(key, out writeInstructions)) ? new List<TValue>() : writeInstructions;
        }

        private void PopulateLocalsUsages(Instruction ins)
        {
            if (ins.IsLoadOrStoreLocal())
                LocalsUsages.Add(ins);
        }

        private void PopulateBranches(Instruction ins)
        {
            if (ins.IsBranch())
                Branches.Add(ins);
        }

        private void PopulateBranchTargets(Instruction ins)
        {
            // A single-target branch carries one Instruction operand, while a switch carries an
            // Instruction array and adds one entry per listed target.
            Instruction insOperand = ins.Operand as Instruction;
            if (insOperand != null)
            {
                AddInstructionsTargetted(ins, insOperand);
            }
            else
            {
                Instruction[] insOperands = ins.Operand as Instruction[];
                if (insOperands != null)
                {
                    foreach (var branch in insOperands)
                        AddInstructionsTargetted(ins, branch);
                }
            }
        }

        private void AddInstructionsTargetted(Instruction ins, Instruction target)
        {
            List<Instruction> targetingMe;
            if (!InstructionsTargetted.TryGetValue(target, out targetingMe))
                InstructionsTargetted[target] = targetingMe = new List<Instruction>();
            targetingMe.Add(ins);
        }

        private void PopulateReadsAndWrites(Instruction ins)
        {
            // The key and both checks are independent, so an instruction is added to Reads, to
            // Writes, to both or to neither.
            object variable = KeyForLoad(ins);
            List<Instruction> instructions;
            if (variable != null && ins.IsLoad())
            {
                if (!Reads.TryGetValue(variable, out instructions))
                    Reads[variable] = instructions = new List<Instruction>();

                instructions.Add(ins);
            }

            if (variable != null && ins.IsStore())
            {
                if (!Writes.TryGetValue(variable, out instructions))
                    Writes[variable] = instructions = new List<Instruction>();

                instructions.Add(ins);
            }
        }

        /// <summary>
        /// Despite the name, this also maps stores. Short forms resolve to the same objects that
        /// the long forms carry as operands, so ldloc.0 and stloc.0 share a key with ldloc and
        /// stloc of Variables[0]. Opcodes not listed here, including static field access, return
        /// null and are not tracked.
        /// </summary>
        private object KeyForLoad(Instruction ins)
        {
            switch (ins.OpCode.Code)
            {
                case Code.Ldfld:
                case Code.Ldflda:
                case Code.Stfld:
                    return ins.Operand;

                case Code.Ldarg_S:
                case Code.Ldarga_S:
                case Code.Ldarg:
                case Code.Ldarga:
                    return ins.Operand;

                case Code.Ldarg_0:
                    // Argument slot 0 is the implicit this in an instance method. For example,
                    // ldarg.1 maps to Parameters[0] when HasThis is set, and to Parameters[1] in a
                    // static method.
                    return _body.Method.HasThis ? _body.ThisParameter : _body.Method.Parameters[0];

                case Code.Ldarg_1:
                    return _body.Method.HasThis ? _body.Method.Parameters[0] : _body.Method.Parameters[1];

                case Code.Ldarg_2:
                    return _body.Method.HasThis ? _body.Method.Parameters[1] : _body.Method.Parameters[2];

                case Code.Ldarg_3:
                    return _body.Method.HasThis ? _body.Method.Parameters[2] : _body.Method.Parameters[3];

                case Code.Starg_S:
                case Code.Starg:
                    return ins.Operand;

                case Code.Ldloc_S:
                case Code.Ldloca_S:
                case Code.Ldloc:
                case Code.Ldloca:
                    return ins.Operand;

                case Code.Ldloc_0:
                    return _body.Variables[0];

                case Code.Ldloc_1:
                    return _body.Variables[1];

                case Code.Ldloc_2:
                    return _body.Variables[2];

                case Code.Ldloc_3:
                    return _body.Variables[3];

                case Code.Stloc_S:
                case Code.Stloc:
                    return ins.Operand;

                case Code.Stloc_0:
                    return _body.Variables[0];

                case Code.Stloc_1:
                    return _body.Variables[1];

                case Code.Stloc_2:
                    return _body.Variables[2];

                case Code.Stloc_3:
                    return _body.Variables[3];
            }
            return null;
        }

        void IContainModificationCaches.InitializeInvariantCaches() { }

        /// <summary>
        /// The populate steps only append, so ClearVariantCaches must run before this is called
        /// again, or every entry is recorded twice.
        /// </summary>
        void IContainModificationCaches.InitializeVariantCaches()
        {
            foreach (var ins in _body.Instructions)
            {
                PopulateReadsAndWrites(ins);
                PopulateBranches(ins);
                PopulateBranchTargets(ins);
                PopulateLocalsUsages(ins);
            }

            _initialized = true;
        }

        /// <summary>
        /// Clears every table in place, so references previously handed out by WritesFor and
        /// ReadsFor become empty too.
        /// </summary>
        void IContainModificationCaches.ClearVariantCaches()
        {
            Writes.Clear();
            Reads.Clear();
            InstructionsTargetted.Clear();
            Branches.Clear();
            LocalsUsages.Clear();
            _tryBlocks = null;
            _initialized = false;
        }
    }
}
