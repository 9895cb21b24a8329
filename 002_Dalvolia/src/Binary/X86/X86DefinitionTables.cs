using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Dalvolia.Utils;

namespace Dalvolia.Binary.X86
{
    /// <summary>
    /// Encodes the X86 opcode tables.
    /// </summary>
    public class X86DefinitionTables
    {
        /// <summary>
        /// All instruction definitions
        /// </summary>
        public List<X86InstructionDefinition> Definitions { get; set; }

        /// <summary>
        /// AddOpcode checks each dash-separated CPU name against this list after trimming. An
        /// unknown name is only reported, and the definition is still added.
        /// </summary>
        readonly string[] CPUs =
        {
            "8086", "80186", "80286", "80386", "80486",
            "Pentium I", "Pentium II", "Pentium with MMX",
            "Pentium Pro", "Pentium III", "Pentium 4",
            "Core 2", "Core i7",
            "Itanium",
        };

        IMessager Messager;


        /// <summary>
        /// Static, so these count every ParseTable and TableEntry built by any instance. Nothing
        /// resets them.
        /// </summary>
        static int tableCount = 0;
        static int entryCount = 0;

        // a tree structure
        // each entry has either Definitions, or a Table but not both
        class TableEntry
        {
            /// <summary>
            /// Set on a leaf. MatchOpcode stops at the first entry that has Definitions, so a Table
            /// beside it is never reached.
            /// </summary>
            public List<X86InstructionDefinition> Definitions;
            public ParseTable Table;

            public TableEntry() { entryCount++;  }
        }

        // entries 0-255, each may be null
        class ParseTable
        {
            /// <summary>
            /// Pre-filled with 256 nulls so any byte value can be indexed without growing the list.
            /// </summary>
            private List<TableEntry> Table = new List<TableEntry>();

            public ParseTable()
            {
                tableCount++;
                for (int i = 0; i < 256; i++)
                    Table.Add(null);
            }
            public TableEntry this[int index]
            {
                // Masking folds any int into 0-255, e.g. 0x1C0 reads slot 0xC0 and -1 reads slot
                // 255.
                get { return Table[index & 255]; }
                set { Table[index & 255] = value; }
            }
        }


        // indexed by first opcode byte
        private TableEntry rootEntry = new TableEntry();

        /// <summary>
        /// Which table features to support
        /// </summary>
        private X86ProcessorMode ProcessorMode { get; set; }


        /// <summary>
        /// Make using messager for error, and the processor mode.
        /// </summary>
        /// <param name="messager"></param>
        public X86DefinitionTables(IMessager messager, X86ProcessorMode mode)
        {
            Messager = messager;
            ProcessorMode = mode;
            Initialize();
        }

        /// <summary>
        /// Try to match opcode at current position in context.
        ///  Phase 1 match me. Phase two gets matching opcode object from table
        /// </summary>
        /// <param name="context">external information</param>
        public X86InstructionDefinition MatchOpcode(X86DecodeContext context)
        {
            // find longest matching entry
            var entry = rootEntry;
            // Bytes are only peeked here. The loop stops at the first leaf, at a missing slot, or
            // when the data runs out.
            int startPos = 0;
            int endPos = context.Data.BytesLeft;

            while (entry != null && entry.Definitions == null && startPos < endPos)
                entry = entry.Table[context.Data.DataByte(startPos++)];

            if (entry == null)
                return null;

            // Data ended or stopped on a branch node before reaching any definitions.
            if (entry.Definitions == null)
                return null;

            // OpcodeLength counts only prefix, 0F, primary and secondary bytes, not the ModRM
            // level of the tree. So for 0F xx with a ModRM split, three levels are walked but two
            // bytes are consumed, leaving ModRM for operand decoding.
            var found = entry.Definitions[0];

            // consume all opcode bytes in match
            for (int i = found.OpcodeLength; i > 0; i--)
                context.Instruction.Data.Add(context.Data.NextByte());


            // warn if multiple - likely a problem
            if (entry.Definitions.Count > 1)
            {
                var sb = new StringBuilder("Multiple matches: ");
                foreach (var match in entry.Definitions)
                    sb.Append(match.Mnenomic + " ");
                context.OnWarning(sb.ToString());
            }
            // The first definition wins, and definitions are appended in CSV line order.
            return entry.Definitions[0];
        }


        // associate opcode into parse table
        private void AddOpcode(X86InstructionDefinition opcode)
        {
            // A range such as "80386 - Core i7" splits into "80386 " and " Core i7", hence the
            // Trim below.
            var cpus = opcode.Cpus.Split('-');
            foreach (var cpu in cpus)
                if (! CPUs.Contains(cpu.Trim()))
                    Messager.OnError("Unknown CPU type " + cpu);

            AddOpcodeToParseTable(opcode);
            return;
        }

