/*
 * Command-line front end that picks a mode from the first argument and runs it: PE disassembly, a
 * PE export dump, a recursive directory scan, or the internal disassembler tests. For disassembly,
 * the file bytes are parsed as PE and the code bytes and entry points are pulled out. These go,
 * with the image base, into a decode context and an X86Disassembler, whose results are printed to
 * the console. Messages from the PE parser and the decoder are printed through event handlers. Any
 * exception thrown inside the dispatch is caught in Main and printed in red.
 */
using System;
using System.Collections.Generic;
using System.Linq;

#region

using Dalvolia.Binary;
using Dalvolia.Binary.FileFormat;
using Dalvolia.Binary.X86;
using Dalvolia.Utils;

#endregion

namespace Dalvolia.OBDAREX
{
    internal class Program
    {
        static string Version = "0.1";

        /// <summary>
        /// Entry points are offsets into binary, not addresses: the disassembler seeks the byte
        /// stream to each one and skips any that lie past the end of the data. Instructions are
        /// printed twice, once each as they are decoded and once in address order after decoding
        /// ends.
        /// </summary>
        private static void Disassemble(List<byte> binary, PEFormat.BitDepths type, List<ulong> entryPoints, ulong imageBase)
        {
            var ops = new ByteStream(binary, 0);
            var proc = new X86ProcessorMode();
            // 32-bit images decode in protected mode and 64-bit images in sixty-four-bit mode.
            if (type == PEFormat.BitDepths.Depth32)
                proc.OperationMode = X86ProcessorMode.OperationModes.Protected;
            else if (type == PEFormat.BitDepths.Depth64)
                proc.OperationMode = X86ProcessorMode.OperationModes.SixtyFourBit;
            else
            {
                Console.WriteLine("ERROR: unknown image bit depth");
                // Environment.Exit ends the process here, so no context is ever built with an
                // unset operation mode.
                Environment.Exit(-4);
            }

            var messager = new Messager();
            messager.MessageEvent +=
                (o, e) => { Console.WriteLine(e.Message); };
            // ImageBase is needed for jump tables: the disassembler subtracts it from the table
            // address and from each table entry to turn them into offsets within binary. Example:
            // with image base 0x400000, a table at 0x404D89 is read from offset 0x4D89.
            var context = new X86DecodeContext(messager, proc, ops) {ImageBase = imageBase};
            var d = new X86Disassembler(context);
            // This fires in decoding order, which follows control flow from each entry point and
            // so is not sorted by address.
            d.InstructionDecoded += (o, e) =>
            {
                Console.WriteLine("Decoded: {0:X8}: {1}", e.Instruction.StartAddress, e.Instruction);
            };

            // This runs every entry point to completion; afterwards d.Instructions is sorted by
            // StartAddress, which the listing below relies on.
            d.Disassemble(entryPoints);

            // write out instructions 

            foreach (var i in d.Instructions)
                Console.WriteLine("{0:X8}: {1}", i.StartAddress, i);

            // The byte count sums instruction lengths. Decoding only avoids repeating a start
            // address, so bytes shared by overlapping instructions are counted once per
            // instruction. Example: three instructions of lengths 2, 5 and 1 print "3 instructions
            // decoded in 8 bytes".
            Console.WriteLine("{0} instructions decoded in {1} bytes", d.Instructions.Count,
                              d.Instructions.Sum(ins => ins.Length));
            // Decoded splits are jumps or calls whose target was queued, including jump tables;
            // undecoded splits are jumps through other operand forms whose target was not
            // followed.
            Console.WriteLine("{0} decoded splits", d.DecodedSplits.Count);
            Console.WriteLine("{0} undecoded splits", d.UndecodedSplits.Count);
        }

        /// <summary>
        /// A parse failure is reported and returns without disassembling.
        /// </summary>
        private static void DisassemblePE(List<byte> fileImage)
        {
            var pe = new PEFormat();
            pe.MessageEvent += (o, e) => { Console.WriteLine(e.Message); };
            var ret = pe.Parse(fileImage); // PE format, open 
            if (!ret)
            {
                Console.WriteLine("Parsing PE Failed");
                return;
            }
            // extract all code segments, possible entry points
            List<byte> codeSegs;
            List<uint> entryPoints;
            // codeSegs receives the code bytes and entryPoints the starts that Disassemble then
            // uses as offsets into codeSegs.
            pe.GetCodeAndEntryPoints(out codeSegs, out entryPoints);
            // Each 32-bit entry point is widened into the ulong list that Disassemble takes.
            var ents = new List<ulong>();
            foreach (var ep in entryPoints)
                ents.Add(ep);

            // disassemble
            Disassemble(codeSegs, pe.BitDepth, ents, pe.OptionalHeader.ImageBase);
        }


