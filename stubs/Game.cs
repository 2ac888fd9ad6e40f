// A stand-in for the game's dedicated server, which can't be had: only the types and members that
// the plugin calls, doing what the game would in the plainest form. What the game would show
// (chat, bans, its log) is printed to the console.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Sandbox.Game.Gui;
using VRage.GameServices;

namespace Sandbox.Engine.Multiplayer
{
    public struct MyControlDisconnectedMsg
    {
    }

    public class MyMultiplayerBase
    {
        private readonly Dictionary<ulong, string> members = new Dictionary<ulong, string>();
        public readonly HashSet<ulong> BannedClients = new HashSet<ulong>();

        // The patched methods are not inlined, or Harmony's prefix would be skipped.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RaiseChatMessageReceived(ulong steamUserID, string messageText, ChatChannel channel,
                                             long targetId, string customAuthorName = null)
        {
            Console.WriteLine($"[{channel}] {customAuthorName ?? GetMemberName(steamUserID)}: {messageText}");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RaiseClientJoined(ulong changedUser, string userName)
        {
            lock (members) members[changedUser] = userName;
            Console.WriteLine($"{userName} ({changedUser}) joined");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RaiseClientLeft(ulong changedUser, MyChatMemberStateChangeEnum stateChange)
        {
            Console.WriteLine($"{GetMemberName(changedUser)} ({changedUser}) left: {stateChange}");
            lock (members) members.Remove(changedUser);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDisconnectedClient(ref MyControlDisconnectedMsg data, ulong sender)
        {
            Console.WriteLine($"{GetMemberName(sender)} ({sender}) disconnected");
            lock (members) members.Remove(sender);
        }

        public void BanClient(ulong userId, bool banned)
        {
            lock (BannedClients)
            {
                if (banned) BannedClients.Add(userId);
                else BannedClients.Remove(userId);
            }
            Console.WriteLine($"[ban] {userId} {(banned ? "banned" : "unbanned")}");
        }

        public string GetMemberName(ulong steamUserID)
        {
            lock (members) return members.TryGetValue(steamUserID, out var name) ? name : steamUserID.ToString();
        }

        public void SendChatMessage(string text, ChatChannel channel, long targetId = 0, string customAuthor = null)
        {
            Console.WriteLine($"[chat] {customAuthor ?? "Server"}: {text}");
        }
    }

    public static class MyMultiplayer
    {
        /// <summary>
        /// Created here as soon as the class is used; in the game this stays null until a
        /// multiplayer session is running.
        /// </summary>
        public static MyMultiplayerBase Static = new MyMultiplayerBase();
    }
}

namespace Sandbox.Game.Gui
{
    public enum ChatChannel { Global, Faction, Private }
}

namespace VRage.GameServices
{
    public enum MyChatMemberStateChangeEnum { Left, Banned }
}

namespace Sandbox
{
    public class MyConfigDedicated
    {
        public string IP = "0.0.0.0";
        public int ServerPort = 27016;
    }

    public static class MySandboxGame
    {
        public static MyConfigDedicated ConfigDedicated = new MyConfigDedicated();
    }
}

namespace VRage.Plugins
{
    public interface IPlugin : IDisposable
    {
        void Init(object gameInstance);
        void Update();
    }
}

namespace VRage.Utils
{
    public class MyLog
    {
        public static MyLog Default = new MyLog();

        public void WriteLine(string msg)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {msg}");
        }
    }
}
