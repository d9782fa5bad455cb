/*
 * Exchanges typed messages over one TCP socket, framing each as a two-byte length, a one-byte name
 * length, the type name and a serialized body, and reporting every event through the Manager
 * singleton's callbacks and log. Connect opens the socket asynchronously, and OnConnected calls
 * Start, which begins a receive loop that alternates between OnReceiveHeader and OnReceiveBody and
 * passes each decoded object to Manager.Instance.AddMessage. Sending goes through Send and _Send
 * into one reusable sendBuffer under locker. While a packet is still being written, later messages
 * wait in sendQueue until OnSendMessage has sent the current packet's last byte and dequeues the
 * next.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Net;
using ProtoBuf.Meta;

// Base connection for TCP connection
// The format of packets is:
//      LL  N  NAME  PPPP
//  L - the packet length (2 byte), counting everything after it
//  N - the length of the packet type name (1 byte)
//  NAME - the packet type name (UTF8)
//  P - the serialized packet body
namespace dorvaVik.Network
{
    /// <summary>
    /// Levels passed to Manager.Instance.Log, numbered from the most severe (0) to the most verbose
    /// (4).
    /// </summary>
    public enum LogLevel
    {
        LL_ERROR = 0,
        LL_WARNING = 1,
        LL_MESSAGE = 2,
        LL_INFO = 3,
        LL_DEBUG = 4
    }

    /// <summary>
    /// One framed TCP peer. The receive state is owned by the two receive callbacks, each of which
    /// issues the next BeginReceive itself. The send state is guarded by locker.
    /// </summary>
    public class Connection
    {
        private readonly object locker = new System.Object();
        /// <summary>
        /// receiveLocker is never taken in this class; the receive state is used by only one
        /// callback chain at a time.
        /// </summary>
        private readonly object receiveLocker = new System.Object();
        /// <summary>
        /// Matches the two bytes written by BitConverter.GetBytes(ushort), so a frame can announce
        /// up to 65535 following bytes.
        /// </summary>
        internal static int PacketHeaderSize = 2;
        /// <summary>
        /// Size of receiveBuffer and of the body area of sendBuffer, so one frame's name-length
        /// byte, name and body must fit in it.
        /// </summary>
        internal static int PacketBodySize = 65536;

        /// <summary>
        /// Used inside log and error messages. Endpoints are read only while the socket reports
        /// Connected, and a bare "Connection" is returned otherwise.
        /// </summary>
        public override string ToString()
        {
            if (socket != null && socket.Connected)
                return "Connection " + Convert.ToString(socket.LocalEndPoint) + " to " +
                       Convert.ToString(socket.RemoteEndPoint);
            else
                return "Connection";
        }

        // connection socket
        private Socket socket;
        // receive buffer
        private byte[] receiveBuffer;
        // send buffer
        private byte[] sendBuffer;
        // messages waiting to be sent
        private Queue sendQueue;
        // size of left bytes for receiving
        private int leftReceivingBytes = 0;
        // size of total bytes for receiving
        private int totalReceivingBytes = 0;
        // size of left bytes for sending
        private int leftSendingBytes = 0;
        // size of total byte for sending
        private int totalSendingBytes = 0;

        // serializer for messages
        private TypeModel serializer;

        /// <summary>
        /// Client-side form: there is no socket until Connect creates one.
        /// </summary>
        public Connection()
        {
            serializer = RuntimeTypeModel.Default;

        }

        /// <summary>
        /// Wraps an already connected socket, for example one from an accept. OnConnected is not
        /// involved here, so the caller must call Start to begin receiving.
        /// </summary>
        public Connection(Socket incomingSocket)
        {
            socket = incomingSocket;
            serializer = RuntimeTypeModel.Default;
        }

        // Update the use type model. This can be useful when connect to a server with unknown at compile type
        public void UpdateTypeModel(TypeModel model)
        {
            // Takes effect on the next Serialize or Deserialize call, including calls made by
            // receive callbacks that are already running.
            serializer = model;
        }

        /// <summary>
        /// The timeout goes to Socket.Close(int), which takes seconds. Pending receive or send
        /// callbacks then fail with ObjectDisposedException, which they log as a normal close.
        /// </summary>
        public void Disconnect(int timeout)
        {
            // Closing a socket that never connected still releases it, which the else branch below
            // handles without a Shutdown.
            Manager.Instance.Log(LogLevel.LL_DEBUG, "Disconnect");
            if (socket != null && socket.Connected)
            {
                // Shutting down both ways first sends the peer the end of the stream (it sees
                // OnDisconnect) and lets the pending receive finish before Close(timeout).
                socket.Shutdown(SocketShutdown.Both);
                socket.Close(timeout);
            }
            else if (socket != null)
            {
                socket.Close();
            }
        }

        // Try to connect to the server, then begin async read operation.
        // This method return immediately, and the result notify by OnConnected or OnConnectionError in net manager
        public bool Connect(string address, int port, int receiveTimeout, int sendTimeout)
        {
            // An existing socket that is not connected is closed before it is replaced below.
            if (socket != null)
            {
                Manager.Instance.Log(LogLevel.LL_ERROR, "socket not null ");
                if (socket.Connected)
                {
                    Manager.Instance.Log(LogLevel.LL_ERROR, "socket is connected ");
                }

            }

            // An already connected socket is kept, and true is returned without starting a new
            // connect.
            if (socket != null && socket.Connected)
            {
                return true;
            }
            if (socket != null)
            {
                socket.Close();
            }
            // Only a null result is treated as failure. This is the one path on which Connect
            // returns false.
            IPAddress addr = Manager.Instance.GetIpAddressV4(address);
            if (addr == null)
            {
                Manager.Instance.Log(LogLevel.LL_ERROR, "address " + address + " is not a vaild address");
                return false;
            }

            Manager.Instance.Log(LogLevel.LL_MESSAGE, "connect to " + addr + ":" + port);
            try
            {
                IPEndPoint ipe = new IPEndPoint(addr, port);
                // The address family comes from the resolved address, so the socket matches the
                // endpoint built above.
                socket = new Socket(addr.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                // A new socket needs its own receive loop, so Start must not see the old buffer.
                receiveBuffer = null;
                socket.ReceiveTimeout = receiveTimeout;
                socket.SendTimeout = sendTimeout;
                // The connection passes itself as state. The outcome arrives in OnConnected on a
                // callback thread, after this method has already returned.
                socket.BeginConnect(ipe, new AsyncCallback(OnConnected), this);
            }
            catch (Exception e)
            {
                if (Manager.Instance.OnConnectionError != null)
                    Manager.Instance.OnConnectionError(this, e);
                else
                {
                    Manager.Instance.Log(LogLevel.LL_WARNING, "connection connect exception: " + e);
                }
            }
            // True means an attempt was made, not that it succeeded. Even when setup threw and
            // OnConnectionError was raised above, the result is still true.
            return true;
        }

        // Start communication (begin receive data)
        public bool Start()
        {
            // only can call start once
            if (socket == null || !socket.Connected)
                return false;
            // A non-null receiveBuffer means the receive loop is already running on this socket
            // (Connect clears it for a new socket), so a second call must not start another
            // concurrent reader.
            if (receiveBuffer != null)
                return true;

            // One buffer serves both frame parts: the two header bytes are read to offset 0, and
            // the body then overwrites it from offset 0.
            receiveBuffer = new byte[Connection.PacketBodySize];
            try
            {
                // Setting total and left to the same value lets each short read resume at offset
                // total minus left.
                totalReceivingBytes = leftReceivingBytes = Connection.PacketHeaderSize;
                socket.BeginReceive(receiveBuffer, 0, leftReceivingBytes, SocketFlags.None,
                    new AsyncCallback(OnReceiveHeader), this);
                Manager.Instance.Log(LogLevel.LL_DEBUG,
                    "connection need read header size " + leftReceivingBytes);
            }
            catch (Exception e)
            {
                if (Manager.Instance.OnConnectionError != null)
                    Manager.Instance.OnConnectionError(this, e);
                else
                    Manager.Instance.Log(LogLevel.LL_WARNING,
                        "connection [" + this +
                        "] start receive header exception: " + e);
            }
            return true;
        }

        public bool Send(Object message)
        {
            // The lock keeps the leftSendingBytes check and the queue in step with OnSendMessage,
            // which takes the same lock when a send completes.
            lock (locker)
            {
                Manager.Instance.Log(LogLevel.LL_INFO, "[S]====>Send Message[" + message + "]");
                // The queue is created lazily on the first Send. OnSendMessage relies on this,
                // because it runs only after some Send has reached _Send.
                if (sendQueue == null)
                {
                    sendQueue = new Queue();
                }
                Manager.Instance.Log(LogLevel.LL_DEBUG, "connection Send leftSendingBytes " + leftSendingBytes + " lingerstate " +
                                    socket.LingerState.Enabled + " " + socket.LingerState.LingerTime);
                // A positive count means sendBuffer still holds a packet in flight. Writing a new
                // one now would overwrite it, so the message joins the queue and keeps FIFO order.
                if (leftSendingBytes > 0)
                {
                    sendQueue.Enqueue(message);
                    return true;
                }
                else
                {
                    _Send(message);
                }
                return true;
            }
        }

        /// <summary>
        /// Builds one frame in sendBuffer and starts sending it. Callers are Send and
        /// OnSendMessage, and both hold locker while they call it.
        /// </summary>
        private void _Send(Object message)
        {
            // Guards the single shared buffer against a second packet being built while one is in
            // flight.
            if (leftSendingBytes > 0)
                return;

            // Allocated once and reused for every packet. This works because only one packet is in
            // flight at a time.
            if (sendBuffer == null)
                sendBuffer = new byte[Connection.PacketBodySize + Connection.PacketHeaderSize];     //直接重用这个

            // write message to body (original position to Packet_Header_Size)
            if (Manager.Instance.GetPacketTypeName != null)
            {
                // Manager maps the runtime type to the wire name, which the receiver resolves back
                // with GetPacketType.
                string strPackName = Manager.Instance.GetPacketTypeName(message.GetType());

                // The length is stored in one byte, and nameLen characters are encoded right after
                // it. For a name such as "Ping", byte 2 holds 4 and bytes 3 to 6 hold the name.
                Byte nameLen = (Byte)strPackName.Length;
                sendBuffer[PacketHeaderSize] = nameLen;
                System.Text.Encoding.UTF8.GetBytes(strPackName, 0, nameLen, sendBuffer, (PacketHeaderSize + 1));


                ushort bodySize = 0;
                // The body stream starts right after the name (offset 7 for a four-character
                // name), and its capacity is what remains of PacketBodySize.
                using(MemoryStream bodyStream = new MemoryStream(sendBuffer, (PacketHeaderSize+1+nameLen), PacketBodySize-1-nameLen))
                {
                    serializer.Serialize(bodyStream, message);
                    // The size counts everything after the two header bytes. For example, a
                    // four-character name and 10 serialized bytes give 1 + 4 + 10 = 15, and 17
                    // bytes go on the wire.
                    bodySize = (ushort)((1+nameLen+bodyStream.Position));
                    
                }
                
                // write packet header
                {
                    // BitConverter uses the machine's byte order, and the receiver decodes with
                    // BitConverter.ToUInt16. Both ends must therefore share endianness: on
                    // little-endian hardware, 15 becomes 0x0F, 0x00.
                    byte[] headerBytes = BitConverter.GetBytes(bodySize);

                    // copy header to packet
                    headerBytes.CopyTo(sendBuffer, 0);

                    try
                    {
                        // Both counters are set before BeginSend, so OnSendMessage can compute the
                        // offset of any unsent remainder.
                        totalSendingBytes = leftSendingBytes = (PacketHeaderSize + bodySize);
                        // start send packet
                        Manager.Instance.Log(LogLevel.LL_DEBUG,
                            "connection _Send need send size " + leftSendingBytes + " name " + strPackName);
                        SocketError errorCode;
                        IAsyncResult result = socket.BeginSend(sendBuffer, 0, leftSendingBytes, SocketFlags.None, out errorCode,
                            new AsyncCallback(OnSendMessage), this);
                        if (errorCode != SocketError.Success)
                        {
                            Manager.Instance.Log(LogLevel.LL_ERROR, "Failed to _Send Callback OnSendMessage server." + errorCode);
                        }
                        // Waits up to 5000 ms for the send to complete. A timeout is only logged
                        // and the send stays pending; this wait happens while the caller holds
                        // locker.
                        bool isSuccess = result.AsyncWaitHandle.WaitOne(5000, true);
                        if (!isSuccess)
                        {
                            Manager.Instance.Log(LogLevel.LL_ERROR, "Failed to _Send Callback OnSendMessage server.");
                        }
                    }
                    catch (Exception e)
                    {
                        // Nothing is being sent now, so the next Send must not wait in the queue.
                        leftSendingBytes = 0;
                        if (Manager.Instance.OnConnectionError != null)
                            Manager.Instance.OnConnectionError(this, e);
                        else
                            Manager.Instance.Log(LogLevel.LL_WARNING,
                                "connection _Send [" + this +
                                "] start send message exception: " + e);
                    }
                }
            }
            else
            {
                // Without a name resolver the message is dropped. leftSendingBytes stays 0, so
                // later sends are not blocked.
                Manager.Instance.Log(LogLevel.LL_WARNING, "connection _Send none ~~");
            }
        }

        // the call back for Connect
        private void OnConnected(IAsyncResult ar)
        {
            // EndConnect throws when the connect failed, which sends the error to
            // OnConnectionError in the general catch below.
            try
            {
                // finsh connect
                socket.EndConnect(ar);
                // start read data
                Start();

                // notify connection established;
                if (Manager.Instance.OnConnected != null)
                    Manager.Instance.OnConnected(this);
                else
                    Manager.Instance.Log(LogLevel.LL_INFO,
                        "connection connect from " + socket.LocalEndPoint +
                        " to " + socket.RemoteEndPoint);
            }
            catch (ObjectDisposedException)
            {
                // Raised when Disconnect closed the socket before the connect finished. This is
                // logged as a normal close and is not reported as an error.
                Manager.Instance.Log(LogLevel.LL_MESSAGE, "connection closed");
            }
            catch (Exception e)
            {
                if (Manager.Instance.OnConnectionError != null)
                    Manager.Instance.OnConnectionError(this, e);
                else
                    Manager.Instance.Log(LogLevel.LL_WARNING,
                        "connection [" + this +
                        "] connect exception: " + e);
            }
        }
        /// <summary>
        /// First stage of the receive loop. It collects the two length bytes, then starts the body
        /// read with that length.
        /// </summary>
        private void OnReceiveHeader(IAsyncResult ar)
        {
            
            try
            {

                int receivedBytes = socket.EndReceive(ar);
                // Zero bytes means the peer ended the stream. The loop stops here because no
                // further BeginReceive is issued.
                if (receivedBytes < 1)
                {
                    if (Manager.Instance.OnDisconnect != null)
                        Manager.Instance.OnDisconnect(this);
                    else
                        Manager.Instance.Log(LogLevel.LL_MESSAGE,
                            "connection [" + this +
                            "] disconnect from " + socket.RemoteEndPoint);
                    return;
                }
                // For example, with 2 header bytes needed and 1 received, 1 is left and the read
                // below resumes at offset 1.
                leftReceivingBytes -= receivedBytes;
                Manager.Instance.Log(LogLevel.LL_DEBUG,"connection OnReceiveHeader read header size " + receivedBytes + " leftReceivingBytes "
                                    + leftReceivingBytes);
                if (leftReceivingBytes > 0)
                {
                    // A short read continues at the next free offset, for example
                    // totalReceivingBytes 2 minus leftReceivingBytes 1 gives offset 1.
                    socket.BeginReceive(receiveBuffer, totalReceivingBytes - leftReceivingBytes, leftReceivingBytes, SocketFlags.None,
                        new AsyncCallback(OnReceiveHeader), this);
                    Manager.Instance.Log(LogLevel.LL_DEBUG,
                        "connection OnReceiveHeader need read header size " + leftReceivingBytes);
                    return;
                }
                // A receive is never requested for more than the bytes left, so this only reports
                // an inconsistent state. The loop then ends without reading again.
                if (leftReceivingBytes < 0)
                {
                    Manager.Instance.Log(LogLevel.LL_ERROR,
                        "connection OnReceiveHeader read left header byte more then need " +
                        leftReceivingBytes);
                    if (Manager.Instance.OnConnectionError != null)
                        Manager.Instance.OnConnectionError(this, null);
                    return;
                }


                // parser packet length and read body data
                int bodyLength = BitConverter.ToUInt16(receiveBuffer, 0);

                if (bodyLength >= Connection.PacketBodySize)
                {
                    Manager.Instance.Log(LogLevel.LL_ERROR, "OnReceive Too Big receiveBuffer size :"
                        + bodyLength + ", but PacketBodySize :" + Connection.PacketBodySize);
                    if (Manager.Instance.OnConnectionError != null)
                        Manager.Instance.OnConnectionError(this, null);
                    else
                        Manager.Instance.Log(LogLevel.LL_WARNING,
                            "connection [" + this +
                            "] read packet body size " + bodyLength);
                    // An oversized frame cannot be buffered, so the connection is closed instead
                    // of trying to resynchronize the stream.
                    Disconnect(0);
                    return;
                }

                // The body counters reuse the same offset arithmetic as the header, now starting
                // at offset 0 of receiveBuffer.
                totalReceivingBytes = leftReceivingBytes = bodyLength;

                try
                {
                    Manager.Instance.Log(LogLevel.LL_DEBUG, "connection OnReceiveHeader call OnReceiveBody  need read body size " + leftReceivingBytes + " buffsize " + receiveBuffer.Length);
                    IAsyncResult result = socket.BeginReceive(receiveBuffer, 0, leftReceivingBytes, SocketFlags.None,
                        new AsyncCallback(OnReceiveBody), this);
                    // Bounded wait for the body read to complete. A timeout is only logged, and
                    // OnReceiveBody still runs whenever the data arrives.
                    bool isSuccess = result.AsyncWaitHandle.WaitOne(5000, true);
                    if (!isSuccess)
                    {
                        Manager.Instance.Log(LogLevel.LL_ERROR, "Failed to OnReceiveHeader Callback OnReceiveBody server.");
                    }
                }
                catch (System.ArgumentNullException)
                {
                    Manager.Instance.Log(LogLevel.LL_WARNING, "BeginReceive OnReceiveBody buff null");
                }
                catch (System.Net.Sockets.SocketException e)
                {
                    if (Manager.Instance.OnConnectionError != null)
                        Manager.Instance.OnConnectionError(this, e);
                    else
                        Manager.Instance.Log(LogLevel.LL_WARNING, "socket error");
                }
                catch (ObjectDisposedException)
                {
                    Manager.Instance.Log(LogLevel.LL_WARNING, "socket close");
                }
                catch (ArgumentOutOfRangeException)
                {
                    Manager.Instance.Log(LogLevel.LL_WARNING, "size out buff");
                }
            }
            catch (Exception e) when (e is ObjectDisposedException || (e is SocketException && ((SocketException)e).SocketErrorCode == SocketError.OperationAborted))
            {
                Manager.Instance.Log(LogLevel.LL_MESSAGE, "connection closed");
            }
            catch (Exception e)
            {
                if (Manager.Instance.OnConnectionError != null)
                    Manager.Instance.OnConnectionError(this, e);
                else
                    Manager.Instance.Log(LogLevel.LL_WARNING,
                        "connection [" + this +
                        "] end receive header exception: " + e);
            }
        }

        /// <summary>
        /// Second stage of the receive loop. It completes the body, decodes the message and then
        /// rearms the header read.
        /// </summary>
        private void OnReceiveBody(IAsyncResult ar)
        {
            try
            {

                int receivedBytes = socket.EndReceive(ar);
                if (receivedBytes < 1)
                {
                    if (Manager.Instance.OnDisconnect != null)
                        Manager.Instance.OnDisconnect(this);
                    else
                        Manager.Instance.Log(LogLevel.LL_MESSAGE,
                            "connection OnReceiveBody [" + this +
                            "] disconnect from " + socket.RemoteEndPoint);
                    return;
                }

                Manager.Instance.Log(LogLevel.LL_DEBUG,"connection OnReceiveBody read body size " +receivedBytes);

                // Short reads continue at offset total minus left. For example, with a 15-byte
                // body and 10 bytes received, the next read fills offsets 10 to 14.
                leftReceivingBytes -= receivedBytes;
                // continue read and check size
                if (leftReceivingBytes > 0)
                {
                    Manager.Instance.Log(LogLevel.LL_DEBUG,
                        "connection OnReceiveBody need read body size " + leftReceivingBytes);
                    IAsyncResult result = socket.BeginReceive(receiveBuffer, totalReceivingBytes - leftReceivingBytes, leftReceivingBytes, SocketFlags.None,
                        new AsyncCallback(OnReceiveBody), this);
                    bool isSuccess = result.AsyncWaitHandle.WaitOne(5000, true);
                    if (!isSuccess)
                    {
                        Manager.Instance.Log(LogLevel.LL_ERROR, "Failed to OnReceiveBody Callback OnReceiveBody server.");
                    }
                    return;
                }
                if (leftReceivingBytes < 0)
                {
                    Manager.Instance.Log(LogLevel.LL_ERROR,
                        "connection OnReceiveBody  read left body byte more then need " +
                        leftReceivingBytes);
                    if (Manager.Instance.OnConnectionError != null)
                        Manager.Instance.OnConnectionError(this, null);
                    return;
                }

                string strPackName = "none";
                // Without a type resolver, the body is still consumed, so the stream stays
                // aligned, but the body is discarded.
                if (Manager.Instance.GetPacketType != null)
                {

                    // Body layout mirrors _Send. With nSize 4 and a total of 15, the name is bytes
                    // 1 to 4 and the serialized data is bytes 5 to 14, that is 10 bytes.
                    Byte nSize = receiveBuffer[0];
                    strPackName = System.Text.Encoding.UTF8.GetString(receiveBuffer, 1, nSize);

                    Type messageType = Manager.Instance.GetPacketType(strPackName);
                    // An unknown name is only logged. The loop still reads the next header, so one
                    // unrecognized packet does not end the connection.
                    if (messageType == null)
                    {
                        Manager.Instance.Log(LogLevel.LL_ERROR,
                            "can not find packet type for " + strPackName + " len: " + nSize);
                    }
                    else
                    {
                        Object message = null;
                        // deserialize packet
                        using (MemoryStream ms = new MemoryStream(receiveBuffer, 1 + nSize, totalReceivingBytes - nSize - 1))
                        {
                            // The instance is created with the type's parameterless constructor,
                            // and Deserialize fills it from the stream. A deserialization failure
                            // reaches the outer catch and ends the loop.
                            message = System.Activator.CreateInstance(messageType);
                            message = serializer.Deserialize(ms, message, messageType);
                        }
                        // Decoded messages are handed to Manager, which receives the connection
                        // along with each message.
                        Manager.Instance.AddMessage(this, message);

                    }
                }

                // Resetting the counters to the header size starts the next frame at offset 0,
                // overwriting the body just processed.
                totalReceivingBytes = leftReceivingBytes = Connection.PacketHeaderSize;
                socket.BeginReceive(receiveBuffer, 0, leftReceivingBytes, SocketFlags.None,
                        new AsyncCallback(OnReceiveHeader), this);
                Manager.Instance.Log(LogLevel.LL_DEBUG,
                    "connection OnReceiveBody need read header size " + leftReceivingBytes + " name " + strPackName);

            }
            catch (Exception e) when (e is ObjectDisposedException || (e is SocketException && ((SocketException)e).SocketErrorCode == SocketError.OperationAborted))
            {
                Manager.Instance.Log(LogLevel.LL_MESSAGE, "connection OnReceiveBody closed");
            }
            catch (Exception e)
            {
                if (Manager.Instance.OnConnectionError != null)
                    Manager.Instance.OnConnectionError(this, e);
                else
                    Manager.Instance.Log(LogLevel.LL_WARNING,
                        "connection OnReceiveBody [" + this +
                        "] end receive body exception: " + e);
            }
        }

        /// <summary>
        /// Completion callback for both the first BeginSend in _Send and any resend of the
        /// remainder below.
        /// </summary>
        private void OnSendMessage(IAsyncResult ar)
        {
            // The same lock as Send, so a Send arriving now either queues its message or waits
            // until this packet's state has been settled.
            lock (locker)
            {
                int sentBytes = 0;
                try
                {
                    sentBytes = socket.EndSend(ar);
                    // A negative count is treated as a disconnect, and the callback returns
                    // without touching the send counters.
                    if (sentBytes < 0)
                    {
                        Manager.Instance.Log(LogLevel.LL_MESSAGE,
                            "connection [" + this +
                            "] disconnect from " + socket.RemoteEndPoint);
                        if (Manager.Instance.OnDisconnect != null)
                            Manager.Instance.OnDisconnect(this);
                        return;
                    }

                    leftSendingBytes -= sentBytes;

                    Manager.Instance.Log(LogLevel.LL_DEBUG,"connection OnSendMessage send size " + sentBytes + " left sending " + leftSendingBytes);

                    // The packet is fully written, so the buffer is free. The next queued message,
                    // if any, is built and sent at once, which keeps the queue's order.
                    if (leftSendingBytes == 0)
                    {
                        totalSendingBytes = 0;
                        if (sendQueue.Count > 0)
                        {
                            _Send(sendQueue.Dequeue());
                        }
                    }
                    else if (leftSendingBytes > 0)
                    {
                        // Resends only the unwritten tail. For example, with a total of 17 and 10
                        // bytes sent, the resend starts at offset 7 with length 7.
                        socket.BeginSend(sendBuffer, totalSendingBytes - leftSendingBytes, leftSendingBytes, SocketFlags.None,
                            new AsyncCallback(OnSendMessage), this);
                        Manager.Instance.Log(LogLevel.LL_DEBUG,
                            "connection need send size " + (totalSendingBytes - leftSendingBytes));
                    }
                    else
                    {
                        // More bytes were reported sent than were outstanding. This is only
                        // logged, and nothing further is sent from this callback.
                        Manager.Instance.Log(LogLevel.LL_ERROR,
                            "connection [" + this + "] send byte more then left bytes " +
                            leftSendingBytes + ", send bytes " + sentBytes);
                        return;
                    }
                }
                catch (ObjectDisposedException)
                {
                    Manager.Instance.Log(LogLevel.LL_MESSAGE, "connection closed");
                }
                catch (Exception e)
                {
                    // Clearing the count keeps later Send calls from queueing forever behind a
                    // packet that will never complete.
                    leftSendingBytes = 0;
                    if (Manager.Instance.OnConnectionError != null)
                        Manager.Instance.OnConnectionError(this, e);
                    else
                        Manager.Instance.Log(LogLevel.LL_WARNING,
                            "connection [" + this +
                            "] end send message exceptione " + e);
                }
            }
        }
    }
}
