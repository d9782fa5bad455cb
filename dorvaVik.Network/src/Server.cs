/*
 * Accepts TCP clients on one endpoint and hands each of them to a Connection. Start resolves the
 * address through Manager, binds, listens with a backlog of 5 and issues the first asynchronous
 * accept. OnAccept completes each accept, optionally gates the client through
 * Manager.OnNewConnection, and then re-arms the next accept. This forms a chain that runs until
 * the socket is closed or an unexpected error ends it. Errors go to Manager.OnServerError when it
 * is set, and otherwise to the log.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace dorvaVik.Network
{
    public class Server
    {
        public Server()
        {
            //will do nothing
        }
        /*获取接口*/
        public override string ToString()
        {
            return "Server" + (_serverEndPoint == null ? "not activate" : _serverEndPoint.ToString());
        }

        /*启动服务器，对外服务*/
        public bool Start(string address, int port)
        {
            // GetIpAddressV4 already logs resolution failures. This path adds a second error line
            // and reports false without creating a socket.
            IPAddress addr = Manager.Instance.GetIpAddressV4(address);
            if (addr == null)
            {
                Manager.Instance.Log(LogLevel.LL_ERROR, "address " + address + " is not a vaild address");
                return false;
            }

            Manager.Instance.Log(LogLevel.LL_MESSAGE, "start server at [" + addr + ":" + port + "]");
            try
            {
                _serverEndPoint = new IPEndPoint(addr, port);
                _serverSocket = new Socket(addr.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                _serverSocket.Bind(_serverEndPoint);
                _serverSocket.Listen(5);
                _serverSocket.BeginAccept(new AsyncCallback(OnAccept), this);
            }
            catch (Exception e)
            {
                // The socket may have been created before Bind or Listen failed, so it is closed
                // here to release it.
                if (_serverSocket != null)
                {
                    _serverSocket.Close();
                }
                if (Manager.Instance.OnServerError != null)
                {
                    Manager.Instance.OnServerError(this, e);
                }
                else
                {
                    Manager.Instance.Log(LogLevel.LL_ERROR, "server start failed, server [" + this + "]" +
                        ", exception :" + e);
                }
                return false;
            }
            return true;
        }

        /*停止服务器，关闭socket对外停止服务*/
        public void Close()
        {
            if (_serverSocket != null)
            {
                // Closing makes a pending accept complete with ObjectDisposedException or an
                // OperationAborted SocketException, which OnAccept treats as normal shutdown.
                _serverSocket.Close();
            }
        }

        /*接受连接invoke的interface*/
        private void OnAccept(IAsyncResult ar)
        {
            try
            {
                Socket clientSocket = _serverSocket.EndAccept(ar);
                Manager.Instance.Log(LogLevel.LL_INFO, "accept new connection from " + clientSocket.RemoteEndPoint + " to " + clientSocket.LocalEndPoint);
                // 创建新连接
                Connection conn = new Connection(clientSocket);
                // When the callback returns false the connection is not started, and accepting
                // continues for later clients.
                if (Manager.Instance.OnNewConnection != null)
                {
                    if (Manager.Instance.OnNewConnection(conn)) { conn.Start(); }
                }
                else
                {
                    conn.Start();
                }

                // 等待新客户端尝试连接
                _serverSocket.BeginAccept(new AsyncCallback(OnAccept), this);
            }
            catch (Exception e) when (e is ObjectDisposedException || (e is SocketException && ((SocketException)e).SocketErrorCode == SocketError.OperationAborted))
            {
                Manager.Instance.Log(LogLevel.LL_MESSAGE, "server [" + this + "] closed");
            }
            catch (Exception e)
            {
                // 由于服务端异常，中断服务器本身
                if (Manager.Instance.OnServerError != null)
                {
                    // BeginAccept is not re-issued on this path, so after an unexpected error the
                    // server stops accepting even though the socket stays open.
                    Manager.Instance.OnServerError(this, e);
                }
                else
                {
                    Manager.Instance.Log(LogLevel.LL_ERROR, "server accept connection failed, server [" + this + "]" +
                        ", exception :" + e);
                }
            }
        }

        /// <summary>
        /// Only Start sets these two fields. Before it runs, ToString reports the server as not
        /// active and Close does nothing.
        /// </summary>
        private Socket _serverSocket;
        private IPEndPoint _serverEndPoint;
    }
}
