/*
 * Interfaces for named objects that exchange WSJsonPackage messages over connections. Each object
 * keeps handlers keyed by function name, and an object system tracks the objects and sends
 * packages, either awaiting a WaitReponse or expecting no reply.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using PropertyChanged;
using System.Timers;
using System.ComponentModel;

namespace WsObjSys
{
    public interface IConn : INotifyPropertyChanged
    {
        bool IsConnected { get; }
    }

    public interface IWsObj : IDisposable
    {
        /// <summary>
        /// 注册协议的处理方法
        /// </summary>
        Dictionary<string, System.Action<IConn, WSJsonPackage>> RecFuncs { get; }

        IWsObjSys CurrObjSys { get; set; }

        string ObjName { get; }

        /// <summary>
        /// Called when a connection opens or closes; the shown implementations read
        /// from.IsConnected to tell which.
        /// </summary>
        void ConnectNotify(IConn from);
    }

    public interface IWsObjClient : IWsObj, IDisposable
    {
        IConn Conn { get; set; }
    }

    public interface IWsObjServer : IWsObj
    {
    }

    public interface IWsObjSys: INotifyPropertyChanged
    {
        bool IsConnected { get; }
        void ObjAdd(WsObj obj);
        void ObjRemove(WsObj obj);
        Task<WaitReponse> SendForReponse(IConn conn, WSJsonPackage wSJsonPackage, WsObj obj);
        void SendNoReponse(IConn conn, WSJsonPackage wSJsonPackage, WsObj obj);
    }
}
