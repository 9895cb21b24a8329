/*
 * Tests PE parsing and disassembly in two ways. The first runs OBDAREX with -p (header dump) or -d
 * (disassembly) on the sample files and matches its printed lines. The second works in-process on
 * images from PEImage.Build patched at fixed header offsets, or on short byte strings disassembled
 * from given entry points. Parse and Disassemble hook a message list up before any work starts, so
 * errors can be asserted as "ERROR: " strings. That list keeps growing across steps unless a test
 * clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dalvolia.Binary.FileFormat;
using Dalvolia.Binary.X86;
using Xunit;

namespace Tests
{
    public class PETests
    {
        [Fact]
        public void DumpListsTheExports()
        {
            var lines = Obdarex.Run("-p", Obdarex.Data("exports.dll"));
            Assert.Contains(" Name            : exports.dll", lines);
            // RVA, ordinal and name as objdump -p lists them
            var exports = lines.SkipWhile(l => !l.StartsWith(" Entry Point")).Skip(1).Take(3).ToList();
            // The three lines after the " Entry Point" heading list the exports in ordinal order
            // 1, 2, 3, not in name order.
            Assert.Equal(new[]
            {
                "    000014D0      0001   Negate",
                "    000014B0      0002   Add",
                "    000014C0      0003   Multiply",
            }, exports);
            // The last non-empty line is the overall result of the dump.
            Assert.Equal("Success", lines.Last(l => l != ""));
        }

        [Fact]
        public void DumpOfAFileThatIsNotPEFails()
        {
            // The CSV reached through data/.. exists but does not begin with the MZ signature. The
            // dump reports the mismatch and ends with "Failed".
            var lines = Obdarex.Run("-p", Obdarex.Data("../OpcodesCSV.csv"));
            Assert.Contains(lines, l => l.StartsWith("ERROR: File signature") && l.EndsWith("='MZ'"));
            Assert.Equal("Failed", lines.Last(l => l != ""));
        }

        [Fact]
        public void DisassemblyFollowsEntryPointJumpsAndJumpTable()
        {
            var lines = Obdarex.Run("-d", Obdarex.Data("sample.exe"));
            // objdump: 4014b0 movl $0x0,0x40d06c (10 bytes), 4014ba jmp 0x401160 (5 bytes)
            var decoded = lines.Where(l => l.StartsWith("Decoded: ")).Take(3).ToList();
            // Addresses print as objdump's address minus 0x400000. The JMP operand is the raw
            // rel32: 0x401160 - (0x4014BA + 5) = -0x35F, shown as FFFFFCA1h. The third line sits
            // at the jump target 1160, so the jump is followed before anything after it is
            // decoded.
            Assert.Equal(new[]
            {
                "Decoded: 000014B0: MOV [40D06Ch],0h",
                "Decoded: 000014BA: JMP FFFFFCA1h",
                "Decoded: 00001160: LEA ECX,[ESP++4h]",
            }, decoded);
            // the switch's jump table at 0x40a044
            foreach (var target in new[] { "000015F0", "000015F8", "00001600", "00001608", "00001610", "00001620", "000015C8", "000015D0" })
                Assert.Contains(lines, l => l.StartsWith(target + ": "));
            Assert.DoesNotContain(lines, l => l.StartsWith("ERROR"));
            // The last three non-empty lines are the run's totals.
            Assert.Equal(new[] { "6583 instructions decoded in 23502 bytes", "1229 decoded splits", "22 undecoded splits" },
                lines.Where(l => l != "").TakeLast(3));
        }

        static PEFormat Parse(List<byte> image, List<string> messages)
        {
            var pe = new PEFormat();
            pe.MessageEvent += (o, e) => messages.Add(e.Message);
            pe.Parse(image);
            return pe;
        }

        [Fact]
        public void HeaderRules()
        {
            var messages = new List<string>();
            var image = PEImage.Build(new byte[] { 0xC3 });
            image[0] = (byte)'X';
            // With the first byte no longer 'M', Parse returns false; this instance has no message
            // subscriber.
            Assert.False(new PEFormat().Parse(image));

            image = PEImage.Build(new byte[] { 0xC3 });
            // e_lfanew is the little-endian dword at 0x3C, so changing its second byte turns 0x80
            // into 0x4080.
            image[0x3D] = 0x40; // e_lfanew 0x4080, past the end
            Parse(image, messages);
            // messages is never cleared here, so each Contains matches any message produced so
            // far.
            Assert.Contains("ERROR: NTStart not valid", messages);

            image = PEImage.Build(new byte[] { 0xC3 });
            // The NT headers start at 0x80, so this overwrites the first byte of their signature.
            image[0x80] = (byte)'X';
            Parse(image, messages);
            Assert.Contains(messages, m => m.StartsWith("ERROR: IMAGE_NT_HEADERS signature"));

            image = PEImage.Build(new byte[] { 0xC3 });
            // The magic word sits after the 4-byte signature and the 20-byte file header, at 0x98;
            // this sets its high byte.
            image[0x99] = 0x02; // PE32+ magic 0x20B
            var pe64 = Parse(image, messages);
            Assert.Equal(PEFormat.BitDepths.Depth64, pe64.BitDepth);
            // its 8-byte ImageBase at 0xB0 reads 0x400000 << 32
            Assert.Equal(0x400000UL << 32, pe64.OptionalHeader.ImageBase);
            // An unpatched image parses as 32-bit.
            Assert.Equal(PEFormat.BitDepths.Depth32, Parse(PEImage.Build(new byte[] { 0xC3 }), messages).BitDepth);
        }

        [Fact]
        public void SectionIsPaddedToItsVirtualSize()
        {
            var image = PEImage.Build(new byte[] { 0xC3 });
            image[0x181] = 0x12; // .text VirtualSize 0x1200, past its 0x200 raw bytes
            image[0xD1] = 0x30;  // SizeOfImage 0x3000
            List<byte> data;
            List<uint> entryPoints;
            Parse(image, new List<string>()).GetCodeAndEntryPoints(out data, out entryPoints);
            // The returned code data spans SizeOfImage, 0x3000 bytes, although .text holds only
            // 0x200 raw bytes in the file.
            Assert.Equal(0x3000, data.Count);
        }

        [Fact]
        public void ExportsAreSortedByOrdinal()
        {
            var pe = Parse(File.ReadAllBytes(Obdarex.Data("exports.dll")).ToList(), new List<string>());
            // the name table is in name order: Add, Multiply, Negate
            Assert.Equal(new[] { "Negate", "Add", "Multiply" }, pe.Exports.Select(e => e.Name));
            // Exports are reordered by ordinal, away from the name-table order.
            Assert.Equal(new uint[] { 1, 2, 3 }, pe.Exports.Select(e => e.Ordinal));
        }

        static X86Disassembler Disassemble(string hex, List<string> messages, params ulong[] entryPoints)
        {
            // Each entry point starts its own decoding path. The disassembler is returned so its
            // Instructions and DecodedSplits can be checked.
            var d = new X86Disassembler(Obdarex.Context(hex, messages));
            d.Disassemble(entryPoints.ToList());
            return d;
        }

        [Fact]
        public void DisassemblerPathRules()
        {
            var messages = new List<string>();
            // call +2 continues at 5 and queues 7; each ret ends its path
            var call = Disassemble("E802000000" + "90" + "C3" + "40" + "C3" + "40", messages, 0);
            // The call at 0 is 5 bytes and targets 5 + 2 = 7. Decoding then runs nop at 5, ret at
            // 6, then inc at 7 and ret at 8. The 40 at 9 is never reached, and only one decoded
            // split is recorded.
            Assert.Equal(new ulong[] { 0, 5, 6, 7, 8 }, call.Instructions.Select(i => i.StartAddress));
            Assert.Single(call.DecodedSplits);

            // a jump back to a decoded address stops
            var loop = Disassemble("90" + "EBFD" + "40", messages, 0);
            // EB FD at 1 is 2 bytes and jumps by -3 from 3 back to 0, which is already decoded.
            // Decoding stops there, and the 40 at 3 is never reached.
            Assert.Equal(new ulong[] { 0, 1 }, loop.Instructions.Select(i => i.StartAddress));

            // an illegal byte ends that path; the other entry point still decodes
            messages.Clear();
            // Entry 0 runs into 0F 04 and stops with an error, while entry 2 still decodes the nop
            // at 2 and the ret at 3. The list was cleared just before, so the error belongs to
            // this run.
            var illegal = Disassemble("0F04" + "90" + "C3", messages, 0, 2);
            Assert.Equal(new ulong[] { 2, 3 }, illegal.Instructions.Select(i => i.StartAddress));
            Assert.Contains(messages, m => m.StartsWith("ERROR: Illegal instruction"));
        }
    }
}
