/*
 * Pairs a connection with an object system in one holder.
 */
namespace WsObjSys
{
    public class ConnContext
    {
        public IWsObjSys ObjSys;
        public IConn Conn;
    }
}
