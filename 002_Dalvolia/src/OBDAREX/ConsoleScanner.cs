/*
 * Drives a Scanner over a directory tree, draws its progress in a fixed text-console layout and
 * writes per-file stats to an XMLScannerOutput. Scan creates the output and attaches ScanEvent,
 * which sends each event reason to its own drawing routine. Start clears the screen and draws the
 * boxes. FileBegin and FileFailed show a file line, Directory scrolls a path, and FileDone redraws
 * the stats panels and writes the file's XML record. End finishes the XML with the file extensions
 * gathered in suffixes and the scanner totals. Every position assumes the 80-by-70 window set in
 * Start.
 */
namespace Dalvolia.OBDAREX
{
    using System;
    using System.IO;
    using System.Collections.Generic;

    /// <summary>
    /// Simple console program to test directories of files, for detecting possibly packed PE objects
    /// </summary>
    sealed class ConsoleScanner {
        public void Scan(string startPath, string outFileName) {
            // xmlOutput must exist before scanning begins, because FileUpdate and End write to it.
            xmlOutput = new XMLScannerOutput(outFileName);
            // Attached before scanner.Scan so events raised during the scan, including Start,
            // reach the handler.
            scanner.ScanEvent += ScanEvent;
            scanner.Scan(startPath);

        }


        void ShowFileList(Scanner.ScanEventArgs args) {
           
            // A failed file is written in red at a fixed spot, row 50, without scrolling, so the
            // next message written there overwrites it.
            if (args.Reason == Scanner.ScanEventArgs.Type.FileFailed)
            {
                WriteC(1, 50, ConsoleColor.Red, args.Message);

                return;
            }
            
            var message = "        " + args.Filename + " " + args.Message;
            if (message.Length > 70)
            {
                // Long lines keep their two ends around a "....." marker. For a 90-character line:
                // extra = 20 + 5 = 25, each side keeps (90 - 25) / 2 = 32 characters, giving 32 +
                // 5 + 32 = 69.
                var extra = message.Length - 70;
                extra += 5; // for min added chars
                var lenLeft = (message.Length - extra) / 2;
                var lenRight = lenLeft;
                message = message.Substring(0, lenLeft) + "....." + message.Substring(message.Length - lenRight);

            }
            // Scrolls the file list region between the boxes at rows 49 and 68.
            Scroll(1, 50, 79, 67, message);
        }

        Scanner scanner = new Scanner();
        private XMLScannerOutput xmlOutput;

        void ScanEvent(object sender, Scanner.ScanEventArgs args)
        {
            switch (args.Reason) {
                case Scanner.ScanEventArgs.Type.Start:
                    Start();
                    break;
                case Scanner.ScanEventArgs.Type.End:
                    End();
                    break;
                case Scanner.ScanEventArgs.Type.FileDone: // each file update
                    FileUpdate(args.Stats, args.Filename);
                    break;
                case Scanner.ScanEventArgs.Type.Message:
                    ShowMessage(args.Message);
                    break;
                case Scanner.ScanEventArgs.Type.Directory:
                    ShowDirectoryChange(args.Filename);
                    break;
                case Scanner.ScanEventArgs.Type.FileBegin:
                    ShowFileList(args);
                    break;
                case Scanner.ScanEventArgs.Type.FileFailed:
                    ShowFileList(args);
                    break;
                default:
                    break;
            }
                           
        }

        private void Scroll(int x1, int y1, int x2, int y2, string message)
        {
            // Moves rows y1 to y2-2 down one row inside columns x1 to x2-1, then writes the new
            // line on the freed top row. Text is clipped to x2-x1-1 characters, for example 76 for
            // the directory region.
            Console.MoveBufferArea(x1,y1,x2-x1,y2-y1-1, x1,y1+1);
            if (message.Length > (x2 - x1 - 1))
                message = message.Substring(0, x2 - x1 - 1);
            WriteC(x1, y1, ConsoleColor.White, message);
        }

        private void ShowDirectoryChange(string path)
        {
            // Scrolls the region inside the box that spans rows 11 to 25.
            Scroll(1, 12, 78, 24, path);
        }


        void Box(int x1, int y1, int x2, int y2)
        {
            // Box(0,0,39,11) gives "+", 38 '=' and "+", 40 characters covering columns 0 to 39;
            // the sides are '|' on every row between.
            var middle = "+" + new string('=', x2 - x1 - 1) + "+";
            Console.SetCursorPosition(x1,y1);
            Console.Write(middle);
            Console.SetCursorPosition(x1,y2);
            Console.Write(middle);
            for (var i = y1+1; i < y2; ++i)
            {
                Console.SetCursorPosition(x1, i);
                Console.Write('|');
                Console.SetCursorPosition(x2, i);
                Console.Write('|');
            }
        }

        /// <summary>
        /// Leaves the console color set, so later Write calls use the same color; the two trailing
        /// spaces overwrite up to two characters left by a longer earlier value.
        /// </summary>
        Action<int, int, ConsoleColor, string> WriteC = (int x, int y, ConsoleColor color, string str) =>
        {
            Console.SetCursorPosition(x, y);
            Console.ForegroundColor = color;
            Console.Write(str + "  ");
        };

