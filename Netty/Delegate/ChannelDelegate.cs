namespace Netty.Delegate
{
    /// <summary>
    /// 数据交互通道处理委托
    /// </summary>
    /// <param name="channel">数据交互通道</param>
    /// <param name="message">处理的消息</param>
    public delegate void ChannelHandler(TcpChannel channel, object message);

    /// <summary>
    /// 解析数据包的过程中出错
    /// </summary>
    /// <param name="channel"></param>
    /// <param name="exception"></param>
    public delegate void ChannelFailureHandler(TcpChannel channel, System.Exception exception);

    /// <summary>
    /// 当连接关闭通知
    /// </summary>
    public delegate void ChannelDisconnectHandler(TcpChannel channel);
}
