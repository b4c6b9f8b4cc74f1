namespace MovieMaker.Communication
{
    /// <summary>
    /// The worker processes that commands are sent to.
    /// </summary>
    public enum EPort
    {
        /// <summary>
        /// 转换进程
        /// </summary>
        TRANSFROM_WORDER
    }
}
