/*
 * Decodes one x86 instruction from the byte stream held in an X86DecodeContext and returns it, or
 * null on failure. DecodeInstruction resets context.Instruction, then alternates between matching
 * the opcode tables at the current position and consuming one prefix byte, until a definition
 * matches or a byte is neither. DecodeOpcode then reads the ModR/M and SIB bytes if an operand or
 * the definition needs them, turns each operand definition string into a size and format, and
 * reads the displacement and immediate bytes last, matching their place in the encoding. The
 * helpers share state only through context.Instruction (ModRM, SIB, DisplacementSize,
 * ImmediateSize, Data) and the read position of context.Data, so each step depends on the ones
 * before it having run. Failures are reported through context.OnError and surface as false or
 * null, while unfinished operand kinds only raise warnings and decoding goes on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Dalvolia.Binary.X86
{
    /// <summary>
    /// Attempts to decode a bunch of bytes into X86 opcodes
    /// </summary>
    public class X86InstructionDecoder
    {
        /// <summary>
        /// Attempt to decode an X86 instruction
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public X86Instruction DecodeInstruction(X86DecodeContext context)
        {
            // clear out:
            context.Instruction = new X86Instruction();
            // The local and context.Instruction are the same object, so fields set here and by the
            // helpers that go through the context end up on the instruction that is returned.
            var instruction = context.Instruction;
            // The start is taken before any prefix is consumed, so the error message and the
            // instruction's start both cover the prefix bytes.
            instruction.StartAddress = context.Data.DataIndex;
            X86InstructionDefinition def = null;
            // Each pass either matches a definition at the current position or consumes exactly
            // one prefix byte and tries again. For bytes 66 followed by an opcode, the first pass
            // fails to match, 66 is taken as an operand-size prefix, and the second pass matches.
            do
            {
                // MatchOpcode receives the whole context, so the prefix flags recorded so far,
                // such as OperandSizeOverridden, are visible to it.
                def = context.tables.MatchOpcode(context);

                // either we match an opcode definition, or some prefix
                if (def == null)
                {
                    // False here means either no bytes are left or the current byte is not a known
                    // prefix; either way nothing can be decoded at this position.
                    if (!DecodePrefixNew(context))
                    {
                        context.OnError("Cannot match an opcode at {0}", instruction.StartAddress);
                        return null;
                    }
                 }
            } while (def == null);
            context.OnInfo("Matched {0} {1} {2} {3}", def.Mnenomic, def.Dst, def.Src, def.Op3);
            // The definition must be stored before DecodeOpcode runs, because DecodeOpcode reads
            // the operand strings and extension fields from it.
            instruction.Definition = def;

            // now figure out the opcode fields. This fixes all the X86Operands
            if (!DecodeOpcode(context))
                return null;
            // On success the caller gets the same object that context.Instruction refers to, with
            // prefixes, ModR/M, displacement and immediate bytes collected in Data.
            return instruction;
        }

        /// <summary>
        /// Handles at most one prefix byte per call. If the current byte is a known prefix, its
        /// effect is recorded on the instruction, the byte is consumed and appended to Prefixes and
        /// Data, and true is returned. Otherwise the position is left untouched and false is
        /// returned.
        /// </summary>
        bool DecodePrefixNew(X86DecodeContext context)
        {
            // Guards the DataByte(0) peek below when the stream is exhausted.
            if (context.Data.BytesLeft <= 0)
                return false;
            // One counter per prefix group: group 1 lock and repeat, group 2 segment override,
            // group 3 operand size, group 4 address size.
            int group1 = 0;
            int group2 = 0;
            int group3 = 0;
            int group4 = 0;
            // The position of the prefix is kept only for the warning messages.
            var start = context.Data.DataIndex;

            // Set only when the byte falls outside all four groups, which tells the code below not
            // to consume it.
            bool done = false;
            var instruction = context.Instruction;

            // Shared by the six segment-override cases: stores the chosen segment register on the
            // instruction and counts the prefix in group 2.
            Action<X86Register> segOverride = (reg) =>
            {
                instruction.SegmentOverride = reg;
                if (group2++ > 0)
                    context.OnWarning("Too many group 2 prefixes at {0}", start);
            };

            // ok, in other bytes?
            var theByte = (X86Instruction.Prefix)context.Data.DataByte(0);
            // DataByte(0) peeks at the current byte without advancing; only NextByte below moves
            // the position.
            switch (theByte)
            {
                // group 1
                case X86Instruction.Prefix.LOCK:
                case X86Instruction.Prefix.REPNZ:
                case X86Instruction.Prefix.REPZ:
                    // Lock and repeat prefixes set no flag on the instruction; their presence is
                    // visible only in the Prefixes list.
                    if (group1++ > 0)
                        context.OnWarning("Too many group 1 prefixes at {0}", start);
                    break;

                // group 2
                case X86Instruction.Prefix.OverrideCS:
                    segOverride(X86Register.CS);
                    break;
                case X86Instruction.Prefix.OverrideDS:
                    segOverride(X86Register.DS);
                    break;
                case X86Instruction.Prefix.OverrideES:
                    segOverride(X86Register.ES);
                    break;
                case X86Instruction.Prefix.OverrideFS:
                    segOverride(X86Register.FS);
                    break;
                case X86Instruction.Prefix.OverrideGS:
                    segOverride(X86Register.GS);
                    break;
                case X86Instruction.Prefix.OverrideSS:
                    segOverride(X86Register.SS);
                    break;

                // group 3
                case X86Instruction.Prefix.OperandSizeOverride:
                    if (group3++ > 0)
                        context.OnWarning("Too many group 3 prefixes at {0}", start);
                    // Read later by the opcode tables, by ParseOperand for the 'c', 'v' and 'z'
                    // sizes, and by RegisterOperand to pick between word and dword register names.
                    context.Instruction.OperandSizeOverridden = true;
                    break;

                // group 4
                case X86Instruction.Prefix.AddressSizeOverride:
                    if (group4++ > 0)
                        context.OnWarning("Too many group 4 prefixes at {0}", start);
                    // Only the flag is recorded; ProcessModRM chooses its addressing tables from
                    // the processor mode.
                    context.Instruction.AddressSizeOverriden = true;
                    break;

                // Any other byte is left in the stream for the opcode matcher.
                default:
                    done = true;
                    break;
            }

            if (!done)
            {
                // NextByte returns the byte that was just peeked and advances past it. It is kept
                // both as a typed prefix and as a raw byte so that Data holds the full encoding.
                var b = context.Data.NextByte();
                context.Instruction.Prefixes.Add((X86Instruction.Prefix)b);
                instruction.Data.Add(b);
                return true;
            }
            // False tells DecodeInstruction that this byte is neither an opcode it knows nor a
            // prefix.
            return false;
        }

        /// <summary>
        /// Try to decode prefixes before the instruction
        /// </summary>
        /// <param name="context"></param>
        bool DecodePrefixesOld(X86DecodeContext context)
        {
            // Same classification as DecodePrefixNew, but it loops over a whole run of prefixes in
            // one call. The group counters therefore persist across the run, and a second prefix
            // from the same group triggers the warning. The method returns true in every case,
            // including when no prefix is present.
            int group1 = 0;
            int group2 = 0;
            int group3 = 0;
            int group4 = 0;
            var start = context.Data.DataIndex;

            bool done = false;
            var instruction = context.Instruction;

            Action<X86Register> segOverride = (reg) =>
            {
                instruction.SegmentOverride = reg;
                if (group2++ > 0)
                    context.OnWarning("Too many group 2 prefixes at {0}", start);
            };

            // Each iteration peeks one byte, consumes it if it is a prefix, and stops at the first
            // byte that is not.
            do
            {
                // ok, in other bytes?
                var theByte = (X86Instruction.Prefix)context.Data.DataByte(0);
                switch (theByte)
                {
                    // group 1
                    case X86Instruction.Prefix.LOCK:
                    case X86Instruction.Prefix.REPNZ:
                    case X86Instruction.Prefix.REPZ:
                        if (group1++ > 0)
                            context.OnWarning("Too many group 1 prefixes at {0}", start);
                        break;

                    // group 2
                    case X86Instruction.Prefix.OverrideCS:
                        segOverride(X86Register.CS);
                        break;
                    case X86Instruction.Prefix.OverrideDS:
                        segOverride(X86Register.DS);
                        break;
                    case X86Instruction.Prefix.OverrideES:
                        segOverride(X86Register.ES);
                        break;
                    case X86Instruction.Prefix.OverrideFS:
                        segOverride(X86Register.FS);
                        break;
                    case X86Instruction.Prefix.OverrideGS:
                        segOverride(X86Register.GS);
                        break;
                    case X86Instruction.Prefix.OverrideSS:
                        segOverride(X86Register.SS);
                        break;

                    // group 3
                    case X86Instruction.Prefix.OperandSizeOverride:
                        if (group3++ > 0)
                            context.OnWarning("Too many group 3 prefixes at {0}", start);
                        context.Instruction.OperandSizeOverridden = true;
                        break;

                    // group 4
                    case X86Instruction.Prefix.AddressSizeOverride:
                        if (group4++ > 0)
                            context.OnWarning("Too many group 4 prefixes at {0}", start);
                        context.Instruction.AddressSizeOverriden = true;
                        break;

                    default:
                        done = true;
                        break;
                }

                if (!done)
                {
                    var b = context.Data.NextByte();
                    context.Instruction.Prefixes.Add((X86Instruction.Prefix)b);
                    instruction.Data.Add(b);
                }

            } while (!done);
            // The stream is left on the first non-prefix byte.
            return true;
        }
        /// <summary>
        /// Decode an opcode, appending all info required
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        bool DecodeOpcode(X86DecodeContext context)
        {
            // The steps follow the encoding order. First the ModR/M and SIB bytes are read, then
            // the operands are parsed, which sets DisplacementSize and ImmediateSize. Only after
            // that are the displacement bytes read, and the immediate bytes last. Reading a
            // displacement before parsing the operands would leave its size unknown.
            var instruction = context.Instruction;
            var def = instruction.Definition;

            // check what it is, look for needed ModR/M 
            bool needModRM = HasModRM(context, def.Src);
            // The remaining operands are checked only while no ModR/M need has been found yet; one
            // operand that needs it is enough.
            if (!needModRM)
                needModRM |= HasModRM(context, def.Dst);
            if (!needModRM)
                needModRM |= HasModRM(context, def.Op3);

            // an opcode extension needs ModRM
            if (instruction.Definition.Extension != null || instruction.Definition.Mod3 != null || instruction.Definition.RM != null)
                needModRM = true;

            // The ModR/M byte must be consumed before ParseOperand, which reads inst.ModRM.Reg and
            // RM and inst.HasSIB.
            if (needModRM)
                ReadModRM(context);

            // start the parse
            // registers are covered by byte, so do not need to look at extras yet

            if (!ParseOperand(context, def.Src, context.Instruction.SourceOperand))
                return false;
            // The operands are parsed in the order source, destination, third. A later operand can
            // overwrite the single per-instruction DisplacementSize or ImmediateSize set by an
            // earlier one.
            if (!ParseOperand(context, def.Dst, context.Instruction.DestinationOperand))
                return false;
            if (!ParseOperand(context, def.Op3, context.Instruction.ThirdOperand))
                return false;

            // all operands known. Read displacements
            // error check for too many displacements
            int dispCount = 0;
            // DisplacementSize is one field per instruction, so at most one operand may carry a
            // displacement.
            if (instruction.SourceOperand.HasDisplacement)
                dispCount++;
            if (instruction.DestinationOperand.HasDisplacement)
                dispCount++;
            if (instruction.ThirdOperand.HasDisplacement)
                dispCount++;
            if (dispCount > 1)
            {
                context.OnError("Too many displacements needed");
                return false;
            }
            // DecodeDisplacement consumes the displacement bytes right after the ModR/M and SIB
            // bytes already read.
            if (instruction.SourceOperand.HasDisplacement)
            {
                if (!DecodeDisplacement(context, instruction.SourceOperand))
                    return false;
            }
            if (instruction.DestinationOperand.HasDisplacement)
            {
                if (!DecodeDisplacement(context, instruction.DestinationOperand))
                    return false;
            }
            if (instruction.ThirdOperand.HasDisplacement)
            {
                if (!DecodeDisplacement(context, instruction.ThirdOperand))
                    return false;
            }

            // immediates
            int immCount = 0;
            // Immediates come after any displacement in the byte stream, so they are counted and
            // read only after the displacement has been consumed.
            if (instruction.SourceOperand.HasImmediate)
                immCount++;
            if (instruction.DestinationOperand.HasImmediate)
                immCount++;
            if (instruction.ThirdOperand.HasImmediate)
                immCount++;
            // special case ENTER:
            if (immCount > 1)
            {
                // Only ENTER is allowed exactly two immediates, a 16-bit frame size followed by an
                // 8-bit nesting level; any other count above one is an error.
                if (instruction.Mnemonic != X86Mnemonic.ENTER || immCount != 2)
                {
                    context.OnError("Too many immediate operands needed");
                    return false;
                }
            }
            // The immediates are consumed in operand order source, destination, third, so the
            // definition's operand order must match the byte order of the immediates.
            if (instruction.SourceOperand.HasImmediate)
            {
                if (!DecodeImmediate(context, instruction.SourceOperand))
                    return false;
            }
            if (instruction.DestinationOperand.HasImmediate)
            {
                if (!DecodeImmediate(context, instruction.DestinationOperand))
                    return false;
            }
            if (instruction.ThirdOperand.HasImmediate)
            {
                if (!DecodeImmediate(context, instruction.ThirdOperand))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Read bytes corresponding to ModR/M byte and SIB byte, set state
        /// </summary>
        /// <param name="context"></param>
        void ReadModRM(X86DecodeContext context)
        {
            // NextByte consumes the ModR/M byte. SetModRM splits it into the Mod, Reg and RM
            // fields that the rest of the decoder reads.
            byte modrm = context.Data.NextByte();
            X86Instruction inst = context.Instruction;
            inst.SetModRM(modrm);
            context.OnInfo("Mod/reg/rm {0:X2}: {1},{2},{3}", modrm, inst.ModRM.Mod, inst.ModRM.Reg, inst.ModRM.RM);
            inst.Data.Add(modrm);
            // The SIB byte is checked for only in 32-bit addressing; 16-bit ModR/M forms have no
            // SIB byte.
            if(context.ProcessorMode.AddressingMode==X86ProcessorMode.BitMode.Bit32)
            {
                // Mod not 3 with RM 4 means a SIB byte follows. For example, ModR/M 0x04 has Mod 0
                // and RM 4, while 0xC4 has Mod 3 and names a register, so it has none.
                if(inst.ModRM.Mod!=3 && inst.ModRM.RM==4) // has SIB
                {
                    var sib = context.Data.NextByte();
                    inst.SetSIB(sib);
                    context.OnInfo("SIB Scale/Index/Base {0},{1},{2}",
                        inst.SIB.Scale,inst.SIB.Index,inst.SIB.Base);
                    // The SIB byte is appended after the ModR/M byte so that Data keeps the
                    // encoding order.
                    inst.Data.Add(sib);
                }
            }
        }

        /// <summary>
        /// Maps an operand size to the eight registers chosen by a 3-bit field value from 0 to 7.
        /// For example, Dword with value 3 gives EBX, and Byte with value 4 gives AH. Sizes with no
        /// entry, such as None or ExtendedReal, make a lookup throw KeyNotFoundException.
        /// </summary>
        static readonly Dictionary<X86Instruction.DataSize, X86Register[]> table2_1 = new Dictionary<X86Instruction.DataSize, X86Register[]>
        {
            { X86Instruction.DataSize.Byte, new X86Register[] { X86Register.AL, X86Register.CL, X86Register.DL, X86Register.BL,X86Register.AH, X86Register.CH, X86Register.DH, X86Register.BH}},
            { X86Instruction.DataSize.Word, new X86Register[] { X86Register.AX, X86Register.CX, X86Register.DX, X86Register.BX, X86Register.SP, X86Register.BP, X86Register.SI, X86Register.DI}},
            { X86Instruction.DataSize.Dword, new X86Register[] { X86Register.EAX, X86Register.ECX, X86Register.EDX, X86Register.EBX, X86Register.ESP, X86Register.EBP, X86Register.ESI, X86Register.EDI}},
            { X86Instruction.DataSize.Qword, new X86Register[] { X86Register.MMX0, X86Register.MMX1, X86Register.MMX2, X86Register.MMX3, X86Register.MMX4, X86Register.MMX5, X86Register.MMX6, X86Register.MMX7}},
            { X86Instruction.DataSize.DoubleQword, new X86Register[] { X86Register.XMM0, X86Register.XMM1, X86Register.XMM2, X86Register.XMM3, X86Register.XMM4, X86Register.XMM5, X86Register.XMM6, X86Register.XMM7}},
        };

        /// <summary>
        /// Indexed by the RM field or by the SIB base and index fields. Callers give slot 4 (ESP)
        /// and slot 5 (EBP) their special meanings.
        /// </summary>
        static readonly X86Register[] baseRegisters32 = new X86Register[]
        {
            X86Register.EAX , X86Register.ECX , X86Register.EDX , X86Register.EBX , X86Register.ESP , X86Register.EBP , X86Register.ESI , X86Register.EDI
        };

        /// <summary>
        /// Determine if the operand definition needs a ModR/M byte
        /// </summary>
        /// <param name="context"></param>
        /// <param name="operandDefinitionText"></param>
        bool HasModRM(X86DecodeContext context, string operandDefinitionText)
        {
            // An empty slot means the definition has no such operand.
            if (string.IsNullOrEmpty(operandDefinitionText))
                return false;

            // Passing a null operand makes RegisterOperand only test the name. A fixed register
            // such as eAX is implied by the opcode itself and needs no ModR/M byte.
            if (RegisterOperand(context, operandDefinitionText, null))
                return false;

            // Otherwise the first letter is the addressing-method code. Letters not listed, such
            // as A, F, I, J, X and Y, fall to the default and need no ModR/M byte.
            switch (operandDefinitionText[0])
            {
                case 'C': // control register: modrm Reg field indexes control register
                    return true;
                case 'D': // debug register: Reg field of modrm indexes debug register
                    return true;
                case 'E': // EA via modrm byte
                    return true;
                case 'G': // general register, modrm Reg field indexes
                    return true;
                case 'M': // modrm byte is mem only
                    return true;
                case 'N': // modrm byte is also mmx reg
                    return true;
                case 'O': // offset, no modrm
                    return false;
                case 'P': // modrm byte mm reg
                    return true;
                case 'Q': // modrm byte is mmx or memory
                    return true;
                case 'R': // modrm mod field is register only
                    return true;
                case 'S': //modrm Reg field is one of 6 segment regs
                    return true;
                case 'U': // modrm is xmm reg only
                    return true;
                case 'V': // modrm is xmm reg
                    return true;
                case 'W': // modrm is xmm reg or memory
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Works in two stages: the text after the first letter picks the operand size, then the
        /// first letter decides how the operand is located. It can come from the Reg field, a
        /// ModR/M effective address, an immediate or a direct address. For "Gb" with Reg 1, the
        /// size becomes Byte and the register becomes CL. The method returns false only through
        /// ProcessModRM; other unknown strings are logged and it still returns true.
        /// </summary>
        bool ParseOperand(X86DecodeContext context, string operandDefinitionText, X86Operand operand)
        {
            // EG: 4386 86C0 XCHG AL,AL  "Eb,Gb" 
            // EG: 4E4F DEC reg (REX.W) "reg"
            if (string.IsNullOrEmpty(operandDefinitionText))
                return true;

            // The format starts as Empty and changes only in the cases below that identify one.
            operand.OperandFormat = X86Operand.Format.Empty;

            // first look for register names
            if (RegisterOperand(context, operandDefinitionText, operand))
                return true;

            // at this point, text is operand definition

            X86Instruction inst = context.Instruction;
            // Drops the method letter. For a one-letter string the remainder is empty, which
            // reaches the default case without an error.
            var substr = operandDefinitionText.Substring(1);
            switch (substr)
            {
                // a: memory pair containing two words (1632) or two dwords (1664)
                // used for bounds instruction only
                case "a":
                    // Type 'a' leaves the size unchanged.
                    context.OnWarning("Unfinished operand type 'a'");
                    break;

                // b: byte regardless
                case "b":
                    operand.Size = X86Instruction.DataSize.Byte;
                    break;

                // bcd: packed decimal 
                case "bcd":
                    operand.Size = X86Instruction.DataSize.ExtendedReal;
                    break;

                // c: byte/word
                case "c":
                    // With an operand-size prefix this picks byte, otherwise word.
                    if (inst.OperandSizeOverridden)
                        operand.Size = X86Instruction.DataSize.Byte;
                    else
                        operand.Size = X86Instruction.DataSize.Word;
                    context.OnWarning("Unfinished operand type 'c'");
                    break;


                // d double word
                case "d":
                    operand.Size = X86Instruction.DataSize.Dword;
                    break;

                // dr dword real
                case "dr":
                    operand.Size = X86Instruction.DataSize.Qword;
                    break;

                // dq xmm reg or memory
                case "dq":
                    operand.Size = X86Instruction.DataSize.DoubleQword;
                    break;

                // er: float for 32 bit operand, double for (1664)
                case "er":
                    operand.Size = X86Instruction.DataSize.ExtendedReal;
                    break;

                // p: segment selector
                case "p":
                    // Type 'p' sets the instruction's displacement size rather than the operand
                    // size, so DecodeDisplacement later reads a 6-byte far pointer.
                    inst.DisplacementSize = X86Instruction.DataSize.Segm16m32;
                    context.OnWarning("Unfinished operand type 'p'");
                    break;

                // pd: packed double
                case "pd":
                    operand.Size = X86Instruction.DataSize.DoubleQword;
                    break;

                // pi: packed integer
                case "pi":
                    operand.Size = X86Instruction.DataSize.Qword;
                    break;

                // ps: packed single precision
                case "ps":
                    operand.Size = X86Instruction.DataSize.DoubleQword;
                    break;

                // q: qword always
                case "q":
                    operand.Size = X86Instruction.DataSize.Qword;
                    break;

                // s: floating point descriptor pseudo 
                case "s":
                    operand.Size = X86Instruction.DataSize.ExtendedReal;
                    context.OnWarning("Unfinished operand type 's'");
                    break;

                case "sd": // scalar double ignoring lower
                    operand.Size = X86Instruction.DataSize.DoubleQword;
                    break;

                // sr: single real
                case "sr":
                    operand.Size = X86Instruction.DataSize.Dword;
                    break;

                // si: single integer
                case "si":
                    operand.Size = X86Instruction.DataSize.Dword;
                    context.OnWarning("Unfinished operand type 'si'");
                    break;


                // ss: packed single precision doubleword
                case "ss":
                    operand.Size = X86Instruction.DataSize.DoubleQword;
                    context.OnWarning("Unfinished operand type 'ss'");
                    break;

                // v: word/dword
                case "v":
                    // The processor mode decides the size from the override flag, so "v" follows
                    // both the mode and any 66 prefix.
                    operand.Size = context.ProcessorMode.OperandSize(inst.OperandSizeOverridden);
                    break;

                // w: word 
                case "w":
                    operand.Size = X86Instruction.DataSize.Word;
                    break;

                // y: dword 
                case "y":
                    operand.Size = X86Instruction.DataSize.Dword;
                    context.OnWarning("Unfinished operand type 'y'");
                    break;

                // z: word (16)/dword (32/64)
                case "z":
                    // With an operand-size prefix this picks word, otherwise dword, whatever the
                    // processor mode.
                    if (inst.OperandSizeOverridden)
                        operand.Size = X86Instruction.DataSize.Word;
                    else
                        operand.Size = X86Instruction.DataSize.Dword;
                    context.OnWarning("Unfinished operand type 'z'");
                    break;

                // An unknown suffix on a multi-character string is logged, but parsing continues
                // with the letter switch below.
                default:
                    if (operandDefinitionText.Length > 1)
                        context.OnError("Unknown operand string {0}", operandDefinitionText);
                    break;
            }

            // at this point, text is something like Eb, Ew, Ms, ...

            switch (operandDefinitionText[0])
            {
                // no further processing for these
                case 'N':
                // These letters keep the size set above and set no format or register.
                case 'R':
                case 'S':
                case 'U':
                case 'X':
                case 'Y':
                    break;

                // A used for call, jmp
                case 'A':
                    // Direct format is set here, but no displacement size is set for this letter.
                    operand.OperandFormat = X86Operand.Format.Direct;
                    // A: direct address: offset of instruction plus immediate
                    break;

                // C: reg
                case 'C':
                    context.OnWarning("operand field 'C' unfinished");
                    break;

                // D;  reg
                case 'D':
                    context.OnWarning("operand field 'D' unfinished");
                    break;

                // E: r/m byte
                case 'E':
                    context.OnWarning("operand field 'E' unfinished");
                    return ProcessModRM(context, operand);

                // F: rFLAGS register
                case 'F':
                    // The flags register is chosen by operation mode, and the format stays Empty.
                    if (context.ProcessorMode.OperationMode == X86ProcessorMode.OperationModes.SixtyFourBit)
                        operand.BaseRegister = X86Register.RFLAGS;
                    else
                        operand.BaseRegister = X86Register.EFLAGS;
                    break;

                // G:  r/m byte or register
                case 'G':
                    // The Reg field, not RM, picks the register, using the size from the suffix;
                    // for "Gv" it comes from the processor mode.
                    operand.OperandFormat = X86Operand.Format.Register;
                    operand.BaseRegister = ObtainRegister(operand.Size, inst.ModRM.Reg);
                    break;

                // I: immediate of operand size
                case 'I':
                    operand.OperandFormat = X86Operand.Format.Immediate;
                    // Records ImmediateSize, although DecodeImmediate itself reads operand.Size to
                    // choose how many bytes to take.
                    inst.ImmediateSize = operand.Size;
                    break;

                // J: immediate of operand size, offset from instruction
                case 'J':
                    operand.OperandFormat = X86Operand.Format.Immediate;
                    // Handled exactly like 'I': the immediate is stored as read, and no target
                    // address is computed from the instruction address.
                    inst.ImmediateSize = operand.Size;
                    break;

                // M: modR/M byte is memory only
                case 'M':
                    context.OnWarning("operand field 'M' unfinished");
                    return ProcessModRM(context, operand);

                // O direct; mo displacement with no modrm
                case 'O':
                    // Type 'O' has no ModR/M byte; a fixed 4-byte displacement is read later by
                    // DecodeDisplacement.
                    operand.OperandFormat = X86Operand.Format.Direct;
                    context.OnWarning("operand field 'O' unfinished");
                    inst.DisplacementSize = X86Instruction.DataSize.Dword;
                    break;

                // P reg; modrm field is mm reg
                case 'P':
                    operand.OperandFormat = X86Operand.Format.Register;
                    operand.BaseRegister = ObtainRegister(operand.Size, inst.ModRM.Reg);
                    break;

                // Q mm r/m
                case 'Q':
                    // 'Q' and 'W' are resolved through the ModR/M addressing, like 'E' and 'M',
                    // and return its result.
                    return ProcessModRM(context, operand);

                // V reg: modrm field is xmm reg
                case 'V':
                    operand.OperandFormat = X86Operand.Format.Register;
                    operand.BaseRegister = ObtainRegister(operand.Size, inst.ModRM.Reg);
                    break;

                // W: r/m is xmm reg
                case 'W':
                    return ProcessModRM(context, operand);

                default:
                    // An unknown letter is logged, but the method still returns true.
                    context.OnError("Unknown operand string {0}", operandDefinitionText);
                    break;
            }

            return true;
        }


        /// <summary>
        /// Try to parse operand as register. One exists, operand type set, else not.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="operandDefinitionText"></param>
        /// <param name="operand"></param>
        /// <returns></returns>
        bool RegisterOperand(X86DecodeContext context, string operandDefinitionText, X86Operand operand)
        {
            // Needed for the operand-size override flag that chooses the register width.
            var inst = context.Instruction;

            // might have extra info like test: eAX/test, so chomp extra
            string register = operandDefinitionText;
            // Keeps only the text before the first '/', so "eAX/test" becomes "eAX".
            if (register.Contains('/'))
                register = register.Substring(0, register.IndexOf('/'));

            // Only three-character names starting with 'r' or 'e' are size-generic. "eAX" becomes
            // "AX" for Word and "EAX" for Dword, and "rAX" becomes "RAX" for Qword. "eAX" with
            // Qword is logged as an error. Names like "AL" or "Gb" pass through unchanged.
            if (register.Length == 3)
            {
                if (register[0] == 'r' || register[0] == 'e')
                {
                    var m = context.ProcessorMode.OperandSize(inst.OperandSizeOverridden);
                    switch (m)
                    {
                        // use r for reg: 64 bit
                        case X86Instruction.DataSize.Word: // use same
                            register = register.Substring(1);
                            break;
                        case X86Instruction.DataSize.Dword: // use e for Extended
                            register = "E" + register.Substring(1);
                            break;
                        case X86Instruction.DataSize.Qword: // use r for regular
                            if (register[0] == 'r')
                                register = "R" + register.Substring(1);
                            else
                                context.OnError("Illegal length general register {0}. Needs 64 bit operand", register);
                            break;
                        default:
                            context.OnError("Unknown register size {0}", operand.Size);
                            break;
                    }
                }
             }
            // one shot: if it is a register, set it and say it is a register
            X86Register reg;
            // The final name is matched against X86Register; an addressing code such as "Eb" is
            // expected not to match, and the caller then treats the text as an operand definition.
            bool parsed = X86Register.TryParse(register, out reg);
            // A null operand means the caller only asked whether the text names a register;
            // nothing is set.
            if (parsed && operand != null)
            {
                operand.BaseRegister = reg;
                operand.OperandFormat = X86Operand.Format.Register;
            }
            return parsed;
        }

        /// <summary>
        /// The Reg field must be 0–7 and the size must be a key of table2_1, otherwise the lookup
        /// throws.
        /// </summary>
        X86Register ObtainRegister(X86Instruction.DataSize size, byte regField)
        {
            return table2_1[size][regField];
        }


        /// <summary>
        /// Resolves an operand addressed through ModR/M. Forms with a SIB byte go to ProcessSIB;
        /// otherwise the 32-bit table applies, where Mod 0–2 addresses memory through the RM
        /// register and Mod 3 names a register. Mod 1 sets a 1-byte displacement and Mod 2 a 4-byte
        /// displacement, which DecodeOpcode reads later.
        /// </summary>
        bool ProcessModRM(X86DecodeContext context, X86Operand operand)
        {
            var inst = context.Instruction;
            var mod = inst.ModRM.Mod;
            var reg = inst.ModRM.Reg;
            var rm = inst.ModRM.RM;

            // HasSIB is true only when ReadModRM consumed a SIB byte.
            if (inst.HasSIB)
            {
                // Mod 0 keeps the plain Indirect format here; ProcessSIB can still switch to a
                // displacement for base 5.
                operand.OperandFormat = X86Operand.Format.Indirect;
                if (mod == 1)
                {
                    inst.DisplacementSize = X86Instruction.DataSize.Byte;
                    operand.OperandFormat = X86Operand.Format.IndirectOffset;
                }
                else if (mod == 2)
                {
                    inst.DisplacementSize = X86Instruction.DataSize.Dword;
                    operand.OperandFormat = X86Operand.Format.IndirectOffset;
                }
                return ProcessSIB(context, operand, mod);
            }
            if (context.ProcessorMode.AddressingMode == X86ProcessorMode.BitMode.Bit32)
            {
                // no sib byte version
                if (mod != 3) // Mod==11 register table operand
                {
                    // For example, ModR/M 0x43 has Mod 1 and RM 3, which gives [EBX + disp8]: base
                    // EBX, IndirectOffset format and a 1-byte displacement.
                    operand.BaseRegister = baseRegisters32[rm];
                    operand.OperandFormat = X86Operand.Format.Indirect;

                    // Mod 0 with RM 5 has no base register; it is a 32-bit absolute address read
                    // as a 4-byte displacement.
                    if (mod == 0 && rm == 5) // direct addressing
                    {
                        operand.BaseRegister = null;
                        inst.DisplacementSize = X86Instruction.DataSize.Dword;
                        operand.OperandFormat = X86Operand.Format.Direct;
                    }
                    if (mod == 1)
                    {
                        inst.DisplacementSize = X86Instruction.DataSize.Byte;
                        operand.OperandFormat = X86Operand.Format.IndirectOffset;
                    }
                    else if (mod == 2)
                    {
                        inst.DisplacementSize = X86Instruction.DataSize.Dword;
                        operand.OperandFormat = X86Operand.Format.IndirectOffset;
                    }
                }
                else // register with size
                {
                    // A register form needs a size to index table2_1; None makes the whole decode
                    // fail.
                    if (operand.Size == X86Instruction.DataSize.None)
                        return false;
                    // For example, "Eb" with ModR/M 0xC1 has Mod 3 and RM 1, which gives CL.
                    operand.BaseRegister = table2_1[operand.Size][rm];
                    operand.OperandFormat = X86Operand.Format.Register;
                }
            }
            else if (context.ProcessorMode.AddressingMode == X86ProcessorMode.BitMode.Bit16)
            {
                context.OnError("16 bit addressing not implemented");
                return false;
            }
            else
            {
                // bad case
                context.OnError("Invalid addressing mode. Only 16 and 32 bit allowed");
            }
            // The branch for an unknown addressing mode logs an error but still reaches this true.
            return true;
        }

        /// <summary>
        /// Fills base, index and scale from the SIB byte. The scale field becomes the multiplier 1
        /// &lt;&lt; scale, which is 1, 2, 4 or 8. For example, SIB 0x88 has scale 2, index 1 and
        /// base 0, which gives [EAX + ECX*4].
        /// </summary>
        bool ProcessSIB(X86DecodeContext context, X86Operand operand, byte mod)
        {
            var inst = context.Instruction;
            var scale = inst.SIB.Scale;
            var index = inst.SIB.Index;
            var baseB = inst.SIB.Base;

            operand.IndexRegister = baseRegisters32[index];
            operand.Scale = 1 << scale;

            operand.BaseRegister = baseRegisters32[baseB];

            // Index value 4 means no index register, so the scale has no effect.
            if (index == 4) // ESP: no index register
                operand.IndexRegister = null;
            // Base value 5 with Mod 0 means no base and a 4-byte displacement. With Mod 1 or 2,
            // EBP stays the base with a 1- or 4-byte displacement.
            if (baseB == 5) // disp32
            {
                operand.OperandFormat = X86Operand.Format.IndirectOffset;
                if (mod == 0)
                {
                    operand.BaseRegister = null;
                    inst.DisplacementSize = X86Instruction.DataSize.Dword;
                }
                else if (mod == 1)
                    inst.DisplacementSize = X86Instruction.DataSize.Byte;
                else if (mod == 2)
                    inst.DisplacementSize = X86Instruction.DataSize.Dword;
            }
            return true;
        }

        /// <summary>
        /// Reads the value through a local copy of DataIndex, so Read2 and Read4 advance only that
        /// copy. Then exactly n bytes are consumed with NextByte, so the stream and
        /// instruction.Data move together. Values are little-endian: bytes 78 56 34 12 read as
        /// 0x12345678. A 1-byte displacement is stored as read, from 0 to 255.
        /// </summary>
        bool DecodeDisplacement(X86DecodeContext context, X86Operand operand)
        {
            int n = 0;
            var instruction = context.Instruction;
            switch (instruction.DisplacementSize)
            {
                case X86Instruction.DataSize.Byte:
                    operand.Value = context.Data.DataByte(0);
                    n = 1;
                    break;
                case X86Instruction.DataSize.Word:
                    var start = (int)context.Data.DataIndex;
                    operand.Value = BitUtils.Read2(context.Data.Data, ref start);
                    n = 2;
                    break;
                case X86Instruction.DataSize.Dword:
                    start = (int)context.Data.DataIndex;
                    operand.Value = BitUtils.Read4(context.Data.Data, ref start);
                    n = 4;
                    break;
                case X86Instruction.DataSize.Segm16m32:
                    // 32-bit offset first, then the 16-bit selector
                    start = (int)context.Data.DataIndex;
                    operand.Value = BitUtils.Read4(context.Data.Data, ref start);
                    // Six bytes are consumed, while Value holds only the first four.
                    n = 6;
                    break;
                default:
                    context.OnError("Illegal displacement size {0}", instruction.DisplacementSize);
                    return false;
            }
            while (n-- > 0)
                instruction.Data.Add(context.Data.NextByte());
            return true;
        }

        /// <summary>
        /// Uses the same peek-then-consume scheme as DecodeDisplacement, but the byte count comes
        /// from operand.Size rather than instruction.ImmediateSize.
        /// </summary>
        bool DecodeImmediate(X86DecodeContext context, X86Operand operand)
        {
            int n = 0;
            var instruction = context.Instruction;
            switch (operand.Size)
            {
                case X86Instruction.DataSize.Byte:
                    operand.Value = context.Data.DataByte(0);
                    n = 1;
                    break;
                case X86Instruction.DataSize.Word:
                    var start = (int)context.Data.DataIndex;
                    operand.Value = BitUtils.Read2(context.Data.Data, ref start);
                    n = 2;
                    break;
                case X86Instruction.DataSize.Dword:
                    start = (int)context.Data.DataIndex;
                    operand.Value = BitUtils.Read4(context.Data.Data, ref start);
                    n = 4;
                    break;
                case X86Instruction.DataSize.Segm16m32:
                    start = (int)context.Data.DataIndex;
                    operand.Value = BitUtils.Read2(context.Data.Data, ref start);
                    operand.Value = BitUtils.Read4(context.Data.Data, ref start);
                    n = 6;
                    break;
                default:
                    context.OnError("Illegal immediate size {0}", operand.Size);
                    return false;
            }
            // Each byte counted above is moved from the stream into instruction.Data, which leaves
            // the stream on the next instruction.
            while (n-- > 0)
                instruction.Data.Add(context.Data.NextByte());
            return true;
        }

    }
}