        /// <summary>
        /// Clean up operand fields, eg remove bound on some fields
        /// ex IMUL pDdh	BOUND	dh/b	
        /// </summary>
        /// <returns></returns>
        private string CleanOperand(string op)
        {
            // Keeps the text before the first '/', e.g. "dh/b" becomes "dh".
            if (op.Contains('/'))
                return op.Substring(0, op.IndexOf('/'));
            return op;
        }


        // parse a single CVS mnemonic line
        private void AddOpcodeDefinition(string[] words)
        {
            // Twenty columns are expected. This only reports a mismatch, and parsing continues.
            if (words.Length != 20)
                Messager.OnError("Opcode definition missing fields");
            var o = new X86InstructionDefinition();

            // Columns: 1 mnemonic, 2 prefix, 3 0F, 4 primary, 5 secondary, 6 extension, 7 Mod3
            // Y/N, 8 RM, 9 dst, 10 src, 11 op3, 12 ring, 13 REX, 14 next, 15 lockable, 16 cpus, 17
            // feature set, 18 op modes, 19 documented.
            int index = 1; // 0 is a header
            try
            {
                // local functions
                // left byte can be various forms, so try, return null if not found
                Func<string,byte?> readB =
                    (string errMsg) =>
                    {

                        try
                        {
                            // The index advances even for an empty field, keeping later columns
                            // aligned. An empty field yields null without an error.
                            if (!string.IsNullOrEmpty(words[index++]))
                                return byte.Parse(words[index - 1], System.Globalization.NumberStyles.AllowHexSpecifier);
                        }
                        catch (FormatException)
                        {
                            Messager.OnError("Cannot parse " + errMsg + " byte " + words[index - 1] + " for opcode " + words[1]);
                        }
                        return null;
                    };

                o.Mnenomic = (X86Mnemonic)Enum.Parse(typeof(X86Mnemonic), words[index++]);
                o.Prefix = readB("Prefix");
                o.OF = readB("0F");
                o.PrimaryOpcode = readB("PrimaryOpcode");
                o.SecondaryOpcode = readB("SecondaryOpcode");

                o.Extension = readB("Extension");

                // Any value other than Y or N leaves Mod3 null, meaning no restriction on the mod
                // bits.
                string mod3 = words[index++];
                if (mod3 == "Y")
                    o.Mod3 = true;
                else if (mod3 == "N")
                    o.Mod3 = false;
                o.RM = readB("RM");

                o.Dst = words[index++];
                o.Src = words[index++];
                o.Op3 = words[index++];
                string ring = words[index++];
                // "f" is stored as Int32.MinValue. A failed parse leaves Ring at 0.
                if (ring == "f")
                    o.Ring = Int32.MinValue;
                else if (!Int32.TryParse(ring, out o.Ring))
                    Messager.OnError("Cannot parse ring 0-3 " + words[index - 1] + " for opcode " + o.Mnenomic);
                o.REX = readB("REX");

                int next = 0;
                if (!Int32.TryParse(words[index++], out next))
                    Messager.OnError("Cannot parse Next " + words[index - 1]); // jump or normal flow 
                // -1 Jump, 0 Return, 1 Normal, 2 Split. Any other value leaves Next as Unknown. A
                // failed parse leaves next at 0, which maps to Return.
                switch (next)
                {
                    case -1:
                        o.Next = X86InstructionDefinition.BranchType.Jump;
                        break;
                    case 0:
                        o.Next = X86InstructionDefinition.BranchType.Return;
                        break;
                    case 1:
                        o.Next = X86InstructionDefinition.BranchType.Normal;
                        break;
                    case 2:
                        o.Next = X86InstructionDefinition.BranchType.Split;
                        break;
                    default:
                        Messager.OnError("Invalid next field {0} in instruction definition", next);
                        break;
                }

                // Only "true" in any case sets the flag.
                o.Lockable = words[index++].ToLower() == "true";

                o.Cpus = words[index++];
                o.FeatureSet = words[index++];
                o.OpModes = words[index++];

                // An empty field counts as documented. Only text starting with "undoc" clears it.
                o.IsDocumented = !words[index++].ToLower().StartsWith("undoc");

                // Extension, RM and Mod3 add nothing, because they select ModRM bits. Prefix, 0F,
                // primary and secondary give 4.
                o.OpcodeLength = 1;
                if (o.SecondaryOpcode != null) o.OpcodeLength++;
                if (o.OF != null) o.OpcodeLength++;
                if (o.Prefix != null) o.OpcodeLength++;

                o.Src = CleanOperand(o.Src);
                o.Dst = CleanOperand(o.Dst);
                o.Op3 = CleanOperand(o.Op3);

                AddOpcode(o);
            }
            catch (FormatException)
            {
                Messager.OnError("Cannot parse instruction " + words[1]);
            }
        }


