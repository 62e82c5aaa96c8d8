/*
 * Server-side session endpoint built on WebSocketBehavior. Open and close both set IsConnected and
 * then fire the one ConnectedEvent, so listeners read IsConnected to tell the two apart. Text
 * frames are forwarded as strings through MessageEvent, and SendTo sends replies on the same
 * session.
 */
using System;
using System.ComponentModel;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace WsObjSys
{
	public class ConnWebSocketBehavior : WebSocketBehavior, IConn, INotifyPropertyChanged {
		public bool IsConnected { get; set; }
		public event Action<ConnWebSocketBehavior, string> MessageEvent;
		public event Action<ConnWebSocketBehavior> ConnectedEvent;
		public event PropertyChangedEventHandler PropertyChanged;

		protected override void OnOpen() {
			base.OnOpen();
			IsConnected = true;
			ConnectedEvent?.Invoke(this);
		}

		protected override void OnClose(CloseEventArgs e) {
			base.OnClose(e);
			IsConnected = false;
			ConnectedEvent?.Invoke(this);
		}

		protected override void OnMessage(MessageEventArgs e) {
			// Binary frames are dropped, so only text payloads reach MessageEvent.
			if (e.IsText) {
				MessageEvent?.Invoke(this, e.Data);
			}
		}
		public void SendTo(string msg) {
			base.Send(msg);
		}
		protected void RaisePropertyChanged(PropertyChangedEventArgs eventArgs) {
			var handler = PropertyChanged;
			if (handler != null) {
				handler(this, eventArgs);
			}
		}
	}
}
