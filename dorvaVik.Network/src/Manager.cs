/*
 * Runs a process-wide message hub for the networking code. A lazily created single Manager opens
 * servers and client connections, collects incoming messages into a synchronized queue through
 * AddMessage, and dispatches them when the host calls Update. Handlers are kept per message type
 * as multicast delegates in a Hashtable keyed by the exact runtime type, and Update looks up each
 * dequeued message there after an optional filter. PauseNetwork only stops Update from draining,
 * so AddMessage keeps queuing. Log sends text to OnNetworkLog when it is set, and otherwise to a
 * file opened on first use and kept open.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.IO;

namespace dorvaVik.Network
{
    /// <summary>
    /// Pairs a received message with the connection it arrived on while it waits in the queue.
    /// RunMessage bypasses this and dispatches with no connection.
    /// </summary>
    class MessageData
    {
        public Connection connection;
        public object message;
    }

    public class Manager
    {
        #region 静态变量
        public static Manager Instance
        {
            get
            {
                // The constructor is private, so this getter is the only way to obtain a Manager.
                // It is created on the first access.
                if (_instance == null)
                {
                    _instance = new Manager();
                }
                return _instance;
            }
        }
        #endregion

        #region 回调接口
        public delegate void _OnNetworkLog(LogLevel level, string msg);    // 网络消息通知和错误输出
        public _OnNetworkLog OnNetworkLog;

        // 服务端回调
        public delegate void _OnServerError(Server server, Exception e);    // 网络服务器出错的时候回调
        public _OnServerError OnServerError;
        /// <summary>
        /// The bool result decides whether the server starts the accepted connection. False leaves
        /// it unstarted.
        /// </summary>
        public delegate bool _OnNewConnection(Connection conn);    // 有新的连接到进来
        public _OnNewConnection OnNewConnection;

        // 客户端回调
        public delegate void _OnConnectionError(Connection conn, Exception e);    // 网络接口出错的时候回调
        public _OnConnectionError OnConnectionError;
        public delegate bool _OnConnected(Connection conn);    // 客户端连接成功服务器，注意不能有阻塞的代码
        public _OnConnected OnConnected;
        public delegate void _OnDisconnect(Connection conn);    // 客户端连接断开
        public _OnDisconnect OnDisconnect;

        // 获取消息编号（消息类型名->消息编号，消息编号->消息实例）
        public delegate Type _GetPacketType(string typename);
        public _GetPacketType GetPacketType;
        public delegate string _GetPacketTypeName(Type type);
        public _GetPacketTypeName GetPacketTypeName;

        // 消息注册接口
        public delegate void MessageHandler<T>(Connection conn, T msg);

        // 消息过滤器（外部可以扩展过滤器做出他们自己的消息处理逻辑，比如黑户屏蔽等等）
        public delegate bool _MessageFilter(Connection conn, object msg);
        public _MessageFilter MessageFilter;
        #endregion

        #region 开关网络
        public Server OpenServer(string address, int port, bool startOnOpen = true)
        {
            Server server = new Server();
            // With startOnOpen false the server is returned unbound, and the caller must call
            // Start itself. With it true, a failed Start yields null, so callers must check the
            // result.
            if (startOnOpen)
            {
                if (server.Start(address, port))
                {
                    return server;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return server;
            }
        }

        // 打开客户端连接，用以connect远端server
        public Connection OpenConnection(string ip, int port, int receiveTimeout = 5000, int sendTimeout = 5000)
        {
            Connection conn = new Connection();
            // Null signals a failed Connect. The timeouts are passed through unchanged.
            if (conn.Connect(ip, port, receiveTimeout, sendTimeout))
            {
                return conn;
            }
            else
            {
                return null;
            }
        }

        // 关闭客户端连接
        public void CloseConnection(Connection conn)
        {
            conn.Disconnect(0);
        }
        #endregion

        #region 管理逻辑
        // 挂起网络库的调度
        public void PauseNetwork(bool pause)
        {
            this._Pause = pause;
        }

        // 注册消息
        public void RegisterHandler<T>(MessageHandler<T> handler)
        {
            // A second registration for the same T is appended to the existing multicast delegate,
            // so registering one handler twice makes it run twice per message.
            if (_handlers.Contains(typeof(T)))
            {
                MessageHandler<T> listHandle =
                    (MessageHandler<T>)_handlers[typeof(T)];
                listHandle += handler;
                _handlers[typeof(T)] = listHandle;
            }
            else
            {
                _handlers.Add(typeof(T), handler);
            }
        }

        // 反注册消息
        public void UnregisterHandler<T>(MessageHandler<T> handler)
        {
            if (_handlers.Contains(typeof(T)))
            {
                MessageHandler<T> listHandle =
                    (MessageHandler<T>)_handlers[typeof(T)];
                // Removing a delegate drops its last matching registration. When none remain the
                // result is null, and the type key is deleted so that Update skips that type
                // entirely.
                listHandle -= handler;
                if (listHandle == null)
                {
                    _handlers.Remove(typeof(T));
                }
                else
                {
                    _handlers[typeof(T)] = listHandle;
                }
            }
        }

        // 获得消息
        public void AddMessage(Connection conn, object msg)
        {
            var messageData = new MessageData {connection = conn, message = msg};

            // The queue is a synchronized wrapper, so an enqueue from one thread and a dequeue by
            // Update on another are serialized per operation.
            _messages.Enqueue(messageData);
        }

        // 执行消息
        public void Update(int maxMessageCount = 0)
        {
            // A maxMessageCount of 0 or less drains the whole queue. A positive value caps how
            // many messages, filtered ones included, are consumed in this call. For example, a
            // limit of 3 with five messages queued handles three and leaves two for the next
            // Update.
            if (this._Pause)
            {
                return;
            }
            while (_messages.Count > 0)
            {
                MessageData messageData = (MessageData)_messages.Dequeue();
                if (messageData == null)
                {
                    // A null entry ends this call outright rather than being skipped.
                    return;
                }

                if (MessageFilter != null)
                {
                    // A true result means the filter has taken the message. It is dropped without
                    // dispatch but still counts toward the limit.
                    if (MessageFilter(messageData.connection, messageData.message))
                    {
                        if (maxMessageCount > 0)
                        {
                            maxMessageCount--;
                            if (maxMessageCount <= 0) { break; }
                        }
                        continue;
                    }
                }
                Type msgType = messageData.message.GetType();
                Log(LogLevel.LL_INFO, "[R]<====Got Message[" + msgType + "]");
                // Lookup uses the exact runtime type, so a handler registered for a base class or
                // interface does not see derived messages.
                if (_handlers.Contains(msgType))
                {
                    Delegate listHandler = (Delegate)_handlers[msgType];
                    try
                    { 
                        // DynamicInvoke calls the delegates in the multicast chain in order. An
                        // exception stops the remaining handlers for this message and arrives
                        // wrapped in TargetInvocationException. It is only logged, so the loop
                        // goes on.
                        listHandler.DynamicInvoke(messageData.connection, messageData.message);
                    }
                    catch (Exception e)
                    {
                        Log(LogLevel.LL_WARNING, "message handler exception, message [" + messageData.message + "]\n" + e);
                    }
                }

                if (maxMessageCount > 0)
                {
                    maxMessageCount--;
                    if (maxMessageCount <= 0) { break; }
                }
            }
        }

        // 直接执行消息
        public void RunMessage(object msg)
        {
            Type msgType = msg.GetType();
            if (_handlers.Contains(msgType))
            {
                Delegate listHandler = (Delegate)_handlers[msgType];
                try
                {
                    // The connection argument is null here, so handlers reachable this way must
                    // tolerate a missing connection.
                    listHandler.DynamicInvoke(null, msg);
                }
                catch (Exception e)
                {
                    Log(LogLevel.LL_WARNING, "run message exception, message [" + msg + "]\n" + e);
                }
            }
        }

        // 清空所有消息处理者
        public void ClearHandler()
        {
            _handlers.Clear();
        }

        // 网络日志
        public void Log(LogLevel level, string msg)
        {
            if (OnNetworkLog != null)
            {
                OnNetworkLog(level, msg);
            }
            else
            {
                if (_logWriter == null)
                {
                    DateTime dt = DateTime.Now;
                    // The date parts are concatenated without padding or separators, and the name
                    // is fixed by the first log call that reaches this branch.
                    string filename = "ntlog." + dt.Year + dt.Month + dt.Day + dt.Hour + dt.Minute + dt.Second + ".log";
                    string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
                    if (!Directory.Exists(logPath))
                    {
                        Directory.CreateDirectory(logPath);
                    }

                    FileStream fs = null;
                    logPath = Path.Combine(logPath, filename);
                    if (!File.Exists(logPath))
                    {
                        fs = File.Create(logPath);
                    }
                    else
                    {
                        // An existing file is kept; new lines go after its end.
                        fs = File.Open(logPath, FileMode.Append);
                    }
                    // The writer stays open for the life of the Manager. It is flushed after each
                    // line so that entries survive an abrupt exit.
                    _logWriter = new StreamWriter(fs);
                }

                // Indexing by the enum's numeric value requires LogLevel members to be numbered in
                // the same order as this array.
                _logWriter.WriteLine("[" + DateTime.Now + "][" + _logLevelName[(int)level] + "]" + msg);
                _logWriter.Flush();
            }
        }

        // IP4地址获取
        public IPAddress GetIpAddressV4(string address)
        {
            IPAddress _addr = null;
            // A literal address is returned as parsed, which can include an IPv6 literal. Only
            // names resolved through DNS are filtered to IPv4.
            if (IPAddress.TryParse(address, out _addr))
            {
                return _addr;
            }

            try
            {
                IPHostEntry entry = Dns.GetHostEntry(address);
                if (entry.AddressList.Length > 0)
                {
                    // The first IPv4 entry is returned. Null is returned when there is none, or
                    // after a failure has been logged.
                    foreach (IPAddress addr in entry.AddressList)
                    {
                        if (addr.AddressFamily == AddressFamily.InterNetwork)
                        {
                            return addr;
                        }
                    }
                }
                else
                {
                    Log(LogLevel.LL_WARNING, "no address for " + address);
                }
            }
            catch (Exception e)
            {
                Log(LogLevel.LL_ERROR, "get ip address v4 failed of " + address + ", with exception: " + e);
            }
            return null;
        }
        #endregion

        private Manager()
        {
            // The queue is wrapped so that each Enqueue and Dequeue takes a lock. The handler
            // table is a plain Hashtable.
            _messages = Queue.Synchronized(new Queue());
            _handlers = new Hashtable();
            _instance = this;
        }

        static private string[] _logLevelName = new string[]
        {
            "ERROR", // LL_ERROR
            "WARNING", // LL_WARNING
            "MESSAGE", // LL_MESSAGE
            "INFO", // LL_INFO
            "DEBUG", // LL_DEBUG
        };
        private static Manager _instance = null;

        private bool _Pause = false;           // 网络库是否暂停

        private Queue _messages = null;        // 消息队列
        private Hashtable _handlers = null;    // 消息分发和处理器注册表
        private StreamWriter _logWriter = null;
    };
}
