/*
 * Frames each message as a 4-byte BitConverter length followed by the payload. For sending,
 * Prepare builds the framed array, SendAsync points the event args at the unsent remainder, and
 * OnSendCompleted advances past each partial write until nothing is left. For receiving,
 * ProcessReceiveBuffer scans the bytes from dataStartOffset to the write position and raises
 * Complete once per full payload. When a read reaches the buffer end, it moves any trailing
 * partial message to the front. All offsets are per-connection state, so Clean must run before the
 * instance serves a new socket.
 */
using System;
using System.Net.Sockets;
using Netty.Delegate;

namespace Netty.Protocol
{
    class DefaultPacketProtocol : IPacketProtocol
    {
        /// <summary>
        /// 完成解析一个数据集（一个包/分片）时发生的事件。
        /// </summary>
        public MessageReceiveHandler Complete { get; set; }

        /// <summary>
        /// BitConverter gives 4 bytes for an int, matching the prefix Prepare writes; both sides
        /// use the machine's byte order.
        /// </summary>
        private static readonly int MessageHeaderSize = 4;

        /// <summary>
        /// Zero means the next bytes are a header; nonzero is the payload length still awaited.
        /// </summary>
        private int messageSize;

        /// <summary>
        /// Write position: where the next socket read lands in the buffer.
        /// </summary>
        private int nextReceiveOffset;

        /// <summary>
        /// First unparsed byte: a header when messageSize is 0, otherwise payload.
        /// </summary>
        private int dataStartOffset;

        private byte[] sendBuffer;

        private int sendOffset;

        private int sendLeft;

        public int GetSendLeft()
        {
            return sendLeft;
        }

        /// <summary>
        /// 准备发送数据
        /// </summary>
        /// <param name="message">要发送的数据</param>
        public void Prepare(object message)
        {
            this.sendOffset = 0;
            this.sendLeft = 0;
            this.sendBuffer = null;

            // message must be a byte[]; anything else makes data null and data.Length throws
            // NullReferenceException.
            byte[] data = message as byte[];
            byte[] messageSize = BitConverter.GetBytes(data.Length);
            sendBuffer = new byte[messageSize.Length + data.Length];
            messageSize.CopyTo(sendBuffer, 0);
            data.CopyTo(sendBuffer, messageSize.Length);
            // Example: a 10-byte payload gives a 14-byte buffer and sendLeft of 14.
            sendLeft = sendBuffer.Length;
        }

        /// <summary>
        /// 请求开始异步发送
        /// </summary>
        /// <param name="e">异步操作对象</param>
        public void SendAsync(SocketAsyncEventArgs e)
        {
            e.SetBuffer(sendBuffer, sendOffset, sendLeft);
        }

        /// <summary>
        /// 校验已发送的数据 然后再发送剩余的数据
        /// </summary>
        /// <param name="bytesTransferred"></param>
        public bool OnSendCompleted(int bytesTransferred)
        {
            sendOffset = sendOffset + bytesTransferred;
            // Example: a 14-byte frame written as 8 then 6 bytes returns false after the first
            // call (sendOffset 8, sendLeft 6) and true after the second.
            sendLeft -= bytesTransferred;

            // 发送完结
            return sendLeft <= 0;
        }

