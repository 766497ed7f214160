namespace Netty.Delegate
{
    /// <summary>
    /// 接收到信息时
    /// </summary>
    /// <param name="message"></param>
    public delegate void MessageReceiveHandler(object message);
}
