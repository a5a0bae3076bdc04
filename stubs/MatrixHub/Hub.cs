// Stand-in for the receiver hub ("Matrix"): listens for the MxMessage protocol on loopback and
// answers each command through the handler registered for its command id. Handlers come from the
// IHubModule classes of this assembly (DacssModule for the common commands); a product's status,
// configuration and data messages are added as another module. Unsolicited data and events go out
// with Broadcast.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.Common.Framework.TCPIP;

namespace MatrixHub
{
    /// <summary>
    /// A set of command handlers; every non-abstract IHubModule of this assembly is registered.
    /// </summary>
    public interface IHubModule
    {
        void Register(Hub hub);
    }

    public class Hub : IDisposable
    {
        private readonly Dictionary<uint, Func<MxMessage, IEnumerable<MxMessage>>> _handlers =
            new Dictionary<uint, Func<MxMessage, IEnumerable<MxMessage>>>();
        private readonly List<uint> _connections = new List<uint>();
        private readonly List<IHubModule> _modules = new List<IHubModule>();
        private AsyncServer _server;
        private SsdpResponder _ssdp;

        public Hub(HubSettings settings)
        {
            Settings = settings;
            Name = settings.Name;
            foreach (Type type in typeof(Hub).Assembly.GetTypes()
                        .Where(t => typeof(IHubModule).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface))
            {
                var module = (IHubModule)Activator.CreateInstance(type);
                module.Register(this);
                _modules.Add(module);
            }
        }

        public HubSettings Settings { get; private set; }

        /// <summary>The registered module of type T (what it was sent).</summary>
        public T Module<T>() where T : IHubModule
        {
            return _modules.OfType<T>().First();
        }

        /// <summary>The hub's name (MxCmdSetMatrixName).</summary>
        public string Name { get; set; }

        /// <summary>Address of the IP of the client connected last, "0.0.0.0" when none.</summary>
        public string ActiveClientIp { get; private set; } = "0.0.0.0";

        public int ConnectionCount
        {
            get { lock (_connections) { return _connections.Count; } }
        }

        /// <summary>
        /// Answers commands of type T with the messages the handler returns; each answer gets the
        /// command's sequence number.
        /// </summary>
        public void On<T>(Func<T, IEnumerable<MxMessage>> handler) where T : MxMessage
        {
            uint id = typeof(T).GetCustomAttributes(typeof(MxMessageDescriptionAttribute), true)
                         .Cast<MxMessageDescriptionAttribute>().First().MessageId;
            _handlers[id] = msg => handler((T)msg);
        }

        public void On<T>(Func<T, MxMessage> handler) where T : MxMessage
        {
            On<T>(msg => new[] { handler(msg) });
        }

        public void Start()
        {
            _server = new AsyncServer(IPAddress.Parse(Settings.Address), Settings.Port, OnThreadException);
            _server.MessageIn += OnMessageIn;
            _server.Connected += (connectionId, requestId, context) =>
            {
                lock (_connections) { _connections.Add(connectionId); }
                ActiveClientIp = Settings.Address;
                Console.WriteLine("Connected: {0}", connectionId);
            };
            _server.Disconnected += (connectionId, requestId, context) =>
            {
                lock (_connections)
                {
                    _connections.Remove(connectionId);
                    if (_connections.Count == 0) ActiveClientIp = "0.0.0.0";
                }
                Console.WriteLine("Disconnected: {0}", connectionId);
            };
            _server.LaunchThread("MatrixHub", ApartmentState.MTA, true);
            _ssdp = new SsdpResponder(this);
            _ssdp.Start();
        }

        /// <summary>
        /// Sends a message (data, event) to every connected client.
        /// </summary>
        public void Broadcast(MxMessage message)
        {
            uint[] connections;
            lock (_connections) { connections = _connections.ToArray(); }
            foreach (uint connectionId in connections)
            {
                _server.Send(connectionId, message.ToByteVector());
            }
        }

        private void OnMessageIn(uint connectionId, object context, ByteVector data)
        {
            MxMessage command;
            try
            {
                command = MxMessage.Factory(data);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unknown message {0}: {1}", data.ToHexString(), ex.Message);
                return;
            }
            Func<MxMessage, IEnumerable<MxMessage>> handler;
            IEnumerable<MxMessage> answers;
            if (_handlers.TryGetValue(command.Header.Cmd, out handler))
            {
                answers = handler(command);
            }
            else
            {
                MxResponseMessage rsp = MxMessage.FactoryResponseOf(command.Header.Cmd, command.Header.Seq);
                rsp.ErrorCode = (short)MxResponseMsgErrorCodes.InvalidCommandCode;
                answers = new MxMessage[] { rsp };
            }
            foreach (MxMessage answer in answers)
            {
                answer.Header.Seq = command.Header.Seq;
                _server.Send(connectionId, answer.ToByteVector());
            }
        }

        private static void OnThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Console.WriteLine("Hub thread exception: {0}", e.Exception);
        }

        public void Dispose()
        {
            if (_ssdp != null)
            {
                _ssdp.Dispose();
                _ssdp = null;
            }
            if (_server != null)
            {
                _server.Done = true;
                _server.WaitForShutdown(5000);
                _server.Dispose();
                _server = null;
            }
        }
    }
}