        Action<int,int,string> Write = (int x, int y, string str) => { Console.SetCursorPosition(x, y); Console.Write(str+ "  "); };

        void ShowMessage(String message)
        {
            // Messages go to row 26, below the directory box.
            Console.SetCursorPosition(1,26);
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine(message);
        }

        void DrawInterfaceBoxes()
        {
            Console.ForegroundColor = ConsoleColor.DarkGray;
            Box(0,0,39,11);
            Box(40,0,79,11);
            Box(0,11,79,25);
            Box(0,25,79,40);
            Box(0,25,79,49);
            Box(0,49,79,68);
            Console.ForegroundColor = ConsoleColor.White;
        }

        public HashSet<string> suffixes = new HashSet<string>();

        void Start() {
            Console.Clear();
            
            // The layout uses rows up to 69, where End writes "Finished", so the window is made 70
            // rows tall.
            Console.SetWindowSize(80,70);
            Console.CursorVisible = false;
            DrawInterfaceBoxes();
        }

        void End() {
            // EndTime is set before Finish so the totals passed to the XML carry it.
            scanner.Totals.EndTime = DateTime.Now;
            xmlOutput.Finish(suffixes, scanner.Totals);
            Console.CursorVisible = true;
            Console.SetCursorPosition(1,69);
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("Finished");
        }

        void FileUpdate(Scanner.FileStats stats, string filename) {
            if (stats!=null)
            {
                // Extensions are lowercased so ".EXE" and ".exe" count once; a file without an
                // extension adds an empty string.
                suffixes.Add(Path.GetExtension(stats.Filename).ToLower());

                var totals = scanner.Totals;

                // Left panel shows the current file, right panel the running totals; the summary
                // below is drawn over the right panel's padding.
                DumpStats(1,1, stats);
                DumpStats(41,1, totals.FileTotals);

                var x = 56;

                WriteC(x,1,ConsoleColor.White, "Files  :");
                Write(x, 2,             "Bytes  :");
                Write(x, 3,             "PEFiles:");
                Write(x, 4,             "Elapsed:");


                var x2 = x+8;
                // Elapsed time since the scan's StartTime, printed as a TimeSpan.
                var t = DateTime.Now - totals.StartTime;
                WriteC(x2,1,ConsoleColor.DarkGreen, totals.FilesTouched.ToString());
                Write(x2, 2, totals.FileBytes.ToString());
                Write(x2, 3, totals.PEFiles.ToString());
                Write(x2, 4, t.ToString());
                
                xmlOutput.WriteStatToFile(stats);

                filename = stats.Filename;
            }

            
            // Redrawing restores border characters that long values and their padding may have
            // overwritten.
            DrawInterfaceBoxes();
        }

        private void DumpStats(int x, int y, Scanner.FileStats stats)
        {
            Console.SetCursorPosition(x,y);
            WriteC(x, y+0, ConsoleColor.White, "Name  :");
            Write(x,   y+1, "Instr :");
            Write(x,   y+2, "Time  :");
            Write(x,   y+3, "IPS   :");
            Write(x,   y+4, "Code  :");
            Write(x,   y+5, "Instr :");
            Write(x,   y+6, "% Cov :");
            Write(x,   y+7, "Over  :");
            Write(x,   y+8, "Gap   :");
            Write(x,   y+9, "StLen :");

            // Values start 7 columns right of the labels, just past the 7-character labels.
            var extra = 7;
            WriteC(x+extra,y+0,ConsoleColor.Yellow,System.IO.Path.GetFileName(stats.Filename) + "         ");
            WriteC(x+extra,y+1,ConsoleColor.Green,stats.InstructionsDecoded.ToString());
            Write(x+extra, y+2, stats.DisassembleTime.ToString());
            Write(x+extra, y+4, stats.CodeBytesRead.ToString());
            Write(x + extra, y + 5, stats.InstructionBytesDecoded.ToString());
            // Coverage is 100 * decoded / read, so 750 and 1000 give 75; when CodeBytesRead is 0
            // the row is not rewritten and keeps the earlier value.
            if (stats.CodeBytesRead != 0)
                Write(x + extra, y + 6, (100 * stats.InstructionBytesDecoded / stats.CodeBytesRead).ToString());
            Write(x + extra, y + 7, stats.OverlappedInstructionBytes.ToString());
            Write(x + extra, y + 8, stats.CodeGapBytes.ToString());
            Write(x + extra, y + 9, stats.InstructionStats.Count.ToString());
            // Drawn last, in blue, on the row labelled "IPS"; when DisassembleTime is 0 the row
            // keeps its earlier value.
            if (stats.DisassembleTime != 0)
                WriteC(x+extra,y+3,ConsoleColor.Blue,(100 * (stats.InstructionsDecoded) / stats.DisassembleTime).ToString());
            
        }
    }

}
