/*
 * Keeps one shared RadiusUserSession for each distinct address, port, user name and password, and
 * routes bus operations to it by session id. GetServerSession creates or reuses a session under
 * the sessions lock, then opens it outside that lock. A session that fails to open, or that closes
 * itself, leaves the map. The other methods look the id up under the same lock, call the server
 * outside it, and answer S_CONNECT_ERROR for an unknown id.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using Galsanor.Comms.Connections;

namespace Galsanor.Comms.Win
{
	public static class RadiusManager
	{
		/// <summary>
		/// Single throws unless exactly one loaded assembly's name starts with "iradius" in any
		/// case, and an exception here makes every later use of the class fail. The result reads
		/// "&lt;entry name&gt; v&lt;version&gt;, &lt;library name&gt; v&lt;version&gt;".
		/// </summary>
		static RadiusManager()
		{
			// A host without a managed entry (a test runner under Mono) names the library instead.
			AssemblyName entName = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName();
			Assembly radAssy = AppDomain.CurrentDomain.GetAssemblies().Single(x => x.GetName().Name.ToLower().StartsWith("iradius"));
			defaultCltDesc = string.Format("{0} v{1}, {2} v{3}",
				System.IO.Path.GetFileName(entName.Name), entName.Version,
				System.IO.Path.GetFileName(radAssy.GetName().Name), radAssy.GetName().Version);
		}
		
		static object idLock = new object();
		internal static string defaultCltDesc;
		
		static Dictionary<string, RadiusUserSession> sessions =
			new Dictionary<string,RadiusUserSession>();
		
		public static RadiusUserSession GetServerSession(string address, int port, string username, string password,
			string clientDescription = null)
		{
			RadiusUserSession sess;
			string sessionId = RadiusUserSession.makeSessionId(address, port, username, password);
			lock (sessions) {
				// Equal arguments give the same id, so concurrent callers share one object, and
				// clientDescription counts only for the caller that creates it.
				if (sessions.TryGetValue(sessionId, out sess) == false)
				{
					if (string.IsNullOrEmpty(clientDescription))
						clientDescription = defaultCltDesc;
					sess = new RadiusUserSession(address, port, username, password, clientDescription);
					sessions.Add(sess.sessionId, sess);
				}
			}
			// Open rethrows its first failure on every later call, so the failed session is
			// dropped here and the next call with these arguments builds a new one.
			try
			{
				sess.Open();
			} catch {
				UnregisterSession( sess );
				throw;
			}
			return sess;
		}
		
		internal static void UnregisterSession(RadiusUserSession s)
		{
			lock (sessions) {
				sessions.Remove(s.sessionId);
			}
		}
		
		public static Radius.CallResult AcquireBus(string sessionId, string busId, out int queuedPos)
		{
			RadiusUserSession s;
			// Sessions are added and removed under this lock on other threads, so they are looked
			// up under it too.
			lock (sessions)
				if (!sessions.TryGetValue(sessionId, out s))
				{
					// -1 marks an unknown session, which the server's queue positions (0 when
					// none) never use.
					queuedPos = -1;
					return new Radius.CallResult(Radius.ResultCode.S_CONNECT_ERROR);
				}
			return s.userSession.AcquireBus(busId, out queuedPos);
		}
		
		public static Radius.CallResult ReleaseBus(string sessionId, string busId)
		{
			RadiusUserSession s;
			lock (sessions)
				if (!sessions.TryGetValue(sessionId, out s))
					return new Radius.CallResult(Radius.ResultCode.S_CONNECT_ERROR);
			return s.userSession.ReleaseBus(busId);
		}
		
		public static Radius.CallResult IsSessionAlive(string sessionId, out bool sessionAlive)
		{
			RadiusUserSession s;
			lock (sessions)
				if (!sessions.TryGetValue(sessionId, out s)) {
					sessionAlive = false;
					return new Radius.CallResult(Radius.ResultCode.S_CONNECT_ERROR);
				}
			// The session counts as alive only while its WCF channel is in the Opened state; S_OK
			// says only that the id was found.
			sessionAlive = ((s.userSession != null) && (s.userSession as System.ServiceModel.IClientChannel).State == System.ServiceModel.CommunicationState.Opened);
			return new Radius.CallResult(Radius.ResultCode.S_OK);
		}
		
		public static Radius.CallResult Send(string sessionId, string busId, byte[] data)
		{
			RadiusUserSession s;
			lock (sessions)
				if (!sessions.TryGetValue(sessionId, out s))
					return new Radius.CallResult(Radius.ResultCode.S_CONNECT_ERROR);
			return s.userSession.Send(busId, data);
		}
	}
}
