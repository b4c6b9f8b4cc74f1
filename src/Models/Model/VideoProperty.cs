namespace MovieMaker.Models.Model
{
    /// <summary>
    /// A clip's video properties as a worker reports them.
    /// </summary>
    public class VideoProperty
    {
        public int Width { get; set; }

        public int Height { get; set; }

        public double FrameRate { get; set; }

        /// <summary>
        /// 时长, such as "00:00:02.00"
        /// </summary>
        public string Time { get; set; }
    }
}
