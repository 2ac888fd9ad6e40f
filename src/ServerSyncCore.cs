/*
 * Static state and helpers shared by both sides. It holds the chat flags, logging that picks
 * Torch's NLog logger or the game's log by ServerType, and SHA-256 hashing of passwords. It sends
 * a Message as BinaryFormatter bytes over a TcpClient. It also keeps a JSON accounts file in the
 * working folder, guarded by one lock. Accounts are read from disk on each call, so the file is
 * their only store, and every change rewrites the whole file.
 */
using Newtonsoft.Json;
using NLog;
using Sandbox.Engine.Multiplayer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using VRage.Utils;

namespace ServerSync
{
    public class ServerSyncCore
    {
        private const string AccountsFile = "ServerSyncAccounts.json";
        private static readonly object _accountsLock = new object();

        /// <summary>
        /// While this is left at NotSet, logging goes to the game's log; only Torch selects the
        /// NLog logger.
        /// </summary>
        public static PluginType ServerType;
        public static ServerID ServersID;
        public static bool ProcessLinkedChat;
        public static bool BroadcastChatToNetwork;
        public static TcpClient ServerClientForSlave;
        public static Thread ClientThread;
        public static readonly Logger TorchLog = LogManager.GetLogger("TorchLog");
        public static MyLog Log => MyLog.Default;

        public static void LogMessage(string message)
        {
            if (ServerType == PluginType.Torch)
            {
                TorchLog.Info(message);
            }
            else
            {
                Log.WriteLine(message);
            }
        }

        public static string Sha256_hash(string value)
        {
            using (var sha256 = SHA256.Create())
            {
                // Each hash byte becomes two lowercase hex digits, so the result is always 64
                // characters; for example, byte 0x0A gives "0a".
                return string.Concat(sha256.ComputeHash(Encoding.UTF8.GetBytes(value)).Select(b => b.ToString("x2")));
            }
        }

        public static void WriteMessage(TcpClient client, Message message)
        {
            try
            {
                using (var stream = new MemoryStream())
                {
                    new BinaryFormatter().Serialize(stream, message);
                    // GetBuffer can be longer than the data written, so Length bounds the write.
                    // No length prefix is sent: the reader relies on BinaryFormatter.Deserialize
                    // taking exactly one object from the stream, as Peer in the tests does.
                    client.GetStream().Write(stream.GetBuffer(), 0, (int)stream.Length);
                }
            }
            catch (Exception e)
            {
                // Failures are only logged, so callers never learn that a send failed.
                LogMessage($"Could not send {message.MessageType}: {e.Message}");
            }
        }

        public static void SendIngameChat(Message message)
        {
            MyMultiplayer.Static.SendChatMessage(message.ChatMsg.Text, Sandbox.Game.Gui.ChatChannel.Global, 0, message.ChatMsg.PlayerName);
        }

        public static UserAccount GetAccount(string username)
        {
            lock (_accountsLock) return LoadAccounts().FirstOrDefault(a => a.Username == username);
        }

        public static void UpdateAccount(UserAccount account)
        {
            lock (_accountsLock)
            {
                var accounts = LoadAccounts();
                accounts.RemoveAll(a => a.Username == account.Username);
                accounts.Add(account);
                File.WriteAllText(AccountsFile, JsonConvert.SerializeObject(accounts, Formatting.Indented));
            }
        }

        public static bool TryAddUserAccess(UserAccount account, PermissionLevel permissionLevel)
        {
            lock (_accountsLock)
            {
                // lock is reentrant, so taking it again in GetAccount and UpdateAccount on this
                // thread does not block, and the check and the add stay one step. An existing
                // username returns false and leaves both the stored account and the given one
                // unchanged.
                if (GetAccount(account.Username) != null) return false;
                account.PermissionLevel = permissionLevel;
                UpdateAccount(account);
                return true;
            }
        }

        private static List<UserAccount> LoadAccounts()
        {
            return File.Exists(AccountsFile)
                ? JsonConvert.DeserializeObject<List<UserAccount>>(File.ReadAllText(AccountsFile))
                : new List<UserAccount>();
        }
    }
}
