/*
 * Base for message objects: it stores the object's name and an empty handler table that subclasses
 * fill with function names mapped to handlers.
 */
using System.Collections.Generic;

namespace WsObjSys
{
    public abstract class WsObj : IWsObj
    {
        public Dictionary<string, System.Action<IConn, WSJsonPackage>> RecFuncs { get; } = new Dictionary<string, System.Action<IConn, WSJsonPackage>>();

        #region iWsObj接口

        public WsObj(string objname)
        {
            ObjName = objname;
        }

        public IWsObjSys CurrObjSys { get; set; }

        public string ObjName { get; private set; }

        public virtual void ConnectNotify(IConn from)
        {
        }

        public virtual void Dispose()
        {
            // CurrObjSys must be set before Dispose, or this call throws.
            CurrObjSys.ObjRemove(this);
        }

        #endregion //iWsObj接口
    }
}
