/*
 * Loads instruction statistics from a fixed XML file in the working directory, shows them in list
 * controls and writes summaries to CSV files. Load runs Loader.Parse on a BackgroundWorker, and
 * each message it raises is queued to the UI thread, where TallyMessage sorts it into the file,
 * suffix and statistic collections. When the worker completes, Finish logs counts and writes
 * suffixes.csv and files.csv. The four view buttons then regroup the retained stats list by
 * lengths, instruction index or mnemonic and replace the displayed rows. The lengths view writes
 * its own file, and the others save through SaveStats.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;

namespace Analyze
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public class Suffix
        {
            public string SuffixText { get; set; }
            public long Count { get; set; }
        }
        /// <summary>
        /// Load only starts background work, so the collections can be bound after it; they are
        /// field-initialized, and rows added before binding still show once bound.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            Load();

            statBox.ItemsSource = observableStats;
            suffixBox.ItemsSource = observableSuffixes;
            fileBox.ItemsSource = fileStats;
        }

        /// <summary>
        /// Queues the action on the window's dispatcher without waiting, so the parsing thread
        /// never blocks on the UI; queued actions run in order.
        /// </summary>
        private void SendToUIThread(Action action)
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, action);
        }

        ObservableCollection<FileStat> fileStats = new ObservableCollection<FileStat>();
        ObservableCollection<InstructionStat> observableStats = new ObservableCollection<InstructionStat>();
        /// <summary>
        /// Kept alongside observableStats because the view buttons replace the displayed
        /// collection's contents; this list stays the unpacked totals every view is built from.
        /// </summary>
        List<InstructionStat> stats = new List<InstructionStat>();
        /// <summary>
        /// Raw names are kept only to count extensions per suffix.
        /// </summary>
        List<string> filenames = new List<string>();
        ObservableCollection<Suffix> observableSuffixes = new ObservableCollection<Suffix>();
        /// <summary>
        /// Runs on the UI thread for each Loader message. Suffix counting relies on every File
        /// message preceding the Suffix messages, which the order in Parse provides.
        /// </summary>
        private void TallyMessage(Loader.XMLArgs message)
        {
            switch (message.type)
            {
                case Loader.XMLArgs.Type.Error:
                    logBox.Items.Add(message.Message);
                    break;
                case Loader.XMLArgs.Type.File:
                    fileStats.Add(message.fileStat);
                    filenames.Add(message.Message);
                    break;
                case Loader.XMLArgs.Type.Suffix:
                    // Case-insensitive extension match: a suffix ".DLL" counts both "a.dll" and
                    // "b.Dll"; the suffix must include the dot, because GetExtension returns the
                    // extension with one.
                    int count  = filenames.Count((f) => System.IO.Path.GetExtension(f).ToLower() == message.Message.ToLower());
                    observableSuffixes.Add(new Suffix() { SuffixText = message.Message, Count = count});
                    break;
                case Loader.XMLArgs.Type.TotalStat:
                    observableStats.Add(message.instructionStat);
                    stats.Add(message.instructionStat);
                    break;
                default:
                    break;
            }
        }
        BackgroundWorker loader = new BackgroundWorker();
        /// <summary>
        /// Runs on the UI thread when the worker ends, including after Parse has reported an Error,
        /// since Parse catches its own exceptions.
        /// </summary>
        private void Finish(object sender, EventArgs param)
        {
            logBox.Items.Add("File count : " + filenames.Count);
            logBox.Items.Add("Suffix count : " + observableSuffixes.Count);
            logBox.Items.Add("Stat count : " + stats.Count);

            // Sums Count over all totals rows; Enumerable.Sum on longs throws OverflowException
            // rather than wrapping.
            long count = stats.Sum((s) => s.Count);
            logBox.Items.Add("Instruction count : " + count);

            SaveSuffixes();
            SaveFiles();
        }
        /// <summary>
        /// Writes to the current working directory, replacing any earlier file; each row ends with
        /// a trailing comma to match the header.
        /// </summary>
        private void SaveSuffixes()
        {
            string filename = "suffixes.csv";
            StringBuilder suffixes = new StringBuilder("Suffix, Count," + Environment.NewLine);
            foreach (Suffix suffix in observableSuffixes)
            {
                suffixes.Append(string.Format("{0},{1}," + Environment.NewLine, suffix.SuffixText, suffix.Count));
            }
            File.WriteAllText(filename, suffixes.ToString());
            logBox.Items.Add("Suffix file " + filename + " saved");
        }
        private void SaveFiles()
        {
            string filename = "files.csv";
            StringBuilder listing = new StringBuilder("Code bytes, Instruction bytes, Instructions, Filename," + Environment.NewLine);
            foreach (FileStat file in fileStats)
            {
                listing.Append(string.Format("{0},{1},{2},{3}," + Environment.NewLine, file.CodeBytes, file.InstructionBytes, file.Instructions, file.Filename));
            }
            File.WriteAllText(filename, listing.ToString());
            logBox.Items.Add("Files file " + filename + " saved");
        }
        /// <summary>
        /// Shared by the unpacked, index and mnemonic views; columns follow the header order, with
        /// ModifierLength and SIBLength under the Mod byte and SIB byte headings.
        /// </summary>
        private void SaveStats(string filename, List<InstructionStat> stats)
        {
            StringBuilder listing = new StringBuilder("Displacement Length, Immediate Length, Instruction Index, Mnemonic, Mod byte, SIB byte, Opcode Length, Prefix, Prefix Length, Count, " + Environment.NewLine);
            foreach (InstructionStat stat in stats)
            {
                listing.Append(string.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9}," + Environment.NewLine, stat.DisplacementLength, stat.ImmediateLength, stat.InstructionIndex, stat.Mnemonic, stat.ModifierLength, stat.SIBLength, stat.OpcodeLength, stat.Prefix, stat.PrefixLength, stat.Count));
            }
            File.WriteAllText(filename, listing.ToString());
            logBox.Items.Add("Stat file " + filename + " saved");
        }
        /// <summary>
        /// If the file is missing, the worker never starts, so Finish never runs and no CSV is
        /// written.
        /// </summary>
        private void Load()
        {
            string filename = @"Windows7x32Disasm.xml";

            if (! File.Exists(filename))
            {
                MessageBox.Show("Cannot find file " + filename + " in directory " + System.IO.Directory.GetCurrentDirectory());
                return;
            }
            Loader xmlLoader = new Loader();
            // MessageEvent fires on the worker thread inside Parse, so each message is forwarded
            // to the UI thread before it touches collections or controls.
            xmlLoader.MessageEvent += (o, e) =>
            {
                SendToUIThread(() => TallyMessage(e));
            };

            loader.DoWork += (o, e) =>
            {
                xmlLoader.Parse(filename);
            };

            loader.RunWorkerCompleted += Finish;
            loader.RunWorkerAsync();

        }

        /// <summary>
        /// Replaces the rows shown in statBox in place, which keeps the binding; a null filename
        /// skips saving.
        /// </summary>
        private void ViewStats(List<InstructionStat> stats, string filename)
        {
            observableStats.Clear();
            foreach (InstructionStat stat in stats)
            {
                observableStats.Add(stat);
            }

            if (filename != null)
            {
                SaveStats(filename, stats);
            }
        }

        private void unpackedView_Click(object sender, RoutedEventArgs e)
        {
            // To view unpacked
            ViewStats(stats, "UnpackedStats.csv");
        }

        /// <summary>
        /// Merges stats whose six length fields all match and sums their Count: rows with lengths
        /// (1,1,1,0,0,0) and counts 10 and 5 become one row of 15. Tuples are copies, so stats
        /// itself is unchanged.
        /// </summary>
        private void lengthView_Click(object sender, RoutedEventArgs e)
        {
            // To view lengths
            List<Tuple> grouped = new List<Tuple>();
            foreach (InstructionStat stat in stats)
            {
                Tuple tuple = new Tuple();
                tuple.Prefix = stat.PrefixLength;
                tuple.Opcode = stat.OpcodeLength;
                tuple.Modifier = stat.ModifierLength;
                tuple.SIB = stat.SIBLength;
                tuple.Displacement = stat.DisplacementLength;
                tuple.Immediate = stat.ImmediateLength;
                tuple.Count = stat.Count;
                Tuple existing = null;
                // Linear scan of the groups formed so far; because a match is merged rather than
                // added, at most one group can match.
                foreach (Tuple t in grouped)
                {
                    // Groups on prefix, opcode, ModR/M, SIB, displacement and immediate lengths.
                    if (tuple.Immediate == t.Immediate &&
                        tuple.Modifier == t.Modifier &&
                        tuple.SIB == t.SIB &&
                        tuple.Opcode == t.Opcode &&
                        tuple.Prefix == t.Prefix &&
                        tuple.Displacement == t.Displacement
                        )
                        existing = t;
                }
                if (existing == null)
                    grouped.Add(tuple);
                else
                    existing.Count += tuple.Count;
                
            }
            List<InstructionStat> converted = new List<InstructionStat>();
            string filename = "LengthStats.csv";
               
            // This view writes its own CSV here and passes null to ViewStats, so the file is not
            // written again in the SaveStats layout.
            using (StreamWriter outputFile = File.CreateText(filename))
            {
                outputFile.WriteLine("Prefix Length, Opcode Length, ModRM, SIB, Displacement Length, Immediate Length,Count,");
                foreach (Tuple tuple in grouped)
                {
                    InstructionStat stat = new InstructionStat();
                    stat.Count = tuple.Count;
                    stat.DisplacementLength = tuple.Displacement;
                    stat.ImmediateLength = tuple.Immediate;
                    stat.ModifierLength = tuple.Modifier;
                    stat.SIBLength = tuple.SIB;
                    stat.OpcodeLength = tuple.Opcode;
                    stat.PrefixLength = tuple.Prefix;

                    string priorLengths = string.Format("{0},{1},{2},{3},{4},{5}",
                        tuple.Prefix,
                        tuple.Opcode,
                        tuple.Modifier,
                        tuple.SIB,
                        tuple.Displacement,
                        tuple.Immediate);


                    outputFile.WriteLine(priorLengths + "," + stat.Count + ",");

                    // The length key is stored as the Mnemonic, for example "(1,1,1,0,0,0)", since
                    // converted rows have no real mnemonic.
                    stat.Mnemonic = "(" + priorLengths + ")";
                    converted.Add(stat);
                }
            }
            logBox.Items.Add("Stat file " + filename + " saved");

            ViewStats(converted, null);
        }

        /// <summary>
        /// Totals Count per InstructionIndex; each row shows the mnemonic of the last stat with
        /// that index, and all length fields stay 0. Each index rescans the whole list.
        /// </summary>
        private void uniqueIDView_Click(object sender, RoutedEventArgs e)
        {
            // To view totals per instruction index
            HashSet<long> ids = new HashSet<long>();
            foreach (InstructionStat stat in stats)
            {
                ids.Add(stat.InstructionIndex);
            }
            List<InstructionStat> converted = new List<InstructionStat>();
            foreach (long id in ids)
            {
                IEnumerable<InstructionStat> statsWithID = stats.Where((s) => s.InstructionIndex == id);
                InstructionStat total = new InstructionStat();
                foreach (InstructionStat stat in statsWithID)
                {
                    total.InstructionIndex = stat.InstructionIndex;
                    total.Mnemonic = stat.Mnemonic;
                    total.Count += stat.Count;

                }
                converted.Add(total);
            }

            ViewStats(converted, "IDStats.csv");
        }

        /// <summary>
        /// Same totals grouped by mnemonic: stats named "mov" with counts 3 and 4 give one "mov"
        /// row of 7; the lengths and the index stay 0.
        /// </summary>
        private void mnenomicView_Click(object sender, RoutedEventArgs e)
        {
            // To view totals per mnemonic
            HashSet<string> mnemonics = new HashSet<string>();
            foreach (InstructionStat stat in stats)
            {
                mnemonics.Add(stat.Mnemonic);
            }
            List<InstructionStat> converted = new List<InstructionStat>();
            foreach (string mn in mnemonics)
            {
                IEnumerable<InstructionStat> statsWithMnemonic = stats.Where((s) => s.Mnemonic == mn);
                InstructionStat total = new InstructionStat();
                foreach (InstructionStat stat in statsWithMnemonic)
                {
                    total.Mnemonic = stat.Mnemonic;
                    total.Count += stat.Count;

                }
                converted.Add(total);
            }

            ViewStats(converted, "MnemonicStats.csv");
        }

        /// <summary>
        /// Within this window, Tuple names this mutable grouping record rather than System.Tuple;
        /// Count is summed in place during grouping.
        /// </summary>
        private class Tuple
        {
            public long Prefix { get; set; }
            public long Opcode { get; set; }
            public long Modifier { get; set; }
            public long SIB { get; set; }
            public long Displacement { get; set; }
            public long Immediate { get; set; }
            public long Count { get; set; }
        }
    }
}
