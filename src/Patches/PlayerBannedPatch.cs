/*
 * Prefixes the client-left method so that a departure whose state change is Banned is raised as
 * the static OnPlayerBanned event. The event carries the user's Steam ID and the state change.
 * Other state changes, such as an ordinary leave, return without raising anything.
 */
using Sandbox.Engine.Multiplayer;
using System;

namespace ServerSync.Patches
{
    [PatchController.PatchingClass]
    public class PlayerBannedPatch : ServerSyncCore
    {
        public static event PlayerBannedEventHandler OnPlayerBanned;

        public delegate void PlayerBannedEventHandler(PlayerBannedEventArgs e);

        public class PlayerBannedEventArgs : EventArgs
        {
            public ulong SteamID { get; private set; }
            public VRage.GameServices.MyChatMemberStateChangeEnum StateChange { get; private set; }

            public PlayerBannedEventArgs(ulong steamID, VRage.GameServices.MyChatMemberStateChangeEnum stateChange)
            {
                SteamID = steamID;
                StateChange = stateChange;
            }
        }

        [PatchController.PrefixMethod]
        [PatchController.TargetMethod(
            Type = typeof(MyMultiplayerBase), Method = "RaiseClientLeft")]
        public static void PlayerBanned(ulong changedUser,
            VRage.GameServices.MyChatMemberStateChangeEnum stateChange)
        {
            // Any exception, including one thrown by a subscriber, is swallowed without logging,
            // so it cannot escape into the patched method's call.
            try
            {
                if (stateChange == VRage.GameServices.MyChatMemberStateChangeEnum.Banned)
                {
                    OnPlayerBanned?.Invoke(new PlayerBannedEventArgs(changedUser, stateChange));
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
