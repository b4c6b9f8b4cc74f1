using System;
using System.IO;

namespace MovieMaker.Common.Utls
{
    /// <summary>
    /// 路径
    /// </summary>
    public static class PathUtils
    {
        /// <summary>
        /// The running program's folder, where ffmpeg.exe and ffprobe.exe sit.
        /// </summary>
        public static string AppPath => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// The thumbnail cache folder under AppPath.
        /// </summary>
        public static string ThumbCachePath => Path.Combine(AppPath, "ThumbCache");
    }
}
