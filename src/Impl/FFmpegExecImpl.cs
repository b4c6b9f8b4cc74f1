/*
 * Runs ffmpeg.exe from the application folder with a caller-supplied argument string and passes
 * each stderr line to the caller's handler. RunCommand builds a fresh start info, and Exec blocks
 * until the process exits. While a run is going, its process sits in a dictionary keyed by its
 * handle, so Dispose can kill it.
 */
using MovieMaker.Common.Utls;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;

namespace MovieMaker.FFmpeg.Impl
{
    /// <summary>
    /// 实现ffmpeg的操作
    /// </summary>
    class FFmpegExecImpl
    {
        #region 初始字段

        private readonly ILog _logger;
        private readonly object _lock = new object();
        /// <summary>
        /// Holds only runs that are still going: Exec adds a process after Start and removes it
        /// after exit, so Dispose sees only unfinished runs.
        /// </summary>
        private readonly ConcurrentDictionary<long, Process> _dicProcess = new ConcurrentDictionary<long, Process>();

        #endregion//初始字段

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="logger"></param>
        public FFmpegExecImpl(ILog logger)
        {
            _logger = logger;
        }

        private ProcessStartInfo CreateStartInfo()
        {
            return new ProcessStartInfo
            {
                FileName = Path.Combine(PathUtils.AppPath, "ffmpeg.exe"),
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true
            };
        }

        private void Exec(ProcessStartInfo processStartInfo, string cmdArgs, DataReceivedEventHandler output)
        {
            Process process = null;

            try
            {
                processStartInfo.Arguments = cmdArgs;
                process = new Process();
                process.StartInfo = processStartInfo;
                process.ErrorDataReceived += output;
                process.Start();
                // From here on, the caller's handler gets stderr lines asynchronously. ffmpeg
                // writes its log and progress to stderr, and stdout is not redirected.
                process.BeginErrorReadLine();

                var id = process.Handle.ToInt64();
                _dicProcess[id] = process;

                // There is no timeout, so the calling thread waits as long as ffmpeg runs.
                // Exceptions are logged rather than thrown, so the caller can't tell a failed
                // start from a finished run.
                process.WaitForExit();
                process.CancelErrorRead();
                process.ErrorDataReceived -= output;
                _dicProcess.TryRemove(id, out _);
            }
            catch (Exception ex)
            {
                _logger?.Log(LogType.ERROR, ex.Message, ex);
            }
            finally
            {
                process?.Close();
                process?.Dispose();
            }
        }

        public void RunCommand(string command, DataReceivedEventHandler output)
        {
            var startInfo = CreateStartInfo();
            Exec(startInfo, command, output);
        }

        public void Dispose()
        {
            foreach (var item in _dicProcess)
            {
                item.Value?.Kill();
                item.Value?.Dispose();
            }
        }
    }
}
