/*
 * Listens on one TCP port for many clients and keeps each accepted socket in a dictionary under a
 * string name. Each client gets a receive loop that raises the shared received-event for every
 * chunk read. Open binds, listens and starts the accept chain. OnAcceptCallBack registers each new
 * socket under the first free number counted up from the current client count, starts its receive
 * loop and queues the next accept. Client_Name_Change renames an entry, and the SendData overloads
 * and SendAllData look sockets up in the dictionary. Callbacks and senders lock the dictionary
 * itself while they change or walk it, and failures are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace SocketCommunication
{
    public class SocketServer//리스너 소켓 -> 전화기의 개념 
    {
        /// <summary>
        /// Fetched by name here and again after Create_exception_logger attaches the file appender;
        /// both calls name the same logger.
        /// </summary>
        private log4net.ILog ExceptionLog = log4net.LogManager.GetLogger("Server_Exception");
        private ReceiveEventHandler RecevedHandler;
        /// <summary>
        /// Passed to Listen as the queue length for connections not yet accepted.
        /// </summary>
        private const int backlog = 100; //100개 까지의 요청을 받아 놓겠다
        /// <summary>
        /// Read inside the lock in OnAcceptCallBack, where it seeds the next numeric name.
        /// </summary>
        public int clientcnt { get { return clients == null ? 0 : clients.Count; } }
        /// <summary>
        /// Keys start as numbers assigned on accept and can be replaced through Client_Name_Change;
        /// each socket is stored under one key.
        /// </summary>
        public Dictionary<string, Socket> clients { get; private set; } //client.name, socket
        public int Port { get; private set; } //서버들어가는 문 번호
        public readonly string Name;
        private Socket sock;
        /// <summary>
        /// True while the listener exists and is bound; Close sets sock to null, which makes this
        /// false.
        /// </summary>
        public bool isOpen { get { return sock != null && sock.IsBound; } }

        /// <summary>
        /// Nothing listens until Open is called.
        /// </summary>
        public SocketServer(string Name, int Port)
        {
            this.Name = Name;
            this.Port = Port;
            clients = new Dictionary<string, Socket>();
            RecevedHandler = new ReceiveEventHandler();
            Create_exception_logger();
        }

        /// <summary>
        /// Uses the same rolling file settings as the client side: rolling by date and by 100MB
        /// size with 10 backups, and UTF-8 timestamped lines. Here the file is the Server_Exception
        /// path, and the appender is attached to the Server_Exception logger at Debug level.
        /// </summary>
        private void Create_exception_logger()
        {
            log4net.Repository.Hierarchy.Hierarchy Server_exceptionhierarchy = (log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository();
            log4net.Appender.RollingFileAppender ServerRollingAppender = new log4net.Appender.RollingFileAppender();

            Server_exceptionhierarchy.Configured = true;

            ServerRollingAppender.Name = "Server_ExceptionRollingFile";
            ServerRollingAppender.LockingModel = new log4net.Appender.FileAppender.MinimalLock();
            ServerRollingAppender.File = @"D:\Logger\Server\Exception\Server_Exception.log";
            ServerRollingAppender.AppendToFile = true;
            ServerRollingAppender.DatePattern = "_yyyyMMdd";
            ServerRollingAppender.RollingStyle = log4net.Appender.RollingFileAppender.RollingMode.Composite;
            ServerRollingAppender.MaxSizeRollBackups = 10;
            ServerRollingAppender.MaximumFileSize = "100MB";
            ServerRollingAppender.StaticLogFileName = false;
            ServerRollingAppender.Encoding = System.Text.Encoding.UTF8;
            ServerRollingAppender.PreserveLogFileNameExtension = true;
            log4net.Layout.PatternLayout Server_exceptionlayout = new log4net.Layout.PatternLayout("%d{yyyy/MM/dd HH:mm:ss.fff} %m%n");
            Server_exceptionlayout.ActivateOptions();
            ServerRollingAppender.Layout = Server_exceptionlayout;
            ServerRollingAppender.ActivateOptions();

            Server_exceptionhierarchy.GetLogger("Server_Exception");
            log4net.ILog Serverlogger = log4net.LogManager.GetLogger("Server_Exception");

            log4net.Repository.Hierarchy.Logger oLogger = (log4net.Repository.Hierarchy.Logger)Serverlogger.Logger;
            oLogger.Level = log4net.Core.Level.Debug;
            oLogger.AddAppender(ServerRollingAppender);

            ExceptionLog = log4net.LogManager.GetLogger("Server_Exception");
        }

        /// <summary>
        /// Returns true only when bind, listen and the first BeginAccept all succeeded. A port
        /// already in use makes Bind throw, which is logged and gives false.
        /// </summary>
        public bool Open()
        {
            bool rtnvalue = false;
            try
            {
                // A new listener is created on each call, bound to every local IPv4 address.
                sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                sock.Bind(new IPEndPoint(IPAddress.Any, Port));
                sock.Listen(backlog);
                rtnvalue = StartAccept();
            }
            catch (Exception ex)
            {
                WriteExceptionLog(System.Reflection.MethodInfo.GetCurrentMethod().Name, ex);
            }
            return rtnvalue;
        }

        /// <summary>
        /// Shuts down every client socket but leaves their entries in clients; ReceiveCallBack
        /// removes each entry when its pending receive ends. Setting sock to null also stops
        /// OnAcceptCallBack from queuing another accept.
        /// </summary>
        public void Close()
        {
            lock (clients)
                foreach (var clientsocket in clients.Values)
                    clientsocket.Shutdown(SocketShutdown.Both);
            sock.Close();
            sock = null;
        }

        public bool Add_received_event(ReceivedEvent Received_event)
        {
            try
            {
                RecevedHandler.ReceiveEvent += Received_event;
                return true;
            }
            catch (Exception ex)
            {
                WriteExceptionLog(System.Reflection.MethodInfo.GetCurrentMethod().Name, ex);
                return false;
            }
        }

        /// <summary>
        /// Moves a client to a new name and returns false when the name is already taken, including
        /// when it is the client's current name. It also returns false when the socket is not in
        /// clients. The old key is found by comparing sockets and removed before the new key is
        /// added, all under one lock.
        /// </summary>
        public bool Client_Name_Change(Socket client, string clientname)
        {
            bool rtnvalue;
            try
            {
                lock (clients)
                {
                    if (clients.ContainsKey(clientname))
                        throw new Exception("This key is already exist.");
                    if (!clients.ContainsValue(client))
                        throw new Exception("The value does not exist.");

                    // Example: with {"0": a, "1": b}, renaming b to "robot" removes "1" and adds
                    // "robot", leaving {"0": a, "robot": b}.
                    clients.Remove(clients.FirstOrDefault(x => x.Value == client).Key);
                    clients.Add(clientname, client);
                }
                rtnvalue = true;
            }
            catch (Exception ex)
            {
                WriteExceptionLog(System.Reflection.MethodInfo.GetCurrentMethod().Name, ex);
                rtnvalue = false;
            }
            return rtnvalue;
        }

        /// <summary>
        /// Looks up the name only; it does not tell whether that socket is still connected.
        /// </summary>
        public bool Client_Exist(string clientname)
        {
            return clients.ContainsKey(clientname);
        }

        /// <summary>
        /// Queues one accept; OnAcceptCallBack queues the next, so one accept is pending at a time
        /// while the server is open.
        /// </summary>
        private bool StartAccept()
        {
            bool ReturnValue = false;
            try
            {
                sock.BeginAccept(new AsyncCallback(OnAcceptCallBack), sock);
                ReturnValue = true;
            }
            catch (Exception ex)
            {
                WriteExceptionLog(System.Reflection.MethodInfo.GetCurrentMethod().Name, ex);
            }
            return ReturnValue;
        }

        /// <summary>
        /// Names the new client with the first unused number counted from the current count. With
        /// keys "0" and "2" the count is 2, and "2" is taken, so the new client becomes "3". The
        /// lock keeps two accepts from choosing the same number.
        /// </summary>
        private void OnAcceptCallBack(IAsyncResult ar)
        {
            try
            {
                Socket s = (Socket)ar.AsyncState;
                Socket new_client = s.EndAccept(ar);
                lock (clients)
                {
                    int clientid = clientcnt;
                    while (clients.ContainsKey(clientid.ToString()))
                        clientid++;
                    clients.Add(clientid.ToString(), new_client);// 새로들어온 얘를 받아서 저장까지 함
                }
                StateObject so = new StateObject(new_client); // 이미 받아온것을 다른곳에 저장
                new_client.BeginReceive(so.buffer, 0, StateObject.BufferSize, SocketFlags.None, new AsyncCallback(ReceiveCallBack), so); //받아온socket을 들만한 게 필요함 -> so 다른스레드에 보냄
            }
            catch (Exception ex)
            {
                WriteExceptionLog(System.Reflection.MethodInfo.GetCurrentMethod().Name, ex);
            }
            // The listener passed as state is compared with the current one. After Close sets sock
            // to null, or Open replaces it, the old listener's callback stops here instead of
            // accepting again. The check sits outside the try, so a failed accept on the current
            // listener still queues the next one.
            if (ar.AsyncState == sock) // 닫힌 서버는 다시 받지 않음
                StartAccept(); //여러클라이언트가 접속할 수 있도록 한번 더 호출
        }

        /// <summary>
        /// Runs the same loop as the client side: the decoder carried into each new StateObject
        /// completes characters split across reads, and each event carries only this read's text. A
        /// zero-byte read means the client closed its side, so its entry is removed and the socket
        /// closed. An exception also removes the entry. Either way, no further receive is posted
        /// for that socket.
        /// </summary>
        public void ReceiveCallBack(IAsyncResult ar) // TCIP가 응답을 할 수 있어야하기 때문에 Request가 아니고 CallBack
        {
            // Taken before the try so the catch can still find which socket to remove.
            StateObject so = (StateObject)ar.AsyncState;
            try
            {
                int bytesRead = so.workSocket.EndReceive(ar);
                if (bytesRead > 0)
                {
                    char[] chars = new char[so.decoder.GetCharCount(so.buffer, 0, bytesRead)];
                    so.decoder.GetChars(so.buffer, 0, bytesRead, chars, 0);
                    so.Received_data.Append(chars);
                    RecevedHandler.OnReceived(so);
                    StateObject newso = new StateObject(so.workSocket);
                    newso.decoder = so.decoder;
                    so.workSocket.BeginReceive(newso.buffer, 0, StateObject.BufferSize, SocketFlags.None, new AsyncCallback(ReceiveCallBack), newso);
                }
                else // 클라이언트가 연결을 닫음
                {
                    lock (clients)
                        clients.Remove(clients.FirstOrDefault(x => x.Value == so.workSocket).Key);
                    so.workSocket.Close();
                }
            }
            catch (Exception ex)
            {
                lock (clients)
                    clients.Remove(clients.FirstOrDefault(x => x.Value == so.workSocket).Key);
                WriteExceptionLog(System.Reflection.MethodInfo.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// The lock keeps the entry from being removed or renamed between the check and the send.
        /// Returns true once the send is started; an unknown name is logged and gives false.
        /// </summary>
        public bool SendData(string clientname, string command)
        {
            try
            {
                lock (clients)
                {
                    if (!clients.ContainsKey(clientname)) throw new Exception($"client name ({clientname}) is not exist.");

                    byte[] buffer = System.Text.Encoding.Default.GetBytes(command);
                    clients[clientname].BeginSend(buffer, 0, buffer.Length, SocketFlags.None, new AsyncCallback(SendCallback), clients[clientname]);
                    return true;
                }
            }
            catch (Exception ex)
            {
                WriteExceptionLog(System.Reflection.MethodInfo.GetCurrentMethod().Name, ex);
                return false;
            }
        }

        /// <summary>
        /// Sends only to a socket that is still registered, matched by reference; an unknown or
        /// removed socket gives false.
        /// </summary>
        public bool SendData(Socket clientsocket, string command)
        {
            try
            {
                lock (clients)
                    foreach (var storedsocket in clients.Values)
                    {
                        if (storedsocket == clientsocket)
                        {
                            byte[] buffer = System.Text.Encoding.Default.GetBytes(command);
                            storedsocket.BeginSend(buffer, 0, buffer.Length, SocketFlags.None, new AsyncCallback(SendCallback), storedsocket);
                            return true;
                        }
                    }
                // Reached only when the loop found no match; the throw routes it to the log and to
                // false.
                throw new Exception("No matching sockets found.");
            }
            catch (Exception ex)
            {
                WriteExceptionLog(System.Reflection.MethodInfo.GetCurrentMethod().Name, ex);
                return false;
            }
        }

        /// <summary>
        /// EndSend completes a send begun by SendData or SendAllData and raises any error from it,
        /// which is logged here.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                Socket s = (Socket)ar.AsyncState;
                s.EndSend(ar);
            }
            catch (Exception ex)
            {
                WriteExceptionLog(System.Reflection.MethodInfo.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Encodes once and shares the same buffer across every send. Returns true once every send
        /// has been started, and also when there are no clients. A throw from one client's
        /// BeginSend stops the loop before later clients and returns false.
        /// </summary>
        public bool SendAllData(string data)
        {
            try
            {
                byte[] buffer = System.Text.Encoding.Default.GetBytes(data);
                lock (clients)
                    foreach (KeyValuePair<string, Socket> client in clients)
                    {
                        client.Value.BeginSend(buffer, 0, buffer.Length, SocketFlags.None, new AsyncCallback(SendCallback), client.Value);
                    }
                return true;
            }
            catch (Exception ex)
            {
                WriteExceptionLog(System.Reflection.MethodInfo.GetCurrentMethod().Name, ex);
                return false;
            }
        }

        /// <summary>
        /// Writes one tab-separated line of the server name, the calling method's name and the
        /// exception message.
        /// </summary>
        private void WriteExceptionLog(string Methodname, Exception ex)
        {
            if (ExceptionLog != null)
                ExceptionLog.Debug(String.Format("{0}\t{1}\t{2}", Name, Methodname, ex.Message));
        }
    }
}
