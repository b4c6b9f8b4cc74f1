using MovieMaker.FFmpeg.Impl;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Stubs;
using System;
using System.IO;

namespace MovieMaker.FFmpeg.Example
{
    /// <summary>
    /// The editor's side of the library: usage VIDEO FRAME WIDTH HEIGHT OUTDIR.
    /// </summary>
    class Program
    {
        private class ConsoleLog : ILog
        {
            public void Log(LogType type, string message, Exception ex)
            {
                Console.WriteLine($"[{type}] {message} {ex}");
            }
        }

        static int Main(string[] args)
        {
            // Wrong argument count exits with 2, before any parsing or file work.
            if (args.Length != 5)
            {
                Console.WriteLine("usage: VIDEO FRAME WIDTH HEIGHT OUTDIR");
                return 2;
            }
            var video = args[0];
            // int.Parse throws on a non-numeric argument, and nothing here catches it.
            var frame = int.Parse(args[1]);
            var width = int.Parse(args[2]);
            var height = int.Parse(args[3]);
            var outDir = args[4];
            // Does nothing if the folder already exists; all three outputs are written into it.
            Directory.CreateDirectory(outDir);

            using (var ffmpeg = new FFmpegImpl(new ConsoleLog(), new TransformWorker()))
            {
                var info = ffmpeg.GetVideoInfo(video);
                // GetVideoInfo gives null for an unreadable input, so only the null case skips the
                // fields.
                Console.WriteLine(info == null
                    ? "no video info"
                    : $"Width {info.Width}, Height {info.Height}, Fps {info.Fps}, Duration {info.Duration}, AspectRatio {info.AspectRatio}, DispWidth {info.DispWidth}, DispHeight {info.DispHeight}");

                var screenshot = Path.Combine(outDir, "screenshot.png");
                Console.WriteLine($"VideoFrameToImage {screenshot}: {ffmpeg.VideoFrameToImage(video, frame, screenshot, width, height)}");

                var snap = Path.Combine(outDir, "snap.png");
                Console.WriteLine($"FrameToImage {snap}: {ffmpeg.FrameToImage(video, frame, snap, width, height)}");

                var clip = Path.Combine(outDir, "clip.mp4");
                // -y overwrites clip.mp4 and -t 1 keeps the first second; each stderr line goes to
                // the console.
                ffmpeg.RunCommand($"-y -i \"{video}\" -t 1 \"{clip}\"", (sender, e) => Console.WriteLine(e.Data));
            }
            return 0;
        }
    }
}
