/*
 * Walks a directory tree, tries to load each file as a PE image, disassembles its code from the
 * image's entry points and gathers statistics about the result. Control runs from Scan to Recurse
 * to ProcessFile, then through ReadPEFile and Disassemble. AddStats then folds each file's
 * FileStats into the shared Totals. Every stage reports progress and errors only through
 * ScanEvent. Exceptions are caught at the file and directory level, so one bad file or folder does
 * not stop the scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalvolia.Binary.FileFormat;
using Dalvolia.Binary.X86;
using Dalvolia.Utils;

namespace Dalvolia.OBDAREX
{
    /// <summary>
    /// Processes files in a directory. 
    /// Typically: gets PE files, disassembles them.
    /// In any part, reports event for client
    /// </summary>
    public class Scanner
    {
        /// <summary>
        /// Records the encoding shape of one decoded instruction and serves as a dictionary key, so
        /// each file can count how often each shape occurs.
        /// </summary>
        public class InstructionStat
        {
            public ulong Prefix;
            public byte OpcodeLength;
            public byte Modifier;
            public byte ImmediateLength, DisplacementLength;
            public X86Mnemonic Mnemonic;
            public int InstructionIndex;

            public InstructionStat(X86Instruction instruction)
            {
                var ins = instruction;
                var def = ins.Definition;

                // Packs the prefix bytes into one ulong with earlier prefixes in higher bytes:
                // prefixes 66h then F3h give 66F3h. Past eight prefixes, the earliest are shifted
                // out.
                foreach (var prefix in ins.Prefixes)
                {
                    byte p = (byte)prefix;
                    Prefix <<= 8;
                    Prefix |= p;
                }
                // Counts opcode bytes as the definition's optional Prefix byte, the optional OF
                // byte, the primary byte that is always counted, and an optional secondary byte; a
                // definition with OF and SecondaryOpcode but no Prefix gives 3.
                if (def.Prefix != null) OpcodeLength += 1;
                if (def.OF != null) OpcodeLength += 1;
                OpcodeLength += 1;
                if (def.SecondaryOpcode != null) OpcodeLength += 1;
                // Bit 1 marks a ModRM byte and bit 2 a SIB byte, so an instruction with both has
                // Modifier 3.
                if (ins.HasModRM) Modifier |= 1;
                if (ins.HasSIB) Modifier |= 2;
                ImmediateLength = (byte)ins.ImmediateSize;
                DisplacementLength = (byte)ins.DisplacementSize;
                Mnemonic = def.Mnenomic;
                InstructionIndex = def.Index;
            }

            /// <summary>
            /// Equality uses every field except Mnemonic.
            /// </summary>
            public override bool Equals(object obj)
            {
                var o = obj as InstructionStat;
                if (o == null) return false;
                return
                   InstructionIndex == o.InstructionIndex &&
                   DisplacementLength == o.DisplacementLength &&
                   ImmediateLength == o.ImmediateLength &&
                   Modifier == o.Modifier &&
                   OpcodeLength == o.OpcodeLength &&
                   Prefix == o.Prefix;
            }

            public override int GetHashCode()
            {
                // The hash combines only fields that Equals compares, so equal stats always hash
                // alike. The int cast keeps just the low 32 bits.
                return (int)(Prefix ^ ((ulong)OpcodeLength << 4) ^ ((ulong)Modifier << 8) ^ ((ulong)ImmediateLength << 16) ^
                    DisplacementLength ^ ((ulong)InstructionIndex));
            }
        }

        /// <summary>
        /// Holds per-file counters. DisassembleTime is in milliseconds from Environment.TickCount,
        /// and InstructionStats maps each instruction shape to its count.
        /// </summary>
        public class FileStats
        {
            public string Filename;
            public long CodeBytesRead;
            public long InstructionsDecoded;
            public long InstructionBytesDecoded;
            public long DisassembleTime;
            public long OverlappedInstructionBytes;
            public long CodeGapBytes;
            public Dictionary<InstructionStat, ulong> InstructionStats = new Dictionary<InstructionStat, ulong>();
        }

        public class TotalStats
        {
            // totals
            public long FilesTouched;
            public long PEFiles;

            public long FileBytes;
            public long PEFileBytes;

            // op stats
            public DateTime StartTime;
            public DateTime EndTime;

            /// <summary>
            /// Reuses FileStats as the running sum over all parsed files; AddStats blanks its
            /// Filename.
            /// </summary>
            public FileStats FileTotals = new FileStats();
        }

        public TotalStats Totals = new TotalStats();

        bool ReadPEFile(string filename, out List<ulong> entryPoints, out PEFormat.BitDepths bitDepth, out List<byte> data, out ulong imageBase, FileStats stats)
        {
            // Every out value gets a default first, so each early return leaves it defined;
            // ProcessFile reads data even on failure.
            entryPoints = new List<ulong>();
            bitDepth = PEFormat.BitDepths.Unknown;
            data = null;
            imageBase = 0;

            try
            {

                var pe = new PEFormat();

                // A file of 10,000,000 bytes or more is first checked with ParseSmall on just its
                // first 10,000,000 bytes, and is rejected if that check fails.
                if (new System.IO.FileInfo(filename).Length >= 10000000)
                {
                    // 10MB or less in memory

                    using (var fin = System.IO.File.OpenRead(filename))
                    {
                        var filedata = new byte[10000010];
                        fin.Read(filedata, 0, 10000000);
                        data = filedata.ToList();
                    }
                    if (!pe.ParseSmall(data))
                        return false;
                }
                data = System.IO.File.ReadAllBytes(filename).ToList();

                // An empty file fails here, with data left as an empty list.
                if (data.Count == 0)
                    return false;

                var parsed = pe.Parse(data);
                stats.Filename = filename;
                if (!parsed)
                    return false;


                bitDepth = pe.BitDepth;
                List<uint> eps;
                // data is replaced here by the code bytes, so on success the caller receives code
                // rather than file contents; the 32-bit entry points are widened to ulong.
                pe.GetCodeAndEntryPoints(out data, out eps);
                foreach (var ep in eps)
                    entryPoints.Add(ep);

                // CodeBytesRead comes from the header's SizeOfCode, not from counting the returned
                // bytes.
                stats.CodeBytesRead = pe.OptionalHeader.SizeOfCode;
                imageBase = pe.OptionalHeader.ImageBase;
            }
            catch (Exception ex)
            {
                // Any exception while parsing becomes a Message event and a plain false result.
                OnScanEvent(ScanEventArgs.Type.Message, null, String.Format("ERROR: Exception {0} parsing file {1}", ex.Message, filename));
                return false;
            }
            return true;
        }


        bool Disassemble(List<byte> binary, PEFormat.BitDepths type, List<ulong> entryPoints, ulong imageBase, FileStats stats)
        {
            // setup decoder
            var dataStream    = new Dalvolia.Binary.ByteStream(binary);
            // The bit depth picks the decoder mode: 32-bit images run in Protected mode and 64-bit
            // images in SixtyFourBit mode. Any other depth is rejected before decoding starts.
            var processorMode = new X86ProcessorMode();
            // keep defaults for 64-bit
            if (type == PEFormat.BitDepths.Depth32)
                processorMode.OperationMode = X86ProcessorMode.OperationModes.Protected;
            else if (type == PEFormat.BitDepths.Depth64)
                processorMode.OperationMode = X86ProcessorMode.OperationModes.SixtyFourBit;
            else
            {
                OnScanEvent(ScanEventArgs.Type.Message, null, "ERROR: unknown image bit depth");
                return false;
            }

            var messager = new Messager();
            var context   = new X86DecodeContext(messager, processorMode, dataStream) { ImageBase = imageBase };
            var dis       = new X86Disassembler(context);

            // start disassembling

            var tick = Environment.TickCount;
            dis.Disassemble(entryPoints);
            var tock = Environment.TickCount;
            stats.DisassembleTime = tock - tick;
            stats.InstructionsDecoded = dis.Instructions.Count;
            stats.InstructionBytesDecoded = dis.Instructions.Sum(s => s.Length);

            int n = dis.Instructions.Count;
            stats.CodeGapBytes = 0;
            stats.OverlappedInstructionBytes = 0;
            // Compares each instruction's end with the next one's start. An instruction at 1000h
            // with length 3 followed by one at 1005h adds a 2-byte gap; followed by one at 1002h
            // it adds 1 overlapped byte. The last instruction has no successor and only feeds the
            // histogram.
            for (int i = 0; i < n; ++i)
            {
                if (i < n - 1)
                {
                    var dif = (int)(dis.Instructions[i + 1].StartAddress - dis.Instructions[i].StartAddress);
                    dif -= dis.Instructions[i].Length;

                    if (dif > 0)
                        stats.CodeGapBytes += dif;
                    if (dif < 0)
                        stats.OverlappedInstructionBytes += -dif;
                }

                var ins = dis.Instructions[i];
                var instructionStat = new InstructionStat(ins);
                // add if missing
                if (!stats.InstructionStats.ContainsKey(instructionStat))
                    stats.InstructionStats.Add(instructionStat, 0);
                stats.InstructionStats[instructionStat]++;
            }
            return true;
        }


        public void Scan(string fileroot)
        {
            // StartTime marks the scan start, and the Start and End events bracket the whole
            // recursive walk.
            Totals.StartTime = DateTime.Now;
            OnScanEvent(ScanEventArgs.Type.Start, null, null);
            Recurse(fileroot);
            OnScanEvent(ScanEventArgs.Type.End, null, null);
        }


        public class ScanEventArgs : EventArgs
        {
            public enum Type { Start, FileBegin, FileDone, FileFailed, Directory, Message, End };
            public Type Reason;
            public FileStats Stats;
            public string Message;
            public string Filename;
        }

        public event EventHandler<ScanEventArgs> ScanEvent;

        protected void OnScanEvent(ScanEventArgs.Type reason, FileStats fileStats, string Message)
        {
            // Copying the delegate to a local means a handler removed between the null check and
            // the call cannot cause a null invocation.
            var tmp = ScanEvent;
            if (tmp != null)
            {
                // This overload carries stats or a message and leaves Filename null; the other
                // overload carries only a filename.
                tmp(this, new ScanEventArgs { Reason = reason, Stats = fileStats, Message = Message });
            }

        }

        protected void OnScanEvent(ScanEventArgs.Type reason, string filename)
        {
            var tmp = ScanEvent;
            if (tmp != null)
            {
                tmp(this, new ScanEventArgs { Reason = reason, Filename = filename });
            }
        }

        void ProcessFile(string filename)
        {
            try
            {
                OnScanEvent(ScanEventArgs.Type.FileBegin, filename);
                PEFormat.BitDepths bitDepth;
                List<byte> data;
                List<ulong> entryPoints;
                var stats = new FileStats();
                ulong imageBase;
                var success = ReadPEFile(filename, out entryPoints, out bitDepth, out data, out imageBase, stats);
                if (success)
                {
                    // data now holds the code bytes from ReadPEFile, so the length added to the
                    // totals is the code size.
                    Disassemble(data, bitDepth, entryPoints, imageBase, stats);
                    ++Totals.PEFiles;
                    AddStats(stats, data.Count);
                }
                else
                {
                    // data may be null if reading threw before it was assigned, or may hold the
                    // whole file or the first-chunk buffer when parsing failed.
                    if (data != null)
                        Totals.FileBytes += data.Count;
                    ++Totals.FilesTouched;
                    OnScanEvent(ScanEventArgs.Type.FileFailed, null, "not PE");
                }
            }
            catch (Exception ex)
            {
                OnScanEvent(ScanEventArgs.Type.Message, null, String.Format("ERROR: File scanning exception {0}", ex.Message));
            }
        }

        void AddStats(FileStats stats, int fileLength)
        {
            var totStats = Totals.FileTotals;
            totStats.CodeBytesRead += stats.CodeBytesRead;
            totStats.CodeGapBytes += stats.CodeGapBytes;
            totStats.DisassembleTime += stats.DisassembleTime;
            totStats.Filename = "";
            totStats.InstructionBytesDecoded += stats.InstructionBytesDecoded;
            totStats.InstructionsDecoded += stats.InstructionsDecoded;
            totStats.OverlappedInstructionBytes += stats.OverlappedInstructionBytes;

            var dict = totStats.InstructionStats;
            // This file's counts are added to the running totals; the first file to show a shape
            // supplies the key object that is kept.
            foreach (var kv in stats.InstructionStats)
            {
                if (!dict.ContainsKey(kv.Key)) dict.Add(kv.Key, kv.Value);
                else dict[kv.Key] += kv.Value;
            }

            // A successful file adds to FilesTouched and to both byte totals; a failed file adds
            // only to FilesTouched and FileBytes, in ProcessFile.
            Totals.FileBytes += fileLength;
            ++Totals.FilesTouched;
            Totals.PEFileBytes += fileLength;
            // FileDone is raised after the totals are updated, so handlers see the merged Totals.
            OnScanEvent(ScanEventArgs.Type.FileDone, stats, null);
        }



        // process the path
        void Recurse(string path)
        {
            try
            {
                OnScanEvent(ScanEventArgs.Type.Directory, path);
                // Files are handled before subdirectories, giving a depth-first walk.
                var files = System.IO.Directory.GetFiles(path);
                foreach (var filename in files)
                    ProcessFile(filename);

                var roots = System.IO.Directory.GetDirectories(path);
                foreach (var root in roots)
                    Recurse(root);

            }
            catch (Exception ex)
            {
                // An exception here ends only this directory's remaining work; the parent's loop
                // goes on with its next subdirectory.
                OnScanEvent(ScanEventArgs.Type.Message, null, String.Format("ERROR: Recurse exception {0}", ex.Message));
            }
        }
    }
}
