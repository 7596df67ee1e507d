/*
 * Shared helpers for the socket tests: names made unique per run, free loopback ports, waits
 * capped at Timeout milliseconds, and a server or client that is already asserted open or
 * connected. Received text is queued for the test thread to take, and the log4net rolling files
 * are read while the logger still has them open.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using Xunit;

// 한 로그 파일에 여러 테스트가 쓰므로 순서대로 실행
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SocketCommunication.Tests
{
    static class Net
    {
        public const int Timeout = 5000;
        static readonly string Run = DateTime.Now.Ticks.ToString(); // 지난 실행의 로그와 구별

        /// <summary>
        /// For example, Name("connect") gives "connect" followed by this run's tick count.
        /// </summary>
        public static string Name(string name) => name + Run;

        public static int FreePort()
        {
            // Port 0 makes the system pick a free port, and stopping the listener leaves that
            // number free for the test's server.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static bool WaitFor(Func<bool> condition) => SpinWait.SpinUntil(condition, Timeout);

        public static SocketServer Opened(string name, int port)
        {
            var server = new SocketServer(name, port);
            Assert.True(server.Open());
            return server;
        }

        public static SocketClient Connected(SocketServer server, string name)
        {
            // The count is taken before connecting, so the wait proves that this client was added,
            // for example a count going from 1 to 2.
            int count = server.clientcnt;
            var client = new SocketClient(IPAddress.Loopback, server.Port, name);
            Assert.True(client.Connect());
            Assert.True(WaitFor(() => client.isConnected && server.clientcnt == count + 1));
            return client;
        }

        // 상대가 연결을 닫았거나(0 바이트) 끊었음
        public static bool Ended(Socket socket)
        {
            // Receive returns 0 on an orderly close and throws ConnectionReset on a reset. A
            // timeout throws with another error code, so it returns false instead of hanging.
            socket.ReceiveTimeout = Timeout;
            try { return socket.Receive(new byte[1]) == 0; }
            catch (SocketException ex) { return ex.SocketErrorCode == SocketError.ConnectionReset; }
        }

        // Add_received_event에 준 핸들러가 받은 문자열들
        public static BlockingCollection<string> Received(Func<ReceivedEvent, bool> add_received_event)
        {
            var got = new BlockingCollection<string>();
            // Takes the registration method itself, so the same helper serves both server and
            // client handlers. Each payload is queued as a string.
            Assert.True(add_received_event((obj, e) => got.Add(e.stateobject.Received_data.ToString())));
            return got;
        }

        public static string Next(BlockingCollection<string> got)
        {
            Assert.True(got.TryTake(out var text, Timeout), "nothing received");
            return text;
        }

        public static string LogFile(string logger, string appender)
        {
            var repository = (Hierarchy)log4net.LogManager.GetRepository();
            return ((RollingFileAppender)((Logger)repository.GetLogger(logger)).GetAppender(appender)).File;
        }

        public static string ReadLog(string logger, string appender)
        {
            string file = LogFile(logger, appender);
            // A missing file reads as empty, so the log polling keeps waiting until the file
            // appears.
            if (!File.Exists(file)) return "";
            // FileShare.ReadWrite is needed because log4net still holds the file open for writing.
            using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Rereads the whole log on every poll until the line appears or Timeout passes.
        /// </summary>
        public static bool ServerLogged(string line) => WaitFor(() => ReadLog("Server_Exception", "Server_ExceptionRollingFile").Contains(line));

        public static bool ClientLogged(string line) => WaitFor(() => ReadLog("Client_Exception", "Client_ExceptionRollingFile").Contains(line));
    }
}
