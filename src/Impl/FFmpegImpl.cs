/*
 * Fronts the ffmpeg helpers. Video information comes from parsing ffprobe output, with the
 * transform worker, reached over IPC, as a fallback. Frame snapshots go either through that worker
 * or through a local ffmpeg run, and both paths first call GetVideoInfo, which FFprobeImpl answers
 * from its cache after a path's first probe. Construction and Dispose both kill ffmpeg and ffprobe
 * processes whose executable sits in the application's directory.
 */
using MovieMaker.Communication;
using MovieMaker.Communication.ITF;
using MovieMaker.FFmpeg.ITF;
using MovieMaker.FFmpeg.Models;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models;
using MovieMaker.Models.JsonModels;
using MovieMaker.Models.Model;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace MovieMaker.FFmpeg.Impl
{
    /// <summary>
    /// 实现ffmpeg的操作
    /// </summary>
    public class FFmpegImpl : ITF.IFFmpeg, IDisposable
    {
        private readonly ILog _logger;
        private readonly ScreenshotImpl _screenshotImpl;
        private readonly FFprobeImpl _ffprobeImpl;
        private readonly PreSnapPicImpl _preSnapPicImpl;
        private readonly FFmpegExecImpl _ffmpegExecImpl;
        private readonly IPCContainer _ipcContainer;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="logger"></param>
        public FFmpegImpl(ILog logger, IPCContainer ipcContainer)
        {
            _logger = logger;
            _ipcContainer = ipcContainer;
            _screenshotImpl = new ScreenshotImpl(logger);
            _ffprobeImpl = new FFprobeImpl(_logger);
            _preSnapPicImpl = new PreSnapPicImpl(_logger, ipcContainer);
            _ffmpegExecImpl = new FFmpegExecImpl(_logger);

            CloseFFmpeg();
        }

        /// <summary>
        /// 获取视频信息
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public VideoInfo GetVideoInfo(string input)
        {
            try
            {
                // The ffprobe result comes first. A null result, meaning parsing threw, is
                // replaced wholesale by the worker's properties. A 0x0 result, meaning no video
                // stream line was found, keeps its duration and fps and takes only the sizes. If
                // the worker returns null, dereferencing it throws, which is caught below and
                // gives null.
                var videoInfo = _ffprobeImpl.GetVideoInfo(input);
                if (videoInfo == null)
                {
                    var video = GetVideoProperties(input);
                    videoInfo = new VideoInfo(video);
                }
                else if (videoInfo.Height == 0 && videoInfo.Width == 0)
                {
                    var video = GetVideoProperties(input);
                    videoInfo.Width = video.Width;
                    videoInfo.Height = video.Height;
                    videoInfo.DispWidth = video.Width;
                    videoInfo.DispHeight = video.Height;
                }
                return videoInfo;
            }
            catch (Exception ex)
            {
                _logger.Log(LogType.ERROR, $"FFmpegImpl GetVideoInfo Fail.", ex);

                return null;
            }
        }

        private VideoProperty GetVideoProperties(string filePath)
        {
            try
            {
                Property property = new Property
                {
                    FileName = filePath,
                    FileType = MovieMaker.Models.Model.EnumType.FileType.Video.ToString(),
                };

                // Asks the transform worker for the file's properties and waits up to 60 seconds.
                // An empty reply gives null; otherwise the Video part of the JSON reply is
                // returned.
                var pcd = _ipcContainer.BuildCommand(MovieCommand.PROPERTIES, property, false);
                var resultMsg = _ipcContainer.Send(EPort.TRANSFROM_WORDER, pcd, 60 * 1000);
                return string.IsNullOrEmpty(resultMsg) ? null : resultMsg.FromJSON<PropertiesInfo>().Video;
            }
            catch (Exception ex)
            {
                _logger.Log(LogType.ERROR, "Get video property error.", ex);
                return null;
            }
        }

        /// <summary>
        /// 视频图像转换
        /// </summary>
        /// <param name="input"></param>
        /// <param name="frame"></param>
        /// <param name="image"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public bool FrameToImage(string input, int frame, string image, int width, int height)
        {
            var videoInfo = this.GetVideoInfo(input);
            if (videoInfo != null)
            {
                // The caller's width and height count only when no info was found. Otherwise the
                // display size, after rotation and SAR as worked out in VideoInfo, replaces them,
                // so the worker snapshots at the video's display size.
                width = videoInfo.DispWidth;
                height = videoInfo.DispHeight;
            }

            return _preSnapPicImpl.FrameToImage(input, frame, image, width, height);
        }

        /// <summary>
        /// 视频图像转换
        /// </summary>
        /// <param name="srcFilePath"></param>
        /// <param name="frameIndex"></param>
        /// <param name="imageFilePath"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public bool VideoFrameToImage(string srcFilePath, int frameIndex, string imageFilePath, int width, int height)
        {
            var videoInfo = GetVideoInfo(srcFilePath);
            // videoInfo may be null here. The int sizes arrive as values, so ScreenshotImpl scales
            // to exactly the size passed in and seeks by its own fixed frame rate.
            return _screenshotImpl.FrameToImage(srcFilePath, frameIndex, imageFilePath, videoInfo, width, height);
        }

        /// <summary>
        /// cmd
        /// </summary>
        /// <param name="command"></param>
        /// <param name="output"></param>
        public void RunCommand(string command, DataReceivedEventHandler output)
        {
            _ffmpegExecImpl.RunCommand(command, output);
        }

        #region 关闭进程

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // The helpers first kill the runs they still track; the name-based sweep then ends any
            // ffmpeg or ffprobe from this folder that they did not track.
            _ffprobeImpl.Dispose();
            _screenshotImpl.Dispose();
            _ffmpegExecImpl.Dispose();
            this.CloseFFmpeg();
        }

        private void CloseFFmpeg()
        {
            this.CloseProcess("ffmpeg");
            this.CloseProcess("ffprobe");
        }

        private void CloseProcess(string name)
        {
            // CodeBase is a file URI, so removing its scheme prefix leaves a path whose directory
            // is compared with each process's executable folder. Only copies shipped next to this
            // application are killed.
            string currentPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().CodeBase.Replace("file:///", ""));
            var processes = Process.GetProcessesByName(name);
            foreach (var item in processes)
            {
                try
                {
                    // Reading MainModule of a process this one may not open can throw; such
                    // processes are skipped silently.
                    if (Path.GetDirectoryName(item.MainModule.FileName) == currentPath)
                        item.Kill();
                }
                catch (Exception)
                {
                }
            }
        }

        #endregion//关闭进程
    }
}
