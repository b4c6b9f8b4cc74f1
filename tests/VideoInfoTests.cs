using MovieMaker.FFmpeg.Models;
using MovieMaker.Models.Model;
using System.Globalization;
using Xunit;

namespace MovieMaker.FFmpeg.Tests
{
    public class VideoInfoTests
    {
        /// <summary>
        /// ffprobe's report lines joined with no separator, as FFprobeImpl joins them.
        /// </summary>
        private static string Report(string size, string sar, string dar, string sideData = "")
        {
            return "Input #0, mov,mp4,m4a,3gp,3g2,mj2, from 'clip.mp4':"
                + "  Metadata:    encoder         : Lavf59.27.100"
                + "  Duration: 00:01:02.50, start: 0.000000, bitrate: 53 kb/s"
                + $"  Stream #0:0[0x1](und): Video: h264 (High) (avc1 / 0x31637661), yuv420p(progressive), {size} [SAR {sar} DAR {dar}], 47 kb/s, 29.97 fps, 29.97 tbr, 12800 tbn (default)"
                + "    Metadata:      handler_name    : VideoHandler"
                + sideData;
        }

        [Fact]
        public void ReadsSizeFpsDurationAndAspectRatioFromTheStreamReport()
        {
            var info = new VideoInfo(Report("320x240", "1:1", "4:3"));

            Assert.Equal(320, info.Width);
            Assert.Equal(240, info.Height);
            Assert.Equal(29.97, info.Fps);
            Assert.Equal("00:01:02.50", info.Duration);
            Assert.Equal("4:3", info.AspectRatio);
            Assert.Equal(320, info.DispWidth);
            Assert.Equal(240, info.DispHeight);
        }

        /// <summary>
        /// SAR above 1 widens, 1440·4/3 = 1920, and below 1 heightens, 540·2 = 1080. A rotation of
        /// ±90 swaps the result; 180 does not.
        /// </summary>
        [Theory]
        [InlineData("1440x1080", "4:3", "", 1920, 1080)]
        [InlineData("720x540", "1:2", "", 720, 1080)]
        [InlineData("1920x1080", "1:1", "    Side data:      displaymatrix: rotation of -90.00 degrees", 1080, 1920)]
        [InlineData("1440x1080", "4:3", "    Side data:      displaymatrix: rotation of 90.00 degrees", 1080, 1920)]
        [InlineData("1920x1080", "1:1", "    Side data:      displaymatrix: rotation of 180.00 degrees", 1920, 1080)]
        public void DisplaySizeFollowsSampleAspectRatioAndRotation(string size, string sar, string sideData, int dispWidth, int dispHeight)
        {
            // DAR is 16:9 in every case, so the display size cannot come from DAR.
            var info = new VideoInfo(Report(size, sar, "16:9", sideData));

            Assert.Equal(dispWidth, info.DispWidth);
            Assert.Equal(dispHeight, info.DispHeight);
        }

        [Fact]
        public void ReadsFrameRateAndRotationTheSameUnderADecimalCommaCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // de-DE writes a decimal comma, yet "29.97" and "-90.00" must still parse.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var info = new VideoInfo(Report("1920x1080", "1:1", "16:9", "    Side data:      displaymatrix: rotation of -90.00 degrees"));

                Assert.Equal(29.97, info.Fps);
                Assert.Equal(1080, info.DispWidth);
            }
            finally
            {
                // Restored in finally so later tests on this thread see the original culture.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void TakesTheWorkersSizeFrameRateAndTime()
        {
            // VideoProperty carries no aspect ratio or rotation, so the display size equals the
            // stored size.
            var info = new VideoInfo(new VideoProperty { Width = 640, Height = 360, FrameRate = 25, Time = "00:00:02.00" });

            Assert.Equal(640, info.Width);
            Assert.Equal(360, info.Height);
            Assert.Equal(640, info.DispWidth);
            Assert.Equal(360, info.DispHeight);
            Assert.Equal(25, info.Fps);
            Assert.Equal("00:00:02.00", info.Duration);
        }
    }
}
