/*
 * Tests SocketServer over real loopback connections, using both SocketClient and raw sockets. It
 * covers opening, the string keys given to clients, receiving, sending by key, by socket and to
 * all, renaming keys, dropping clients that reset or close, and Close. Each test takes a free port
 * from its field initializer, builds its own server and closes it at the end. Failures are checked
 * through lines in the server exception log.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SocketCommunication.Tests
{
    public class SocketServerTests
    {
        readonly int port = Net.FreePort();

        /// <summary>
        /// A bare socket lets the test control how the connection ends, through linger or shutdown.
        /// Connect throws SocketException when nothing listens, which the last test relies on.
        /// </summary>
        static Socket RawClient(int port)
        {
            var raw = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            raw.Connect(IPAddress.Loopback, port);
            return raw;
        }

        [Fact]
        public void Open_listens_and_keys_many_clients_by_number()
        {
            var server = new SocketServer(Net.Name("open"), port);
            Assert.False(server.isOpen);
            Assert.True(server.Open());
            Assert.True(server.isOpen);
            // Connected waits for each client to be counted, so the connection order is fixed and
            // the expected keys are "0" then "1".
            Net.Connected(server, "a");
            Net.Connected(server, "b");
            Assert.Equal(2, server.clientcnt);
            Assert.True(server.Client_Exist("0"));
            Assert.True(server.Client_Exist("1"));
            server.Close();
        }

        [Fact]
        public void New_client_key_counts_up_past_taken_numbers()
        {
            var server = Net.Opened(Net.Name("keys"), port);
            Net.Connected(server, "a");
            Net.Connected(server, "b");
            // After key "0" becomes "2", the keys are "1" and "2". The third client is expected to
            // get "3": the taken "2" is skipped and the freed "0" is not reused.
            Assert.True(server.Client_Name_Change(server.clients["0"], "2"));
            Net.Connected(server, "c");
            Assert.Equal(new[] { "1", "2", "3" }, server.clients.Keys.OrderBy(k => k));
            server.Close();
        }

        [Fact]
        public void Received_data_raises_the_handler_with_text_and_sender()
        {
            var server = Net.Opened(Net.Name("recv"), port);
            StateObject got = null;
            var raised = new ManualResetEventSlim();
            Assert.True(server.Add_received_event((obj, e) => { got = e.stateobject; raised.Set(); }));
            var client = Net.Connected(server, "c");
            Assert.True(client.SendData("hello"));
            Assert.True(raised.Wait(Net.Timeout));
            Assert.Equal("hello", got.Received_data.ToString());
            // The event must carry the same socket object that is stored under the client's key,
            // not a copy or another wrapper.
            Assert.Same(server.clients["0"], got.workSocket);
            server.Close();
        }

        [Fact]
        public void SendData_by_key_reaches_that_client_and_an_unknown_key_is_logged()
        {
            string name = Net.Name("bykey");
            var server = Net.Opened(name, port);
            var got = Net.Received(Net.Connected(server, "c").Add_received_event);
            Assert.True(server.SendData("0", "to zero"));
            Assert.Equal("to zero", Net.Next(got));
            // An unknown key returns false, and the log names the key in parentheses.
            Assert.False(server.SendData("9", "lost"));
            Assert.True(Net.ServerLogged($"{name}\tSendData\tclient name (9) is not exist."));
            server.Close();
        }

        [Fact]
        public void SendData_by_socket_reaches_that_client_and_an_unknown_socket_is_logged()
        {
            string name = Net.Name("bysocket");
            var server = Net.Opened(name, port);
            var got = Net.Received(Net.Connected(server, "c").Add_received_event);
            Assert.True(server.SendData(server.clients["0"], "to socket"));
            Assert.Equal("to socket", Net.Next(got));
            // An unconnected socket that was never accepted has no entry in clients, so the lookup
            // by socket fails.
            using var stranger = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Assert.False(server.SendData(stranger, "lost"));
            Assert.True(Net.ServerLogged($"{name}\tSendData\tNo matching sockets found."));
            server.Close();
        }

        [Fact]
        public void SendAllData_reaches_every_client()
        {
            var server = Net.Opened(Net.Name("all"), port);
            var first = Net.Received(Net.Connected(server, "a").Add_received_event);
            var second = Net.Received(Net.Connected(server, "b").Add_received_event);
            Assert.True(server.SendAllData("everyone"));
            Assert.Equal("everyone", Net.Next(first));
            Assert.Equal("everyone", Net.Next(second));
            server.Close();
        }

        [Fact]
        public void Client_Name_Change_renames_and_refuses_a_taken_name_or_a_stranger()
        {
            string name = Net.Name("rename");
            var server = Net.Opened(name, port);
            Net.Connected(server, "a");
            Net.Connected(server, "b");
            // The socket is kept so the test can show that the same object now sits under "first"
            // and that "0" is gone.
            var zero = server.clients["0"];
            Assert.True(server.Client_Name_Change(zero, "first"));
            Assert.Same(zero, server.clients["first"]);
            Assert.False(server.Client_Exist("0"));

            // A rename to a key that is already taken fails, and so does a rename of a socket the
            // server does not hold. The count staying at 2 shows that neither failure added or
            // removed an entry.
            Assert.False(server.Client_Name_Change(server.clients["1"], "first"));
            Assert.True(Net.ServerLogged($"{name}\tClient_Name_Change\tThis key is already exist."));
            using var stranger = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Assert.False(server.Client_Name_Change(stranger, "second"));
            Assert.True(Net.ServerLogged($"{name}\tClient_Name_Change\tThe value does not exist."));
            Assert.Equal(2, server.clientcnt);
            server.Close();
        }

        [Fact]
        public void A_reset_or_closed_client_is_forgotten()
        {
            string name = Net.Name("reset");
            var server = Net.Opened(name, port);
            var raw = RawClient(port);
            Assert.True(Net.WaitFor(() => server.clientcnt == 1));
            raw.LingerState = new LingerOption(true, 0); // 닫을 때 RST
            raw.Close();
            Assert.True(Net.WaitFor(() => server.clientcnt == 0));
            // The reset surfaces as an error in ReceiveCallBack, which is logged, and the client
            // is removed.
            Assert.True(Net.ServerLogged($"{name}\tReceiveCallBack\t"));

            using var closing = RawClient(port);
            Assert.True(Net.WaitFor(() => server.clientcnt == 1));
            closing.Shutdown(SocketShutdown.Send); // 정상 종료: 서버는 0 바이트를 받음
            Assert.True(Net.WaitFor(() => server.clientcnt == 0));
            // Ended sees either 0 bytes or a reset within Timeout.
            Assert.True(Net.Ended(closing)); // 서버도 소켓을 닫음
            server.Close();
        }

        [Fact]
        public void Close_shuts_clients_down_and_stops_listening()
        {
            var server = Net.Opened(Net.Name("close"), port);
            using var raw = RawClient(port);
            Assert.True(Net.WaitFor(() => server.clientcnt == 1));
            // Close must end the accepted connection and stop listening. A new connection to the
            // port is then refused, so RawClient throws.
            server.Close();
            Assert.False(server.isOpen);
            Assert.True(Net.Ended(raw));
            Assert.Throws<SocketException>(() => RawClient(port));
        }
    }
}
