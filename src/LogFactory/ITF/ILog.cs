using System;

namespace MovieMaker.LogFactory.ITF
{
    /// <summary>
    /// 日志; the editor hands in its own logger.
    /// </summary>
    public interface ILog
    {
        /// <summary>
        /// Writes a message, with the exception that caused it or null.
        /// </summary>
        void Log(LogType type, string message, Exception ex);
    }
}
