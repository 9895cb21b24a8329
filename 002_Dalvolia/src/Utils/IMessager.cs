namespace Dalvolia.Utils
{
    /// <summary>
    /// interface for receiving error and information messages
    /// </summary>
    public interface IMessager
    {
        void OnMessage(string format, params object[] args);
        /// <summary>
        /// Callers pass either a format with arguments or an already built string with none.
        /// </summary>
        void OnError(string format, params object[] args);
        void OnWarning(string format, params object[] args);
        void OnInfo(string format, params object[] args);
    }
}
