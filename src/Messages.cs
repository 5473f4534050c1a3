using System;

namespace com.garrarel.snowstorm.communication.messaging.exceptions
{
    public class AppException : Exception
    {
        public AppException(string message) : base(message) { }
    }
}

namespace com.garrarel.snowstorm.core.module.versioning.messaging
{
    // The data of the server's GetVersion response; field names are those on the wire.
    public class VersionData
    {
        public int version;
        public string cdnPath;
        public string censusName;
        public int cacheLockState;
    }
}

namespace com.garrarel.snowstorm.rpc.request
{
    // A call to the server, written as {"name":...}.
    public class RequestInfo
    {
        public string name;

        public static RequestInfo OnlineOnly(string name)
        {
            return new RequestInfo { name = name };
        }
    }
}

namespace com.garrarel.snowstorm.rpc.attributes
{
    // Marks a module method that receives the server message of this name.
    [AttributeUsage(AttributeTargets.Method)]
    public abstract class RPCAttribute : Attribute
    {
        public readonly string Name;

        protected RPCAttribute(string name) { Name = name; }
    }

    public class ResponseAttribute : RPCAttribute
    {
        public ResponseAttribute(string name) : base(name) { }
    }

    public class ExceptionHandlerAttribute : RPCAttribute
    {
        public ExceptionHandlerAttribute(string name) : base(name) { }
    }

    public class NotificationAttribute : RPCAttribute
    {
        public NotificationAttribute(string name) : base(name) { }
    }
}
