/*
 * Server-side object that tracks which connections asked for which named events. Incoming
 * RegisterEvents and UnregisterEvents packages, dispatched through RecFuncs, add or remove the
 * sending connection under the JSON-decoded event name, and subclasses read the resulting list to
 * push events. When a connection reports it is no longer connected, every registration it holds is
 * dropped.
 */
using System.Collections.Generic;
using System.Linq;

namespace WsObjSys
{
    public abstract class WsObjServiceProxy : WsObj, IWsObjServer
    {
        /// <summary>
        /// One entry per event name, each holding distinct connections.
        /// </summary>
        protected List<EventRegister> eventRegisters = new List<EventRegister>();

        public WsObjServiceProxy(string objName,IWsObjSys objSys) : base(objName)
        {
            RecFuncs.Add("RegisterEvents", RegisterEvents);
            RecFuncs.Add("UnregisterEvents", UnregisterEvents);

            CurrObjSys = objSys;
            CurrObjSys.ObjAdd(this);
        }

        #region 事件
        protected void AddEventRegister(string eventName,IConn conn)
        {
            // A repeat registration by the same connection for the same event is ignored, so each
            // connection gets one copy of every push.
            var register = this.eventRegisters.Find((EventRegister er) => er.EventName == eventName);
            if(register == null)
            {
                register = new EventRegister() { EventName = eventName };
                this.eventRegisters.Add(register);
            }

            if (!register.Conns.Contains(conn))
                register.Conns.Add(conn);
        }

        protected void RemoveEventRegister(IConn conn)
        {
            foreach (var i in eventRegisters)
            {
                i.Conns.Remove(conn);
            }

            // Entries left with no connections are dropped, so IsEventRegisterExist turns false
            // once the last listener closes.
            eventRegisters.RemoveAll((EventRegister er) => er.Conns.Count()==0);
        }

        protected void RemoveEventRegister(string eventName, IConn conn)
        {
            var register = this.eventRegisters.Find((EventRegister er) => er.EventName == eventName);
            if (register == null)  return;

            if (register.Conns.Contains(conn))
                register.Conns.Remove(conn);
        }

        protected bool IsEventRegisterExist(string eventName)
        {
            return this.eventRegisters.Any((EventRegister er) => er.EventName == eventName);
        }

        /// <summary>
        /// Returns the entry's live list, not a copy; the event name must already be registered,
        /// since Find yields null otherwise.
        /// </summary>
        protected List<IConn> GetEventRegister(string eventName)
        {
            return this.eventRegisters.Find((EventRegister er) => er.EventName == eventName).Conns;
        }
        #endregion //事件

        public override void ConnectNotify(IConn from)
        {
            if (!from.IsConnected)
            {
                RemoveEventRegister(from);
            }
        }

        private void RegisterEvents(IConn conn, WSJsonPackage request)
        {
            string eventName = Newtonsoft.Json.JsonConvert.DeserializeObject<string>(request.Data);
            AddEventRegister(eventName, conn);
        }

        private void UnregisterEvents(IConn conn, WSJsonPackage request)
        {
            string eventName = Newtonsoft.Json.JsonConvert.DeserializeObject<string>(request.Data);
            RemoveEventRegister(eventName, conn);
        }
    }
}
