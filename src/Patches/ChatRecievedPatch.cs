/*
 * Hooks the multiplayer chat-received method with a prefix so that player chat on the global or
 * faction channel is raised as the static OnChatEntry event before the game handles it. Messages
 * starting with "!" or "/" are dropped. For messages that pass, the sender's name is looked up
 * from the Steam ID, and subscribers get ID, name and text together in one ChatEventArgs.
 */
using Sandbox.Engine.Multiplayer;
using System;

namespace ServerSync.Patches
{
    [PatchController.PatchingClass]
    public class ChatRecievedPatch : ServerSyncCore
    {
        /// <summary>
        /// Static, so a handler attached once receives chat from every patched call. Nothing is
        /// raised when no handler is attached.
        /// </summary>
        public static event ChatEventHandler OnChatEntry;

        public delegate void ChatEventHandler(ChatEventArgs e);

        public class ChatEventArgs : EventArgs
        {
            public ulong SteamID { get; private set; }
            public string PlayerName { get; private set; }
            public string Text { get; private set; }

            public ChatEventArgs(ulong steamID, string playerName, string text)
            {
                SteamID = steamID;
                PlayerName = playerName;
                Text = text;
            }
        }

        [PatchController.PrefixMethod]
        [PatchController.TargetMethod(
            Type = typeof(MyMultiplayerBase), Method = "RaiseChatMessageReceived")]
        public static void ProcessChat(ulong steamUserID, string messageText,
                                       Sandbox.Game.Gui.ChatChannel channel,
                                       long targetId, string customAuthorName = null)
        {
            // Only send player messages to other instances, ignore SERVER messages, commands or any other channels than ChatChannel.Global or ChatChannel.Faction
            if (!steamUserID.ToString().StartsWith("7") || messageText.StartsWith("!") || messageText.StartsWith("/") || (channel != Sandbox.Game.Gui.ChatChannel.Global && channel != Sandbox.Game.Gui.ChatChannel.Faction)) return;
            // The name lookup runs only after the filter above passes, so rejected messages never
            // reach it.
            string playerName = Utilities.GetPlayerName(steamUserID);
            
            OnChatEntry?.Invoke(new ChatEventArgs(steamUserID, playerName, messageText));
        }
    }
}
