/*
 * Base for client objects whose properties mirror a remote object of the same name. Local property
 * changes are serialized to JSON and sent as SetValue without waiting for a reply. On connect, the
 * client fetches all remote values through GetValues and subscribes to remote PropertyChanged
 * notifications, which are applied back through reflection. While a remote change is being
 * applied, the local handler is unhooked so the update is not sent back.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Linq;

namespace WsObjSys {
	/// <summary>
	/// 属性同步式
	/// </summary>
	public abstract class WsObjServiceClientProperty : WsObjServiceClient, INotifyPropertyChanged {
		public event PropertyChangedEventHandler PropertyChanged;
		public WsObjServiceClientProperty(string objname, IConn conn, IWsObjSys objSys) : base(objname, conn, objSys) {
			RecFuncs.Add("PropertyChanged", PropertyChangedReponse);
			PropertyChanged += WsObjServiceClientProperty_PropertyChanged;
		}

		private void WsObjServiceClientProperty_PropertyChanged(object sender, PropertyChangedEventArgs e) {
			// Changes made while disconnected are not queued; they are simply not sent.
			if (IsConnected() == false) return;
			Type type = sender.GetType();
			var prop = type.GetProperty(e.PropertyName);
			var propvalue = prop.GetValue(sender);
			// The value is encoded twice: the property value is JSON text inside
			// WSJsonPropertyValue, whose JSON in turn becomes WSJsonPackage.Data.
			WSJsonPropertyValue jpv = new WSJsonPropertyValue() { PropertyName = e.PropertyName, PropertyValue = JsonConvert.SerializeObject(propvalue) };
			WSJsonPackage request = new WSJsonPackage() { Func = "SetValue", Data = JsonConvert.SerializeObject(jpv) };
			CurrObjSys.SendNoReponse(Conn, request, this);
		}

		public override void ConnectNotify(IConn from) {
			base.ConnectNotify(from);
			if (IsConnected()) {
				GetValues();
				RegisterEvents("PropertyChanged");
			}
		}
		private async void GetValues() {
			// 要求在Conn接收端的同对象收集属性值
			WaitReponse wr = await CurrObjSys.SendForReponse(Conn, new WSJsonPackage() { Func = "GetValues" }, this);
			// A null reponse means the wait was cancelled by a ClearWaitReponses call rather than
			// answered.
			if (wr.reponse == null) return;
			WSJsonGetAllPropertyValue jgapv = JsonConvert.DeserializeObject<WSJsonGetAllPropertyValue>(wr.reponse.Data);
			Type type = GetType();

			foreach (WSJsonPropertyValue pv in jgapv.PropertyValues) {
				try {
					var prop = type.GetProperty(pv.PropertyName);
					// A name with no matching property throws here and is swallowed by the empty
					// catch, as are deserialization failures, so one bad value does not stop the
					// rest; read-only properties are skipped.
					if (prop.CanWrite) {
						var value = JsonConvert.DeserializeObject(pv.PropertyValue, prop.PropertyType);
						prop.SetValue(this, value);
					}
				}
				catch {

				}
			}
		}
		private void PropertyChangedReponse(IConn conn, WSJsonPackage reponse) {
			// Unhooking first means that, if the setter raises PropertyChanged, the received value
			// is not sent back as SetValue and cannot bounce between both ends.
			PropertyChanged -= WsObjServiceClientProperty_PropertyChanged;
			WSJsonPropertyValue jpv = JsonConvert.DeserializeObject<WSJsonPropertyValue>(reponse.Data);
			Type type = GetType();
			try {
				var prop = type.GetProperty(jpv.PropertyName);
				var value = JsonConvert.DeserializeObject(jpv.PropertyValue, prop.PropertyType);
				prop.SetValue(this, value);
			}
			catch {
			}
			// Re-hooking here restores local change sending, including after a failed update
			// caught above.
			PropertyChanged += WsObjServiceClientProperty_PropertyChanged;
		}
		protected void RaisePropertyChanged(PropertyChangedEventArgs eventArgs) {
			var handler = PropertyChanged;
			if (handler != null) {
				handler(this, eventArgs);
			}
		}
	}
}
