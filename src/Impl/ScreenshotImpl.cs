/*
 * Extracts one video frame to an image with a local ffmpeg.exe run and keeps results in a disk
 * cache. FrameToImage turns the frame number into a seek time and an optional scale filter. The
 * cache file is named from the path's MD5, the frame and the requested size; ffmpeg runs only when
 * that file is missing, and the file is then copied to the target. A semaphore allows four ffmpeg
 * runs at once. Construction trims the cache to its 500 newest files.
 */
using MovieMaker.Common.Utls;
using MovieMaker.FFmpeg.Models;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace MovieMaker.FFmpeg.Impl
{
    /// <summary>
    /// 截图
    /// </summary>
    class ScreenshotImpl : IDisposable
    {
        private readonly ILog _logger;
        private readonly ConcurrentDictionary<long, Process> _dicProcess = new ConcurrentDictionary<long, Process>();

        private readonly string _cachePath;
        private readonly SemaphoreSlim _slim;
        private object _lock = new object();
        private readonly double ProfileFPS = 25;
        private readonly int _cacheMax = 500;//最多缓存500个视频画面

        public ScreenshotImpl(ILog logger)
        {
            _slim = new SemaphoreSlim(4);
            _logger = logger;
            _cachePath = Path.Combine(PathUtils.ThumbCachePath, "VideoBackground");
            Init();
        }

        /// <summary>
        /// 视频画面转图片
        /// </summary>
        /// <param name="input"></param>
        /// <param name="frame"></param>
        /// <param name="image"></param>
        /// <returns></returns>
        public bool FrameToImage(string input, int frame, string image, VideoInfo videoInfo, int? width = null, int? height = null)
        {
            try
            {
                var frameToDuration = FrameToDuration(frame, videoInfo);
                string scaleArgs = GetScaleArgs(videoInfo, width, height);

                var md5Name = MD5Utl.GetMD5String(input);
                // A null width or height prints as empty text. Example: frame 10 with no size and
                // a .png target gives '<hash>_10_x.png', which is distinct from any sized entry.
                var cacheName = $"{md5Name}_{frame}_{width}x{height}{Path.GetExtension(image)}";
                var cacheFile = Path.Combine(_cachePath, cacheName);
                if (!File.Exists(cacheFile))
                {
                    // With -ss before -i, ffmpeg seeks in the input before decoding, and -frames:v
                    // 1 writes a single frame to the cache file.
                    var cmdArgs = $"-ss {frameToDuration} -i \"{input}\" {scaleArgs} -frames:v 1 \"{cacheFile}\"";
                    ProcessStartInfo processStartInfo = CreateStartInfo();
                    Exec(processStartInfo, cmdArgs, cacheFile);
                }

                if (!File.Exists(cacheFile))
                    return false;
                // Overwrites any existing file at the target. Any exception, a failed copy
                // included, ends in false.
                File.Copy(cacheFile, image, true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private string GetScaleArgs(VideoInfo videoInfo, int? width = null, int? height = null)
        {
            //增加缩放命令
            string scaleArgs = string.Empty;
            // The video's display size is used only when neither size was given and ffprobe found
            // a DAR. A VideoInfo built from worker properties has no AspectRatio, so it never
            // takes this path. If only one of the two sizes is given, no scale filter is added.
            if (!width.HasValue && !height.HasValue && videoInfo != null && !string.IsNullOrEmpty(videoInfo.AspectRatio))
            {
                width = videoInfo.DispWidth;
                height = videoInfo.DispHeight;
            }

            if (width.HasValue && height.HasValue)
            {
                // Example: 640 and 360 give '-vf scale=640:360', an exact size that does not keep
                // the aspect ratio.
                scaleArgs = $"-vf scale={width.Value}:{height.Value}";
            }

            return scaleArgs;
        }

        double FrameToMilliseconds(double fps, double frame)
        {
            //帧转成毫秒
            return frame / fps * 1000d;
        }

        string FrameToDuration(double frame, VideoInfo videoInfo)
        {
            // The seek uses the fixed 25 fps. Example: frame 50 is 50 / 25 * 1000 = 2000 ms,
            // formatted as '00:00:02.000'.
            TimeSpan ts = TimeSpan.FromMilliseconds(FrameToMilliseconds(ProfileFPS, frame));

            string hours = ts.Hours.ToString("00");
            string mi = ts.Minutes.ToString("00");
            string second = ts.Seconds.ToString("00");
            string ms = ts.Milliseconds.ToString("000");

            return $"{hours}:{mi}:{second}.{ms}";
        }

        #region 缓存

        private void Init()
        {
            InitCachePath();
        }

        private void InitCachePath()
        {
            if (!Directory.Exists(_cachePath))
            {
                Directory.CreateDirectory(_cachePath);
            }
            ClearCacheFile();
        }

        private void ClearCacheFile()
        {
            var files = Directory.EnumerateFiles(_cachePath);
            var listFile = new List<FileInfo>();
            foreach (var item in files)
            {
                listFile.Add(new FileInfo(item));
            }

            //按时间排序
            listFile = listFile.OrderByDescending(t => t.CreationTime).ToList();

            // Files are sorted newest first by creation time, so index 500 onward, the oldest
            // files, is deleted. With 500 files or fewer, nothing is deleted.
            for (int j = 0; j < listFile.Count; j++)
            {
                if (j >= _cacheMax)
                {
                    listFile[j].Delete();
                }
            }

            listFile.Clear();
            listFile = null;
        }

        #endregion//缓存

        #region Exec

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

        private void Exec(ProcessStartInfo processStartInfo, string cmdArgs, string newFile)
        {
            // Taken before the try and released in finally, so the early return below also frees
            // the slot. A fifth caller blocks here until one of the four runs ends.
            _slim.Wait();
            Process process = null;

            try
            {
                // Checked again after the wait, because another caller may have made this file
                // while this one was blocked.
                if (File.Exists(newFile))
                    return;

                processStartInfo.Arguments = cmdArgs;
                process = new Process();
                process.StartInfo = processStartInfo;
                process.Start();
                // No ErrorDataReceived handler is attached, so stderr lines are read and dropped.
                // Reading them keeps ffmpeg from stalling on a full stderr pipe.
                process.BeginErrorReadLine();

                var id = process.Handle.ToInt64();
                _dicProcess[id] = process;

                // If ffmpeg does not exit within 30 seconds, it is killed and the part of the image
                // that it may have written is deleted.
                if (!process.WaitForExit(30 * 1000))
                {
                    process.Kill();
                    process.WaitForExit();
                    File.Delete(newFile);
                }
                process.CancelErrorRead();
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
                _slim.Release();
            }
        }
        #endregion//Exec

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
