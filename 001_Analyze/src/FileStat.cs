/*
 * Holds one file's totals parsed from an XML element; Loader builds one per file entry and
 * MainWindow lists and saves them.
 */
using System;
using System.Xml.Linq;

namespace Analyze
{
    class FileStat
    {
        /// <summary>
        /// A missing attribute or a non-numeric count throws here, and Loader reports that as an
        /// Error message.
        /// </summary>
        public FileStat(XElement element)
        {
            Filename = element.Attribute("Filename").Value;
            CodeBytes = long.Parse(element.Attribute("CodeBytesRead").Value);
            Instructions = long.Parse(element.Attribute("InstructionsDecoded").Value);
            InstructionBytes = long.Parse(element.Attribute("InstructionBytesDecoded").Value);

        }

        public string Filename { get; set; }
        public long CodeBytes { get; set; }
        public long Instructions { get; set; }
        public long InstructionBytes { get; set; }
    }
}
