namespace MovieMaker.Models.JsonModels
{
    /// <summary>
    /// The content of PRESNAPPIC: frame Position of FileName, scaled to Width x Height, written to OutFile.
    /// </summary>
    public class SnapPicContent
    {
        public string FileName { get; set; }

        public string OutFile { get; set; }

        public int Position { get; set; }

        public string Profile { get; set; }

        public string Width { get; set; }

        public string Height { get; set; }
    }
}
