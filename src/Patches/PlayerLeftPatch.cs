/*
 * Prefixes the disconnect handler to raise OnPlayerLeft with the sender's Steam ID and looked-up
 * name. Names that look like placeholders are filtered out. Unlike the join event, the instance
 * name is always the fixed text "N/A".
 */
using Sandbox.Engine.Multiplayer;
using System;

namespace ServerSync.Patches
{
    [PatchController.PatchingClass]
    public class PlayerLeftPatch : ServerSyncCore
    {
        public static event PlayerLeftEventHandler OnPlayerLeft;

        public delegate void PlayerLeftEventHandler(PlayerLeftEventArgs e);

        public class PlayerLeftEventArgs : EventArgs
        {
            public ulong SteamID { get; private set; }
            public string PlayerName { get; private set; }
            public string InstanceName { get; private set; }

            public PlayerLeftEventArgs(ulong steamID, string playerName, string instanceName)
            {
                SteamID = steamID;
                PlayerName = playerName;
                InstanceName = instanceName;
            }
        }

        [PatchController.PrefixMethod]
        [PatchController.TargetMethod(
            Type = typeof(MyMultiplayerBase), Method = "OnDisconnectedClient")]
        public static void PlayerDisconnected(ref MyControlDisconnectedMsg data,
                                              ulong sender)
        {
            try
            {
                string playerName = Utilities.GetPlayerName(sender);
                // A name is skipped only when it is both wrapped in brackets and contains "...".
                // For example, "[Foo...]" is skipped, while "[Foo]" and "Foo..." are both raised.
                if (!(playerName.StartsWith("[") && playerName.EndsWith("]")) || !playerName.Contains("..."))
                {
                    OnPlayerLeft?.Invoke(new PlayerLeftEventArgs(sender, playerName, "N/A"));
                }
            }
            catch (Exception e)
            {
                // Exceptions, including from the name lookup or subscribers, are logged and not
                // rethrown.
                LogMessage(e.ToString());
            }
        }
    }
}
