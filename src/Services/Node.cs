/*
 * Runs the node side of a TCP link to a master. The constructor records the server identity,
 * parses the master address and starts connecting on a background task. On a non-master instance
 * it subscribes to the four patch events and forwards each as a Message to the master over the
 * shared TcpClient. A dedicated thread deserializes Messages from that connection and dispatches
 * them by type, replying to identification, authentication and ping requests and turning the rest
 * into static events or in-game actions.
 */
using Sandbox.Engine.Multiplayer;
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;

namespace ServerSync.Services
{
    public class Node : ServerSyncCore
    {
        private System.Net.IPAddress MastersIP;
        private int MastersPort;
        /// <summary>
        /// Set after a successful connect to the Sha256_hash of the configured password. This value
        /// is what the authentication response sends.
        /// </summary>
        public string password = null;
        /// <summary>
        /// The one connection used by every send and by the receive thread. AttemptMasterConnect
        /// replaces it and republishes it to ServerClientForSlave.
        /// </summary>
        private TcpClient Server = new TcpClient();
        public bool Finished = false;
        public bool AwaitingPassword = false;

        public static event Action<string> MasterDisconnected;
        public static event Action MasterConnected;
        public static event Action<Player> PlayerConnectedOnLinkedInstance;
        public static event Action<Player> PlayerLeftOnLinkedInstance;
        public static event Action<Server> ServerConnectedToMaster;
        public static event Action<Server> ServerDisconnectedFromMaster;
        public static event Action RequestNodesRestart;
        public static event Action RequestClearPassword;
        public static event Action CannotConnect;

        public Node(ServerID serverID, string masterIP, int masterPort)
        {
            // The static core state must be set before the connect task starts, because StartNode
            // and the send methods read ServersID.
            ServerSyncCore.ServerType = serverID.ServerType;
            ServerSyncCore.ServersID = serverID;

            // IPAddress.Parse throws on a malformed address here, in the constructor, before any
            // connect is attempted.
            MastersIP = IPAddress.Parse(masterIP);
            MastersPort = masterPort;
            ServerClientForSlave = Server;

            // The constructor returns without waiting, so the node may still be unconnected when
            // construction finishes.
            Task.Run(async () => await StartNode(masterIP, masterPort));
        }



        public Task StartNode(string IP, int PORT)
        {
            
            // Called only from the constructor. Reconnects go through ConnectToMaster directly, so
            // these handlers are attached once per Node.
            if (ServersID.ServerType != PluginType.Master)
            {
                ServerSyncCore.LogMessage($"Starting client in {ServerType} mode ");
                Patches.PlayerJoinedPatch.OnPlayerJoined += SendPlayerJoined;
                Patches.PlayerLeftPatch.OnPlayerLeft += SendPlayerLeft;
                Patches.ChatRecievedPatch.OnChatEntry += SendChatEntry;
                Patches.PlayerBannedPatch.OnPlayerBanned += SendBannedPlayer;
            }

            return ConnectToMaster();
        }

        private Task ConnectToMaster()
        {
            Task t = Server.ConnectAsync(this.MastersIP, this.MastersPort);

            try
            {
                // Blocks until the connect finishes. On failure, CannotConnect is raised, no
                // receive thread is started, and the returned task is already complete.
                t.Wait();
            } catch (Exception)
            {
                CannotConnect?.Invoke();
                return Task.CompletedTask;
            }
            
            password = ServerSyncCore.Sha256_hash(ServerSyncCore.ServersID.Password);
            // The client is passed as the thread argument, while the plugin type is read from
            // ServersID when the thread starts.
            ClientThread = new Thread(new ParameterizedThreadStart(o => ReceiveData((TcpClient)o, ServerSyncCore.ServersID.ServerType)));
            ClientThread.Start(Server);
            
            return Task.CompletedTask;
        }

        public void SendPlayerJoined(Patches.PlayerJoinedPatch.PlayerJoinedEventArgs player)
        {
            WriteMessage(Server, new Message()
            {
                MessageType = MessageType.PlayerJoined,
                PlayerObject = new Player
                {
                    SteamID = player.SteamID,
                    Name = player.PlayerName,
                    InstanceName = player.InstanceName
                },
            });
        }

        public void SendPlayerLeft(Patches.PlayerLeftPatch.PlayerLeftEventArgs player)
        {
            WriteMessage(Server, new Message()
            {
                MessageType = MessageType.PlayerLeft,
                PlayerObject = new Player
                {
                    SteamID = player.SteamID,
                    Name = player.PlayerName,
                    InstanceName = player.InstanceName
                },
            });
        }

        public void SendChatEntry(Patches.ChatRecievedPatch.ChatEventArgs chat)
        {
            // When network broadcast is off, chat is dropped here without sending anything.
            if (!ServerSyncCore.BroadcastChatToNetwork) return;
            WriteMessage(Server, new Message()
            {
                MessageType = MessageType.ChatMessage,
                ChatMsg = new ChatMsg
                {
                    SteamID = chat.SteamID,
                    PlayerName = chat.PlayerName,
                    Text = chat.Text,
                    Instance = ServerSyncCore.ServersID.FriendlyName
                },
                ID = ServersID
            });
        }

