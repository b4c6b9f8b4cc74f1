using MovieMaker.Models.Model;

namespace MovieMaker.Models.JsonModels
{
    /// <summary>
    /// A worker's reply to PROPERTIES.
    /// </summary>
    public class PropertiesInfo
    {
        public VideoProperty Video { get; set; }
    }
}
