namespace MovieMaker.Communication.ITF
{
    /// <summary>
    /// 进程间通信; the editor hands in its own container.
    /// </summary>
    public interface IPCContainer
    {
        /// <summary>
        /// Makes the message that carries a command and its content to a worker process.
        /// </summary>
        /// <param name="ignoreReply">true where the caller judges the result by the files the worker writes, not by its reply</param>
        string BuildCommand(MovieCommand command, object content, bool ignoreReply);

        /// <summary>
        /// Sends a message and returns the worker's reply, "" for none, waiting at most timeout milliseconds.
        /// </summary>
        string Send(EPort port, string command, int timeout);
    }
}
