using System.Collections.Generic;

namespace WsObjSys
{
    public class EventRegister
    {
        /// <summary>
        /// 事件名称
        /// </summary>
        public string EventName;

        /// <summary>
        /// 注册过事件的连接
        /// </summary>
        public List<IConn> Conns = new List<IConn>();
    }
}