        public void SendBannedPlayer(Patches.PlayerBannedPatch.PlayerBannedEventArgs bannedPlayer)
        {
            // Only the Steam ID is filled in; the receiving side's UpdateBannedPlayers needs
            // nothing more.
            WriteMessage(Server, new Message { MessageType = MessageType.PlayerBanned, PlayerObject = new Player() { SteamID = bannedPlayer.SteamID } });
        }

        public void ReceiveData(TcpClient client, PluginType pluginType)
        {
            NetworkStream stream = client.GetStream();
            try
            {
                // One message at a time off the stream: a read may hold several, and the end of the stream throws
                while (true)
                {
                    // Each call reads exactly one serialized Message from the stream. When the
                    // connection closes or the data is bad, the call throws and ends the loop.
                    Message Response = (Message)new BinaryFormatter().Deserialize(stream);
                    this.ProcessReceivedDataForPlugin(Response);
                }
            }
            catch (Exception e) 
            {
                // The client is closed before MasterDisconnected is raised with the exception
                // text, so handlers see a dead connection.
                client.Close();
                MasterDisconnected?.Invoke(e.ToString());
            }
        }

        public void ProcessReceivedDataForPlugin(Message Response)
        {
            switch (Response.MessageType)
            {
                case MessageType.IdentificationRequest:
                    // The reply sets only ID, leaving MessageType at its default value.
                    WriteMessage(Server, new Message { ID = ServersID });
                    break;
                case MessageType.AuthenticationRequest:
                    try
                    {
                        ServerSyncCore.LogMessage("Server Requested password!");
                        // Sends the hash stored at connect time, not the plain password.
                        WriteMessage(Server, new Message { MessageType = MessageType.AuthenticationResponse, Password = password, ID = ServersID, Server = ServersID.Server } );
                        ServerSyncCore.LogMessage("Password sent!");
                    }
                    catch (Exception e)
                    {
                        ServerSyncCore.LogMessage(e.ToString());
                    }
                    break;

                case MessageType.AuthenticationApproval:
                    MasterConnected?.Invoke();
                    // Approval may also ask the node to clear its stored password, which is
                    // signalled through RequestClearPassword.
                    if (Response.ClearPasswordFlag) RequestClearPassword?.Invoke();
                    ServerSyncCore.LogMessage("Authenticated!");
                    break;

                case MessageType.AuthenticationDenial:
                    ServerSyncCore.LogMessage("Authentication failed... Please input the correct password and restart your instance...");
                    break;

                case MessageType.Ping:
                    // Pings are answered by echoing a bare Ping message back.
                    WriteMessage(Server, new Message { MessageType = MessageType.Ping });
                    break;

                case MessageType.ChatMessage:
                    LogMessage(Response.ChatMsg.PlayerName + " (" + Response.ChatMsg.Instance + "): " + Response.ChatMsg.Text);
                    // Every chat message is logged. It is shown in game only on a non-master with
                    // linked chat processing enabled.
                    if (ServerType != PluginType.Master && ProcessLinkedChat)
                    {
                        SendIngameChat(Response);
                    }
                    break;

                case MessageType.PlayerJoined:
                    PlayerConnectedOnLinkedInstance?.Invoke(Response.PlayerObject);
                    break;

                case MessageType.PlayerLeft:
                    PlayerLeftOnLinkedInstance?.Invoke(Response.PlayerObject);
                    break;

                case MessageType.PlayerBanned:
                    // Bans are applied only on non-master instances.
                    if (ServerType != PluginType.Master)
                    {
                        UpdateBannedPlayers(Response);
                    }

                    break;

                case MessageType.RestartRequest:
                    if (ServerType != PluginType.Master)
                    {
                        RequestNodesRestart?.Invoke();
                    }
                    break;

                case MessageType.ServerConnectedNotification:
                    ServerConnectedToMaster?.Invoke(Response.Server);
                    break;

                case MessageType.ServerDisconnectedNotification:
                    ServerDisconnectedFromMaster?.Invoke(Response.Server);
                    break;
            }
        }

        public void AttemptMasterConnect()
        {
            // A fresh TcpClient is needed because the previous one was closed when the receive
            // loop ended. ConnectToMaster blocks on the connect, so its returned task is left
            // unused.
            Server = new TcpClient();
            ServerClientForSlave = Server;
            ConnectToMaster();
        }

        public void UpdateBannedPlayers(Message Response)
        {
            // Players already in the banned list are skipped, so a repeated ban message leaves the
            // list unchanged.
            if (!MyMultiplayer.Static.BannedClients.Contains(Response.PlayerObject.SteamID))
            {
                MyMultiplayer.Static.BanClient(Response.PlayerObject.SteamID, true);
            }
        }
    }
}
