/*
 * Server object system hosting a WebSocketSharp service at "/" plus servername. Each new session
 * is added to Conns and subscribed to its events; opens, closes and messages are forwarded to the
 * shared base, and every registered object is notified of each state change. IsConnected becomes
 * true on any open and false once Conns empties.
 */
using System.Collections.Generic;

namespace WsObjSys
{
    public class WsObjSysServer : WsObjSysBase
    {
        WebSocketSharp.Server.WebSocketServer wssv;

        public List<ConnWebSocketBehavior> Conns = new List<ConnWebSocketBehavior>();

        public void Start(System.Net.IPEndPoint ep,string servername)
        {
            wssv = new WebSocketSharp.Server.WebSocketServer(ep.Address, ep.Port);
            // The initializer runs for each new session; Conns is locked here and in OnClose, as
            // sessions can open and close concurrently.
            wssv.AddWebSocketService<ConnWebSocketBehavior>("/" + servername, (ConnWebSocketBehavior conn) =>
            {
                lock (Conns)
                {
                    Conns.Add(conn);
                }
                conn.ConnectedEvent += Conn_ConnectedEvent;
                conn.MessageEvent += Conn_MessageEvent;
                OnOpen(conn);
            });

            wssv.Start();
        }

        private void Conn_MessageEvent(ConnWebSocketBehavior conn, string msg)
        {
            WSJsonPackage p = Newtonsoft.Json.JsonConvert.DeserializeObject<WSJsonPackage>(msg);
            OnMessage(conn, p);
        }

        private void Conn_ConnectedEvent(ConnWebSocketBehavior conn)
        {
            if (conn.IsConnected)
            {
                OnOpen(conn);
            }
            else
            {
                OnClose(conn);
            }
        }


        private void OnOpen(ConnWebSocketBehavior conn)
        {
            IsConnected = true;
            foreach (IWsObj i in ObjsSnapshot())
            {
                i.ConnectNotify(conn);
            }
        }

        private void OnClose(ConnWebSocketBehavior conn)
        {
            ClearWaitReponses(conn);
            foreach (IWsObj i in ObjsSnapshot())
            {
                i.ConnectNotify(conn);
            }
            // Handlers are detached and the session removed, so a closed session gets no further
            // calls and no longer counts toward IsConnected.
            conn.ConnectedEvent -= Conn_ConnectedEvent;
            conn.MessageEvent -= Conn_MessageEvent;
            lock (Conns)
            {
                Conns.Remove(conn);
                if (Conns.Count == 0)
                    IsConnected = false;
            }
            
        }

        /// <summary>
        /// The cast requires every conn passed in to be a ConnWebSocketBehavior.
        /// </summary>
        protected override void SendTo(IConn conn, string msg)
        {
            ((ConnWebSocketBehavior)conn).SendTo(msg);
        }
    }
}
