/*
 * Client-side object bound to one connection and one object system; it adds itself to the system
 * on construction and asks the remote side to start or stop sending a named event.
 */
namespace WsObjSys
{
    public abstract class WsObjServiceClient : WsObj, IWsObjClient
    {
        public IConn Conn { get; set; }

        #region iWsObj接口
        public WsObjServiceClient(string objName,IConn conn,IWsObjSys objSys) : base(objName)
        {
            Conn = conn;
            objSys.ObjAdd(this);
            CurrObjSys = objSys;
        }
        #endregion //iWsObj接口

        protected bool IsConnected()
        {
            return Conn.IsConnected;
        }

        protected void RegisterEvents(string eventName)
        {
            // A call made while disconnected is neither sent nor kept, so registrations have to be
            // repeated after reconnecting.
            if (!IsConnected())
                return;
            // Func matches the handler name the proxy adds to RecFuncs; the event name travels
            // JSON-encoded, and ObjName and Guid stay unset here.
            var package = new WSJsonPackage()
            {
                Func = "RegisterEvents",
                Data = Newtonsoft.Json.JsonConvert.SerializeObject(eventName)
            };

            CurrObjSys.SendNoReponse(Conn, package, this);
        }

        protected void UnregisterEvents(string eventName)
        {
            if (!IsConnected())
                return;
            var package = new WSJsonPackage()
            {
                Func = "UnregisterEvents",
                Data = Newtonsoft.Json.JsonConvert.SerializeObject(eventName)
            };

            CurrObjSys.SendNoReponse(Conn, package, this);
        }
    }
}
