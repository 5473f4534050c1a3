/*
 * Sends requests to the game server and hands its replies to registered modules over one TCP
 * connection. The constructor connects, wraps the stream in a reader and an auto-flushing writer,
 * and gives the writer's WriteLine to an RPCLock, so every outgoing line passes through that lock.
 * A background thread parses each incoming line. Dispatch then uses reflection to find, on each
 * registered module, the methods that carry the attribute type for the message's kind and the
 * message's name, and invokes them with the converted data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using com.garrarel.snowstorm.communication.messaging.exceptions;
using com.garrarel.snowstorm.core.module;
using com.garrarel.snowstorm.rpc.attributes;
using com.garrarel.snowstorm.rpc.request;
using allalor.common.log;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace com.garrarel.snowstorm.rpc
{
    // One TCP connection to the game server, one JSON object per line. Lines from the server are
    // read on one background thread and handed, in order, to the registered modules' methods whose
    // attribute matches the message's kind and name.
    public class RPCConnection
    {
        /// <summary>
        /// A message whose kind is not a key here is dropped by Dispatch without any log.
        /// </summary>
        private static readonly Dictionary<string, Type> AttributeByKind = new Dictionary<string, Type>
        {
            { "Response", typeof(ResponseAttribute) },
            { "Exception", typeof(ExceptionHandlerAttribute) },
            { "Notification", typeof(NotificationAttribute) }
        };

        private readonly List<BaseModule> _modules = new List<BaseModule>();
        private readonly StreamReader _reader;
        public readonly RPCLock RPCLock;

        public RPCConnection(string host, int port)
        {
            TcpClient client = new TcpClient(host, port);
            _reader = new StreamReader(client.GetStream());
            StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
            RPCLock = new RPCLock(writer.WriteLine);
            // Messages read before Register has been called find no module and are lost.
            new Thread(Read) { IsBackground = true }.Start();
        }

        public void Register(BaseModule module)
        {
            module.Connection = this;
            // Locked because Dispatch copies this list on the reader thread.
            lock (_modules)
                _modules.Add(module);
        }

        public void RPC(RequestInfo request)
        {
            RPCLock.Send(JsonConvert.SerializeObject(request));
        }

        private void Read()
        {
            try
            {
                string line;
                while ((line = _reader.ReadLine()) != null)
                    Dispatch(JObject.Parse(line));
            }
            catch (IOException e)
            {
                Log.Error("Connection lost :: {0}", e.Message);
            }
        }

        private void Dispatch(JObject message)
        {
            string kind = (string)message["kind"];
            Type attributeType;
            if (!AttributeByKind.TryGetValue(kind, out attributeType))
                return;

            string name = (string)message["name"];
            JToken data = message["data"];
            BaseModule[] modules;
            // A copy is taken so handlers run outside the lock and may register modules
            // themselves.
            lock (_modules)
                modules = _modules.ToArray();

            foreach (BaseModule module in modules)
            {
                foreach (MethodInfo method in module.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    RPCAttribute attribute = (RPCAttribute)Attribute.GetCustomAttribute(method, attributeType);
                    if (attribute == null || attribute.Name != name)
                        continue;

                    ParameterInfo[] parameters = method.GetParameters();
                    object[] args = null;
                    // A one-parameter method gets the data converted to its parameter type; any
                    // other method gets null arguments. For example,
                    // {"kind":"Exception","name":"GetVersion","data":"no content version yet"}
                    // passes an AppException with that message.
                    if (parameters.Length == 1)
                        args = new object[] { kind == "Exception" ? new AppException((string)data) : data.ToObject(parameters[0].ParameterType) };
                    try
                    {
                        method.Invoke(module, args);
                    }
                    catch (TargetInvocationException e)
                    {
                        // Invoke wraps whatever the handler throws; logging it here lets the other
                        // matching methods and later messages still run.
                        Log.Error("{0} {1} failed :: {2}", kind, attribute.Name, e.InnerException);
                    }
                }
            }
        }
    }
}
