/*
 * Holds a pending request's state: connection, object, guid, a cancellation source, a callback
 * with its context, and the reply.
 */
namespace WsObjSys
{
    public delegate void AsyncReponse(object asyncContext, object reponse);

    public class WaitReponse
    {
        public IConn conn;
        public WsObj obj;
        public string guid;
        public System.Threading.CancellationTokenSource tokenSource;
        public AsyncReponse asyncReponse;
        public object asyncContext;
        public WSJsonPackage reponse;
    }
}
