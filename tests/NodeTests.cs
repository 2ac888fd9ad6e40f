/*
 * Tests of the node side. Each test starts a Node against its own TcpListener and plays its master
 * with a Peer, running the handshake through Approve. Nodes report through static events and the
 * stub game. Handlers added here therefore stay for the rest of the run, and counts allow for
 * that. The same patched game also serves the harness's master.
 */
using Sandbox.Engine.Multiplayer;
using Sandbox.Game.Gui;
using ServerSync.Services;
using System.Net;
using System.Net.Sockets;
using VRage.GameServices;
using Xunit;
using static ServerSync.Tests.Harness;

namespace ServerSync.Tests
{
    // Each test plays the master of a node with a TcpListener.
    public class NodeTests : System.IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose; Port is valid only after Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public NodeTests()
        {
            Start();
            listener.Start();
        }

        public void Dispose() => listener.Stop();

        // Answers the node's password with an approval, as the master does; the node is then connected.
        private Peer Approve(Peer master)
        {
            // The node must answer with the SHA-256 hex of its password, which Id sets to
            // "secret".
            master.Send(new Message { MessageType = MessageType.AuthenticationRequest });
            Assert.Equal(ServerSyncCore.Sha256_hash("secret"), master.Next(MessageType.AuthenticationResponse).Password);
            // The connected notice goes before the approval; the handshake test expects the
            // approval's ClearPasswordFlag to raise RequestClearPassword once per connection.
            master.Send(new Message { MessageType = MessageType.ServerConnectedNotification });
            master.Send(new Message { MessageType = MessageType.AuthenticationApproval, ClearPasswordFlag = true });
            return master;
        }

        [Fact]
        public void Init_starts_the_side_its_settings_name()
        {
            // The harness's plugin started a master from its settings.
            Peer.Login("start").Dispose();
            // Keen type, so the second plugin starts a node that dials this test's listener.
            WriteSettings(Id("start-node"), Port);
            new HarmonyLib.Harmony("ServerSync").UnpatchAll("ServerSync"); // Init patches again: once per run
            new ServerSyncPlugin().Init(null);
            // The node counts as started if it connects here and completes the handshake.
            using (Approve(Peer.Accept(listener)))
            {
            }
        }

        [Fact]
        public void A_node_answers_the_password_request_and_is_connected_in_every_try_then_sees_its_master_leave()
        {
            // Pins Sha256_hash to a known value, so the hash the node sends and the one Approve
            // checks agree with it.
            Assert.Equal("2bb1b87d13acad6621975845e70f331de99e587ba9d7a8235e210fccde5a0411", ServerSyncCore.Sha256_hash("secret"));
            int connected = 0, clear = 0, disconnected = 0;
            // The events are static, so these handlers stay for later tests, and each try's node
            // adds to the same counters.
            Node.MasterConnected += () => connected++;
            Node.RequestClearPassword += () => clear++;
            Node.MasterDisconnected += e => disconnected++;
            for (var i = 1; i <= 5; i++)
            {
                new Node(Id("handshake"), "127.0.0.1", Port);
                using (Approve(Peer.Accept(listener)))
                {
                    // Each try must raise MasterConnected and RequestClearPassword exactly once
                    // more; after the third try, for example, there must be 3 of each.
                    Assert.True(Eventually(() => connected == i && clear == i), $"try {i}");
                }
                // Closing the peer must raise MasterDisconnected; the check is at least i, since
                // any other node still around can raise it too.
                Assert.True(Eventually(() => disconnected >= i));
            }
        }

        [Fact]
        public void The_games_chat_joins_leaves_and_bans_on_a_node_are_sent_to_its_master()
        {
            new Node(Id("game-events"), "127.0.0.1", Port);
            using (var master = Approve(Peer.Accept(listener)))
            {
                var game = MyMultiplayer.Static;
                game.RaiseClientJoined(76561198000000011, "Dave");
                Assert.Equal("Dave", master.Next(MessageType.PlayerJoined).PlayerObject.Name);

                // Of these five chats, only the faction one may reach the master. Commands
                // starting with ! or /, the message from 12345 and the private one must be
                // dropped, since Next takes the first chat that arrives.
                game.RaiseChatMessageReceived(76561198000000011, "!command", ChatChannel.Global, 0);
                game.RaiseChatMessageReceived(76561198000000011, "/command", ChatChannel.Global, 0);
                game.RaiseChatMessageReceived(12345, "from the server", ChatChannel.Global, 0);
                game.RaiseChatMessageReceived(76561198000000011, "private", ChatChannel.Private, 0);
                game.RaiseChatMessageReceived(76561198000000011, "to the faction", ChatChannel.Faction, 0);
                var chat = master.Next(MessageType.ChatMessage).ChatMsg;
                Assert.Equal("to the faction", chat.Text);
                // Dave is the name the stub recorded at the join.
                Assert.Equal("Dave", chat.PlayerName);
                // Instance is the node's own ID.
                Assert.Equal("game-events", chat.Instance);

                var msg = new MyControlDisconnectedMsg();
                game.OnDisconnectedClient(ref msg, 76561198000000011);
                Assert.Equal(76561198000000011ul, master.Next(MessageType.PlayerLeft).PlayerObject.SteamID);

                // A plain leave is not checked here; only the banned one must arrive, as
                // PlayerBanned.
                game.RaiseClientLeft(76561198000000012, MyChatMemberStateChangeEnum.Left);
                game.RaiseClientLeft(76561198000000013, MyChatMemberStateChangeEnum.Banned);
                Assert.Equal(76561198000000013ul, master.Next(MessageType.PlayerBanned).PlayerObject.SteamID);
            }
        }

