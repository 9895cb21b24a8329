/*
 * Writes scanner results as one XML document built up by appending text to the output file, so
 * only one node is held in memory at a time. The constructor starts a fresh file and opens the
 * root and files elements. WriteStatToFile then appends one file element per call. Finish closes
 * the files element, appends totals, suffixes and opcode elements, and closes the root. Calls must
 * follow that order, with Finish called once, or the file is not well-formed XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;

#region

using System.IO;
using System.Xml.Linq;
using Dalvolia.Binary.X86;

#endregion

namespace Dalvolia.OBDAREX
{
    internal sealed class XMLScannerOutput
    {
        /// <summary>
        /// This is the path every write appends to; it is set once in the constructor.
        /// </summary>
        private string outfileName;

        private string rootName = "DalvoliaAssemblyScanner";
        private string filesName = "files";

        /// <summary>
        /// AppendAllText creates the file if needed and appends, so each call adds after what
        /// earlier calls wrote.
        /// </summary>
        private void WriteStringToFile(string message)
        {
            File.AppendAllText(outfileName, message);
        }

        /// <summary>
        /// Create the output XML file
        /// </summary>
        /// <param name="outFileName"></param>
        public XMLScannerOutput(String outFileName)
        {
            outfileName = outFileName;
            // Deleting first makes the appends start from an empty file instead of extending
            // output left by an earlier run.
            if (File.Exists(outFileName))
                File.Delete(outFileName);

            WriteStringToFile("<?xml version=\"1.0\"?>" + Environment.NewLine);
            WriteStringToFile("<" + rootName + ">" + Environment.NewLine);
            WriteStringToFile("  <" + filesName + ">" + Environment.NewLine);
        }

        /// <summary>
        /// Write out statistics to the file as XML
        /// If fileNode passed, add to that and do not write it out
        /// </summary>
        /// <param name="fileStat"></param>
        /// <param name="fileNode"></param>
        public void WriteStatToFile(Scanner.FileStats fileStat, XElement fileNode = null)
        {
            // A null fileNode means a standalone file element is made and written here; a node
            // that is passed in, as WriteTotals does, only receives attributes, and its caller
            // writes it.
            bool writeOut = fileNode == null;

            // write the <file> node if not already part of an outer node
            if (writeOut)
                fileNode = new XElement("file");

            // create a mini shroter name version to make code more readable
            var s = fileStat;

            // sets an attribute in this node to the value, mini function to get code to readable
            Action<string, string> SetVal = (name, val) =>
            {
                // XElement throws when a second attribute of the same name is added, so names set
                // here must not clash with attributes the caller already put on a passed-in node.
                fileNode.Add(new XAttribute(name, val));
            };

            // filename is only written if we are writing out ourselves
            if (writeOut)
                SetVal("Filename", s.Filename);

            SetVal("CodeBytesRead", s.CodeBytesRead.ToString());

            SetVal("CodeGapBytes", s.CodeGapBytes.ToString());
            SetVal("DisassembleTime", s.DisassembleTime.ToString());
            SetVal("InstructionBytesDecoded", s.InstructionBytesDecoded.ToString());
            SetVal("InstructionsDecoded", s.InstructionsDecoded.ToString());

            // Instruction stats are added here only for standalone nodes; WriteTotals adds them to
            // its own node itself.
            if (writeOut)
                FormatInstructionStats(s.InstructionStats, fileNode);

            SetVal("OverlappedInstructionBytes", s.OverlappedInstructionBytes.ToString());


            // Each file element goes on its own line inside the files element that the constructor
            // opened.
            if (writeOut)
                WriteStringToFile(fileNode.ToString() + Environment.NewLine);
        }

        /// <summary>
        /// Call this once, after the last WriteStatToFile; the order of writes here fixes the order
        /// of the elements that follow files.
        /// </summary>
        public void Finish(HashSet<string> suffixes, Scanner.TotalStats totals)
        {
            WriteStringToFile("  </" + filesName + ">" + Environment.NewLine);
            WriteTotals(totals);
            WriteSuffixes(suffixes);
            WriteOpcodeDefinitions();
            WriteStringToFile("</" + rootName + ">" + Environment.NewLine);
        }

        /// <summary>
        /// Write the needed  translation tables from decoding to text
        /// </summary>
        private void WriteOpcodeDefinitions()
        {
            var node = new XElement("opcodes");
            node.Add(new XAttribute("TODO", "Not Implemented"));
            WriteStringToFile(node.ToString());
        }


        private void WriteSuffixes(HashSet<string> suffixes)
        {
            var node = new XElement("suffixes");
            // The Count attribute holds the number of suffixes, followed by one suffix child per
            // entry in set enumeration order.
            node.Add(new XAttribute("Count", suffixes.Count.ToString()));
            foreach (var s in suffixes)
                node.Add(new XElement("suffix", s));
            WriteStringToFile(node.ToString() + Environment.NewLine);
        }

        /// <summary>
        /// Totals combines its own attributes with the per-file attribute set taken from
        /// FileTotals, and then its instruction stats, all written as one element.
        /// </summary>
        private void WriteTotals(Scanner.TotalStats totals)
        {
            var t = totals;
            var total = new XElement("Totals");
            total.Add(new XAttribute("FileBytes", t.FileBytes.ToString()));
            total.Add(new XAttribute("FilesTouched", t.FilesTouched.ToString()));
            WriteStatToFile(t.FileTotals, total);
            total.Add(new XAttribute("PEFileBytes", t.PEFileBytes.ToString()));
            total.Add(new XAttribute("PEFiles", t.PEFiles.ToString()));
            total.Add(new XAttribute("StartTime", t.StartTime.ToString()));
            total.Add(new XAttribute("EndTime", t.EndTime.ToString()));
            // ElapsedTime is EndTime minus StartTime, written as text.
            total.Add(new XAttribute("ElapsedTime", (t.EndTime - t.StartTime).ToString()));
            FormatInstructionStats(t.FileTotals.InstructionStats, total);
            WriteStringToFile(total.ToString() + Environment.NewLine);
        }

        /// <summary>
        /// Adds an instructionStats child to parent whose types attribute is the number of distinct
        /// keys, followed by one stat child per key with its fields and count.
        /// </summary>
        private void FormatInstructionStats(Dictionary<Scanner.InstructionStat, UInt64> stats, XElement parent)
        {
            var node = new XElement("instructionStats");
            parent.Add(node);
            node.Add(new XAttribute("types", stats.Count.ToString()));

            // Write in reverse order, largest to lowest
            foreach (var stat in stats.OrderBy(a => -(long)a.Value))
            {
                // Ordering by the negated count lists the largest first: counts 5, 12 and 3 give
                // keys -5, -12 and -3, so the stats come out 12, 5, 3. Equal counts keep
                // dictionary order because OrderBy is stable.
                var stat2 = new XElement("stat");
                stat2.Add(new XAttribute("DisplacementLength", stat.Key.DisplacementLength.ToString()));
                stat2.Add(new XAttribute("ImmediateLength", stat.Key.ImmediateLength.ToString()));
                stat2.Add(new XAttribute("InstructionIndex", stat.Key.InstructionIndex.ToString()));
                stat2.Add(new XAttribute("Mnemonic", stat.Key.Mnemonic.ToString()));
                stat2.Add(new XAttribute("Modifier", stat.Key.Modifier.ToString()));
                stat2.Add(new XAttribute("OpcodeLength", stat.Key.OpcodeLength.ToString()));
                stat2.Add(new XAttribute("Prefix", stat.Key.Prefix.ToString()));

                stat2.Add(new XAttribute("Count", stat.Value.ToString()));
                node.Add(stat2);
            }
        }
    }
}
