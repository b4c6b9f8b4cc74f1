namespace MovieMaker.Models.Model
{
    /// <summary>
    /// A file whose properties are asked of a worker.
    /// </summary>
    public class Property
    {
        public string FileName { get; set; }

        public string FileType { get; set; }
    }
}
