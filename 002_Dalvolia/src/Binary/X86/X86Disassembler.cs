using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Dalvolia.Binary.X86
{
    /// <summary>
    /// X86 diasssembler. Initial pass
    /// 1. build decoding tables
    /// </summary>
    public class X86Disassembler
    {
        /// <summary>
        /// The list of instructions disasesembled
        /// </summary>
        public List<X86Instruction> Instructions { get; private set; }

        /// <summary>
        /// This queue holds offsets still to be decoded. addressesDecoded keeps any start offset
        /// from being decoded twice, so cycles and shared code stop.
        /// </summary>
        Queue<ulong> unexploredStartLocations;
        HashSet<ulong> addressesDecoded;

        /// <summary>
        /// Create a disassembler with the given context
        /// </summary>
        /// <param name="context"></param>
        public X86Disassembler(X86DecodeContext context)
        {
            Instructions = new List<X86Instruction>();
            unexploredStartLocations = new Queue<ulong>();
            addressesDecoded = new HashSet<ulong>();
            UndecodedSplits = new List<X86Instruction>();
            DecodedSplits = new List<X86Instruction>();
            this.context = context;
        }


        /// <summary>
        /// Disassemble instructions.
        /// If startOffset is set, force the disassembler to start
        /// at the location of that offset
        /// </summary>
        /// <param name="startOffset"></param>
        public void Disassemble(ulong startOffset = 0)
        {
            // push the starting location
            unexploredStartLocations.Enqueue(startOffset);
            // Both overloads finish by sorting, so Instructions is in address order only after
            // Disassemble returns.
            DecodeAll();

            // sorts instructions into ascending order after decoding done, also converts to regular list
            CleanInstructionStream();
        }

        /// <summary>
        /// Disassemble instructions.
        /// If entry point is set, start decoding from the offsets
        /// </summary>
        public void Disassemble(List<ulong> entryPoints)
        {
            // push the starting locations
            foreach (var s in entryPoints)
                unexploredStartLocations.Enqueue(s);
            DecodeAll();

            // sorts instructions into ascending order after decoding done, also converts to regular list
            CleanInstructionStream();
        }

        #region Events

        public class DisassemblerEventArgs : EventArgs
        {
            /// <summary>
            /// the decoded insruction
            /// </summary>
            public X86Instruction Instruction { get; set; }
        }

        //event handlers/callbacks
        public event EventHandler<DisassemblerEventArgs> InstructionDecoded;

        protected void OnInstructionDecoded(X86Instruction decodedInstruction)
        {
            // Copy to a temporary variable to be thread-safe.
            EventHandler<DisassemblerEventArgs> myEvent = InstructionDecoded;
            if (myEvent != null)
                myEvent(this, new DisassemblerEventArgs() { Instruction = decodedInstruction });
        }
        #endregion

        /// <summary>
        /// holds everything needed to decode the instructions
        /// </summary>
        public X86DecodeContext context { get; set; }

        /// <summary>
        /// Disassemble all encountered starting locations
        /// </summary>
        void DecodeAll()
        {
            var instructionDecoder = new X86InstructionDecoder();
            X86Instruction instruction;
            while (unexploredStartLocations.Count > 0)
            {
                // disasm routine
                var start = unexploredStartLocations.Dequeue();
                // Starts are byte offsets into the data and are skipped when already decoded or
                // past the end. The check allows start equal to Count, so what follows depends on
                // the decoder's handling of end of data.
                if (!addressesDecoded.Contains(start) && start <= (ulong)context.Data.Data.Count)
                {
                    context.Data.DataIndex = start;

                    // get addresses where must start decoding, and do so

                    bool more = true;
                    while (more)
                    {
                        // if we already decoded from here, don't again
                        if (addressesDecoded.Contains(context.Data.DataIndex))
                            break;


                        // decode instruction
                        instruction = instructionDecoder.DecodeInstruction(context);

                        // if it fails, bail out
                        if (instruction == null)
                        {
                            var bytes = new StringBuilder();
                            var at = context.Instruction.StartAddress;
                            // The dump shows up to 16 bytes from the failing instruction, clipped
                            // at the end of the data.
                            for (int n = 0; n < 16 && (long) at + n < context.Data.Data.Count; n++)
                                bytes.Append(string.Format("{0:X2} ", context.Data.Data[(int) at + n]));

                            context.OnError("Illegal instruction at\n\t0x{0:X8}: {1}", at, bytes.ToString());
                            // done with  this path of instructions
                            more = false;
                        }
                        else // successful decoding
                        {
                            addressesDecoded.Add(instruction.StartAddress);
                            Instructions.Add(instruction);
                            OnInstructionDecoded(instruction);

                            // add any split location (jump, jump, call, split call)
                            // based on what type of instruction we decoded
                            // stop decoding path if no next for this instruction

                            more = AddSplits(context, instruction);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// store the decoded splits for analysis
        /// </summary>
        public List<X86Instruction> DecodedSplits { get; private set; }

        /// <summary>
        /// store the undecoded splits for analysis
        /// </summary>
        public List<X86Instruction> UndecodedSplits { get; private set; }

        /// <summary>
        /// Check instruction for indirect splits and handle
        /// returns true if normal decoding should continue
        /// </summary>
        /// <param name="context"></param>
        /// <param name="instruction"></param>
        /// <returns></returns>
        bool AddSplits(X86DecodeContext context, X86Instruction instruction)
        {
            // Return value: true keeps decoding straight on, and false ends this path. Jump
            // targets are queued, so they are decoded later.
            switch (instruction.Definition.Next)
            {
                case X86InstructionDefinition.BranchType.Jump:
                    context.OnWarning("Unfinished branch type {0}", instruction.Definition.Next);

                        if (instruction.SourceOperand.OperandFormat == X86Operand.Format.Immediate)
                        {
                            // this is a jump/split
                            var jump = ComputeJumpTarget((ulong)instruction.Length + instruction.StartAddress, instruction.SourceOperand);
                            unexploredStartLocations.Enqueue(jump);
                            DecodedSplits.Add(instruction);
                        }
                        else if (instruction.SourceOperand.OperandFormat == X86Operand.Format.IndirectOffset && instruction.SourceOperand.Scale == 4)
                        {
                            // jump table, e.g. jmp [edi*4+404D89h]
                            var imageBase = context.ImageBase;
                            var src = instruction.SourceOperand;
                            var tableOffset = src.Value - (long) imageBase;
                            DecodedSplits.Add(instruction);
                            var dataCount = context.Data.Data.Count;
                            // The table must have at least 4 bytes left in the data to be read at
                            // all.
                            if (tableOffset >= 0 && tableOffset <= (long) dataCount - 4)
                            {
                                var dataIndex = (int) tableOffset;
                                var nextval = 0ul;
                                do
                                {
                                    // Entries are read until one falls outside the data or the
                                    // table runs off the end. The first out-of-range value is
                                    // still queued, but DecodeAll skips it by its bounds check.
                                    nextval = BitUtils.Read4(context.Data.Data, ref dataIndex) - imageBase;
                                    unexploredStartLocations.Enqueue(nextval);
                                } while (nextval < (ulong) dataCount && dataIndex >= 0 && dataIndex <= dataCount - 4);
                            }
                        }
                        else
                        {
                            // Jumps through registers or other memory forms cannot be resolved
                            // statically, so they are recorded for analysis only.
                            UndecodedSplits.Add(instruction);
                        }
                    return false; // done with this segment, do not continue decoding
                case X86InstructionDefinition.BranchType.Normal:
                    return true; // fine, continue decoding
                case X86InstructionDefinition.BranchType.Return:
                    return false; 
                // A split such as a call continues at the next instruction and also queues its
                // target when that target is immediate.
                case X86InstructionDefinition.BranchType.Split:
                    context.OnWarning("Unfinished branch type {0}", instruction.Definition.Next);
                    if (instruction.SourceOperand.OperandFormat == X86Operand.Format.Immediate)
                    {
                        // this is a jump/split
                        var jump = ComputeJumpTarget((ulong)instruction.Length + instruction.StartAddress, instruction.SourceOperand);
                        unexploredStartLocations.Enqueue(jump);
                        DecodedSplits.Add(instruction);
                    }
                    return true; // fine, continue decoding
                default:
                    context.OnError("Invalid instruction next operation {0}", instruction.Definition.Next);
                    return false; // bail out
            }
        }

        /// <summary>
        /// Compute where a jump goes
        /// </summary>
        /// <param name="address"></param>
        /// <param name="operand"></param>
        /// <returns></returns>
        UInt64 ComputeJumpTarget(UInt64 address, X86Operand operand)
        {
            switch (operand.Size)
            {
                case X86Instruction.DataSize.Byte:
                    // The operand is sign-extended to its own width before adding, so backward
                    // branches work. For example, Value 0xF0 as a byte is -16.
                    return address + (UInt64)(SByte)operand.Value;
                case X86Instruction.DataSize.Word:
                    return address + (UInt64)(Int16)operand.Value;
                case X86Instruction.DataSize.Dword:
                    return address + (UInt64)(Int32)operand.Value;
                case X86Instruction.DataSize.Qword:
                    // A Qword operand is added unchanged.
                    break;
                default:
                    var err = String.Format("Unknown operand jump target size {0}", operand.Size);
                    context.OnError(err);
                    throw new ArgumentException(err);
            }
            return address + (UInt64)operand.Value;
        }

        /// <summary>
        /// Do a final cleaning of the instructions
        /// After e.g., disassembling from multiple entry points, the
        /// decoded instructions (stored into Instruction) will not be
        /// in increasing index order, and need resorted
        /// </summary>
        void CleanInstructionStream()
        {
            // sort the instructions
            Instructions.Sort(
                (a,b) => a.StartAddress.CompareTo(b.StartAddress)
                );
            // The list is copied into a new instance, so references taken to Instructions before
            // this point still see the old list.
            var list = Instructions;
            Instructions = new List<X86Instruction>();
            foreach (var item in list)
                Instructions.Add(item);
        }
    }
}
