/*
 * Tests the directory scanner and the report it writes. Scan walks a temporary tree and writes
 * each FileDone result, then the totals at End, through XMLScannerOutput. Load reads the report
 * back through the Analyze Loader as an ordered list of events. The first test checks that what
 * the loader reads agrees with the scanner's own events and totals. The second checks per-file and
 * total counts on a tiny hand-built image. The third feeds the loader a hand-written report
 * holding good and bad stat entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Analyze;
using Dalvolia.OBDAREX;
using Xunit;

namespace Tests
{
    public class ScanTests
    {
        static string NewFolder()
        {
            // A GUID name keeps folders apart between tests and between runs. Nothing here deletes
            // them.
            var path = Path.Combine(Path.GetTempPath(), "obdarex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Scans the tree with the report written as ConsoleScanner writes it.
        /// </summary>
        static Scanner Scan(string tree, string report, List<Scanner.ScanEventArgs> events, List<long> peFilesAtFileDone = null)
        {
            // The scanner runs with the output folder as current directory, the same setting
            // Obdarex.Context makes.
            Directory.SetCurrentDirectory(Obdarex.Folder);
            var scanner = new Scanner();
            var output = new XMLScannerOutput(report);
            var suffixes = new HashSet<string>();
            scanner.ScanEvent += (o, e) =>
            {
                events.Add(e);
                if (e.Reason == Scanner.ScanEventArgs.Type.FileDone)
                {
                    // Extensions are lowercased, so ".DLL" and ".dll" count as one suffix.
                    suffixes.Add(Path.GetExtension(e.Stats.Filename).ToLower());
                    output.WriteStatToFile(e.Stats);
                    // Reading Totals.PEFiles at each FileDone shows whether the count is raised
                    // before the event fires.
                    peFilesAtFileDone?.Add(scanner.Totals.PEFiles);
                }
                if (e.Reason == Scanner.ScanEventArgs.Type.End)
                {
                    // Finish runs only on End, after every FileDone stat has been written, and
                    // EndTime is stamped just before it.
                    scanner.Totals.EndTime = DateTime.Now;
                    output.Finish(suffixes, scanner.Totals);
                }
            };
            scanner.Scan(tree);
            return scanner;
        }

        static List<Loader.XMLArgs> Load(string report)
        {
            var messages = new List<Loader.XMLArgs>();
            var loader = new Loader();
            // Every loader event, errors included, is kept in the order it is raised.
            loader.MessageEvent += (o, e) => messages.Add(e);
            loader.Parse(report);
            return messages;
        }

        [Fact]
        public void ScanWritesTheReportThatAnalyzeLoads()
        {
            var tree = NewFolder();
            File.Copy(Obdarex.Data("sample.exe"), Path.Combine(tree, "sample.exe"));
            File.Copy(Obdarex.Data("exports.dll"), Path.Combine(tree, "exports.dll"));
            File.WriteAllText(Path.Combine(tree, "notes.txt"), "not a PE file");
            Directory.CreateDirectory(Path.Combine(tree, "sub"));
            File.Copy(Obdarex.Data("exports.dll"), Path.Combine(tree, "sub", "COPY.DLL"));
            var report = Path.Combine(NewFolder(), "Windows7x32Disasm.xml");

            var events = new List<Scanner.ScanEventArgs>();
            var scanner = Scan(tree, report, events);
            var messages = Load(report);

            Assert.DoesNotContain(messages, m => m.type == Loader.XMLArgs.Type.Error);
            var done = events.Where(e => e.Reason == Scanner.ScanEventArgs.Type.FileDone).Select(e => e.Stats).ToList();
            var files = messages.Where(m => m.type == Loader.XMLArgs.Type.File).ToList();
            // notes.txt is not PE, so only sample.exe, exports.dll and sub/COPY.DLL reach FileDone
            // and get written.
            Assert.Equal(3, files.Count);
            foreach (var stats in done)
            {
                // Each written file is matched to its stats event by Filename, and its three
                // counts must come back unchanged.
                var file = files.Single(f => f.Message == stats.Filename).fileStat;
                Assert.Equal(stats.InstructionsDecoded, file.Instructions);
                Assert.Equal(stats.InstructionBytesDecoded, file.InstructionBytes);
                Assert.Equal(stats.CodeBytesRead, file.CodeBytes);
            }
            // COPY.DLL lowercases to .dll, so only two suffixes remain.
            Assert.Equal(new[] { ".dll", ".exe" },
                messages.Where(m => m.type == Loader.XMLArgs.Type.Suffix).Select(m => m.Message).OrderBy(s => s));
            // The totals are summed over every TotalStat entry in the report.
            var total = messages.Where(m => m.type == Loader.XMLArgs.Type.TotalStat).Sum(m => m.instructionStat.Count);
            Assert.Equal(done.Sum(s => s.InstructionsDecoded), total);
            Assert.Equal(scanner.Totals.FileTotals.InstructionsDecoded, total);
        }

        [Fact]
        public void ScannerCountingRules()
        {
            // jmp +1; (gap byte); jne +1; mov eax,909090C3h; ret at the jne target, inside the mov;
            // ret: a gap of 1 and of 3 bytes, 4 bytes overlapped, two RETN of one form
            var image = PEImage.Build(new byte[] { 0xEB, 0x01, 0xCC, 0x75, 0x01, 0xB8, 0xC3, 0x90, 0x90, 0x90, 0xC3 }).ToArray();
            // Tracing the code bytes: the jmp at 0 skips the CC at 2 and lands on the jne at 3,
            // which targets 6. Falling through from the jne gives the 5-byte mov at 5..9 and then
            // the ret at 10. The ret at 6 lies inside the mov, giving five instructions in four
            // forms.
            var tree = NewFolder();
            File.WriteAllBytes(Path.Combine(tree, "a.exe"), image);
            File.WriteAllBytes(Path.Combine(tree, "b.exe"), image);
            File.WriteAllText(Path.Combine(tree, "notes.txt"), "hello!");

            var events = new List<Scanner.ScanEventArgs>();
            var peFilesAtFileDone = new List<long>();
            var totals = Scan(tree, Path.Combine(NewFolder(), "report.xml"), events, peFilesAtFileDone).Totals;

            // notes.txt is the only file that fails, and its reason is "not PE".
            var failed = events.Single(e => e.Reason == Scanner.ScanEventArgs.Type.FileFailed);
            Assert.Equal("not PE", failed.Message);
            // All three files are touched, but only the two images count as PE files.
            Assert.Equal(3, totals.FilesTouched);
            Assert.Equal(2, totals.PEFiles);
            // PEFiles is already 1 at the first FileDone and 2 at the second, so it is raised
            // before the event fires.
            Assert.Equal(new long[] { 1, 2 }, peFilesAtFileDone);
            Assert.Equal(2 * 0x2000, totals.PEFileBytes);
            // Each built image is 0x2000 bytes, and FileBytes also counts the 6 bytes of "hello!".
            Assert.Equal(2 * 0x2000 + 6, totals.FileBytes);

            foreach (var stats in events.Where(e => e.Reason == Scanner.ScanEventArgs.Type.FileDone).Select(e => e.Stats))
            {
                Assert.Equal(5, stats.InstructionsDecoded);
                Assert.Equal(4, stats.CodeGapBytes);
                Assert.Equal(4, stats.OverlappedInstructionBytes);
                Assert.Equal(4, stats.InstructionStats.Count);
                Assert.Equal(2UL, stats.InstructionStats.Single(s => s.Key.Mnemonic == Dalvolia.Binary.X86.X86Mnemonic.RETN).Value);
            }
            // Both files decode the same four forms, so the merged totals still hold four. RETN
            // adds up to 2 + 2 = 4 and gap bytes to 4 + 4 = 8.
            Assert.Equal(4, totals.FileTotals.InstructionStats.Count);
            Assert.Equal(4UL, totals.FileTotals.InstructionStats.Single(s => s.Key.Mnemonic == Dalvolia.Binary.X86.X86Mnemonic.RETN).Value);
            Assert.Equal(8, totals.FileTotals.CodeGapBytes);
        }

        static string Report(string extraStat)
        {
            var path = Path.Combine(NewFolder(), "report.xml");
            // The report holds one file, two stat entries plus extraStat, and one suffix.
            File.WriteAllText(path,
                "<DalvoliaAssemblyScanner><files>" +
                "<file Filename=\"a.exe\" CodeBytesRead=\"10\" InstructionsDecoded=\"3\" InstructionBytesDecoded=\"8\" />" +
                "</files><Totals><instructionStats>" +
                "<stat DisplacementLength=\"1\" ImmediateLength=\"0\" InstructionIndex=\"7\" Mnemonic=\"MOV\" Modifier=\"3\" OpcodeLength=\"1\" Prefix=\"0\" Count=\"5\" />" +
                "<stat DisplacementLength=\"0\" ImmediateLength=\"0\" InstructionIndex=\"9\" Mnemonic=\"MOVSD\" Modifier=\"0\" OpcodeLength=\"1\" Prefix=\"62310\" Count=\"1\" />" +
                extraStat +
                "</instructionStats></Totals><suffixes Count=\"1\"><suffix>.exe</suffix></suffixes></DalvoliaAssemblyScanner>");
            return path;
        }

        [Fact]
        public void LoaderRules()
        {
            var stats = Load(Report("")).Where(m => m.type == Loader.XMLArgs.Type.TotalStat).Select(m => m.instructionStat).ToList();
            // Modifier 3 gives both a ModRM length and a SIB length of 1, and Prefix "0" gives an
            // empty prefix of length 0.
            Assert.Equal(1, stats[0].ModifierLength);
            Assert.Equal(1, stats[0].SIBLength);
            Assert.Equal("", stats[0].Prefix);
            Assert.Equal(0, stats[0].PrefixLength);
            // 62310 is 0xF366, read back as the two prefix bytes "F366".
            Assert.Equal("F366", stats[1].Prefix);
            Assert.Equal(2, stats[1].PrefixLength);

            // One bad entry has Modifier 2 and the other lacks Count.
            foreach (var bad in new[]
            {
                "<stat DisplacementLength=\"0\" ImmediateLength=\"0\" InstructionIndex=\"1\" Mnemonic=\"NOP\" Modifier=\"2\" OpcodeLength=\"1\" Prefix=\"0\" Count=\"1\" />",
                "<stat DisplacementLength=\"0\" ImmediateLength=\"0\" InstructionIndex=\"1\" Mnemonic=\"NOP\" Modifier=\"0\" OpcodeLength=\"1\" Prefix=\"0\" />",
            })
            {
                var messages = Load(Report(bad));
                // Each bad report still yields the file, the suffix and both good stats, then one
                // Error, with no TotalStat for the bad entry. Suffix comes before the TotalStat
                // events even though suffixes follow Totals in the XML.
                Assert.Equal(new[] { Loader.XMLArgs.Type.File, Loader.XMLArgs.Type.Suffix, Loader.XMLArgs.Type.TotalStat, Loader.XMLArgs.Type.TotalStat, Loader.XMLArgs.Type.Error },
                    messages.Select(m => m.type));
            }
        }
    }
}
