/*
 * Runs a TCP hub that peer servers and clients connect to, checks each connection's credentials,
 * and then relays player joins, leaves and bans, chat, restart requests and server
 * connect/disconnect notices to every connected socket. The constructor starts the listener in the
 * background. For each accepted socket the accept loop stores it under a rising number, marks it
 * as pending, sends it an authentication request and starts a dedicated thread that reads messages
 * until the stream fails. Three static collections guarded by one lock hold the shared connection
 * state. Broadcasts iterate the socket table while holding that lock.
 */
using Sandbox.Engine.Multiplayer;
using ServerSync.Patches;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ServerSync.Services
{
  
    public class Master : ServerSyncCore
    {
        /// <summary>
        /// Static, so every Master instance in the process shares this lock and the three
        /// collections below it.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Keyed by the accept loop's counter, which starts at 1 and is never reused; the key is
        /// what each connection thread receives to find its socket.
        /// </summary>
        private static readonly Dictionary<int, System.Net.Sockets.TcpClient> list_clients = new Dictionary<int, System.Net.Sockets.TcpClient>();
        /// <summary>
        /// Filled from a socket's first AuthenticationResponse, before its credentials are checked;
        /// later responses on the same socket do not replace the entry.
        /// </summary>
        private static readonly Dictionary<System.Net.Sockets.TcpClient, ServerID> list_clients_ids = new Dictionary<System.Net.Sockets.TcpClient, ServerID>();
        /// <summary>
        /// Sockets that have been sent an AuthenticationRequest but not yet approved; the listener
        /// drops every other message type from them.
        /// </summary>
        private static List<System.Net.Sockets.TcpClient> PendingAuthentication = new List<System.Net.Sockets.TcpClient>();

        /// <summary>
        /// Holds the result of Sha256_hash on the constructor's password, and is compared as-is
        /// with the Password field that non-Torch peers send, so peers must send that same form.
        /// </summary>
        public static string ServerPassword;
        /// <summary>
        /// Because the fields are static, constructing a second Master replaces ServerPassword for
        /// all instances.
        /// </summary>
        public Master(ServerID serverID, string password, int port, UserAccount userAccount = null)
        {
            ServerPassword = Sha256_hash(password);
            ServersID = serverID;
            if (userAccount != null)
            {
                TryAddUserAccess(userAccount, PermissionLevel.Master);
            }
#pragma warning disable 4014
            Task.Run(async () => await StartMaster(port));
#pragma warning restore 4014
        }
        public Task StartMaster(int port)
        {
            // Connection counter used as the key into list_clients; it is incremented once per
            // accepted socket.
            var i = 1;
            LogMessage("Starting client listener!");
            // Each call subscribes these handlers again, so game-side events are forwarded once
            // per StartMaster call.
            ChatRecievedPatch.OnChatEntry += HandleChatMessage;
            PlayerJoinedPatch.OnPlayerJoined += HandlePlayerJoined;
            PlayerLeftPatch.OnPlayerLeft += HandlePlayerLeft;
            PlayerBannedPatch.OnPlayerBanned += HandlePlayerBanned;
            // IPAddress.Any accepts connections on every local interface at the given port.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, port);
            listener.Start();
            while (true)
            {
                // Blocks this thread until a peer connects.
                var Client = listener.AcceptTcpClient();
                // The socket must be in the table before the thread starts, because
                // HandleConnection looks it up by key rather than receiving it directly.
                lock (_lock) list_clients.Add(i, Client);
                Authenticate(Client);

                // One thread per connection; the key is passed as object because Thread's
                // parameterized start takes an object.
                System.Threading.Thread t = new System.Threading.Thread(HandleConnection);
                t.Start(i);
                i++;
            }
        }

        /// <summary>
        /// Connection thread body: runs the blocking message loop and, once it returns through
        /// denial or a stream error, tears the connection down.
        /// </summary>
        public void HandleConnection(object o)
        {
            int i = (int)o;
            System.Net.Sockets.TcpClient client;
            lock (_lock) client = list_clients[i];
            DedicatedMessageListener(client);
            CloseConnection(client, i);
        }
        /// <summary>
        /// Removes the socket from the table before broadcasting, so the disconnect notice reaches
        /// only the remaining connections.
        /// </summary>
        public void CloseConnection(System.Net.Sockets.TcpClient client, int id)
        {
            lock (_lock) list_clients.Remove(id);
            bool identified = list_clients_ids.ContainsKey(client);
            if (identified)
            {
                BroadcastServerDisconnected(list_clients_ids[client].Server);
            }
            try
            {
                // Shutdown can throw SocketException when the peer has already dropped; that case
                // is ignored so Close and the cleanup below still run.
                client.Client.Shutdown(System.Net.Sockets.SocketShutdown.Both);
            }
            catch (System.Net.Sockets.SocketException)
            {
            }
            client.Close();
            // Reads the identity before the removal below; unidentified sockets are logged by
            // their numeric key instead.
            LogMessage("Client " + (identified ? list_clients_ids[client].ID : id.ToString()) + " disconnected");
            lock (_lock)
            {
                list_clients_ids.Remove(client);
                PendingAuthentication.Remove(client);
            }
        }
        /// <summary>
        /// Reads and dispatches messages on one socket until deserialization or any handler throws,
        /// or until authentication is denied.
        /// </summary>
        public void DedicatedMessageListener(System.Net.Sockets.TcpClient client)
        {
            bool running = true;
            while (running)
            {
                try
                {
                    System.Net.Sockets.NetworkStream stream = client.GetStream();
                    // One message at a time off the stream: a read may hold several or a part of one, and the end of the stream throws
                    Message message = (Message)new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Deserialize(stream);
                    lock (_lock)
                    {
                        // Continue leaves the lock and moves on to read the next message, so
                        // pending sockets can only send an authentication response.
                        if (message.MessageType != MessageType.AuthenticationResponse && PendingAuthentication.Contains(client)) continue;
                    }
                    switch (message.MessageType)
                    {
                        case MessageType.AuthenticationResponse:
                            lock (_lock)
                            {
                                if (!list_clients_ids.Keys.Contains(client))
                                {
                                    list_clients_ids.Add(client, message.ID);
                                }
                            }
                            //We authenticate for user or if we are a server and the trusted servers dictionary has this servers id
                            if (message.ID.ServerType == PluginType.Torch && message.ID.User.Password != GetAccount(message.ID.User.Username).Password)
                            {
                                LogMessage("Incorrect user password");
                                WriteMessage(client, new Message() { MessageType = MessageType.AuthenticationDenial });
                                // Returning ends the loop, and HandleConnection then closes and
                                // deregisters the socket.
                                return;
                            }
                            else if (message.ID.ServerType != PluginType.Torch && ServerPassword != message.Password)
                            {
                                WriteMessage(client, new Message() { MessageType = MessageType.AuthenticationDenial });
                                return;
                            }
                            if (message.ID.ServerType != PluginType.Torch)
                            {
                                // The notice goes to every socket in the table, including the one
                                // that just authenticated.
                                BroadcastServerConnected(message.ID.Server);
                            }
                            var clear = false;
                            // For NotSet peers, ForcePasswordEntry is a Unix-seconds deadline. On
                            // the first login it is 0, and the local expiration stays 0 even after
                            // the account is updated, so the next check also passes and clear
                            // becomes true. If a later login finds a deadline still in the future,
                            // clear stays false. A passed deadline sets clear and pushes the
                            // deadline out seven days.
                            if (message.ID.ServerType == PluginType.NotSet)
                            {
                                var expiration = GetAccount(message.ID.User.Username).ForcePasswordEntry;
                                if (expiration == 0)
                                {
                                    var account = GetAccount(message.ID.User.Username);
                                    account.ForcePasswordEntry = DateTimeOffset.UtcNow.AddDays(7).ToUnixTimeSeconds();
                                    UpdateAccount(account);
                                }
                                var now = DateTimeOffset.UtcNow;
                                if (now.ToUnixTimeSeconds() > expiration)
                                {
                                    clear = true;
                                    var account = GetAccount(message.ID.User.Username);
                                    account.ForcePasswordEntry = DateTimeOffset.UtcNow.AddDays(7).ToUnixTimeSeconds();
                                    UpdateAccount(account);
                                }
                            }
                            // Only now does the listener accept other message types from this
                            // socket.
                            lock (_lock) PendingAuthentication.Remove(client);
                            LogMessage(list_clients_ids[client].ID + " Successfully connected and authenticated!");
                            WriteMessage(client, new Message() { MessageType = MessageType.AuthenticationApproval, ClearPasswordFlag = clear });
                            break;
                        case MessageType.PlayerJoined:
                            BroadcastPlayerJoined(message.PlayerObject);
                            break;
                        case MessageType.PlayerLeft:
                            BroadcastPlayerLeft(message.PlayerObject);
                            break;
                        case MessageType.PlayerBanned:
                            // The ban is applied on this server first, then announced to every
                            // socket, including the sender.
                            BanPlayer(message.PlayerObject.SteamID, true);
                            BroadcastPlayerBanned(message.PlayerObject);
                            break;
                        case MessageType.RestartRequest:
                            BroadcastRestartRequests(message.ServersToRestart);
                            break;
                        case MessageType.NewUserAccountRequest:
                            // The requester must match its stored password and hold Torch or
                            // Administrator permission. The new account receives whatever level it
                            // carries in the message. A failed check sends no reply.
                            if (message.User.Password == GetAccount(message.User.Username).Password && (GetAccount(message.User.Username).PermissionLevel == PermissionLevel.Torch || GetAccount(message.User.Username).PermissionLevel == PermissionLevel.Administrator))
                            {
                                TryAddUserAccess(message.AccountToAdd, message.AccountToAdd.PermissionLevel);
                            }
                            break;
                    }
                    // Chat is handled after the switch because it is not one of its cases.
                    if (message.MessageType == MessageType.ChatMessage)
                    {
                        if (ProcessLinkedChat)
                        {
                            // ProcessLinkedChat controls whether relayed chat is also shown in
                            // this server's game chat.
                            SendIngameChat(message);
                        }
                        // Passing the sender as the second argument excludes it and sends only to
                        // identified sockets, one per ID.
                        BroadcastChatMessage(new Message() { MessageType = MessageType.ChatMessage, ChatMsg = message.ChatMsg }, client);
                        LogMessage(message.ChatMsg.PlayerName + " (" + message.ChatMsg.Instance + "): " + message.ChatMsg.Text);
                    }
                }
                catch (Exception)
                {
                    // Any exception, including the end of the stream, stops the loop rather than
                    // being logged.
                    running = false;
                }
            }
        }

        /// <summary>
        /// Sends a Ping to every socket in the table, authenticated or not, while holding the lock.
        /// </summary>
        public void PingConnections()
        {
            lock (_lock)
            {
                foreach (System.Net.Sockets.TcpClient client in list_clients.Values)
                {
                    WriteMessage(client, new Message() { MessageType = MessageType.Ping });
                }
            }
        }

        public void BanPlayer(ulong steamID, bool ban = true)
        {
            //Would rather not couple the server and client without a dependency checker and there really is no reason to at this time
            MyMultiplayer.Static.BanClient(steamID, ban);
        }

        /// <summary>
        /// Local game chat is tagged with this server's FriendlyName as Instance and goes to every
        /// connection, since no sender is given. Exceptions are logged so the raising patch is not
        /// disturbed.
        /// </summary>
        public void HandleChatMessage(ChatRecievedPatch.ChatEventArgs chat)
        {
            try
            {
                if(!BroadcastChatToNetwork) return;
                BroadcastChatMessage(new Message() { MessageType = MessageType.ChatMessage, ChatMsg = new ChatMsg() { SteamID = chat.SteamID, PlayerName = chat.PlayerName, Text = chat.Text, Instance = ServersID.FriendlyName } });
            }
            catch (Exception e)
            {

                LogMessage(e.ToString());
            }
        }

        /// <summary>
        /// Like the other patch handlers, this copies the event data into a Player and broadcasts
        /// it, logging any exception.
        /// </summary>
        public void HandlePlayerJoined(PlayerJoinedPatch.PlayerJoinedEventArgs playerJoined)
        {
            try
            {
                BroadcastPlayerJoined(new Player() { SteamID = playerJoined.SteamID, Name = playerJoined.PlayerName, InstanceName = playerJoined.InstanceName });
            }
            catch (Exception e)
            {

                LogMessage(e.ToString());
            }

        }
        /// <summary>
        /// Only the SteamID is carried over for a ban.
        /// </summary>
        public void HandlePlayerBanned(PlayerBannedPatch.PlayerBannedEventArgs bannedPlayer)
        {
            try
            {
                BroadcastPlayerBanned(new Player() { SteamID = bannedPlayer.SteamID });
            }
            catch (Exception e)
            {

                LogMessage(e.ToString());
            }
        }
        public void HandlePlayerLeft(PlayerLeftPatch.PlayerLeftEventArgs playerLeft)
        {
            try
            {
                BroadcastPlayerLeft(new Player() { SteamID = playerLeft.SteamID, Name = playerLeft.PlayerName, InstanceName = playerLeft.InstanceName });
            }
            catch (Exception e)
            {

                LogMessage(e.ToString());
            }
        }

        /// <summary>
        /// A fresh Player is built for each recipient, and any exception from a write is logged
        /// after the loop has stopped.
        /// </summary>
        public void BroadcastPlayerJoined(Player playerJoined)
        {
            try
            {
                lock (_lock)
                {
                    foreach (System.Net.Sockets.TcpClient client in list_clients.Values)
                    {
                        WriteMessage(client, new Message() { MessageType = MessageType.PlayerJoined, PlayerObject = new Player() { SteamID = playerJoined.SteamID, Name = playerJoined.Name, InstanceName = playerJoined.InstanceName } });
                    }
                }
            }
            catch (Exception e)
            {
                LogMessage(e.ToString());
            }
        }
        /// <summary>
        /// Every socket in the table receives the ban, including sockets still pending
        /// authentication.
        /// </summary>
        public void BroadcastPlayerBanned(Player bannedPlayer, System.Net.Sockets.TcpClient client = null)
        {
            try
            {
                lock (_lock)
                {
                    foreach (System.Net.Sockets.TcpClient otherClient in list_clients.Values)
                    {
                        WriteMessage(otherClient, new Message() { MessageType = MessageType.PlayerBanned, PlayerObject = new Player() { SteamID = bannedPlayer.SteamID } });
                    }
                }
            }
            catch (Exception e)
            {
                LogMessage(e.ToString());
            }
        }
        public void BroadcastPlayerLeft(Player playerLeft)
        {
            try
            {
                lock (_lock)
                {
                    foreach (System.Net.Sockets.TcpClient client in list_clients.Values)
                    {
                        WriteMessage(client, new Message() { MessageType = MessageType.PlayerLeft, PlayerObject = new Player() { SteamID = playerLeft.SteamID, Name = playerLeft.Name, InstanceName = playerLeft.InstanceName } });
                    }
                }
            }
            catch (Exception e)
            {
                LogMessage(e.ToString());
            }
        }
        /// <summary>
        /// With no sender, every socket receives the message. With a sender, the sender itself and
        /// sockets with no recorded ID are skipped, and each ID string is sent to at most once. For
        /// example, if two other sockets both report ID "A", only the first one enumerated receives
        /// the message.
        /// </summary>
        public void BroadcastChatMessage(Message MessageObject, System.Net.Sockets.TcpClient sender = null)
        {
            if (sender == null)
            {
                lock (_lock)
                {
                    foreach (System.Net.Sockets.TcpClient client in list_clients.Values)
                    {
                        WriteMessage(client, MessageObject);
                    }
                }
            }
            else
            {
                lock (_lock)
                {
                    List<string> sentIds = new List<string>();
                    var otherClients = list_clients.Values.Where(client => client != sender);

                    foreach (System.Net.Sockets.TcpClient client in otherClients)
                    {
                        //A client that has not answered the authentication request has no id yet
                        if (!list_clients_ids.ContainsKey(client)) continue;
                        if (sentIds.Contains(list_clients_ids[client].ID) == false)
                        {
                            //Add the id so we weed out duplicates
                            sentIds.Add(list_clients_ids[client].ID);
                            WriteMessage(client, MessageObject);
                        }
                        
                    }
                }
            }
        }
        /// <summary>
        /// The restart list is forwarded unchanged to every socket.
        /// </summary>
        public void BroadcastRestartRequests(ServersToRestart serversToRestart)
        {
            lock (_lock)
            {
                foreach (System.Net.Sockets.TcpClient client in list_clients.Values)
                {
                    WriteMessage(client, new Message() { MessageType = MessageType.RestartRequest, ServersToRestart = serversToRestart });
                }
            }
        }
        /// <summary>
        /// Sent after a non-Torch peer is approved.
        /// </summary>
        public void BroadcastServerConnected(Server server)
        {
            lock (_lock)
            {
                foreach (System.Net.Sockets.TcpClient client in list_clients.Values)
                {
                    WriteMessage(client, new Message() { MessageType = MessageType.ServerConnectedNotification, Server = server });
                }
            }
        }
        /// <summary>
        /// Sent from CloseConnection for any socket that recorded an ID.
        /// </summary>
        public void BroadcastServerDisconnected(Server server)
        {
            lock (_lock)
            {
                foreach (System.Net.Sockets.TcpClient client in list_clients.Values)
                {
                    WriteMessage(client, new Message() { MessageType = MessageType.ServerDisconnectedNotification, Server = server });
                }
            }
        }
        /// <summary>
        /// Called on the accept thread before the socket's listener thread starts, so the socket is
        /// already marked pending when its first message is read; the Contains check keeps the list
        /// free of duplicates.
        /// </summary>
        private void Authenticate(System.Net.Sockets.TcpClient Client)
        {
            lock (_lock) if (!PendingAuthentication.Contains(Client)) PendingAuthentication.Add(Client);
            WriteMessage(Client, new Message() { MessageType = MessageType.AuthenticationRequest });
        }
        /// <summary>
        /// Picks the logger from the static ServerType: Torch uses TorchLog, Keen uses Log, and any
        /// other type writes nothing.
        /// </summary>
        static public void LogMessageSlave(string message)
        {
            switch (ServerType)
            {
                case PluginType.Torch:
                    TorchLog.Info(message);
                    break;
                case PluginType.Keen:
                    Log.WriteLine(message);
                    break;
            }
        }
    }
}
