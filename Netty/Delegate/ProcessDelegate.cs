namespace Netty.Delegate
{
    /// <summary>
    /// 处理过程委托
    /// </summary>
    /// <param name="channel">数据交互通道</param>
    /// <param name="packet">收发的数据包</param>
    public delegate void ProcessesCompleteHandler(TcpChannel channel, object packet);

    /// <summary>
    /// 处理过程中产生的异常
    /// </summary>
    public delegate void ProcessesFailHandler(TcpChannel channel, object packet);

    /// <summary>
    /// 收发数据过程中的进度通知
    /// </summary>
    public delegate void ProcessNotifyHandler(int chunkCount, int chunkIndex);
}
