/*
 * Bundles the state one decoding run shares: the instruction in progress, the processor mode, the
 * byte stream with its read position, decoding tables built for that mode, and the image base. It
 * also forwards messages to an optional Messager, so decoder code can report through the context
 * alone.
 */
using System;
using Dalvolia.Utils;

namespace Dalvolia.Binary.X86
{
    public sealed class X86DecodeContext : IMessager
    {
        /// <summary>
        /// which instruction is being decoded
        /// </summary>
        public X86Instruction Instruction { get; set; }
        public X86ProcessorMode ProcessorMode { get; set; }  // 16/32/64 bit, protected mode,

        // messaging class
        public Messager Messager { get; set; }
        // byte stream of undecoded data
        public ByteStream Data { get; set; }
        // tables to help with decoding bytes
        public X86DefinitionTables tables { get; set; }
        public UInt64 ImageBase { get; set; }

        /// <summary>
        /// The tables are built once here from the given mode, and setting ProcessorMode later does
        /// not rebuild them. ImageBase is not set here and stays zero unless assigned.
        /// </summary>
        public X86DecodeContext(Messager messager, X86ProcessorMode processorMode, ByteStream data)
        {
            Messager = messager;
            ProcessorMode = processorMode;
            Data = data;

            tables = new X86DefinitionTables(messager, processorMode);
        }

        #region IMessager Members
        /// <summary>
        /// Each forwarder drops the message when Messager is null.
        /// </summary>
        public void OnMessage(string format, params object[] args)
        {
            if (Messager != null)
                Messager.OnMessage(format, args);
        }

        public void OnError(string format, params object[] args)
        {
            if (Messager != null)
                Messager.OnError(format, args);
        }

        public void OnWarning(string format, params object[] args)
        {
            if (Messager != null)
                Messager.OnWarning(format, args);
        }

        public void OnInfo(string format, params object[] args)
        {
            if (Messager != null)
                Messager.OnInfo(format, args);
        }
        #endregion

    }
}
