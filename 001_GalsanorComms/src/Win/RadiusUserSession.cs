/*
 * Wraps one logged-on duplex channel to the Radius server and hands its callbacks to the
 * RadiusConnection registered for each bus id. The connections lock guards both that map and the
 * opening and closing of the channel. Open logs on once and remembers a failure. Server callbacks
 * look the bus up and pass on time slots and data. When the last connection unregisters, Close
 * logs off, gives each remaining connection a zero-length time slot and removes the session from
 * RadiusManager.
 */
using System;
using System.Collections.Generic;
using Radius = Galsanor.Comms.Radius;
using Galsanor.Comms.Connections;

namespace Galsanor.Comms.Win
{
	public class RadiusUserSession : Radius.IUserSessionCallback
	{
		public string sessionId {get; private set;}
		
		/// <summary>
		/// For ("srv", 7000, "u", "p") this yields "u:p@srv:7000", the key under which
		/// RadiusManager stores the session.
		/// </summary>
		public static string makeSessionId(string address, int port, string username, string password)
		{
			return string.Format("{0}:{1}@{2}:{3}", username, password, address, port);
		}
		
		string srvHost;
		ushort srvTcpPort;
		string username;
		string password;
		string clientDescription;
		string cltDesc;
		string serverVersion;
		
		public RadiusUserSession(string address, int port, string username, string password, string clientDescription)
		{
			this.srvHost = address;
			this.srvTcpPort = (UInt16)port;
			this.username = username;
			this.password = password;
			this.clientDescription = clientDescription;
			this.sessionId = makeSessionId(address, port, username, password);
		}
		
		public Radius.IUserSession userSession {get; private set;}
		
		public string ServerVersion
		{
			get { return serverVersion; }
		}
		
		Dictionary<string, RadiusConnection> connections = new Dictionary<string, RadiusConnection>();
		
		#region Radius.IUserSessionCallback Members
		
		Exception sessionOpenException;
		
		public void Open()
		{
			lock (connections) {
				// Once an open has failed, every later call rethrows that same exception; after a
				// successful open, later calls do nothing.
				if (sessionOpenException != null)
					throw sessionOpenException;
				if (userSession == null)
				{
					try {
						bool accepted;
						userSession = Radius.Helper.OpenUserSession(this, srvHost, srvTcpPort, username, password, clientDescription,
							out serverVersion, out accepted);
						if (accepted == false)
							throw new ECommException(ExcSeverity.Hard, CommError.OpenFail, "ошибка подключения к серверу Radius: неправильное имя пользователя или пароль");
					} catch (Exception ex) {
						sessionOpenException = ex;
						throw;
					}
				}
			}
		}
		
		void Radius.IUserSessionCallback.OnTimeslot(string busId, TimeSpan period, bool busOwnerChanged)
		{
			// Exceptions stop here and never propagate back into the server callback. The map is
			// read under its lock, as connections register and leave on other threads.
			try {
				RadiusConnection rc;
				lock (connections)
					if (connections.TryGetValue(busId, out rc))
						rc.OnTimeslot(period, busOwnerChanged);
			} catch (Exception) { }
		}
		
		void Radius.IUserSessionCallback.OnData(string busId, byte[] data)
		{
			try {
				RadiusConnection rc;
				lock (connections)
					if (connections.TryGetValue(busId, out rc))
						rc.OnData(data);
			}
			catch (Exception) { }
		}
		
		#endregion
		
		public void RegisterConnection(RadiusConnection rc)
		{
			if (rc == null)
				throw new ArgumentException("connection cannot be null");
			lock (connections) {
				// A second connection for the same bus id is refused, because the bus id is the
				// key by which OnTimeslot and OnData find the connection.
				if (connections.ContainsKey(rc.rBusId))
					throw new ECommException(ExcSeverity.Hard, CommError.OpenFail,
						"внутренняя ошибка: повторная регистрация соединения '" + rc.rBusId + "'");
				connections.Add(rc.rBusId, rc);
			}
		}
		
		public void UnregisterConnection(RadiusConnection rc)
		{
			if (rc == null)
				throw new ArgumentException("connection cannot be null");
			lock (connections)
			{
				if (!connections.ContainsKey(rc.rBusId))
					rc.Log(LogLevel.Warning, "connection '" + rc.rBusId + "' is not registered within this session", null);
				else
					connections.Remove(rc.rBusId);
				// This check runs even when rc was not registered, so unregistering from an empty
				// map also closes the session. With A and B registered, removing A keeps the
				// session open, and removing B then closes it.
				if (connections.Count == 0)
					Close();
			}
		}
		
		public void Close()
		{
			lock (connections)
			{
				Radius.Helper.CloseUserSession(userSession);
				// Each remaining connection gets a zero-length time slot before the map is cleared
				// and the channel dropped.
				foreach (var conn in connections.Values)
					conn.OnTimeslot(new TimeSpan(0), false);
				connections.Clear();
				userSession = null;
				RadiusManager.UnregisterSession(this);	
			}
		}
	}
}
