#region using

using System.Collections.Generic;
using System.Linq;
using Dalvolia.Binary;

#endregion

namespace Dalvolia.Binary.X86
{
    /// <summary>
    /// holds everything for a single x86 instruction
    /// once decoded, this is a valid instruction
    /// the associated definition gives mnemonic and operand format
    /// </summary>
    public class X86Instruction
    {
        /// <summary>
        /// Every operand starts as an empty X86Operand rather than null, so ToString and the jump
        /// logic can test OperandFormat without null checks. Definition stays null until decoding
        /// succeeds, and Mnemonic then reports UNKNOWN.
        /// </summary>
        public X86Instruction()
        {
            Data = new List<byte>();
            Definition = null;
            Prefixes = new List<Prefix>();
            SourceOperand = new X86Operand();
            DestinationOperand = new X86Operand();
            ThirdOperand = new X86Operand();
        }

        /// <summary>
        /// Instruction prefix bytes
        /// </summary>
        public enum Prefix
        {
            None = 0x00,

            LOCK = 0xF0,

            REPNZ = 0xF2,

            REPZ = 0xF3,


            OverrideCS = 0x2E,

            OverrideSS = 0x36,

            OverrideDS = 0x3E,

            OverrideES = 0x26,

            OverrideFS = 0x64,

            OverrideGS = 0x65,

            BranchNo = 0x2E,

            BranchYes = 0x3E,

            OperandSizeOverride = 0x66,

            AddressSizeOverride = 0x67,
        }

        /// <summary>
        /// Splits a ModRM byte into mod (bits 7-6), reg (bits 5-3) and r/m (bits 2-0). For example,
        /// 0xC8 gives Mod 3, Reg 1 and RM 0.
        /// </summary>
        public class ModRMHolder
        {
            public ModRMHolder(byte val)
            {
                Value = val;
            }

            public byte Mod { get { return (byte)(Value >> 6); } }

            public byte Reg { get { return (byte)((Value >> 3) & 7); } }

            public byte RM { get { return (byte)(Value & 7); } }

            public byte Value { get; private set; }
        }

        /// <summary>
        /// Splits a SIB byte the same way: scale in bits 7-6, index in bits 5-3 and base in bits
        /// 2-0. Scale holds the exponent, so 2 means ×4.
        /// </summary>
        public class SIBHolder
        {
            public SIBHolder(byte val)
            {
                Value = val;
            }

            public byte Scale { get { return (byte)(Value >> 6); } }

            public byte Index { get { return (byte)((Value >> 3) & 7); } }

            public byte Base { get { return (byte)(Value & 7); } }

            public byte Value { get; private set; }
        }

        /// <summary>
        /// Each value except None is a size in bytes; Segm16m32 is 6 bytes, a 16-bit selector plus
        /// a 32-bit offset.
        /// </summary>
        public enum DataSize
        {
            None = 0x00,
            // others are lengths

            Byte = 0x01,

            Word = 0x02,

            Dword = 0x04,

            Segm16m32 = 0x06,

            Qword = 0x08,

            ExtendedReal = 0x0A,

            DoubleQword = 0x10,
        }


        public X86InstructionDefinition Definition { get; set; }


        /// <summary>
        /// the location in any image of this instruction
        /// </summary>
        public ulong StartAddress { get; set; }

        /// <summary>
        /// The raw instruction data from the image
        /// </summary>
        public List<byte> Data { get; set; }


        /// <summary>
        /// Get the instruction mnemonic
        /// </summary>
        public X86Mnemonic Mnemonic
        {
            get
            {
                if (Definition == null)
                    return X86Mnemonic.UNKNOWN;
                return Definition.Mnenomic;
            }
        }


        /// <summary>
        /// Prefixes
        /// </summary>
        public List<Prefix> Prefixes { get; set; }


        /// <summary>
        /// Print out this instruction as text, example som3 instructions:
        /// mov rax,rcx
        /// add r15d,0xFFF8
        /// and r9b,0xF
        /// test dx,0x2
        /// shr rdx,0x3
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The operands print with the destination first; with three operands the order is
            // destination, source, third.
            if (ThirdOperand.OperandFormat != X86Operand.Format.None)
                // 3 operand instruction
                return string.Format("{0} {2},{1},{3}", Mnemonic, SourceOperand, DestinationOperand, ThirdOperand);
            if (SourceOperand.OperandFormat != X86Operand.Format.None &&
                DestinationOperand.OperandFormat != X86Operand.Format.None)
                // dest,source
                return string.Format("{0} {2},{1}", Mnemonic, SourceOperand, DestinationOperand);
            if (SourceOperand.OperandFormat != X86Operand.Format.None)
                return string.Format("{0} {1}", Mnemonic, SourceOperand);
            if (DestinationOperand.OperandFormat != X86Operand.Format.None)
                return string.Format("{0} {1}", Mnemonic, DestinationOperand);
            return string.Format("{0}",Mnemonic);
        }


        /// <summary>
        /// length of instruction, in bytes
        /// </summary>
        public int Length { get { return Data.Count; } }


        /// <summary>
        /// REX prefix if any
        /// </summary>
        public byte REX { get; set; }

        public bool OperandSizeOverridden { get; set; }
        public bool AddressSizeOverriden { get; set; }

        /// <summary>
        /// Segment override - Uninitialized if none
        /// </summary>
        public X86Register SegmentOverride { get; set; }


        public X86Operand SourceOperand { get; set; }
        public X86Operand DestinationOperand { get; set; }
        public X86Operand ThirdOperand { get; set; }


        /// <summary>
        /// Size of any displacement
        /// </summary>
        public DataSize DisplacementSize { get; set; }

        public bool HasDisplacement { get { return DisplacementSize != DataSize.None; } }

        /// <summary>
        /// Size of any immediate operand
        /// </summary>
        public DataSize ImmediateSize { get; set; }

        public bool HasImmediate { get { return ImmediateSize != DataSize.None; } }

        /// <summary>
        /// ModRM
        /// </summary>
        public bool HasModRM { get { return ModRM != null; } }
        /// <summary>
        /// SIB
        /// </summary>
        public bool HasSIB { get { return SIB != null; } }

        public void SetModRM(byte value) { ModRM = new ModRMHolder(value); }
        public void SetSIB(byte value) { SIB = new SIBHolder(value); }

        /// <summary>
        /// ModRM
        /// </summary>
        public ModRMHolder ModRM { get; private set; }

        /// <summary>
        /// SIB
        /// </summary>
        public SIBHolder SIB { get; private set; }
    }
}
