using System;
using Dalvolia.Utils;

namespace Dalvolia.Binary.X86
{
    /// <summary>
    /// Define an instruction in detail, constant for single opcode
    /// </summary>
    public sealed class X86InstructionDefinition
    {
        public bool IsDocumented { get; set; }

        /// <summary>
        /// Branch type, if any
        /// </summary>
        public enum BranchType
        {
            /// <summary>
            /// Unknown, being 0, stays set when the next column is outside -1..2.
            /// </summary>
            Unknown = 0, Normal, Jump, Split, Return,
        }

        /// <summary>
        /// Index in a gobal opcode table
        /// </summary>
        public int Index {get;set;}

        public override string ToString()
        {
            // Concatenation yields the enum member name.
            return "" + Mnenomic;
        }


        public X86Mnemonic Mnenomic;
        public byte? Prefix;
        public byte? OF;
        public byte? PrimaryOpcode;
        public byte? SecondaryOpcode;
        public bool? Mod3;      // This field identifies the instruction as ModRM or register only
        /// <summary>
        /// ModRM-derived fields (Extension, RM, Mod3) add nothing to it.
        /// </summary>
        public int OpcodeLength;    // set by system, not read (1 + number of extra fields)
        public byte? Extension;   // a 3 bit opcode - value or split by the RM field below
        public byte? RM;
        public string FeatureSet;
        public string Dst;
        public string Src;
        public string Op3;
        /// <summary>
        /// Int32.MinValue when the ring column is "f".
        /// </summary>
        public int Ring;
        public string Cpus;
        public byte? REX;       // read REX perm opcode
        public BranchType Next; // does flow go to next, jump, ret, etc?
        public bool Lockable;   // test for lock condition on jmp,cmp,etc
        public string OpModes; // effect of Override,REX.R,W prefixes, etc

    }
}
