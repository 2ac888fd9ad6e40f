/*
 * Tests of the master that the harness started, driven from the network side by Peer connections
 * and from the game side by raising the stub game's events. Each test logs in under its own IDs
 * and creates its own account names, because the master, its accounts file and the captured
 * console outlive a single test. Success is judged by messages reaching peers, lines on the
 * captured console and the stub's ban set.
 */
using Sandbox.Engine.Multiplayer;
using Sandbox.Game.Gui;
using System.Threading;
using Xunit;
using static ServerSync.Tests.Harness;

namespace ServerSync.Tests
{
    public class MasterTests
    {
        public MasterTests() => Start();

        [Fact]
        public void Servers_log_in_with_the_server_password_and_torch_with_its_account()
        {
            ServerSyncCore.TryAddUserAccess(new UserAccount { Username = "torch-user", Password = "torch-pw" }, PermissionLevel.Torch);
            Message answer;
            using (Peer.Login(Id("keen"), "secret", out answer)) Assert.Equal(MessageType.AuthenticationApproval, answer.MessageType);
            using (Peer.Login(Id("keen-wrong"), "wrong", out answer)) Assert.Equal(MessageType.AuthenticationDenial, answer.MessageType);
            // A Torch login is judged by its account, while Keen IDs use the server password. A
            // wrong server password still passes with the right account password, and the right
            // server password fails with a wrong one.
            using (Peer.Login(Id("torch", PluginType.Torch, new UserAccount { Username = "torch-user", Password = "torch-pw" }), "wrong", out answer))
                Assert.Equal(MessageType.AuthenticationApproval, answer.MessageType);
            using (Peer.Login(Id("torch-wrong", PluginType.Torch, new UserAccount { Username = "torch-user", Password = "wrong" }), "secret", out answer))
                Assert.Equal(MessageType.AuthenticationDenial, answer.MessageType);
        }

        [Fact]
        public void A_client_logging_in_for_the_first_time_is_asked_to_clear_its_password_then_not_for_seven_days()
        {
            ServerSyncCore.TryAddUserAccess(new UserAccount { Username = "app-user", Password = "app-pw" }, PermissionLevel.Torch);
            var id = Id("app", PluginType.NotSet, new UserAccount { Username = "app-user", Password = "app-pw" });
            Message answer;
            // The first login of this account must set ClearPasswordFlag and the second, right
            // after, must not; how long the account stays exempt is not checked here.
            using (Peer.Login(id, "secret", out answer)) Assert.True(answer.ClearPasswordFlag);
            using (Peer.Login(id, "secret", out answer)) Assert.False(answer.ClearPasswordFlag);
        }

        [Fact]
        public void Chat_from_a_node_reaches_the_masters_game_and_one_peer_per_instance_but_not_its_sender()
        {
            // A connection that never logs in sits among the peers, and the chat must still reach
            // those that did. The two logins with ID chat-b stand for one instance.
            using (var sender = Peer.Login("chat-a"))
            using (Peer.Connect(MasterPort))
            using (var other = Peer.Login("chat-b"))
            using (var sameInstance = Peer.Login("chat-b"))
            {
                Message Chat(string text) => new Message { MessageType = MessageType.ChatMessage, ChatMsg = new ChatMsg { SteamID = 76561198000000001, PlayerName = "Alice", Text = text, Instance = "chat-a" } };
                // The text is 3005 characters long. The short chat sent after it must still show,
                // so the master has to read the long message whole and find where the next one
                // starts.
                var hello = "hello" + new string('o', 3000);
                sender.Send(Chat(hello));
                Assert.True(Screen.Shows("[chat] Alice: " + hello));
                bool IsHello(Message m) => m.MessageType == MessageType.ChatMessage && m.ChatMsg.Text == hello;
                // Exactly one of the two chat-b connections must get the chat. This line takes it
                // from whichever has it, waiting up to 5 s on other; the next line finds no second
                // copy on either within 500 ms.
                Assert.NotNull(other.Next(IsHello) ?? sameInstance.Next(IsHello, 0));
                Assert.Null(sameInstance.Next(IsHello, 500) ?? other.Next(IsHello, 0));
                // The sender's own instance gets nothing back; 0 ms is enough, because the other
                // peers already had the chat.
                Assert.Null(sender.Next(IsHello, 0));
                sender.Send(Chat("again"));
                Assert.True(Screen.Shows("[chat] Alice: again"));
            }
        }

        [Fact]
        public void Players_joining_and_leaving_on_the_master_or_a_node_reach_the_other_peers()
        {
            using (var node = Peer.Login("players-a"))
            using (var other = Peer.Login("players-b"))
            {
                // Raised on the master's own game, which the Harmony prefixes watch.
                MyMultiplayer.Static.RaiseClientJoined(76561198000000002, "Bob");
                Assert.Equal("Bob", other.Next(m => m.MessageType == MessageType.PlayerJoined && m.PlayerObject.SteamID == 76561198000000002).PlayerObject.Name);
                node.Send(new Message { MessageType = MessageType.PlayerLeft, PlayerObject = new Player { SteamID = 76561198000000003, Name = "Carol" } });
                Assert.Equal("Carol", other.Next(m => m.MessageType == MessageType.PlayerLeft && m.PlayerObject.SteamID == 76561198000000003).PlayerObject.Name);
            }
        }

