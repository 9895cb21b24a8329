/*
 * Checks the X86 instruction decoder on hand-written byte strings, plus one end-to-end run of the
 * OBDAREX self-test. Each case goes through Decode. Decode wraps the hex in a protected-mode
 * context from Obdarex.Context, decodes a single instruction, and the case then asserts the
 * mnemonic, length, prefixes or operand fields. Decoder errors reach a test only through the
 * optional message list. Cases that expect a failure pass that list in and look for a line
 * starting with "ERROR: ".
 */
using System.Collections.Generic;
using System.Linq;
using Dalvolia.Binary.X86;
using Dalvolia.OBDAREX;
using Xunit;

namespace Tests
{
    public class DecoderTests
    {
        [Fact]
        public void SelfTestDecodesEveryTestInstruction()
        {
            // Runs the built program as a child process and keeps every line it prints. Each index
            // below TestData.TestCount must show up as a "Test i:" line, and no line may start
            // with ERROR.
            var lines = Obdarex.Run("-t", "0");
            var count = new TestData().TestCount;
            for (int i = 0; i < count; i++)
                Assert.Contains(lines, l => l.StartsWith("Test " + i + ":"));
            Assert.DoesNotContain(lines, l => l.StartsWith("ERROR"));
        }

        /// <summary>
        /// Decodes the first instruction in hex. A null result means the bytes did not decode. When
        /// messages is null, the decoder's messages go to a throwaway list.
        /// </summary>
        static X86Instruction Decode(string hex, List<string> messages = null)
        {
            var context = Obdarex.Context(hex, messages ?? new List<string>());
            return new X86InstructionDecoder().DecodeInstruction(context);
        }

        [Fact]
        public void GroupOpcodeIsResolvedByModRMExtension()
        {
            // All three use opcode 83 and differ only in the ModRM reg field (bits 5-3): C0 holds
            // 0, E8 holds 5 and F8 holds 7, which select ADD, SUB and CMP. The trailing 04 is the
            // byte immediate.
            Assert.Equal(X86Mnemonic.ADD, Decode("83C004").Mnemonic);
            Assert.Equal(X86Mnemonic.SUB, Decode("83E804").Mnemonic);
            Assert.Equal(X86Mnemonic.CMP, Decode("83F804").Mnemonic);
        }

        [Fact]
        public void MemoryOperandForms()
        {
            // mod 00 without SIB: [ECX]
            var plain = Decode("8B01");
            Assert.Equal(X86Operand.Format.Indirect, plain.SourceOperand.OperandFormat);
            Assert.Equal(X86Register.ECX, plain.SourceOperand.BaseRegister);

            // SIB with a base and disp8: [ESP+4]
            var disp8 = Decode("8B442404");
            // ModRM 44 is mod 01 with rm 100, so a SIB byte and a one-byte displacement follow.
            // SIB 24 means no index and base ESP, giving 1 + 1 + 1 + 1 = 4 bytes.
            Assert.Equal(4, disp8.Length);
            Assert.Equal(X86Register.ESP, disp8.SourceOperand.BaseRegister);
            Assert.Null(disp8.SourceOperand.IndexRegister);
            Assert.Equal(4, disp8.SourceOperand.Value);

            // SIB with no base: [EAX*4+disp32]
            var noBase = Decode("8B048578563412");
            // SIB 85 has scale bits 10 (times 4) and index EAX. Its base field 101 under mod 00
            // means no base register and a 4-byte displacement, read little-endian as 0x12345678,
            // giving 1 + 1 + 1 + 4 = 7 bytes.
            Assert.Equal(7, noBase.Length);
            Assert.Null(noBase.SourceOperand.BaseRegister);
            Assert.Equal(X86Register.EAX, noBase.SourceOperand.IndexRegister);
            Assert.Equal(4, noBase.SourceOperand.Scale);
            Assert.Equal(0x12345678, noBase.SourceOperand.Value);
        }

        [Fact]
        public void PrefixBytes()
        {
            // F3 as a mandatory prefix is part of the opcode, before A4 it is REP
            var movss = Decode("F30F1045F8");
            Assert.Equal(X86Mnemonic.MOVSS, movss.Mnemonic);
            Assert.Empty(movss.Prefixes);
            // F3 0F 10, then ModRM 45 and disp8 F8, make 5 bytes: the F3 counts toward the length
            // but is not listed as a prefix.
            Assert.Equal(5, movss.Length);
            var rep = Decode("F3A4");
            Assert.Equal(X86Mnemonic.MOVSB, rep.Mnemonic);
            Assert.Equal(new[] { X86Instruction.Prefix.REPZ }, rep.Prefixes);

            // 66 shrinks Iz to two bytes
            var word = Decode("66053412");
            // With 66 the immediate of opcode 05 is two bytes (1 + 1 + 2 = 4) and the destination
            // narrows to AX. Without it, 05 takes a 4-byte immediate: 1 + 4 = 5.
            Assert.Equal(4, word.Length);
            Assert.Equal(X86Register.AX, word.DestinationOperand.BaseRegister);
            Assert.Equal(0x1234, word.SourceOperand.Value);
            Assert.Equal(5, Decode("0578563412").Length);
        }

        [Fact]
        public void EnterReadsBothImmediatesSourceFirst()
        {
            // C8 is followed by the 2-byte immediate 0010 and then the 1-byte immediate 02, 4
            // bytes in all. The first value read lands in SourceOperand as 0x10, the second in
            // DestinationOperand as 2.
            var enter = Decode("C8100002");
            Assert.Equal(4, enter.Length);
            Assert.Equal(0x10, enter.SourceOperand.Value);
            Assert.Equal(2, enter.DestinationOperand.Value);
        }

        [Fact]
        public void RegisterNamesAndAddressSize()
        {
            // a constant such as a shift count of 1 is not register number 1
            X86Register register;
            Assert.False(X86Register.TryParse("1", out register));

            var mode = new X86ProcessorMode { OperationMode = X86ProcessorMode.OperationModes.Protected, AddressingMode = X86ProcessorMode.BitMode.Bit16 };
            // In protected mode with 16-bit addressing, and with false passed, the address size
            // comes out as Word.
            Assert.Equal(X86Instruction.DataSize.Word, mode.AddressSize(false));
        }

        [Fact]
        public void BuiltMessageTextKeepsItsBraces()
        {
            var messages = new List<string>();
            // The text holds a format-style placeholder. It must come back exactly as given, only
            // prefixed with "ERROR: ".
            Obdarex.Context("90", messages).OnError("Cannot parse Next {1}");
            Assert.Equal(new[] { "ERROR: Cannot parse Next {1}" }, messages);
        }

        [Fact]
        public void UndecodableBytesGiveNull()
        {
            // LEA needs memory: mod 11 gives no instruction
            Assert.Null(Decode("8DC0"));

            var messages = new List<string>();
            // 0F 04 matches no opcode entry, so the result is null and the failure arrives only
            // through the message list.
            Assert.Null(Decode("0F04", messages));
            Assert.Contains(messages, m => m.StartsWith("ERROR: Cannot match an opcode"));
        }
    }
}
