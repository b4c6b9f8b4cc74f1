namespace MovieMaker.Communication
{
    /// <summary>
    /// Commands sent to a worker process.
    /// </summary>
    public enum MovieCommand
    {
        /// <summary>
        /// 获取视频属性
        /// </summary>
        PROPERTIES,

        /// <summary>
        /// 截取视频画面
        /// </summary>
        PRESNAPPIC
    }
}
