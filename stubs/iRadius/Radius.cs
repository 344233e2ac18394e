// Stand-in for the iRadius client assembly, which no package registry here serves: the WCF
// contract of the Radius server, which shares device buses (adapter/line) among its users in
// time slots, and Helper, which logs a user on to it and off. The server's stand-in is
// stubs/RadiusServer. Under Mono the duplex channel works over net.tcp without security only,
// and closing it waits out its timeout, so a session ends by Logout and Abort (the server's
// session does not learn that its client is gone).
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Galsanor.Comms.Radius
{
    public enum ResultCode
    {
        S_OK,
        S_CONNECT_ERROR,
        S_EXCEPTION,
        S_ERROR_ADAPTER_ID,
        S_ERROR_BUS_NOT_ACQUIRED,
        S_OUT_OF_TURN_ACCESS,
        S_ERROR_BUS_DISABLED
    }

    [DataContract]
    public class CallResult
    {
        [DataMember]
        public ResultCode result;
        [DataMember]
        public string message;

        public CallResult(ResultCode result)
        {
            this.result = result;
        }
    }

    [ServiceContract(CallbackContract = typeof(IUserSessionCallback), SessionMode = SessionMode.Required)]
    public interface IUserSession
    {
        [OperationContract]
        bool Login(string user, string password, string clientDescription, out string serverVersion);
        [OperationContract]
        void Logout();
        /// <summary>
        /// Asks for the bus; the grant comes by OnTimeslot, at once or when the turn in the queue
        /// (queuedPos, 0 when none) comes.
        /// </summary>
        [OperationContract]
        CallResult AcquireBus(string busId, out int queuedPos);
        [OperationContract]
        CallResult ReleaseBus(string busId);
        [OperationContract]
        CallResult Send(string busId, byte[] data);
    }

    public interface IUserSessionCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnTimeslot(string busId, TimeSpan period, bool busOwnerChanged);
        /// <summary>
        /// What the device on the bus sent to its last owner.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnData(string busId, byte[] data);
    }

    public static class Helper
    {
        /// <summary>
        /// The binding of both ends; arrays over 16 KB need the larger quotas.
        /// </summary>
        public static NetTcpBinding Binding()
        {
            var b = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = int.MaxValue };
            b.ReaderQuotas.MaxArrayLength = int.MaxValue;
            return b;
        }

        public static IUserSession OpenUserSession(IUserSessionCallback cb, string host, ushort port, string user, string password,
            string clientDescription, out string serverVersion, out bool accepted)
        {
            IUserSession s = open(cb, new EndpointAddress(string.Format("net.tcp://{0}:{1}/", host, port)), true);
            try
            {
                accepted = s.Login(user, password, clientDescription, out serverVersion);
            }
            catch
            {
                ((IClientChannel)s).Abort();
                throw;
            }
            if (!accepted)
                CloseUserSession(s);
            return s;
        }

        /// <summary>
        /// Mono's channel ignores OpenTimeout, and its server leaves unanswered a connection that
        /// comes from the port of one just closed: an open not answered in 3 s is tried once more.
        /// </summary>
        static IUserSession open(IUserSessionCallback cb, EndpointAddress address, bool retry)
        {
            IUserSession s = new DuplexChannelFactory<IUserSession>(new InstanceContext(cb), Binding(), address).CreateChannel();
            var ch = (IClientChannel)s;
            IAsyncResult ar = ch.BeginOpen(null, null);
            if (ar.AsyncWaitHandle.WaitOne(3000))
            {
                ch.EndOpen(ar);
                return s;
            }
            ch.Abort();
            if (!retry)
                throw new TimeoutException("the Radius server does not answer");
            return open(cb, address, false);
        }

        public static void CloseUserSession(IUserSession s)
        {
            if (s == null)
                return;
            try
            {
                s.Logout();
            }
            catch (CommunicationException) { }
            catch (TimeoutException) { }
            ((IClientChannel)s).Abort();
        }
    }
}
