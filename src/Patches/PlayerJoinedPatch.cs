/*
 * Prefixes the client-joined method to raise OnPlayerJoined for each joining user. The event
 * carries the user's Steam ID, the user name passed to the game, and this server's own address as
 * the instance name.
 */
using System;
using Sandbox.Engine.Multiplayer;

namespace ServerSync.Patches
{
    [PatchController.PatchingClass]
    public class PlayerJoinedPatch : ServerSyncCore
    {
        public static event PlayerJoinedEventHandler OnPlayerJoined;
        public delegate void PlayerJoinedEventHandler(PlayerJoinedEventArgs e);
        public class PlayerJoinedEventArgs : EventArgs
        {
            public ulong SteamID { get; private set; }
            public string PlayerName { get; private set; }
            public string InstanceName { get; private set; }

            public PlayerJoinedEventArgs(ulong steamID, string playerName, string instanceName)
            {
                SteamID = steamID;
                PlayerName = playerName;
                InstanceName = instanceName;
            }
        }

        [PatchController.PrefixMethod]
        [PatchController.TargetMethod(
            Type = typeof(MyMultiplayerBase), Method = "RaiseClientJoined")]

        public static void PlayerConnected(ulong changedUser, string userName)
        {
            try
            {
                // The instance name is formatted as "IP:port" from the dedicated server config,
                // read fresh on each join.
                OnPlayerJoined?.Invoke(new PlayerJoinedEventArgs(changedUser, userName,
                    $"{Sandbox.MySandboxGame.ConfigDedicated.IP}:{Sandbox.MySandboxGame.ConfigDedicated.ServerPort}"));
            }
            catch (Exception e)
            {
                // Errors are logged rather than rethrown, so a failing handler does not interrupt
                // the join.
                LogMessage(e.ToString());
            }
        }
    }
}
