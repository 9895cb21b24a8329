/*
 * Holds the decoder's processor mode and answers which default operand and address size applies to
 * an instruction. OperandSize and AddressSize each map the operation mode, plus whether an
 * override prefix was seen, to a DataSize. The 16-bit-only modes ignore the prefix, and the
 * protected and compatibility modes flip the configured default.
 */
using System;

namespace Dalvolia.Binary.X86
{
    public class X86ProcessorMode
    {
        public enum OperationModes { SixtyFourBit, Protected, Virtual8086, RealAddress, SystemManagement, Compatability };
        public enum BitMode { Bit16, Bit32, Bit64 };

        public OperationModes OperationMode
        {
            get;
            set;
        }

        public enum MemoryModels { }

        public MemoryModels MemoryModel { get; set; }

        public BitMode AddressingMode { get; set; }
        public BitMode OperandMode { get; set; }

        /// <summary>
        /// The defaults are the 64-bit operation mode with 32-bit address and operand defaults; the
        /// Scanner switches to Protected itself for 32-bit images.
        /// </summary>
        public X86ProcessorMode()
        {
            OperationMode = OperationModes.SixtyFourBit;
            AddressingMode = BitMode.Bit32;
            OperandMode = BitMode.Bit32;
        }

        public X86Instruction.DataSize OperandSize(bool hasOperandOverride)
        {
            switch (OperationMode)
            {
                // Virtual-8086, real-address and system-management modes always report Word,
                // whether or not an override is present.
                case OperationModes.Virtual8086:
                case OperationModes.RealAddress:
                case OperationModes.SystemManagement:
                    return X86Instruction.DataSize.Word;

                case OperationModes.Protected:
                case OperationModes.Compatability:
                    // XOR flips the default. With OperandMode Bit32, no override gives Dword and
                    // an override gives Word. With any other OperandMode, only an override gives
                    // Dword.
                    if (hasOperandOverride ^ (OperandMode == BitMode.Bit32))
                        return X86Instruction.DataSize.Dword;
                    return X86Instruction.DataSize.Word;

                case OperationModes.SixtyFourBit:
                    throw new NotImplementedException("64 operand override not finished");

                default:
                    throw new ArgumentOutOfRangeException("Unknown operation mode " + OperationMode);
            }
        }


        public X86Instruction.DataSize AddressSize(bool hasAddressOverride)
        {
            switch (OperationMode)
            {
                case OperationModes.Virtual8086:
                case OperationModes.RealAddress:
                case OperationModes.SystemManagement:
                    return X86Instruction.DataSize.Word;

                case OperationModes.Protected:
                case OperationModes.Compatability:
                    // The override prefix flips the default AddressingMode.
                    if (hasAddressOverride ^ (AddressingMode == BitMode.Bit32))
                        return X86Instruction.DataSize.Dword;
                    return X86Instruction.DataSize.Word;

                case OperationModes.SixtyFourBit:
                    throw new NotImplementedException("64 operand override not finished");

                default:
                    throw new ArgumentOutOfRangeException("Unknown operation mode " + OperationMode);
            }

        }

    }
}
