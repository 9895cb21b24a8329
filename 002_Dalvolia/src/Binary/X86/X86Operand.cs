/*
 * Describes one decoded x86 operand and renders it as Intel-style text. OperandFormat selects
 * which of the other properties matter. Value carries the immediate or the displacement, while
 * Scale, IndexRegister and BaseRegister describe the register and memory forms. ToString reads
 * only the fields that its format needs.
 */
using System;

namespace Dalvolia.Binary.X86
{
    public class X86Operand
    {
        /// <summary>
        /// Empty renders as blank text, while None has no ToString case and so makes ToString throw
        /// a FormatException.
        /// </summary>
        public enum Format { None, Empty, Register, Indirect, Direct, IndirectOffset, Immediate, RIPRelative }

        public Format OperandFormat
        {
            get;
            set;
        }

        public long Value
        {
            get;
            set;
        }

        public int Scale
        {
            get;
            set;
        }

        public X86Register IndexRegister
        {
            get;
            set;
        }

        public X86Register BaseRegister
        {
            get;
            set;
        }

        /// <summary>
        /// Size of operand
        /// </summary>
        public X86Instruction.DataSize Size
        {
            get;
            set;
        }

        /// <summary>
        /// if has immediate
        /// </summary>
        public bool HasImmediate
        {
            get { return OperandFormat == Format.Immediate; }
        }

        /// <summary>
        /// if has displacement
        /// </summary>
        public bool HasDisplacement
        {
            // Value is a displacement in exactly these three formats; the Immediate format uses
            // Value as the immediate instead.
            get
            {
                return OperandFormat == Format.IndirectOffset ||
                OperandFormat == Format.RIPRelative ||
                OperandFormat == Format.Direct;
            }
        }

        public override string ToString()
        {
            var f = OperandFormat;
            switch (f)
            {
                case Format.Empty:
                    return "";

                case Format.Immediate:
                    // Hex has no leading zeros, so Value 255 gives "FFh" and -1 gives sixteen F
                    // digits followed by h.
                    return String.Format("{0:X}h", Value);
                case Format.Indirect:
                    if (Scale == 1)
                        return String.Format("[{0}+{1}]", BaseRegister, IndexRegister);
                    // A scale other than 1 puts the scale first, so Scale 4 with index ECX and
                    // base EBX prints "[4*ECX+EBX]".
                    return String.Format("[{0}*{1}+{2}]", Scale, IndexRegister, BaseRegister);
                case Format.IndirectOffset:
                    if (Scale == 1)
                        return String.Format("[{0}+{1}+{2:X}h]", BaseRegister, IndexRegister, Value);
                    return String.Format("[{0}*{1}+{2}+{3:X}h]", Scale, IndexRegister, BaseRegister, Value);
                case Format.Register:
                    return BaseRegister.ToString();
                case Format.RIPRelative:
                    // Unlike the other forms, Value is printed here in decimal with no h suffix.
                    return String.Format("RIP+" + Value);
                case Format.Direct:
                    return String.Format("[{0:X}h]", Value);
                default:
                    throw new FormatException("Unknown operand formatting requirement");
            }

        }
    }
}
