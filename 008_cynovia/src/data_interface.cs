namespace cynovia
{
    /// <summary>
    /// 数据抓取接口。
    /// 如果需要开发测控系统中抓取数据的插件，包括各类型的仪器仪表等等，
    /// 则需要实现此接口。
    /// </summary>
    public interface data_interface
    {
        /// <summary>
        /// 获取数据结果。
        /// </summary>
        string getresult();
    }
}
