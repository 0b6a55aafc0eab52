/*
 * Event data carrying a username, clock connection settings and a dispatcher; the constructor
 * fills all three, and they stay publicly writable.
 */
using System;
namespace CommonForms {
	class RequestCommsEventArgs : EventArgs {
		public RequestCommsEventArgs(string username,Comms.ClockConnectionInfo info, Comms.Dispatcher dispatcher) {
			this.username = username;
			this.dispatcher = dispatcher;
			this.info = info;
		}
		public string username;
		/// <summary>
		/// Only the dispatcher is a property; the username and info are plain fields.
		/// </summary>
		public Comms.Dispatcher dispatcher { get; set; }
		public Comms.ClockConnectionInfo info;
	}
}
