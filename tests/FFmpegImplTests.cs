using MovieMaker.FFmpeg.Impl;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Stubs;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MovieMaker.FFmpeg.Tests
{
    /// <summary>
    /// A 2 second 320x240 clip at 25 fps, made with ffmpeg in a temp folder.
    /// </summary>
    public sealed class ClipFixture : IDisposable
    {
        /// <summary>
        /// The Guid suffix keeps concurrent or leftover runs from sharing a folder.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "MovieMaker.FFmpeg.Tests-" + Guid.NewGuid().ToString("N"));

        public string Clip => Path.Combine(Folder, "clip.mp4");

        public ClipFixture()
        {
            Directory.CreateDirectory(Folder);
            Make(Clip, "320x240");
        }

        /// <summary>
        /// Writes a 2 second clip of the given size at 25 fps to path, replacing any file there.
        /// </summary>
        public static void Make(string path, string size)
        {
            // Needs ffmpeg on PATH. -y lets Make remake an existing path. The exit code is not
            // checked, so a failed run shows up only as later assertion failures.
            using (var process = Process.Start("ffmpeg", $"-v error -y -f lavfi -i testsrc=size={size}:rate=25:duration=2 -pix_fmt yuv420p \"{path}\""))
            {
                process.WaitForExit();
            }
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }

    public class FFmpegImplTests : IClassFixture<ClipFixture>
    {
        private sealed class NullLog : ILog
        {
            public void Log(LogType type, string message, Exception ex)
            {
            }
        }

        private readonly ClipFixture _clip;

        public FFmpegImplTests(ClipFixture clip)
        {
            _clip = clip;
        }

        private static FFmpegImpl NewFFmpeg() => new FFmpegImpl(new NullLog(), new TransformWorker());

        /// <summary>
        /// PNG starts with an 8 byte signature, then the IHDR chunk's length and type, so width is
        /// at byte 16 and height at 20, both big-endian.
        /// </summary>
        private static (int Width, int Height) PngSize(string path)
        {
            var bytes = File.ReadAllBytes(path);
            return (BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20)));
        }

        [Fact]
        public void GetVideoInfoReadsTheClipAndGivesNullForAMissingFile()
        {
            using (var ffmpeg = NewFFmpeg())
            {
                var info = ffmpeg.GetVideoInfo(_clip.Clip);

                Assert.Equal(320, info.Width);
                Assert.Equal(240, info.Height);
                Assert.Equal(25, info.Fps);
                Assert.Equal("00:00:02.00", info.Duration);
                Assert.Null(ffmpeg.GetVideoInfo(Path.Combine(_clip.Folder, "missing.mp4")));

                // Paths that differ only in non-ASCII characters are different clips.
                var large = Path.Combine(_clip.Folder, "ä.mp4");
                var small = Path.Combine(_clip.Folder, "ö.mp4");
                File.Copy(_clip.Clip, large);
                ClipFixture.Make(small, "160x120");
                // Both files sit in one folder with different widths, so each lookup must reach
                // its own file.
                Assert.Equal(320, ffmpeg.GetVideoInfo(large).Width);
                Assert.Equal(160, ffmpeg.GetVideoInfo(small).Width);
            }
        }

        [Fact]
        public void VideoFrameToImageWritesAFrameOfTheAskedSize()
        {
            var image = Path.Combine(_clip.Folder, "screenshot.png");
            using (var ffmpeg = NewFFmpeg())
            {
                // Frame 25 at 25 fps is the one second mark, inside the 2 second clip.
                Assert.True(ffmpeg.VideoFrameToImage(_clip.Clip, 25, image, 160, 120));
                Assert.Equal((160, 120), PngSize(image));

                // No image from ffmpeg is a failure.
                Assert.False(ffmpeg.VideoFrameToImage(Path.Combine(_clip.Folder, "missing.mp4"), 25, image, 160, 120));
            }
        }

        [Fact]
        public void FrameToImageHasTheWorkerWriteAFrameOfTheDisplaySize()
        {
            var image = Path.Combine(_clip.Folder, "snap.png");
            var resized = Path.Combine(_clip.Folder, "resized.mp4");
            File.Copy(_clip.Clip, resized);
            using (var ffmpeg = NewFFmpeg())
            {
                Assert.True(ffmpeg.FrameToImage(resized, 25, image, 160, 120));
                // Asked for 160x120 but got 320x240: the worker writes the display size, not the
                // asked size.
                Assert.Equal((320, 240), PngSize(image));

                // No image from the worker is a failure.
                Assert.False(ffmpeg.FrameToImage(Path.Combine(_clip.Folder, "missing.mp4"), 25, image, 160, 120));
            }

            // The same clip path made again at another size gives a frame of the new size.
            ClipFixture.Make(resized, "160x120");
            using (var ffmpeg = NewFFmpeg())
            {
                Assert.True(ffmpeg.FrameToImage(resized, 25, image, 160, 120));
            }

            // After the clip is remade at 160x120, the image follows the new file.
            Assert.Equal((160, 120), PngSize(image));
        }

        [Fact]
        public void RunCommandStreamsStderrAndReturnsOnceFFmpegHasExited()
        {
            var output = Path.Combine(_clip.Folder, "clip1s.mp4");
            var lines = new ConcurrentQueue<string>();
            using (var ffmpeg = NewFFmpeg())
            {
                ffmpeg.RunCommand($"-y -i \"{_clip.Clip}\" -t 1 \"{output}\"", (s, e) => lines.Enqueue(e.Data));

                // ffmpeg's closing summary line starts with "video:". Finding it right after the
                // call shows stderr was read to the end before RunCommand returned.
                Assert.Contains(lines, line => line != null && line.StartsWith("video:"));
                Assert.Equal("00:00:01.00", ffmpeg.GetVideoInfo(output).Duration);
            }
        }

        [Fact]
        public async Task DisposeEndsARunningCommand()
        {
            var ffmpeg = NewFFmpeg();
            var progress = new ManualResetEventSlim();
            // -re reads at native rate, so the 60 second run is still going when Dispose is
            // called.
            var run = Task.Run(() => ffmpeg.RunCommand("-re -f lavfi -i testsrc=duration=60 -f null -", (s, e) =>
            {
                if (e.Data != null && e.Data.StartsWith("frame="))
                    progress.Set();
            }));
            // Waits for a progress line so Dispose meets a running process; fails after 10
            // seconds.
            Assert.True(progress.Wait(10000));

            ffmpeg.Dispose();

            // WhenAny yields the first task done, so the run must end within 10 seconds of
            // Dispose.
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(10000)));
        }
    }
}
