/*
 * Types that travel between the linked servers. Each message on a connection is one Message, and
 * its MessageType decides which other fields the receiver reads: for example ChatMsg for
 * ChatMessage, and PlayerObject for joins, leaves and bans. Every class is [Serializable] because
 * messages are written with BinaryFormatter, which rejects any object in the graph whose type
 * lacks that attribute; UserAccount is also stored in the JSON accounts file.
 */
using System;

namespace ServerSync
{
    public enum PluginType
    {
        NotSet,
        Master,
        Torch,
        Keen
    }

    public enum PermissionLevel
    {
        // 0, the default, is none of these.
        Torch = 1,
        Administrator,
        Master
    }

    /// <summary>
    /// BinaryFormatter writes enum values as numbers, so both ends must agree on this order;
    /// inserting a member shifts every later value.
    /// </summary>
    public enum MessageType
    {
        IdentificationRequest,
        AuthenticationRequest,
        AuthenticationResponse,
        AuthenticationApproval,
        AuthenticationDenial,
        Ping,
        ChatMessage,
        PlayerJoined,
        PlayerLeft,
        PlayerBanned,
        RestartRequest,
        NewUserAccountRequest,
        ServerConnectedNotification,
        ServerDisconnectedNotification
    }

    [Serializable]
    public class Message
    {
        public MessageType MessageType;
        public ServerID ID;
        public string Password;
        public bool ClearPasswordFlag;
        public Player PlayerObject;
        public ServersToRestart ServersToRestart;
        public UserAccount User;
        public UserAccount AccountToAdd;
        public ChatMsg ChatMsg;
        public Server Server;
    }

    [Serializable]
    public class ServerID
    {
        public PluginType ServerType;
        public string ID;
        public string FriendlyName;
        public string Password;
        public UserAccount User;
        public Server Server;
    }

    [Serializable]
    public class UserAccount
    {
        public string Username;
        public string Password;
        public PermissionLevel PermissionLevel;
        public long ForcePasswordEntry;
    }

    [Serializable]
    public class Player
    {
        public ulong SteamID;
        public string Name;
        public string InstanceName;
    }

    [Serializable]
    public class ChatMsg
    {
        public ulong SteamID;
        public string PlayerName;
        public string Text;
        public string Instance;
    }

    [Serializable]
    public class Server
    {
    }

    [Serializable]
    public class ServersToRestart
    {
    }
}
