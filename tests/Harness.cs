/*
 * Test scaffolding shared by the master and node tests. The static constructor runs once per
 * process: it captures console output, moves to a fresh temp folder, writes master settings there
 * and starts the plugin, so every test talks to one master on one loopback port. Peer plays the
 * other end of a connection, with a reader thread filling an inbox. The assembly attribute turns
 * off parallel runs, because the tests share this master, its accounts file, the console and the
 * stub game.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServerSync.Tests
{
    // One master per test run, started by the plugin from its settings, as the game's server would;
    // the game's console (chat, log) is captured. Peers of the master and masters of nodes are played by TcpClients.
    public static class Harness
    {
        public static readonly CapturedConsole Screen = new CapturedConsole();
        public static readonly int MasterPort = FreePort();
        public static readonly ServerSyncPlugin Plugin = new ServerSyncPlugin();

        static Harness()
        {
            Console.SetOut(Screen);
            // ServerSync.json and the accounts file are opened by relative path, so each run
            // starts with no accounts file, and LoadAccounts begins with an empty list.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ServerSyncTests-" + Guid.NewGuid())).FullName;
            WriteSettings(new ServerID { ServerType = PluginType.Master, ID = "master", FriendlyName = "Master", Password = "secret", User = new UserAccount { Username = "owner", Password = "owner-pw" } }, MasterPort);
            Plugin.Init(null);
        }

        /// <summary>
        /// The body is empty; calling it makes the runtime run the static constructor first, at
        /// most once, so a test class gets a started master.
        /// </summary>
        public static void Start()
        {
        }

        public static void WriteSettings(ServerID id, int masterPort)
        {
            File.WriteAllText("ServerSync.json", JsonConvert.SerializeObject(new ServerSyncPlugin.Settings
            {
                ServerID = id, MasterIP = "127.0.0.1", MasterPort = masterPort, ProcessLinkedChat = true, BroadcastChatToNetwork = true
            }));
        }

        public static ServerID Id(string id, PluginType type = PluginType.Keen, UserAccount user = null)
        {
            return new ServerID { ServerType = type, ID = id, FriendlyName = id, Password = "secret", User = user };
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static bool Eventually(Func<bool> condition, int milliseconds = 5000)
        {
            // The condition is checked before each 20 ms sleep, so one that is already true
            // returns at once; with the default 5000 ms it is tried about 250 times before false
            // is returned.
            var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }

    public class CapturedConsole : TextWriter
    {
        private readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();

        public override Encoding Encoding => Encoding.UTF8;

        /// <summary>
        /// Only WriteLine(string) is kept; other Write calls reach TextWriter's base, which does
        /// nothing with a single char, so they are lost.
        /// </summary>
        public override void WriteLine(string value) => lines.Enqueue(value);

        /// <summary>
        /// Searches every line since the run began, so a text from an earlier test also matches;
        /// each test uses texts of its own.
        /// </summary>
        public bool Shows(string text) => Harness.Eventually(() => lines.Any(l => l.Contains(text)));
    }

    // The other end of a connection: reads every message into an inbox.
    public class Peer : IDisposable
    {
        private readonly TcpClient client;
        private readonly BlockingCollection<Message> inbox = new BlockingCollection<Message>();

        public Peer(TcpClient client)
        {
            this.client = client;
            new Thread(() =>
            {
                try
                {
                    while (true) inbox.Add((Message)new BinaryFormatter().Deserialize(client.GetStream()));
                }
                catch (Exception)
                {
                    // Any read failure, such as the connection closing, ends the reader;
                    // completing the inbox makes Next stop waiting as soon as the inbox is empty.
                    inbox.CompleteAdding();
                }
            }) { IsBackground = true }.Start();
        }

        public static Peer Connect(int port)
        {
            TcpClient client = null;
            Assert.True(Harness.Eventually(() =>
            {
                // Retried for up to 5 seconds, since the listener may not be up yet.
                try { client = new TcpClient("127.0.0.1", port); return true; }
                catch (SocketException) { return false; }
            }));
            return new Peer(client);
        }

        public static Peer Accept(TcpListener listener)
        {
            var accept = listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(5000), "nothing connected");
            return new Peer(accept.Result);
        }

        // Logs in to the test run's master; answer is its approval or denial.
        public static Peer Login(ServerID id, string password, out Message answer)
        {
            var peer = Connect(Harness.MasterPort);
            Assert.NotNull(peer.Next(MessageType.AuthenticationRequest));
            // The master is expected to ask first. The reply carries the ID and the SHA-256 hex of
            // the password.
            peer.Send(new Message { MessageType = MessageType.AuthenticationResponse, ID = id, Password = ServerSyncCore.Sha256_hash(password) });
            answer = peer.Next(m => m.MessageType == MessageType.AuthenticationApproval || m.MessageType == MessageType.AuthenticationDenial);
            return peer;
        }

        public static Peer Login(string id)
        {
            var peer = Login(Harness.Id(id), "secret", out var answer);
            Assert.Equal(MessageType.AuthenticationApproval, answer.MessageType);
            return peer;
        }

        public void Send(Message message) => ServerSyncCore.WriteMessage(client, message);

        // The next message that matches, or null when none comes in time.
        public Message Next(Func<Message, bool> match, int milliseconds = 5000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            // The timeout is recomputed from the deadline on each pass. Math.Max keeps it from
            // going negative, since TryTake treats -1 as no limit and rejects other negatives.
            // Messages that don't match are taken and dropped; with 0 ms, only what is already
            // queued is checked.
            while (inbox.TryTake(out var message, Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)))
            {
                if (match(message)) return message;
            }
            return null;
        }

        public Message Next(MessageType type, int milliseconds = 5000) => Next(m => m.MessageType == type, milliseconds);

        public void Dispose() => client.Close();
    }
}