        /// <summary>
        ///  操作完毕
        /// </summary>
        /// <param name="e">异步操作参数</param>
        public void ProcessReceiveBuffer(SocketAsyncEventArgs e)
        {
            // The length counts every byte from dataStartOffset to the end of this read. Example:
            // from empty state, 10 bytes arrive holding length 6 and 6 payload bytes; the header
            // sets messageSize 6 and dataStartOffset 4, the payload is delivered, then
            // dataStartOffset is 10 and messageSize 0.
            ProcessReceivedData(dataStartOffset, nextReceiveOffset - dataStartOffset + e.BytesTransferred, 0, e);

            nextReceiveOffset += e.BytesTransferred;

            // 之前的数据已经全部处理完了
            if (nextReceiveOffset == e.Buffer.Length)
            {
                // SetBuffer below never offers more than the space to the end, so reads fill it
                // exactly and this equality is the only wrap point.
                this.nextReceiveOffset = 0;
                // 如果最后一个数据包还剩下点什么 把他们拷贝到缓冲区起始的位置并修改相应的指针
                if (dataStartOffset < e.Buffer.Length)
                {
                    int remainSize = e.Buffer.Length - dataStartOffset;
                    // Example: with a 100-byte buffer and dataStartOffset 96, the 4 unparsed bytes
                    // move to 0..3 and the next read starts at 4.
                    Buffer.BlockCopy(e.Buffer, dataStartOffset, e.Buffer, 0, remainSize);
                    nextReceiveOffset = remainSize;
                }
                this.dataStartOffset = 0;
            }
            e.SetBuffer(nextReceiveOffset, e.Buffer.Length - nextReceiveOffset);
        }

        /// <summary>
        /// 处理收到的请求信息.
        /// (可能存在多次循环调用，这样可以防止TCP数据的分割与合包情况的产生)
        /// </summary>
        /// <param name="startOffset">该数据包在整个数据包里的起始偏移量</param>
        /// <param name="totalReceived">有效的数据总大小</param>
        /// <param name="alreadyProcessedDataSize">已处理数据的大小</param>
        /// <param name="e">异步操作参数</param>
        private void ProcessReceivedData(int startOffset, int totalReceived, int alreadyProcessedDataSize, SocketAsyncEventArgs e)
        {
            // 合包判断
            if (alreadyProcessedDataSize >= totalReceived)
            {
                // Recursion stops once every counted byte has been consumed.
                return;
            }
            // 分片判断
            if (messageSize == 0)
            {
                // With fewer than 4 bytes the header waits for the next read, and dataStartOffset
                // keeps pointing at it.
                if (totalReceived - alreadyProcessedDataSize >= MessageHeaderSize)
                {
                    byte[] messageHeader = new byte[MessageHeaderSize];
                    Buffer.BlockCopy(e.Buffer, startOffset, messageHeader, 0, MessageHeaderSize);
                    int size = BitConverter.ToInt32(messageHeader, 0);
                    // 数据包长度必须能够容纳在接收缓冲区内
                    if (size < 0 || size > e.Buffer.Length)
                    {
                        // This exception reaches TcpChannel.OnReceiveComplete, which reports the
                        // failure and disconnects.
                        throw new FormatException("数据包长度无效: " + size);
                    }
                    messageSize = size;
                    dataStartOffset = startOffset + MessageHeaderSize;
                    // 处理剩余的数据
                    ProcessReceivedData(dataStartOffset, totalReceived, alreadyProcessedDataSize + MessageHeaderSize, e);
                }
            }
            else
            {
                // A partial payload stays in place with messageSize set, so the next call counts
                // only payload bytes from dataStartOffset.
                if (totalReceived - alreadyProcessedDataSize >= messageSize)
                {
                    byte[] message = new byte[messageSize];
                    Buffer.BlockCopy(e.Buffer, startOffset, message, 0, messageSize);
                    // Complete runs synchronously for each message, possibly several times for one
                    // read.
                    ProcessMessage(message);
                    dataStartOffset = startOffset + messageSize;
                    messageSize = 0;
                    // 处理剩余的数据
                    ProcessReceivedData(dataStartOffset, totalReceived, alreadyProcessedDataSize + message.Length, e);
                }
            }
        }

        /// <summary>
        /// 处理完整的消息内容
        /// </summary>
        /// <param name="content"></param>
        private void ProcessMessage(byte[] content)
        {
            if (Complete != null)
            {
                // TcpChannel sets Complete to its one-argument OnReceiveComplete, which forwards
                // the payload to ReceiveComplete.
                Complete(content);
            }
        }

        /// <summary>
        /// 清理
        /// </summary>
        public void Clean()
        {
            this.messageSize = 0;
            this.nextReceiveOffset = 0;
            this.dataStartOffset = 0;

            this.sendBuffer = null;
            this.sendLeft = 0;
            this.sendOffset = 0;
        }
    }
}
