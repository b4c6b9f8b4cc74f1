using MovieMaker.Common.Utls;
using MovieMaker.Communication;
using MovieMaker.Communication.ITF;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models;
using MovieMaker.Models.JsonModels;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MovieMaker.FFmpeg.Impl
{
    /// <summary>
    /// 获取图片
    /// </summary>
    class PreSnapPicImpl
    {
        private readonly ILog _logger;
        private readonly IPCContainer _IPCContainer;
        private readonly string _cachePath;
        private readonly int _cacheMax = 500;//最多缓存500个视频画面

        public PreSnapPicImpl(ILog logger, IPCContainer ipcContainer)
        {
            _logger = logger;
            _IPCContainer = ipcContainer;
            // Frames cached here are kept apart from the ScreenshotImpl cache, because they are
            // made by the worker process and not by ffmpeg.
            _cachePath = Path.Combine(PathUtils.ThumbCachePath, "EditBackground");
            InitCachePath();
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
            try
            {
                var md5Name = MD5Utl.GetMD5String(input);
                // The cache name is the path hash plus the frame number and the size, so the same
                // frame asked for at a different size is made again.
                var cacheName = $"{md5Name}_{frame}_{width}x{height}{Path.GetExtension(image)}";
                var cacheFile = Path.Combine(_cachePath, cacheName);
                if (!File.Exists(cacheFile))
                {
                    PreSnapPic(input, frame, cacheFile, width, height);
                }

                // If the worker made no file, nothing is copied and false is returned.
                if (!File.Exists(cacheFile))
                    return false;
                File.Copy(cacheFile, image, true);
            }
            catch
            {
                // False is also returned when an exception is thrown, for example when the copy
                // fails.
                return false;
            }
            return true;
        }

        private void PreSnapPic(string input, int frame, string image, int width, int height)
        {
            var info = new SnapPicContent()
            {
                FileName = input,
                OutFile = image,
                Position = frame,
                Profile = "hdv_720_25p",
                Width = $"{width}",
                Height = $"{height}",
            };

            var snapPicCmd = _IPCContainer.BuildCommand(MovieCommand.PRESNAPPIC, info, true);
            // The worker's reply is ignored. Success is judged only by whether the cache file
            // exists afterwards.
            _IPCContainer.Send(EPort.TRANSFROM_WORDER, snapPicCmd, 60 * 1000);
        }

        #region 缓存

        private void InitCachePath()
        {
            if (!Directory.Exists(_cachePath))
            {
                Directory.CreateDirectory(_cachePath);
            }
            // Runs once per construction and keeps the 500 newest files by creation time.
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
    }
}