        private static void Usage()
        {
            // GetCommandLineArgs puts the program name first, so args[0] names the executable in
            // the usage line.
            var args = Environment.GetCommandLineArgs();
            Console.WriteLine("{0} option", args[0]);
            Console.WriteLine("   where option is:");
            Console.WriteLine("   -t n    : test internal disassembler, ");
            Console.WriteLine("           : n=0 test all, n>0  test 1...n, n<0 test -n only.");
            Console.WriteLine("   -te n   : same as -t, show errors only");
            Console.WriteLine("   -p file : do a PE dump on the file");
            Console.WriteLine("   -d file : disassemble file, using main and exports as entry points");
            Console.WriteLine("   -s dir  : outfile: scan all files recursively from dir,");
            Console.WriteLine("           : disassemble all, gather stats, save in outfile");
            Console.WriteLine("Version {0}, Copyright Jane Doe, July 2010, www.janedoe.example", Version);
        }


        /// <summary>
        /// Prints the export directory header fields in hex, then one line per export with its RVA,
        /// ordinal and name; a parse failure prints Failed and stops.
        /// </summary>
        private static void DumpPE(List<byte> fileImage)
        {
            var peFormat = new PEFormat();
            peFormat.MessageEvent += (o, e) => { Console.WriteLine(e.Message); };
            var ret = peFormat.Parse(fileImage); // PE format, open 
            if (!ret)
            {
                Console.WriteLine("Failed");
                return;
            }
            // write export table
            Console.WriteLine("Exports table");
            var edir = peFormat.ExportDirectory;
            Console.WriteLine(" Name            : {0}", edir.Name);
            Console.WriteLine(" Characteristics : {0:X8}", edir.Characteristics);
            Console.WriteLine(" TimeDateStamp   : {0:X8}", edir.TimeStamp);
            Console.WriteLine(" OrdinalBase     : {0:X8}", edir.Base);
            Console.WriteLine(" # of functions  : {0:X8}", edir.NumberOfFunctions);
            Console.WriteLine(" # of names      : {0:X8}", edir.NumberOfNames);
            Console.WriteLine();
            Console.WriteLine(" Entry Point   Ordinal   Name");
            foreach (var ex in peFormat.Exports)
                Console.WriteLine("    {0:X8}      {1:X4}   {2}", ex.AddressRVA, ex.Ordinal, ex.Name);
            Console.WriteLine("Success");
        }

        private static void ScanFiles(string pathName, string outfile)
        {
            var s = new ConsoleScanner();
            s.Scan(pathName, outfile);
        }

        /// <summary>
        /// Returns null after printing a message when the file does not exist; otherwise returns
        /// the whole file as a byte list.
        /// </summary>
        private static List<byte> ReadFile(string filename)
        {
            // open file
            if (!System.IO.File.Exists(filename))
            {
                Console.WriteLine("Missing file {0}", filename);
                return null;
            }
            return System.IO.File.ReadAllBytes(filename).ToList();
        }

        private static void Main(string[] args)
        {
            // With no arguments, usage is shown and the process exits with -1 before args[0] is
            // read.
            if (args.Length < 1)
            {
                Usage();
                Environment.Exit(-1);
            }

            try
            {
                // Lower-casing makes options case-insensitive, so -D works like -d.
                var arg = args[0].ToLower();
                switch (arg)
                {
                    case "-d":
                        // Exactly one argument must follow the option; fewer or more print an
                        // error and exit with -1.
                        if (args.Length == 2)
                        {
                            Console.WriteLine("Disassembly of file {0}", args[1]);
                            DisassemblePE(ReadFile(args[1]));
                        }
                        else
                        {
                            Console.WriteLine("ERROR: Disassemble option needs only a filename after {0}", arg);
                            Environment.Exit(-1);
                        }
                        break;
                    case "-p":
                        if (args.Length == 2)
                        {
                            Console.WriteLine("Dump of file {0}", args[1]);
                            DumpPE(ReadFile(args[1]));
                        }
                        else
                        {
                            Console.WriteLine("ERROR: Disassemble option needs only a filename after {0}", arg);
                            Environment.Exit(-1);
                        }
                        break;
                    case "-s":
                        if (args.Length == 3)
                        {
                            Console.WriteLine("Scan of directory {0}", args[1]);
                            ScanFiles(args[1], args[2]);
                        }
                        else
                        {
                            Console.WriteLine(
                                "ERROR: Scan option needs a directory name and an output name after {0}", arg);
                            Environment.Exit(-1);
                        }
                        break;
                    case "-t":
                    case "-te":
                        // TryParse overwrites k, so the -1 is never used; a non-numeric count runs
                        // no test and prints nothing.
                        int k = -1;
                        if (int.TryParse(args[1], out k))
                        {
                            var dt = new ConsoleDisassemblerTester();
                            // The option is read again from args to tell -te, the errors-only
                            // variant, from -t.
                            var errorsonly = args[0].ToLower() == "-te";
                            dt.Test(k, errorsonly);
                        }

                        break;
                    default:
                        Usage();
                        Environment.Exit(-1);
                        break;
                }
            }
            catch (Exception ex)
            {
                // The console colour is saved and restored so only the fatal message is red.
                // Because the exception is handled here, Main returns normally afterwards.
                var saveCol = Console.ForegroundColor;
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine();
                Console.WriteLine("Fatal exception: {0} {1}", ex.GetType(), ex.Message);
                Console.ForegroundColor = saveCol;
            }
        }
    }
}
