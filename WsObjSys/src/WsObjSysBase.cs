/*
 * Dispatcher shared by the connection types. It keeps the registered objects and the pending
 * request waiters. Each incoming package goes either to the waiter with the matching Guid or to
 * the named object's RecFuncs handler. Outgoing packages get their Guid and ObjName filled in
 * before sending. A request that expects an answer registers a WaitReponse before it is sent, then
 * parks on a cancellation token that a reply or a clear call cancels. Objs and waitReponses are
 * each guarded by locking the list itself.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WsObjSys {
	public abstract class WsObjSysBase : IWsObjSys, INotifyPropertyChanged  {
		public event PropertyChangedEventHandler PropertyChanged;
		public bool IsConnected { get; protected set; }
		protected List<IWsObj> Objs { get; } = new List<IWsObj>();
		protected List<WaitReponse> waitReponses = new List<WaitReponse>();

		/// <summary>
		/// 增加一个对象
		/// </summary>
		/// <exception cref="Exception"></exception>
		public void ObjAdd(WsObj obj) {
			lock (Objs) {
				// 同服务名不允许出现两次
				if (obj is IWsObjClient) {
					IWsObjClient objClient = obj as IWsObjClient;
					// Clients are unique per Conn and ObjName pair, so the same name may exist on
					// different connections.
					if (Objs.Any(_obj => {
						if (_obj is IWsObjClient == false) return false;
						IWsObjClient _objClient = _obj as IWsObjClient;
						if (_objClient.Conn != objClient.Conn) return false;
						if (_objClient.ObjName != objClient.ObjName) return false;
						return true;
					})) {
						throw new Exception("WsObjSysBase.ObjAdd 不允许两个相同名称的客户端建立在同一个链接上 " + obj.ObjName);
					}
				}
				else if (obj is IWsObjServer) {
					// Servers are unique by name alone, because OnMessage picks a server by name
					// whatever connection the message came from.
					if (Objs.Any(_obj => {
						if (_obj is IWsObjServer == false) return false;
						if (_obj.ObjName != obj.ObjName) return false;
						return true;
					})) {
						throw new Exception("WsObjSysBase.ObjAdd 不允许两个相同名称的服务 " + obj.ObjName);
					}
				}

				Objs.Add(obj);
			}
		}
		/// <summary>
		/// 加锁复制对象列表，遍历时不受其它线程增删影响
		/// </summary>
		protected IWsObj[] ObjsSnapshot() {
			lock (Objs) {
				return Objs.ToArray();
			}
		}
		public void ObjRemove(WsObj obj) {
			lock (Objs) {
				Objs.Remove(obj);
			}
			ClearWaitReponses(obj);
		}
		protected void OnMessage(IConn conn, WSJsonPackage reponse) {
			lock (waitReponses) {
				// A matching Guid means this package is a reply; otherwise it is handled as a
				// request or notification for an object.
				WaitReponse wr = waitReponses.Find(w => w.guid == reponse.Guid);
				if (wr != null) {
					wr.reponse = reponse;
					// Cancelling the token wakes the awaiting SendForReponse, which then returns
					// wr with reponse set; the callback is used only when there is no token.
					if (wr.tokenSource != null) {
						wr.tokenSource.Cancel();
					}
					else if (wr.asyncReponse != null) {
						wr.asyncReponse(wr.asyncContext, reponse);
					}
					else {
						throw new Exception("OnMessage 异常 需要回复，但没有任何回复方式");
					}
					waitReponses.Remove(wr);
				}
				else {
					// 找对象 以两个字段为依据 1.对象名称 2.Conn链接。Conn链接可能为空，表示是服务类
					string objname = reponse.ObjName;
					string funcname = reponse.Func;
					List<IWsObj> objs;
					lock (Objs) {
						objs = Objs.FindAll(_obj => _obj.ObjName == objname);
					}
					if (objs.Count() == 0) return;
					IWsObj _objfind = null;
					// A server with the name is taken at once; a client matches only if it was
					// created on the connection the message arrived on.
					foreach (IWsObj o in objs) {
						if (o is IWsObjServer) {
							_objfind = o;
							break;
						}
						else if (o is IWsObjClient) {
							IWsObjClient oc = o as IWsObjClient;
							if (oc.Conn == conn) {
								_objfind = o;
								break;
							}
						}
					}
					if (_objfind != null) {
						Dictionary<string, Action<IConn, WSJsonPackage>> dic = _objfind.RecFuncs;
						// Unknown function names are ignored.
						if (dic.Keys.Contains(funcname)) {
							dic[funcname](conn, reponse);
						}
					}
				}
			}
		}
		protected void ClearWaitReponses(WsObj obj) {
			lock (waitReponses) {
				List<WaitReponse> wrs = waitReponses.FindAll(wr => wr.obj == obj);
				foreach (WaitReponse wr in wrs) {
					// Cancelling without setting reponse makes the awaiting caller return with
					// reponse null.
					wr.tokenSource.Cancel();
					waitReponses.Remove(wr);
				}
			}
		}
		protected void ClearWaitReponses(IConn conn) {
			lock (waitReponses) {
				List<WaitReponse> wrs = waitReponses.FindAll(wr => wr.conn == conn);
				foreach (WaitReponse wr in wrs) {
					wr.tokenSource.Cancel();
					waitReponses.Remove(wr);
				}
			}
		}
		/// <summary>
		/// 简单粗爆全部清除
		/// </summary>
		protected void ClearWaitReponses() {
			lock (waitReponses) {
				foreach (WaitReponse wr in waitReponses) {
					wr.tokenSource.Cancel();
				}
				waitReponses.Clear();
			}
		}
		public async Task<WaitReponse> SendForReponse(IConn conn, WSJsonPackage wSJsonPackage, WsObj obj) {
			if (string.IsNullOrEmpty(wSJsonPackage.Guid))
				wSJsonPackage.Guid = Guid.NewGuid().ToString();
			// The Guid is fixed before registering, because replies are matched on it;
			// SendNoReponse keeps a Guid that is already set.
			WaitReponse wr = new WaitReponse() { conn = conn, obj = obj, guid = wSJsonPackage.Guid, tokenSource = new CancellationTokenSource() };
			lock (waitReponses) {
				waitReponses.Add(wr);
			}
			// 先登记等待再发送，否则很快的回复会找不到等待者
			SendNoReponse(conn, wSJsonPackage, obj);

			try {
				// A delay of -1 waits with no timeout, so only a reply or a ClearWaitReponses call
				// ends this await.
				await Task.Delay(-1, wr.tokenSource.Token);
			}
			catch (TaskCanceledException) {

			}
			return wr;
		}
		public void SendNoReponse(IConn conn, WSJsonPackage wSJsonPackage, WsObj obj) {
			if (string.IsNullOrEmpty(wSJsonPackage.Guid))
				wSJsonPackage.Guid = Guid.NewGuid().ToString();
			// ObjName defaults to the sending object, so that the receiving OnMessage can find the
			// handler by name.
			if (string.IsNullOrEmpty(wSJsonPackage.ObjName))
				wSJsonPackage.ObjName = obj.ObjName;
			SendTo(conn, JsonConvert.SerializeObject(wSJsonPackage));
		}
		/// <summary>
		/// Subclasses decide how a serialized package reaches the given connection.
		/// </summary>
		protected abstract void SendTo(IConn conn, string msg);
		protected void RaisePropertyChanged(PropertyChangedEventArgs eventArgs) {
			var handler = PropertyChanged;
			if (handler != null) {
				handler(this, eventArgs);
			}
		}
	}
}
