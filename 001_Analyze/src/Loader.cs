/*
 * Reads a statistics XML file and reports its contents as a stream of events instead of returning
 * them. Parse raises one File event per child of files, then one Suffix event per child of
 * suffixes, then one TotalStat event per child of Totals/instructionStats, all on the calling
 * thread. Any exception stops parsing and raises a single Error event, and events already raised
 * stand.
 */
using System;
using System.Xml.Linq;

namespace Analyze
{
    class Loader
    {
        /// <summary>
        /// Only the field matching type is set: fileStat for File and instructionStat for
        /// TotalStat; Message carries the file name, suffix, mnemonic or error text.
        /// </summary>
        public class XMLArgs : EventArgs
        {
            public enum Type { File, Suffix, TotalStat, Error }
            public Type type;
            public string Message;
            public InstructionStat instructionStat;
            public FileStat fileStat;
        }

        public event EventHandler<XMLArgs> MessageEvent;

        protected void OnMessage(string message, XMLArgs.Type type, InstructionStat stat = null, FileStat fileStat = null)
        {
           // Copying the delegate first keeps an unsubscription between the null check and the
           // call from causing a NullReferenceException.
           EventHandler<XMLArgs> handler = MessageEvent;
            if (handler != null)
            {
                XMLArgs xmlArgs = new XMLArgs();
                xmlArgs.Message = message;
                xmlArgs.type = type;
                xmlArgs.instructionStat = stat;
                xmlArgs.fileStat = fileStat;
                handler(this, xmlArgs);
            }
        }


        XElement root;
        public void Parse(string XMLFileName)
        {
            try
            {
                root = XElement.Load(XMLFileName);

                XElement filesNode = root.Element("files");
                foreach (XElement element in filesNode.Elements())
                {
                    FileStat stat = new FileStat(element);
                    string name = element.Attribute("Filename").Value;
                    OnMessage(name, XMLArgs.Type.File, null, stat);
                }

                XElement suffixesNode = root.Element("suffixes");
                foreach (XElement element in suffixesNode.Elements())
                {
                    OnMessage(element.Value, XMLArgs.Type.Suffix);
                }

                XElement totalNode = root.Element("Totals");
                XElement statsNode = totalNode.Element("instructionStats");
                foreach (XElement element in statsNode.Elements())
                {
                    string mnemonic = element.Attribute("Mnemonic").Value;
                    OnMessage(mnemonic, XMLArgs.Type.TotalStat, new InstructionStat(element));
                }
            }
            catch (Exception e)
            {
                OnMessage("Exception: " + e.Message, XMLArgs.Type.Error);
            }
        }
    }

}
