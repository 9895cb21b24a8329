/*
 * Gives the tests two ways into OBDAREX, both rooted in the test output folder. Run starts the
 * built OBDAREX.dll under dotnet and returns its standard output split into lines. Context builds
 * an in-process X86DecodeContext over a hex string and routes its messages into a list the caller
 * owns. Context also changes the process's current directory, which every later test then shares.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Dalvolia.Binary;
using Dalvolia.Binary.X86;
using Dalvolia.Utils;

namespace Tests
{
    /// <summary>
    /// Runs the built OBDAREX as a child process, and builds decoding contexts in-process, both in
    /// the test output folder, which holds OBDAREX.dll, OpcodesCSV.csv and the data files.
    /// </summary>
    static class Obdarex
    {
        public static readonly string Folder = AppContext.BaseDirectory;

        public static string Data(string name)
        {
            return Path.Combine(Folder, "data", name);
        }

        public static List<string> Run(params string[] args)
        {
            // UseShellExecute must be false for RedirectStandardOutput to take effect.
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardOutput = true, UseShellExecute = false };
            info.ArgumentList.Add(Path.Combine(Folder, "OBDAREX.dll"));
            foreach (var a in args)
                info.ArgumentList.Add(a);
            using (var p = Process.Start(info))
            {
                // All output is read before WaitForExit, so the child cannot stall on a full
                // output pipe while the parent waits.
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // Splitting on LF and trimming CR makes either line ending compare alike. Output
                // that ends in a newline leaves a trailing empty string, which callers skip with l
                // != "".
                return output.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            }
        }

        public static X86DecodeContext Context(string hex, List<string> messages)
        {
            // The current directory is process-wide, so this setting holds for every test after
            // the first call.
            Directory.SetCurrentDirectory(Folder);
            // Only OperationMode is set; AddressingMode keeps its default.
            var mode = new X86ProcessorMode { OperationMode = X86ProcessorMode.OperationModes.Protected };
            var messager = new Messager();
            messager.MessageEvent += (o, e) => messages.Add(e.Message);
            return new X86DecodeContext(messager, mode, new ByteStream(BitUtils.ConvertHexStringToBytes(hex)));
        }
    }
}
