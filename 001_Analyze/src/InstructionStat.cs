/*
 * Holds the byte-length breakdown and occurrence count of one instruction form, parsed from an XML
 * element or filled in directly when MainWindow builds grouped totals.
 */
using System;
using System.Xml.Linq;

namespace Analyze
{
    class InstructionStat
    {
        /// <summary>
        /// Used for aggregated rows: lengths not assigned stay 0, and Prefix and Mnemonic stay null
        /// until set.
        /// </summary>
        public InstructionStat()
        {

        }
        public InstructionStat(XElement element)
        {
            DisplacementLength = long.Parse(element.Attribute("DisplacementLength").Value);
            ImmediateLength = long.Parse(element.Attribute("ImmediateLength").Value);
            InstructionIndex = long.Parse(element.Attribute("InstructionIndex").Value);
            ModifierLength = long.Parse(element.Attribute("Modifier").Value);
            // The Modifier attribute is decoded rather than stored: 0 and 1 pass through, 2 is
            // rejected, and 3 becomes one ModR/M byte plus one SIB byte.
            if (ModifierLength == 2)
                throw new ArgumentOutOfRangeException("SIB found with no ModR/M byte");

            if (ModifierLength == 3)
            {
                ModifierLength = 1;
                SIBLength = 1;
            }
            OpcodeLength = long.Parse(element.Attribute("OpcodeLength").Value);
            long prefixValue = long.Parse(element.Attribute("Prefix").Value);
            if (prefixValue == 0)
            {
                Prefix = "";
            }
            else
            {
                Prefix = string.Format("{0:X}", prefixValue);
            }
            // Byte count taken from the hex digit count, rounded up: 0x66 gives "66", so 1; 0xF366
            // gives 2; zero gives "" and so 0.
            PrefixLength = (Prefix.Length + 1) / 2;
            Count = long.Parse(element.Attribute("Count").Value);
            Mnemonic = element.Attribute("Mnemonic").Value;

        }

        public long DisplacementLength { get; set; }
        public long ImmediateLength { get; set; }
        public long InstructionIndex { get; set; }
        public string Mnemonic { get; set; }
        public long ModifierLength { get; set; }
        public long SIBLength { get; set; }
        public long OpcodeLength { get; set; }
        public string Prefix { get; set; }
        public long PrefixLength { get; set; }
        public long Count { get; set; }
    }
}
