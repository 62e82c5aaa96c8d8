/*
 * Wraps a WebSocketSharp client socket so that IsConnected follows its open and close events; Init
 * only creates the socket and wires handlers, and does not connect.
 */
using System;
using System.ComponentModel;
using WebSocketSharp;

namespace WsObjSys {
	public class ConnWebSocket : IConn, INotifyPropertyChanged {
		public WebSocket ws;
		public bool IsConnected { get; private set; }
		public event PropertyChangedEventHandler PropertyChanged;

		public void Init(string ep, string servername) {
			ws = new WebSocket("ws://" + ep + "/" + servername);
			ws.OnOpen += Ws_OnOpen;
			ws.OnClose += Ws_OnClose;
		}

		private void Ws_OnClose(object sender, CloseEventArgs e) {
			IsConnected = false;
		}

		private void Ws_OnOpen(object sender, EventArgs e) {
			IsConnected = true;
		}

		protected void RaisePropertyChanged(PropertyChangedEventArgs eventArgs) {
			var handler = PropertyChanged;
			if (handler != null) {
				handler(this, eventArgs);
			}
		}
	}
}
