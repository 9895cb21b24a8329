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

        public void OnMessage(string format, params object[] args)
        {
            // The format string goes to string.Format, so literal braces in it must be doubled.
            OnMessage(string.Format(format, args));
        }


        public void OnWarning(string format, params object[] args)
        {
            // Counts are increased even when no one is subscribed.
            ++WarningCount;
            // The prefix is joined onto the format before formatting, so braces in the prefix
            // would also be treated as placeholders.
            OnMessage(string.Format("WARNING: " + format, args));
        }

        public void OnError(string format, params object[] args)
        {
            ++ErrorCount;
            OnMessage(string.Format("ERROR: " + format, args));
        }

        protected int ErrorCount { get; set; }

        protected int WarningCount { get; set; }
        protected int InfoCount { get; set; }

        public void OnInfo(string format, params object[] args)
        {
            ++InfoCount;
            OnMessage(string.Format("INFO: " + format, args));
        }
    }
}