        [Fact]
        public void What_the_master_sends_reaches_the_nodes_game_and_its_callers()
        {
            bool restart = false, joined = false;
            Node.RequestNodesRestart += () => restart = true;
            Node.PlayerConnectedOnLinkedInstance += p => joined |= p.SteamID == 76561198000000021;
            new Node(Id("from-master"), "127.0.0.1", Port);
            using (var master = Approve(Peer.Accept(listener)))
            {
                // Chat from another instance is shown in this game under its player name.
                master.Send(new Message { MessageType = MessageType.ChatMessage, ChatMsg = new ChatMsg { PlayerName = "Erin", Text = "hi nodes", Instance = "other" } });
                Assert.True(Screen.Shows("[chat] Erin: hi nodes"));
                master.Send(new Message { MessageType = MessageType.PlayerBanned, PlayerObject = new Player { SteamID = 76561198000000022 } });
                Assert.True(Eventually(() => MyMultiplayer.Static.BannedClients.Contains(76561198000000022)));
                master.Send(new Message { MessageType = MessageType.PlayerJoined, PlayerObject = new Player { SteamID = 76561198000000021 } });
                master.Send(new Message { MessageType = MessageType.RestartRequest });
                // The node must answer this Ping; the event checks after it still poll, since the
                // events may come later.
                master.Send(new Message { MessageType = MessageType.Ping });
                Assert.NotNull(master.Next(MessageType.Ping));
                Assert.True(Eventually(() => restart && joined));
            }
        }

        [Fact]
        public void A_node_that_could_not_connect_connects_again_and_sends_each_chat_once()
        {
            // A port with no listener, so the first try fails and CannotConnect must be raised.
            var port = FreePort();
            var cannotConnect = false;
            Node.CannotConnect += () => cannotConnect = true;
            var node = new Node(Id("reconnect"), "127.0.0.1", port);
            Assert.True(Eventually(() => cannotConnect));

            var master = new TcpListener(IPAddress.Loopback, port);
            master.Start();
            // The retry is started by hand through AttemptMasterConnect.
            node.AttemptMasterConnect();
            using (var peer = Approve(Peer.Accept(master)))
            {
                MyMultiplayer.Static.RaiseChatMessageReceived(76561198000000031, "once", ChatChannel.Global, 0);
                Assert.NotNull(peer.Next(m => m.MessageType == MessageType.ChatMessage && m.ChatMsg.Text == "once"));
                // No second chat may arrive within 500 ms.
                Assert.Null(peer.Next(m => m.MessageType == MessageType.ChatMessage, 500));
            }
            master.Stop();
        }

        [Fact]
        public void Logs_go_to_the_torch_logger_for_a_torch_instance_and_to_the_games_log_otherwise()
        {
            // An NLog memory target catches what the TorchLog logger writes.
            var torchLog = new NLog.Targets.MemoryTarget();
            var config = new NLog.Config.LoggingConfiguration();
            config.AddRuleForAllLevels(torchLog, "TorchLog");
            NLog.LogManager.Configuration = config;
            // ServerType is shared static state, so it is restored before any assert can fail.
            var type = ServerSyncCore.ServerType;
            ServerSyncCore.ServerType = PluginType.Torch;
            ServerSyncCore.LogMessage("to torch");
            ServerSyncCore.ServerType = PluginType.Keen;
            ServerSyncCore.LogMessage("to the game");
            ServerSyncCore.ServerType = type;
            Assert.Contains(torchLog.Logs, l => l.Contains("to torch"));
            Assert.DoesNotContain(torchLog.Logs, l => l.Contains("to the game"));
            // The game's log is the stub MyLog, which prints to the captured console.
            Assert.True(Screen.Shows("to the game"));
        }
    }
}