        private void AddOpcodeToParseTable(X86InstructionDefinition opcode)
        {
            // Entries with exactly this CPU text get no Index and are kept out of both Definitions
            // and the tree.
            if (opcode.Cpus == "8086 - 8086") return;

            // Index equals the position in Definitions.
            opcode.Index = Definitions.Count;
            Definitions.Add(opcode);

            // prefix OF? opcode  
            List<byte> data = new List<byte>();

            // if opcode has an extension, map all in given range
            Action<byte?> add = (b) => { if (b != null) data.Add(b.Value); };
            // Tree path order is prefix, 0F, primary, secondary. PrimaryOpcode must be present for
            // .Value.
            add(opcode.Prefix);
            add(opcode.OF);
            data.Add(opcode.PrimaryOpcode.Value);
            add(opcode.SecondaryOpcode);
                

            // find where this goes
            var place = rootEntry;
            foreach (var i in data)
            {
                // missing so create
                if (place.Table == null)
                    place.Table = new ParseTable();
                if (place.Table[i] == null)
                    place.Table[i] = new TableEntry();

                // Reached a node that already has definitions. This is reported, but insertion
                // continues, so an identical byte sequence ends up as a second entry in the same
                // list.
                if (place.Table[i].Definitions != null && place.Table[i].Definitions.Count>0)
                    Messager.OnError("Opcode table collision {0} and {1}", 
                        opcode, place.Table[i].Definitions[0]); // bad already installed
                place = place.Table[i];
            }

            // allow multiple entries
            // place now contains the table entry
            bool mapMultiple = opcode.Extension != null || opcode.Mod3 != null || opcode.RM != null;
            // Without ModRM constraints, the definition becomes a leaf at the last path byte.
            if (!mapMultiple)
            {
                // normal case
                if (place.Table != null)
                    Messager.OnError("Opcode table split while inserting {0}", opcode);
                if (place.Definitions == null)
                    place.Definitions = new List<X86InstructionDefinition>();
                place.Definitions.Add(opcode);
                return;
            }

            // here have a special case - insert in all sub cases
            // like extensions - no REX with ModRM, etc
            // ModR/M
            if (place.Table == null)
                place.Table =  new ParseTable();
            // One more level keyed by the whole ModRM byte. Every byte value meeting the
            // constraints gets the definition.
            var pt = place.Table;

            // adding for all extensions and mod r/m combinations 
            // ModRM has 3 sections, reg, rm, and mod
            // o.Extension and o.RM and o.Mod3 set

            int rmmask = 7;    // only use this many bits of table
            int regmask = 7 << 3;    // only use this many bits of table
            int modmask = 3 << 6;   // only this many bits of table

            // Example: Extension 2 alone fills 32 slots (0x10-17, 0x50-57, 0x90-97, 0xD0-D7).
            // Adding Mod3 Y leaves only 0xD0-D7.
            for(int i=0;i<256;i++)
            {
                // for each entry, check each for extension used and match, otherwise ignore
                // example STR E0Z010104 and LTR E0Z011104 have 001 and STR 
                
                // bits 3-5 reused, careful on PEXTRW, PINSRW in range E Cx

                // now check if we want to add these entries for this
                if (opcode.Extension != null && ((i & regmask)>>3) != opcode.Extension.Value)
                    continue;
                // Y keeps only mod 11 (0xC0-0xFF), N keeps the rest, and null keeps both.
                if (opcode.Mod3 == true && (i & modmask) != modmask)
                    continue;
                if (opcode.Mod3 == false && (i & modmask) == modmask)
                    continue;
                if (opcode.RM != null && (i & rmmask) != opcode.RM)
                    continue;

                // now place for this code - lots of redirections coming!
                if (pt[i] == null)
                    pt[i] = new TableEntry();
                // Reported but still added, so the slot would hold both definitions and a table.
                if (pt[i].Table != null)
                    Messager.OnError("Opcode table split while inserting ModRM part for {0}", opcode);
                if (pt[i].Definitions == null)
                    pt[i].Definitions = new List<X86InstructionDefinition>();
                pt[i].Definitions.Add(opcode);
            }
        }



        // read all opcode info and initialize tables
        private void Initialize()
        {
            // load table from file
            var path = "OpcodesCSV.csv";
            // Relative to the working directory, not the assembly location.
            if (!System.IO.File.Exists(path))
                throw new FileNotFoundException(path);
            var lines = System.IO.File.ReadAllLines(path);

            Definitions = new List<X86InstructionDefinition>();
            foreach (var line in lines)
            {
                if (String.IsNullOrEmpty(line))
                    continue;
                var words = line.Split(',');
                if (words.Length == 0) continue;
                // Lines whose first field starts with // or a double quote are skipped.
                if (words[0].StartsWith("//") || words[0].StartsWith("\""))
                    continue;
               
                AddOpcodeDefinition(words);
            }
        }
    }
}
