namespace MovieMaker.Models.Model.EnumType
{
    /// <summary>
    /// 文件类型
    /// </summary>
    public enum FileType
    {
        Video
    }
}
