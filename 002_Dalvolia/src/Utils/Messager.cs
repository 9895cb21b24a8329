using System;

namespace Dalvolia.Utils
{
    /// <summary>
    /// General purpose message event handling
    /// Any event any part of the system wants to 
    /// send out should go through this
    /// </summary>
    public class Messager : IMessager
    {
        /// <summary>
        /// Carries one formatted message to MessageEvent subscribers.
        /// </summary>
        public class MessageArgs : EventArgs
        {
            public String Message;
        }

        public event EventHandler<MessageArgs> MessageEvent;

        protected void OnMessage(string message)
        {
            var tmp = MessageEvent;
            if (tmp != null)
            {
                tmp(this, new MessageArgs { Message = message });
            }
        }

        /// <summary>
        /// A format with arguments goes to string.Format; a built text with none is kept as it is,
        /// braces included.
        /// </summary>
        public static string Format(string format, params object[] args)
        {
            return args.Length == 0 ? format : string.Format(format, args);
        }

        public void OnMessage(string format, params object[] args)
        {
            OnMessage(Format(format, args));
        }


        public void OnWarning(string format, params object[] args)
        {
            // Counts are increased even when no one is subscribed.
            ++WarningCount;
            OnMessage("WARNING: " + Format(format, args));
        }

        public void OnError(string format, params object[] args)
        {
            ++ErrorCount;
            OnMessage("ERROR: " + Format(format, args));
        }

        protected int ErrorCount { get; set; }

        protected int WarningCount { get; set; }
        protected int InfoCount { get; set; }

        public void OnInfo(string format, params object[] args)
        {
            ++InfoCount;
            OnMessage("INFO: " + Format(format, args));
        }
    }
}
