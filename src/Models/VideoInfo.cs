/*
 * Holds a video's size, frame rate, duration and aspect data, built either from the transform
 * worker's properties or by parsing ffprobe's stderr text. The text constructor takes the first
 * line and pulls out the duration, the first video stream's resolution, DAR, SAR and fps, and any
 * rotation. SetDispSize then swaps width and height for a 90 or 270 degree rotation and, for a
 * non-square SAR, stretches one side.
 */
using MovieMaker.Models.Model;
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace MovieMaker.FFmpeg.Models
{
    public class VideoInfo
    {
        private readonly string _ffprobeInfo;

        #region Fields

        private double _fps;
        private int _height;
        private Regex _regexAspectRatio;
        private Regex _regexFps;
        private Regex _regexResolution;
        private Regex _regexRotation;
        private Regex _regexSar;
        private double _rotation;
        private string _SAR;
        private int _width;

        #endregion Fields

        /// <summary>
        /// Nothing is parsed here: the display size equals the stored size, rotation and SAR are
        /// not applied, and AspectRatio stays null.
        /// </summary>
        public VideoInfo(VideoProperty videoProperty)
        {
            this.Width = videoProperty.Width;
            this.Height = videoProperty.Height;
            this.Fps = videoProperty.FrameRate;
            this.DispHeight = videoProperty.Height;
            this.DispWidth = videoProperty.Width;
            this.Duration = videoProperty.Time;
        }

        public VideoInfo(string ffprobeInfo)
        {
            _ffprobeInfo = ffprobeInfo;

            analysis();
        }

        #region Property

        /// <summary>
        /// 宽度
        /// </summary>
        public int Width
        {
            get => _width;
            set => _width = value;
        }

        /// <summary>
        /// 高度
        /// </summary>
        public int Height
        {
            get => _height;
            set => _height = value;
        }

        /// <summary>
        /// 帧率
        /// </summary>
        public double Fps
        {
            get => _fps;
            set => _fps = value;
        }

        /// <summary>
        /// 显示宽度
        /// </summary>
        public int DispWidth { get; set; }

        /// <summary>
        /// 显示高度
        /// </summary>
        public int DispHeight { get; set; }

        /// <summary>
        /// 时间
        /// </summary>
        public string Duration { get; private set; }

        /// <summary>
        /// 宽高比
        /// </summary>
        public string AspectRatio { get; private set; }

        #endregion Property

        #region Functions

        private void analysis()
        {
            // Example stream text 'Video: h264, yuv420p, 1920x1080 [SAR 1:1 DAR 16:9], 25 fps'
            // gives ', 1920x1080', '16:9]', ' 25 fps' and '1:1' from the resolution, DAR, fps and
            // SAR patterns.
            _regexResolution = new Regex(", [\\d]+x[\\d]+");
            _regexAspectRatio = new Regex(@"(?<=DAR )[^,]+");
            _regexFps = new Regex("[^,]+ fps");
            _regexRotation = new Regex(@"(?<=of)[^,]+degrees");
            _regexSar = new Regex("(?<=SAR )[^ ]+");

            using (var sr = new StringReader(_ffprobeInfo))
            {
                // Only the first line is read. FFprobeImpl joins stderr lines without separators,
                // so in that use this line is the whole output.
                var line = sr.ReadLine();
                if (!string.IsNullOrEmpty(line))
                {
                    ConvertDuration(line);
                    ConvertStream0(line);
                    FindRotationDegrees(line);
                }
            }

            SetDispSize();
        }

        private void ConvertDuration(string input)
        {
            if (!string.IsNullOrEmpty(Duration)) return;

            var indexOf = input.IndexOf("Duration:", StringComparison.Ordinal);
            if (indexOf < 0) return;

            var end = input.IndexOf(",", indexOf, StringComparison.Ordinal);
            if (end < 0) return;

            // Takes the text from 'Duration:' up to the next comma. Example: 'Duration:
            // 00:01:23.45, start' gives '00:01:23.45'.
            Duration = input.Substring(indexOf, end - indexOf).Replace("Duration:", "").Trim();
        }

        private void ConvertStream0(string input)
        {
            // A set AspectRatio marks the stream as already parsed. Without both 'Stream #0' and
            // 'Video' in the text, the sizes stay zero, which FFmpegImpl treats as a sign to fetch
            // the sizes from the worker.
            if (!string.IsNullOrEmpty(AspectRatio) ||
                !input.Contains("Stream #0")
                || !input.Contains("Video"))
                return;

            FindResolution(input);
            FindAspectRatio(input);
            FindSAR(input);
            FindFps(input);
        }

        /// <summary>
        /// 分辨率
        /// </summary>
        private void FindResolution(string input)
        {
            var matches = _regexResolution.Matches(input);
            if (matches.Count > 0)
            {
                // ', 1920x1080' loses its ', ' and splits on 'x' into 1920 and 1080. If TryParse
                // fails, it writes 0 to the field.
                var values = matches[0].Value.Replace(", ", "").Split('x');
                int.TryParse(values[0], out _width);
                int.TryParse(values[1], out _height);
            }
        }

        /// <summary>
        /// 寬高比
        /// </summary>
        private void FindAspectRatio(string input)
        {
            var matches = _regexAspectRatio.Matches(input);
            if (matches.Count > 0)
            {
                AspectRatio = matches[0].Value.TrimEnd(']');
            }
        }

        /// <summary>
        /// SAR
        /// </summary>
        private void FindSAR(string input)
        {
            var matches = _regexSar.Matches(input);
            if (matches.Count > 0)
            {
                _SAR = matches[0].Value.TrimEnd(']');
            }
        }

        /// <summary>
        /// 帧率
        /// </summary>
        /// <param name="input"></param>
        private void FindFps(string input)
        {
            var matches = _regexFps.Matches(input);
            if (matches.Count > 0)
            {
                // Invariant culture makes a decimal point parse the same under any system locale.
                // Example: '29.97' gives 29.97.
                double.TryParse(matches[0].Value.Replace(" fps", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _fps);
            }
        }

        private void SetDispSize()
        {
            var width = _width;
            var height = _height;
            var rotation = Math.Abs(_rotation);

            // Example: 1920x1080 with rotation -90 has an absolute value of 90, so the display
            // size becomes 1080x1920.
            if (_rotation != 0
                && (rotation == 90 || rotation == 270))
            {
                width = _height;
                height = _width;
            }

            DispWidth = width;
            DispHeight = height;

            CalcSARWidthHeight(rotation, width, height);
        }

        private void CalcSARWidthHeight(double rotation, int width, int height)
        {
            if (string.IsNullOrEmpty(_SAR)) return;

            var values = _SAR.Split(':');
            if (values.Length != 2) return;

            // int.Parse throws on a part that is not a whole number, and the exception leaves the
            // constructor; FFprobeImpl catches it.
            double sarWidth = int.Parse(values[0]);
            double sarHeight = int.Parse(values[1]);
            if (sarWidth == 1 && sarHeight == 1) return;

            if (_rotation != 0)
            {
                if (rotation == 90 || rotation == 270)
                {
                    // A quarter turn swaps the pixel aspect's axes too, so the two SAR parts trade
                    // places.
                    sarWidth = int.Parse(values[1]);
                    sarHeight = int.Parse(values[0]);
                }
            }

            // Only one side grows. Example: 1440x1080 with SAR 4:3 gives DispWidth 4 / 3 * 1440 =
            // 1920, while SAR 3:4 would instead multiply the height by 4 / 3. The cast truncates.
            if (sarWidth > sarHeight)
            {
                DispWidth = (int)(sarWidth / sarHeight * width);
            }
            else
            {
                DispHeight = (int)(sarHeight / sarWidth * height);
            }
        }

        private void FindRotationDegrees(string input)
        {
            //检测是否旋转了角度
            if (input.Contains("rotation") && input.Contains("degrees"))
            {
                var matches = _regexRotation.Matches(input);
                if (matches.Count > 0)
                {
                    // Example: 'rotation of -90.00 degrees' matches ' -90.00 degrees', which
                    // parses to -90.
                    double.TryParse(matches[0].Value.Replace("degrees", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _rotation);
                }
            }
        }

        #endregion Functions
    }
}
