using MovieMaker.FFmpeg.Models;
using System.Diagnostics;

namespace MovieMaker.FFmpeg.ITF
{
    /// <summary>
    /// 实现某处ffmpeg的操作
    /// </summary>
    public interface IFFmpeg
    {
        /// <summary>
        /// 视频图像转换
        /// </summary>
        /// <param name="input"></param>
        /// <param name="frame"></param>
        /// <param name="image"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        bool FrameToImage(string input, int frame, string image, int width, int height);

        /// <summary>
        /// 获取视频信息
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        VideoInfo GetVideoInfo(string input);

        /// <summary>
        /// 视频图像转换
        /// </summary>
        /// <param name="srcFilePath"></param>
        /// <param name="frameIndex"></param>
        /// <param name="imageFilePath"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        bool VideoFrameToImage(string srcFilePath, int frameIndex, string imageFilePath, int width, int height);

        /// <summary>
        /// cmd
        /// </summary>
        /// <param name="command"></param>
        /// <param name="output"></param>
        void RunCommand(string command, DataReceivedEventHandler output);
    }
}
