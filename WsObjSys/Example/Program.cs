using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Threading;
using WsObjSys;

namespace WsObjSysExample
{
    /// <summary>
    /// The object the server owns. PropertyChanged.Fody raises PropertyChanged from its setters.
    /// </summary>
    public class Thermostat : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public int Target { get; set; }
        public string Mode { get; set; }
    }

    /// <summary>
    /// Serves a Thermostat under the name "Thermostat".
    /// </summary>
    public class ThermostatProxy : WsObjServiceProxyProperty
    {
        public ThermostatProxy(IWsObjSys objSys, Thermostat thermostat) : base("Thermostat", objSys, thermostat)
        {
        }
    }

    /// <summary>
    /// The client's mirror of the server's "Thermostat", with the same properties.
    /// </summary>
    public class ThermostatClient : WsObjServiceClientProperty
    {
        public ThermostatClient(IConn conn, IWsObjSys objSys) : base("Thermostat", conn, objSys)
        {
        }

        public int Target { get; set; }
        public string Mode { get; set; }
    }

    public class Program
    {
        /// <summary>
        /// args[0] is the port. A server and a client on loopback mirror one Thermostat.
        /// </summary>
        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            var thermostat = new Thermostat { Target = 22, Mode = "Heat" };
            var server = new WsObjSysServer();
            new ThermostatProxy(server, thermostat);
            server.Start(new IPEndPoint(IPAddress.Loopback, port), "demo");

            var client = new WsObjSysClient();
            var remote = new ThermostatClient(client.Conn, client);
            client.Init("127.0.0.1:" + port, "demo");

            WaitFor(() => remote.Target == 22 && remote.Mode == "Heat");
            Console.WriteLine("client pulled on connect: Target=" + remote.Target + " Mode=" + remote.Mode);

            // The server handles one connection's messages in order, so once this change is in,
            // the client's registration for changes is in too.
            remote.Mode = "Cool";
            WaitFor(() => thermostat.Mode == "Cool");
            Console.WriteLine("client change at the server: Mode=" + thermostat.Mode);

            thermostat.Target = 25;
            WaitFor(() => remote.Target == 25);
            Console.WriteLine("server change at the client: Target=" + remote.Target);

            client.Dispose();
            WaitFor(() => server.Conns.Count == 0);
        }

        /// <summary>
        /// Polls condition until it holds; throws TimeoutException after 15 s.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                if (stopwatch.Elapsed > TimeSpan.FromSeconds(15))
                    throw new TimeoutException();
                Thread.Sleep(50);
            }
        }
    }
}
