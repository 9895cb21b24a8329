/*
 * Runs numbered cases from TestData through X86InstructionDecoder and prints the results in color
 * on the console. Each case writes a header into the shared messageQueue, then decodes from a
 * fresh ByteStream placed in the shared decode context. Lines reported by the decoder through the
 * Messager event are added to the same queue. A case fails when any queued line starts with
 * "ERROR:", whether the decoder reported it or this class did. Test counts the failures and prints
 * a summary.
 */
namespace Dalvolia.OBDAREX
{
    using System;
    using System.Collections.Generic;
    using Dalvolia.Binary;
    using Dalvolia.Binary.X86;
    using Dalvolia.Utils;

    /// <summary>
    /// Simple console program to test known x86 instructions
    /// </summary>
    class ConsoleDisassemblerTester {
        int failCount;
        X86DecodeContext context;
        TestData data = new TestData();
        X86InstructionDecoder decoder = new X86InstructionDecoder();
        List<String> messageQueue = new List<String>();

        public ConsoleDisassemblerTester() {
            var mode = new X86ProcessorMode();
            mode.OperationMode = X86ProcessorMode.OperationModes.Protected;
            var messager = new Messager();
            this.context = new X86DecodeContext(messager, mode, null);
            // The handler reads the messageQueue field when it is called, so Test can replace the
            // list and decoder messages still land in the current one.
            messager.MessageEvent += (o, e) => messageQueue.Add(e.Message);
        }

        public void Test(int testCount, bool showOnlyErrors) {
            failCount = 0;
            messageQueue = new List<string>();
            var testResults = new List<int>();

            int totalToDo = data.TestCount;
            // testCount 0 runs every case; 5 runs the first five, or fewer if TestData holds less.
            if (testCount > 0) totalToDo = Math.Min(testCount, totalToDo); // 0 or count for all
            int startIndex = 0;
            
            // set negative to do one test only
            if (testCount < 0) {
                // A negative count runs a single case: -7 gives startIndex 7 and totalToDo 8, so
                // only case 7 runs.
                startIndex = -testCount;
                totalToDo = startIndex + 1;
            }

            for (int i = startIndex; i < totalToDo; i++) {
                TestSingle(i, showOnlyErrors);
            }
            if (failCount > 0)
                this.ColorMessage("{0}ERROR: {1} of {2} failed", Environment.NewLine, failCount, totalToDo - startIndex);
        }

        private bool TestSingle(int testIndex, bool showOnlyErrors) {
            string expected;
            List<byte> bytes;
            data.GetTest(testIndex, out bytes, out expected);
            messageQueue.Clear();
            messageQueue.Add(String.Format("{0}Test {1}: {2}: {3}", Environment.NewLine, testIndex, BitUtils.FormatHex(bytes), expected));
            // A new ByteStream starts its cursor at 0 for each case, so no state from the previous
            // case carries into the reads.
            context.Data = new ByteStream(bytes);
            bool hadError = false;

            try {
                var instruction = decoder.DecodeInstruction(context);
                if (instruction != null) {
                    // The decoded length must cover every test byte, so trailing bytes the decoder
                    // leaves unread count as an error.
                    if (instruction.Length != bytes.Count)
                        messageQueue.Add(String.Format("ERROR: wrong length {0} instead of {1}", instruction.Length, bytes.Count));
                    messageQueue.Add(String.Format("Answer {0}", instruction));
                }
                else messageQueue.Add("ERROR: Answer: NULL");

            }
            catch (Exception ex) {
                messageQueue.Add(String.Format("ERROR: Exception {0}", ex));
                hadError = true;
            }

            foreach (var message in messageQueue)
                hadError |= message.StartsWith("ERROR:");
            if (hadError) failCount++;
            if (!showOnlyErrors || hadError)
            {
                foreach (var message in messageQueue)
                    this.ColorMessage(message);
            }

            return hadError;
        }

        int ColorMessage(String formatString, params Object[] items)
        {
            // Returns 2 for lines beginning "ERROR", 1 for "WARNING" and 0 otherwise; the original
            // console color is restored after the line is written.
            int index = 0;
            var color = Console.ForegroundColor;
            if (formatString.StartsWith("ERROR"))
            {
                Console.ForegroundColor = ConsoleColor.Red;
                index = 2;
            }
            else if (formatString.StartsWith("WARNING"))
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                index = 1;
            }
            // Text with no items is written as it is, so braces in decoder output or exception
            // text are kept.
            Console.WriteLine(Messager.Format(formatString, items));
            Console.ForegroundColor = color;

            return index;
        }
    }
}
