/*
 * Connects to one TCP server asynchronously and keeps a receive loop running on that socket,
 * raising the received-event for every chunk read. Connect starts the connection, and
 * ConnectedCallback finishes it and posts the first receive. RecieveCallback decodes each chunk
 * into a StateObject and hands it to subscribers through the shared ReceiveEventHandler. It then
 * posts the next receive with a fresh StateObject that carries the same decoder. Handlers should
 * be added with Add_received_event before Connect, because a chunk that arrives with no handler
 * attached is dropped. Failures are caught and written to a log4net rolling file instead of being
 * thrown to the caller.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace SocketCommunication
{
    public class SocketClient
    {
        /// <summary>
        /// The one socket shared by Connect, the callbacks, SendData and Disconnect; it is null
        /// before the first Connect and after Disconnect.
        /// </summary>
        private Socket sock;
        /// <summary>
        /// Fetched by name at construction and fetched again after Create_exception_logger attaches
        /// the file appender; both calls name the same logger.
        /// </summary>
        private log4net.ILog ExceptionLog = log4net.LogManager.GetLogger("Client_Exception");
        /// <summary>
        /// Holds the subscribers added through Add_received_event; RecieveCallback raises it once
        /// per read that returns bytes.
        /// </summary>
        private ReceiveEventHandler RecevedHandler;
        public IPAddress Ip { get; private set; }
        public int Port { get; private set; }
        public string Name { get; private set; }
        /// <summary>
        /// Only reflects what Socket.Connected reports, which is the state as of the last socket
        /// operation.
        /// </summary>
        public bool isConnected { get { return sock != null && sock.Connected;  } }

        /// <summary>
        /// No connection is opened here; call Connect after adding handlers.
        /// </summary>
        public SocketClient(IPAddress Ip, int Port, string Name)
        {
            this.Ip = Ip;
            this.Port = Port;
            this.Name = Name;
            RecevedHandler = new ReceiveEventHandler();

            Create_exception_logger();
        }

        /// <summary>
        /// Configures the log4net repository in code. A rolling file appender rolls by date (suffix
        /// _yyyyMMdd) and by size (100MB, keeping 10 backups), and writes UTF-8 lines of timestamp
        /// and message. The appender is attached to the logger named Client_Exception at Debug
        /// level.
        /// </summary>
        private void Create_exception_logger()
        {
            log4net.Repository.Hierarchy.Hierarchy Client_exceptionhierarchy = (log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository();
            log4net.Appender.RollingFileAppender clientRollingAppender = new log4net.Appender.RollingFileAppender();

            Client_exceptionhierarchy.Configured = true;

            clientRollingAppender.Name = "Client_ExceptionRollingFile";
            // MinimalLock opens the file only while writing, so other processes can reach it
            // between writes.
            clientRollingAppender.LockingModel = new log4net.Appender.FileAppender.MinimalLock();
            clientRollingAppender.File = @"D:\Logger\Client\Exception\Client_Exception.log";
            clientRollingAppender.AppendToFile = true;
            clientRollingAppender.DatePattern = "_yyyyMMdd";
            clientRollingAppender.RollingStyle = log4net.Appender.RollingFileAppender.RollingMode.Composite;
            clientRollingAppender.MaxSizeRollBackups = 10;
            clientRollingAppender.MaximumFileSize = "100MB";
            clientRollingAppender.StaticLogFileName = false;
            clientRollingAppender.Encoding = System.Text.Encoding.UTF8;
            clientRollingAppender.PreserveLogFileNameExtension = true;
            log4net.Layout.PatternLayout Client_exceptionlayout = new log4net.Layout.PatternLayout("%d{yyyy/MM/dd HH:mm:ss.fff} %m%n");
            Client_exceptionlayout.ActivateOptions();
            clientRollingAppender.Layout = Client_exceptionlayout;
            // Appender options take effect only after ActivateOptions, so it runs after every
            // property above is set.
            clientRollingAppender.ActivateOptions();

            Client_exceptionhierarchy.GetLogger("Client_Exception");
            log4net.ILog clientlogger = log4net.LogManager.GetLogger("Client_Exception");

            log4net.Repository.Hierarchy.Logger oLogger = (log4net.Repository.Hierarchy.Logger)clientlogger.Logger;
            oLogger.Level = log4net.Core.Level.Debug;
            oLogger.AddAppender(clientRollingAppender);

            ExceptionLog = log4net.LogManager.GetLogger("Client_Exception");
        }

        /// <summary>
        /// Returns true as soon as the attempt has been started, not when the link is up. A refused
        /// or timed-out connection surfaces only in ConnectedCallback, which logs it. A socket left
        /// unconnected from an earlier attempt is reused, and an already connected one makes this
        /// return false.
        /// </summary>
        public bool Connect()
        {
            try
            {
                if (sock == null)
                    sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                else if (sock.Connected)
                    throw new Exception("socket is already connected.");

                IPEndPoint ep = new IPEndPoint(Ip, Port);
                // The socket is passed as the state so the callback can finish this same attempt.
                sock.BeginConnect(ep, new AsyncCallback(ConnectedCallback), sock);
                return true;
            }
            catch (Exception ex)
            {
                WriteExceptionLog(System.Reflection.MethodInfo.GetCurrentMethod().Name, ex);
                return false;
            }
        }

        /// <summary>
        /// Handlers added after data has started arriving do not see the chunks already raised.
        /// </summary>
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
        /// With no socket this only logs and returns. Setting sock to null makes the next Connect
        /// build a new socket, since a closed socket cannot be reused.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                if (sock == null)
                    throw new Exception("socket is already disconnected");

                sock.Close();
                sock.Dispose();
                sock = null;
            }
            catch (Exception ex)
            {
                WriteExceptionLog(System.Reflection.MethodInfo.GetCurrentMethod().Name, ex);
            }
        }

        //실제적인 네트워크 처리 메소드----------------
        private void ConnectedCallback(IAsyncResult ar)
        {
            try
            {
                //연결 데이터
                Socket tsock = (Socket)ar.AsyncState;
                // EndConnect throws if the attempt failed; the catch then logs it and no receive
                // is posted.
                tsock.EndConnect(ar);
                sock = tsock;

                //리시브 시키기
                StateObject so = new StateObject(sock);
                // Starts the receive loop: each completed read lands in RecieveCallback, which
                // posts the next one.
                so.workSocket.BeginReceive(so.buffer, 0, StateObject.BufferSize, SocketFlags.None, new AsyncCallback(RecieveCallback), so);
            }
            catch (Exception ex)
            {
                WriteExceptionLog(System.Reflection.MethodInfo.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Each call handles one read of up to 256 bytes. The decoder keeps back any bytes of a
        /// multi-byte character split across reads, so only whole characters reach Received_data.
        /// For example, if the first byte of a two-byte character ends one read, it is emitted at
        /// the start of the next. Subscribers see only this read's text, not a running total.
        /// </summary>
        private void RecieveCallback(IAsyncResult ar)
        {
            try
            {
                StateObject so = (StateObject)ar.AsyncState;
                int bytesRead = so.workSocket.EndReceive(ar);
                if (bytesRead > 0)
                {
                    char[] chars = new char[so.decoder.GetCharCount(so.buffer, 0, bytesRead)];
                    so.decoder.GetChars(so.buffer, 0, bytesRead, chars, 0);
                    so.Received_data.Append(chars);
                    // Handlers run on this callback thread before the next receive is posted, so a
                    // slow handler delays further reads.
                    RecevedHandler.OnReceived(so);
                    // A fresh StateObject gives the next read its own buffer and empty text, while
                    // the reused decoder carries over a partly received character.
                    StateObject newso = new StateObject(so.workSocket); //오류가 날수도있기 때문에 so 자체는 오류가 나면 지우고 newso를 만들어서 다시 사용 
                    newso.decoder = so.decoder;
                    so.workSocket.BeginReceive(newso.buffer, 0, StateObject.BufferSize, SocketFlags.None, new AsyncCallback(RecieveCallback), newso);
                }
                else // 서버가 연결을 닫음
                    so.workSocket.Close();
            }
            catch (Exception ex)
            {
                // Any failure here ends the loop for this socket, since no further receive is
                // posted.
                WriteExceptionLog(System.Reflection.MethodInfo.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Writes one tab-separated line of the instance name, the calling method's name and the
        /// exception message; stack traces are not recorded.
        /// </summary>
        private void WriteExceptionLog(string Methodname, Exception ex)
        {
            if (ExceptionLog != null)
                ExceptionLog.Debug(String.Format("{0}\t{1}\t{2}", Name, Methodname, ex.Message));
        }

        /// <summary>
        /// Text is encoded with Encoding.Default, the same encoding the StateObject decoder uses
        /// for received bytes. Returns true once the send is started; with no socket the call
        /// fails, is logged, and returns false.
        /// </summary>
        public bool SendData(string data) // 데이터를 byte로 변환해서 보내야하기 때문에
        {
            try
            {
                byte[] buffer = System.Text.Encoding.Default.GetBytes(data);
                sock.BeginSend(buffer, 0, buffer.Length, SocketFlags.None, new AsyncCallback(SendCallback), sock);
                return true;
            }
            catch (Exception ex)
            {
                WriteExceptionLog(System.Reflection.MethodInfo.GetCurrentMethod().Name, ex);
                return false;
            }
        }

        /// <summary>
        /// Sends the bytes unchanged; completion and its errors are handled in SendCallback.
        /// </summary>
        public bool SendData(byte[] data)
        {
            try
            {
                sock.BeginSend(data, 0, data.Length, SocketFlags.None, new AsyncCallback(SendCallback), sock);
                return true;
            }
            catch (Exception ex)
            {
                WriteExceptionLog(System.Reflection.MethodInfo.GetCurrentMethod().Name, ex);
                return false;
            }
        }

        /// <summary>
        /// EndSend completes the send begun by SendData and raises any error from it, which is
        /// logged here.
        /// </summary>
        public void SendCallback(IAsyncResult ar)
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
    }
}
