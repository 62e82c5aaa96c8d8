/*
 * Runs a real WsObjSysServer and WsObjSysClient over loopback WebSockets, each test on its own
 * free port, with the example's Thermostat classes as the mirrored object. The tests rely on
 * Program.WaitFor, which throws TimeoutException after 15 s, so a value that never arrives fails
 * the test. One test instead uses a subclass that loops each send straight back into OnMessage.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using WebSocketSharp;
using WsObjSys;
using WsObjSysExample;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The real server and client on loopback, each test at a free port, with the example's classes.
    /// </summary>
    public class WsObjSysTests
    {
        static int FreePort()
        {
            // Port 0 lets the OS pick an unused port, and stopping the listener frees it for the
            // server.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static WsObjSysServer StartServer(int port, Thermostat thermostat)
        {
            var server = new WsObjSysServer();
            new ThermostatProxy(server, thermostat);
            server.Start(new IPEndPoint(IPAddress.Loopback, port), "demo");
            return server;
        }

        static (WsObjSysClient, ThermostatClient) StartClient(int port)
        {
            var client = new WsObjSysClient();
            // The mirror is created before Init, the same order Main uses.
            var remote = new ThermostatClient(client.Conn, client);
            client.Init("127.0.0.1:" + port, "demo");
            return (client, remote);
        }

        [Fact]
        public void ExampleMirrorsValuesBothWays()
        {
            // Main throws TimeoutException where a value does not arrive.
            Program.Main(new[] { FreePort().ToString() });
        }

        [Fact]
        public void AClosedClientIsDroppedAndTheOthersStillGetChanges()
        {
            int port = FreePort();
            var thermostat = new Thermostat { Target = 22, Mode = "Heat" };
            var server = StartServer(port, thermostat);
            var (clientA, remoteA) = StartClient(port);
            Program.WaitFor(() => remoteA.Target == 22);
            var (clientB, remoteB) = StartClient(port);
            // Each client's first pull is awaited before moving on, so both clients are connected
            // before any change starts.
            Program.WaitFor(() => remoteB.Target == 22);
            // The server handles B's messages in order, so after this B is registered for changes.
            remoteB.Mode = "Cool";
            Program.WaitFor(() => thermostat.Mode == "Cool");

            clientA.Dispose();
            // The server drops A from Conns once A closes. The change made after that must still
            // reach B.
            Program.WaitFor(() => server.Conns.Count == 1);
            thermostat.Target = 25;

            Program.WaitFor(() => remoteB.Target == 25);
            clientB.Dispose();
        }

        [Fact]
        public void AClientRetriesUntilTheServerIsUpAndStaysClosedOnceDisposed()
        {
            int port = FreePort();
            var (client, remote) = StartClient(port);
            // No server is listening yet, so the first attempt ends Closed. The server then
            // starts, and only a retry can pull Target.
            Program.WaitFor(() => client.Conn.ws.ReadyState == WebSocketState.Closed);
            var server = StartServer(port, new Thermostat { Target = 22 });
            Program.WaitFor(() => remote.Target == 22);

            client.Dispose();
            Program.WaitFor(() => server.Conns.Count == 0);
            // Longer than the 5 s between retries.
            Thread.Sleep(7000);

            // Even after waiting past a retry interval, the disposed client has not reconnected.
            Assert.Empty(server.Conns);
            Assert.False(client.IsConnected);
        }

        /// <summary>
        /// A peer that answers each package inside the send, before the sender can wait.
        /// </summary>
        class AnsweringAtOnce : WsObjSysBase
        {
            protected override void SendTo(IConn conn, string msg)
            {
                // Round-trips the package through JSON and hands it straight back as an incoming
                // message. The reply is therefore handled inside SendTo, before SendForReponse
                // returns.
                OnMessage(conn, JsonConvert.DeserializeObject<WSJsonPackage>(msg));
            }
        }

        [Fact]
        public async Task SendForReponseGetsAReplyThatComesBeforeItWaits()
        {
            // No connection is passed, since this SendTo never uses its conn argument.
            var wait = new AnsweringAtOnce().SendForReponse(null, new WSJsonPackage { ObjName = "Thermostat", Func = "GetValues" }, null);

            // Racing a 5 s delay turns a hang into a failure. Same checks that the reply task, not
            // the delay, finished first.
            Assert.Same(wait, await Task.WhenAny(wait, Task.Delay(5000)));
            // The reply is the request itself fed back, so its Func is the one that was sent.
            Assert.Equal("GetValues", (await wait).reponse.Func);
        }

        [Fact]
        public void ObjAddRefusesASecondObjectOfOneName()
        {
            var server = new WsObjSysServer();
            new ThermostatProxy(server, new Thermostat());
            Assert.Throws<Exception>(() => new ThermostatProxy(server, new Thermostat()));

            var client = new WsObjSysClient();
            new ThermostatClient(client.Conn, client);
            Assert.Throws<Exception>(() => new ThermostatClient(client.Conn, client));
            // The same name on a different conn is accepted, so on the client a name is unique per
            // conn.
            new ThermostatClient(new ConnWebSocket(), client);
        }
    }
}
