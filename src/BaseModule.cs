using com.garrarel.snowstorm.rpc;
using com.garrarel.snowstorm.rpc.request;

namespace com.garrarel.snowstorm.core.module
{
    // A module registered on an RPCConnection: it calls the server through it, and the connection
    // calls its attributed methods with the server's messages.
    public abstract class BaseModule
    {
        public RPCConnection Connection { get; internal set; }

        protected RPCLock RPCLock
        {
            get { return Connection.RPCLock; }
        }

        protected bool IsRPCLocked
        {
            get { return RPCLock.IsLocked; }
        }

        protected void RPC(RequestInfo request)
        {
            Connection.RPC(request);
        }
    }
}
