namespace Netty.Protocol
{
    using System.Net.Sockets;

    using Netty.Delegate;

    /// <summary>
    /// 通信协议接口
    /// </summary>
    public interface IPacketProtocol
    {
        /// <summary>
        /// 完成解析一个数据集（一个包/分片）时发生的事件。
        /// </summary>
        MessageReceiveHandler Complete { get; set; }

        /// <summary>
        /// Bytes of the current frame not yet acknowledged by the socket.
        /// </summary>
        int GetSendLeft();

        /// <summary>
        /// 请求发送数据
        /// </summary>
        /// <param name="message">要发送的数据</param>
        void Prepare(object message);

        /// <summary>
        /// Points the event args at the unsent remainder of the current frame; the caller starts
        /// the send.
        /// </summary>
        void SendAsync(SocketAsyncEventArgs e);

        /// <summary>
        /// 校验已发送的数据 然后再发送剩余的数据.
        /// </summary>
        bool OnSendCompleted(int bytesTransferred);

        /// <summary>
        /// Parses the bytes just received, raises Complete for each whole message, and resets the
        /// buffer window for the next read.
        /// </summary>
        void ProcessReceiveBuffer(SocketAsyncEventArgs e);

        /// <summary>
        /// 清理
        /// </summary>
        void Clean();
    }
}
