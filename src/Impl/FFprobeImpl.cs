/*
 * Probes a video with ffprobe.exe, parses its stderr into a VideoInfo and caches the result per
 * path. GetVideoInfo checks a dictionary keyed by the path's MD5 hash. Under a static lock it
 * checks again, clears the shared output buffer, runs ffprobe through Exec and parses what Output
 * collected. The lock is needed because every call on the instance shares the buffer, the process
 * field and the start info. Running processes are tracked by handle so Dispose can kill them.
 */
using MovieMaker.FFmpeg.Models;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MovieMaker.FFmpeg.Impl
{
    /// <summary>
    /// 获取视频的信息
    /// </summary>
    class FFprobeImpl : IDisposable
    {
        #region 初始字段

        /// <summary>
        /// Static, so probes are serialized across all instances, not only within one.
        /// </summary>
        private static object _lockObject = new object();
        private readonly ConcurrentDictionary<long, Process> _dicProcess = new ConcurrentDictionary<long, Process>();
        private Process process;
        private ProcessStartInfo processStartInfo;
        private StringBuilder _output;//存储输出的字符串
        private readonly ILog _logger;

        private readonly ConcurrentDictionary<string, VideoInfo> _dicVideoInfo;//缓存视频信息
        private const int _cacheMax = 200;//最大缓存200条

        #endregion//初始字段

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="logger"></param>
        public FFprobeImpl(ILog logger)
        {
            _logger = logger;
            _output = new StringBuilder();
            _dicVideoInfo = new ConcurrentDictionary<string, VideoInfo>();
            FFprobeInit();
        }

        /// <summary>
        /// 获取视频的信息
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public VideoInfo GetVideoInfo(string input)
        {
            VideoInfo videoInfo;

            // The cache key is the MD5 of the path's UTF-8 bytes.
            var id = CreateMD5(input);
            if (_dicVideoInfo.TryGetValue(id, out videoInfo))
                return videoInfo;

            lock (_lockObject)
            {
                // This second check runs inside the lock. A thread that waited while another
                // probed the same path returns that result instead of probing again.
                if (_dicVideoInfo.TryGetValue(id, out videoInfo))
                    return videoInfo;

                _output.Clear();
                Exec($"\"{input}\"");
                try
                {
                    // Output appends each stderr line with no separator, so the whole text reaches
                    // VideoInfo as a single line. That is why VideoInfo, which reads only its
                    // first line, still sees the duration, stream and rotation text.
                    videoInfo = new VideoInfo(_output.ToString());
                    _logger.Log(LogType.INFO, "get video info:" + JsonConvert.SerializeObject(videoInfo), null);
                }
                catch (Exception ex)
                {
                    _logger.Log(LogType.ERROR, $"GetVideoInfo Fail:" + input, ex);
                }
                // Also reached when parsing threw. videoInfo is then null and that null is cached,
                // so later calls for the same path return null without probing again.
                PushCache(id, videoInfo);
                return videoInfo;
            }
        }

        /// <summary>
        /// 缓存
        /// </summary>
        /// <param name="id"></param>
        /// <param name="videoInfo"></param>
        private void PushCache(string id, VideoInfo videoInfo)
        {
            // Eviction starts only above 200 entries and stops below 200. Example: at 201 entries
            // two keys are removed, leaving 199, and the new entry makes 200. Keys go in the
            // dictionary's enumeration order, which is not insertion order, so eviction is not by
            // age.
            if (_dicVideoInfo.Count > _cacheMax)
            {
                foreach (var key in _dicVideoInfo.Keys.ToArray())
                {
                    if (_dicVideoInfo.Count < _cacheMax)
                        break;
                    _dicVideoInfo.TryRemove(key, out _);
                }
            }
            _dicVideoInfo[id] = videoInfo;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        private void FFprobeInit()
        {
            if (processStartInfo == null)
            {
                processStartInfo = new ProcessStartInfo();
                processStartInfo.FileName = Path.Combine(Common.Utls.PathUtils.AppPath, "ffprobe.exe");
                processStartInfo.UseShellExecute = false;
                processStartInfo.RedirectStandardError = true;
                processStartInfo.CreateNoWindow = true;
            }
        }

        /// <summary>
        /// 执行cmd command
        /// </summary>
        /// <param name="cmdArgs"></param>
        private void Exec(string cmdArgs)
        {
            try
            {
                processStartInfo.Arguments = cmdArgs;
                process = new Process();
                process.StartInfo = processStartInfo;
                process.ErrorDataReceived += new DataReceivedEventHandler(Output);
                process.Start();
                process.BeginErrorReadLine();

                var id = process.Handle.ToInt64();
                _dicProcess[id] = process;

                // The process may still be running after 30 seconds. In that case it is killed and
                // whatever output was collected so far is used. Once it has exited, the wait with no
                // timeout lets the last stderr lines arrive before the read is cancelled.
                if (process.WaitForExit(30 * 1000))
                    process.WaitForExit();
                else
                    process.Kill();
                process.CancelErrorRead();
                // A new delegate over the same method compares equal to the one added, so this
                // removes the handler added above.
                process.ErrorDataReceived -= new DataReceivedEventHandler(Output);
                _dicProcess.TryRemove(id, out _);
            }
            catch (Exception ex)
            {
                _logger?.Log(LogType.ERROR, ex.Message, ex);
            }
            finally
            {
                if (process != null)
                    process.Dispose();
            }
        }

        private void Output(object sendProcess, DataReceivedEventArgs output)
        {
            if (output.Data != null)
            {
                _output.Append(output.Data);
            }
        }

        /// <summary>
        /// 生成md5
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private string CreateMD5(string input)
        {
            using (MD5 mD5 = MD5.Create())
            {
                var mD5Data = mD5.ComputeHash(Encoding.UTF8.GetBytes(input));
                var sBuilder = new StringBuilder();
                for (int i = 0; i < mD5Data.Length; i++)
                {
                    // X2 turns each of the 16 hash bytes into two uppercase hex digits, giving a
                    // 32-character key.
                    sBuilder.Append(mD5Data[i].ToString("X2"));
                }
                return sBuilder.ToString();
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Kills only processes still in the dictionary, since Exec removes each finished probe
            // from it.
            foreach (var item in _dicProcess)
            {
                item.Value?.Kill();
                item.Value?.Dispose();
            }
        }
    }
}
