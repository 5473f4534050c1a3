// Stand-in for the game server, which is not rebuilt here: it listens on 127.0.0.1, answers GetVersion
// with its version and CDN path (or with an Exception while it has none) and pushes hot reloads.
// One JSON object per line each way.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;

public class GameServer
{
    private readonly TcpListener _listener;
    private readonly List<StreamWriter> _clients = new List<StreamWriter>();
    private readonly string _cdnPath;
    public int? Version;
    public bool Locked;
    public int Requests;

    public GameServer(int port, string cdnPath, int? version)
    {
        _cdnPath = cdnPath;
        Version = version;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
    }

    public int Port
    {
        get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
    }

    public void Push(int version)
    {
        Version = version;
        lock (_clients)
        {
            foreach (StreamWriter client in _clients)
            {
                Send(client, new { kind = "Notification", name = "HotReloadIncoming" });
                Send(client, new { kind = "Notification", name = "NewVersionPushed", data = version });
            }
        }
    }

    private void Accept()
    {
        while (true)
        {
            TcpClient client = _listener.AcceptTcpClient();
            StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
            lock (_clients)
                _clients.Add(writer);
            Console.WriteLine("client connected");
            new Thread(() => Serve(new StreamReader(client.GetStream()), writer)) { IsBackground = true }.Start();
        }
    }

    private void Serve(StreamReader reader, StreamWriter writer)
    {
        try
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                Interlocked.Increment(ref Requests);
                Console.WriteLine("request {0}", line);
                lock (_clients)
                {
                    if (Version == null)
                        Send(writer, new { kind = "Exception", name = "GetVersion", data = "no content version yet" });
                    else
                        Send(writer, new { kind = "Response", name = "GetVersion", data = new { version = Version.Value, cdnPath = _cdnPath, censusName = "census.json", cacheLockState = Locked ? 0 : 2 } });
                }
            }
        }
        catch (IOException)
        {
        }
        lock (_clients)
            _clients.Remove(writer);
        Console.WriteLine("client left");
    }

    private static void Send(StreamWriter client, object message)
    {
        string line = JsonConvert.SerializeObject(message);
        client.WriteLine(line);
        Console.WriteLine("sent {0}", line);
    }

    // <port> <cdnPath> [version], then the commands: push N, lock, unlock.
    public static void Main(string[] args)
    {
        GameServer server = new GameServer(int.Parse(args[0]), args[1], args.Length > 2 ? int.Parse(args[2]) : (int?)null);
        Console.WriteLine("listening on port {0}", server.Port);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(' ');
            if (words[0] == "push" && words.Length == 2)
                server.Push(int.Parse(words[1]));
            else if (words[0] == "lock" || words[0] == "unlock")
                server.Locked = words[0] == "lock";
            else
                Console.WriteLine("commands: push N, lock, unlock");
            Console.WriteLine("version {0}, cacheLockState {1}", server.Version, server.Locked ? "Locked" : "Unlocked");
        }
    }
}