        [Fact]
        public void A_ban_on_a_node_bans_the_player_in_the_masters_game_and_reaches_the_other_peers()
        {
            using (var node = Peer.Connect(MasterPort))
            using (var other = Peer.Login("ban-b"))
            {
                Assert.NotNull(node.Next(MessageType.AuthenticationRequest));
                // Sent before logging in, so the master must ignore it; the check on the ban set
                // below shows that it did.
                node.Send(new Message { MessageType = MessageType.PlayerBanned, PlayerObject = new Player { SteamID = 76561198000000006 } });
                node.Send(new Message { MessageType = MessageType.AuthenticationResponse, ID = Id("ban-a"), Password = ServerSyncCore.Sha256_hash("secret") });
                node.Send(new Message { MessageType = MessageType.PlayerBanned, PlayerObject = new Player { SteamID = 76561198000000004 } });
                Assert.NotNull(other.Next(m => m.MessageType == MessageType.PlayerBanned && m.PlayerObject.SteamID == 76561198000000004));
                Assert.True(Eventually(() => MyMultiplayer.Static.BannedClients.Contains(76561198000000004)));
                // This relies on the node's messages being handled in order: once the later ban is
                // in the set, this earlier one would already be there if it had been acted on.
                Assert.DoesNotContain(76561198000000006UL, MyMultiplayer.Static.BannedClients);
            }
        }

        [Fact]
        public void The_masters_own_chat_is_sent_to_every_peer()
        {
            using (var node = Peer.Login("own-chat"))
            {
                MyMultiplayer.Static.RaiseChatMessageReceived(76561198000000005, "from the master", ChatChannel.Global, 0);
                Assert.NotNull(node.Next(m => m.MessageType == MessageType.ChatMessage && m.ChatMsg.Text == "from the master"));
            }
        }

        [Fact]
        public void A_restart_request_reaches_the_peers()
        {
            using (var client = Peer.Login("restart-client"))
            using (var node = Peer.Login("restart-node"))
            {
                client.Send(new Message { MessageType = MessageType.RestartRequest, ServersToRestart = new ServersToRestart() });
                Assert.NotNull(node.Next(MessageType.RestartRequest).ServersToRestart);
            }
        }

        [Fact]
        public void New_accounts_are_added_for_an_administrator_with_its_password_only_and_replace_none()
        {
            ServerSyncCore.TryAddUserAccess(new UserAccount { Username = "admin", Password = "admin-pw" }, PermissionLevel.Administrator);
            ServerSyncCore.TryAddUserAccess(new UserAccount { Username = "torch-adder", Password = "right" }, PermissionLevel.Torch);
            Message Request(string user, string password, string newUser) => new Message
            {
                MessageType = MessageType.NewUserAccountRequest,
                User = new UserAccount { Username = user, Password = password },
                AccountToAdd = new UserAccount { Username = newUser, Password = "new-pw", PermissionLevel = PermissionLevel.Torch }
            };
            using (var unknown = Peer.Login("accounts-unknown"))
            using (var client = Peer.Login("accounts"))
            {
                // These three requests must add nothing: one from an unknown user, one from a
                // Torch-level user with a wrong password, and one from an administrator with a
                // wrong password.
                unknown.Send(Request("nobody", "x", "added-by-nobody"));
                client.Send(Request("torch-adder", "wrong", "added-with-wrong-password"));
                client.Send(Request("admin", "wrong", "added-by-admin-with-wrong-password"));
                // The pauses let the master handle the earlier requests, including the one on the
                // other connection, before the next step and the checks.
                Thread.Sleep(300);
                // Asks to add an existing username; the stored account must keep its password
                // "right".
                client.Send(Request("admin", "admin-pw", "torch-adder"));
                Thread.Sleep(300);
                client.Send(Request("admin", "admin-pw", "added-by-admin"));
                Assert.True(Eventually(() => ServerSyncCore.GetAccount("added-by-admin") != null));
                Assert.Equal(PermissionLevel.Torch, ServerSyncCore.GetAccount("added-by-admin").PermissionLevel);
                Assert.Null(ServerSyncCore.GetAccount("added-with-wrong-password"));
                Assert.Null(ServerSyncCore.GetAccount("added-by-admin-with-wrong-password"));
                Assert.Null(ServerSyncCore.GetAccount("added-by-nobody"));
                Assert.Equal("right", ServerSyncCore.GetAccount("torch-adder").Password);
            }
        }

        [Fact]
        public void PingConnections_pings_every_peer()
        {
            using (var node = Peer.Login("ping"))
            {
                // Called on the master that the plugin keeps; the logged-in peer must then get a
                // Ping.
                Plugin.Master.PingConnections();
                Assert.NotNull(node.Next(MessageType.Ping));
            }
        }
    }
}
