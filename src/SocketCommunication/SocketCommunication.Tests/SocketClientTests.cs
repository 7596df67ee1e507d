/*
 * Tests SocketClient against a real SocketServer on a loopback port: connecting, sending text and
 * bytes, receiving, and disconnecting. Misuse must return false and write a tab-separated line to
 * the client exception log instead of throwing. xUnit creates a new instance for each test, so
 * each test gets its own server on a fresh port and closes it at the end.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace SocketCommunication.Tests
{
    public class SocketClientTests
    {
        readonly SocketServer server = Net.Opened(Net.Name("server"), Net.FreePort());

        [Fact]
        public void Connect_connects_and_a_second_Connect_is_logged()
        {
            string name = Net.Name("connect");
            var client = Net.Connected(server, name);
            // Log lines have the form name, tab, method, tab, message.
            Assert.False(client.Connect());
            Assert.True(Net.ClientLogged($"{name}\tConnect\tsocket is already connected."));
            server.Close();
        }

        [Fact]
        public void SendData_sends_text_and_bytes_and_without_connection_is_logged()
        {
            var got = Net.Received(server.Add_received_event);
            var client = Net.Connected(server, "send");
            Assert.True(client.SendData("text"));
            Assert.Equal("text", Net.Next(got));
            Assert.True(client.SendData(Encoding.ASCII.GetBytes("bytes")));
            Assert.Equal("bytes", Net.Next(got));
            string korean = new string('가', 100); // 256 바이트 버퍼에서 한 글자가 나뉨
            Assert.True(client.SendData(korean));
            // 100 characters do not fit in one 256-byte read, so the test expects exactly two
            // events whose texts join back into the original.
            Assert.Equal(korean, Net.Next(got) + Net.Next(got));

            string name = Net.Name("idle");
            // This client never connects, so both SendData overloads must fail. Only the log
            // prefix is checked because the message text is not fixed here.
            var idle = new SocketClient(IPAddress.Loopback, server.Port, name);
            Assert.False(idle.SendData("text"));
            Assert.False(idle.SendData(new byte[] { 1 }));
            Assert.True(Net.ClientLogged($"{name}\tSendData\t"));
            server.Close();
        }

        [Fact]
        public void Received_data_raises_the_handler_for_each_message()
        {
            var client = Net.Connected(server, "recv");
            var got = Net.Received(client.Add_received_event);
            Assert.True(server.SendData("0", "one"));
            Assert.Equal("one", Net.Next(got));
            string korean = new string('가', 100); // 256 바이트 버퍼에서 한 글자가 나뉨
            Assert.True(server.SendData("0", korean));
            Assert.Equal(korean, Net.Next(got) + Net.Next(got));
            server.Close();
            Assert.True(Net.WaitFor(() => !client.isConnected)); // 서버가 닫으면 연결도 끝남
        }

        [Fact]
        public void Disconnect_closes_and_a_second_Disconnect_is_logged_not_thrown()
        {
            string name = Net.Name("disconnect");
            var client = Net.Connected(server, name);
            client.Disconnect();
            Assert.False(client.isConnected);
            Assert.True(Net.WaitFor(() => server.clientcnt == 0)); // 서버 쪽에서 연결 끝을 보고 잊음
            client.Disconnect();
            Assert.True(Net.ClientLogged($"{name}\tDisconnect\tsocket is already disconnected"));
            server.Close();
        }

        [Fact]
        public void Failures_are_written_to_rolling_files_at_the_named_paths()
        {
            string serverName = server.Name, clientName = Net.Name("log");
            Assert.False(server.SendData("nobody", "lost"));
            // Disconnect on a client that never connected goes down the "already disconnected"
            // path.
            new SocketClient(IPAddress.Loopback, server.Port, clientName).Disconnect();
            server.Close();

            var logs = new[]
            {
                ("Server_Exception", "Server_ExceptionRollingFile", @"D:\Logger\Server\Exception\Server_Exception", $"{serverName}\tSendData\tclient name (nobody) is not exist."),
                ("Client_Exception", "Client_ExceptionRollingFile", @"D:\Logger\Client\Exception\Client_Exception", $"{clientName}\tDisconnect\tsocket is already disconnected"),
            };
            foreach (var (logger, appender, path, line) in logs)
            {
                // The logger's configured path is taken relative to the test binaries' directory.
                // StartsWith leaves room for anything the appender adds to the base name.
                Assert.StartsWith(System.IO.Path.Combine(System.AppContext.BaseDirectory, path), Net.LogFile(logger, appender));
                // Each entry line must be a timestamp of the form yyyy/MM/dd HH:mm:ss.fff, a space
                // and the exact entry. Multiline makes ^ and $ match per line, and \r? accepts
                // CRLF endings.
                Assert.Matches(new Regex(@"^\d{4}/\d\d/\d\d \d\d:\d\d:\d\d\.\d{3} " + Regex.Escape(line) + "\r?$", RegexOptions.Multiline), Net.ReadLog(logger, appender));
            }
        }
    }
}
