/*
 * Client object system over one WebSocketSharp connection. Init or ReInit builds the socket,
 * attaches handlers and connects on a background task while a one-second retry timer counts down
 * five seconds; each expiry reconnects and restarts the count until the open handler stops it.
 * Sends reset a ten-second ping timer, so pings go out only on an idle link. Open and close both
 * notify every registered object, and close also runs ClearWaitReponses.
 */
using PropertyChanged;
using WebSocketSharp;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Timers;

namespace WsObjSys
{
    [AddINotifyPropertyChangedInterface]
    public class WsObjSysClient : WsObjSysBase, IDisposable
    {
        /// <summary>
        /// Whole seconds left before the next reconnect attempt, raising change notifications
        /// through the class attribute.
        /// </summary>
        public int RetrySurplusSec { get;private set; }

        Stopwatch retry_stopwatch = new Stopwatch();

        //内部时间若用
        private bool ping_timer_ing = false;
        private bool retry_timer_ing = false;

        public WsObjSysClient():base()
        {
            retry_timer = new Timer();
            retry_timer.AutoReset = true;
            retry_timer.Interval = 1000;
            retry_timer.Elapsed += Retry_timer_Elapsed;

            ping_timer = new Timer();
            ping_timer.AutoReset = true;
            ping_timer.Interval = 10 * 1000;
            ping_timer.Elapsed += Ping_timer_Elapsed;

            Conn = new ConnWebSocket();
        }

        private void Ping_timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Skips a tick that arrives while the previous ping is still running.
            if (ping_timer_ing) return;
            ping_timer_ing = true;
            Conn.ws.Ping();
            ping_timer_ing = false;
        }

        private void Retry_timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (retry_timer_ing) return;
            retry_timer_ing = true;
            if(UpdateRetryStatus())
            {
                // Retry restarts the countdown before Connect blocks, so a failed attempt is
                // retried five seconds later.
                Retry();
                Conn.ws.Connect();
            }
            retry_timer_ing = false;
        }

        public void Init(string ep,string servername)
        {
            this.servername = servername;
            ReInit(ep);
        }

        public void ReInit(string ep)
        {
            // Closes the previous socket before Conn.Init; the socket present afterwards gets the
            // handlers attached next.
            if (Conn.ws != null)
                Conn.ws.Close();

            Conn.Init(ep, servername);

            Conn.ws.OnMessage += Ws_OnMessage;
            Conn.ws.OnOpen += Ws_OnOpen;
            Conn.ws.OnClose += Ws_OnClose;

            Retry();
            // Connect blocks until the handshake ends, so it runs off the caller's thread; the
            // retry countdown started above covers a failed attempt.
            Task.Factory.StartNew(() => 
            {
                Conn.ws.Connect();
            });
            
        }

        public void TouchPing()
        {
            ping_timer.Stop();
            ping_timer.Start();
        }

        private void StopPing()
        {
            ping_timer.Stop();
        }

        private void Retry()
        {
            retry_stopwatch.Restart();
            UpdateRetryStatus();
            retry_timer.Stop();
            retry_timer.Start();
        }

        private void StopRetry()
        {
            retry_stopwatch.Stop();
            retry_timer.Stop();
        }

        private bool UpdateRetryStatus()
        {
            // Time left of a five-second wait; the int cast truncates, so 4.3 s elapsed leaves 0.7
            // s, gives 0 and returns true, while 2.4 s elapsed gives 2 and false.
            TimeSpan time = TimeSpan.FromSeconds(5) - retry_stopwatch.Elapsed;
            if (time < TimeSpan.Zero)
                time = TimeSpan.Zero;
            RetrySurplusSec = (int)time.TotalSeconds;
            return (RetrySurplusSec <= 0);
        }

        private void Ws_OnClose(object sender, CloseEventArgs e)
        {
            IsConnected = false;
            // Pending waits are cleared before objects are notified, then reconnection restarts
            // and pinging stops while nothing can be sent.
            ClearWaitReponses();
            foreach(IWsObj i in ObjsSnapshot())
            {
                i.ConnectNotify(Conn);
            }
            Retry();
            StopPing();
        }

        private void Ws_OnOpen(object sender, EventArgs e)
        {
            IsConnected = true;
            foreach (IWsObj i in ObjsSnapshot())
            {
                i.ConnectNotify(Conn);
            }
            StopRetry();
        }

        private void Ws_OnMessage(object sender, MessageEventArgs e)
        {
            if (!e.IsText)
                return;
            WSJsonPackage p = Newtonsoft.Json.JsonConvert.DeserializeObject<WSJsonPackage>(e.Data);
            OnMessage(Conn, p);
        }

        /// <summary>
        /// Every send restarts the ping interval through TouchPing; the conn argument is ignored,
        /// as the client has one socket.
        /// </summary>
        protected override void SendTo(IConn conn, string msg)
        {
            Conn.ws.Send(msg);
            TouchPing();
        }

        public ConnWebSocket Conn;

        Timer retry_timer;

        string servername;

        Timer ping_timer;

        public void Dispose()
        {
            Conn.ws.Close();
            StopRetry();
            StopPing();
            retry_timer.Dispose();
            ping_timer.Dispose();
        }
    }
}
