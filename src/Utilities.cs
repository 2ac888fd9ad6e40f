/*
 * Gets a player's display name by Steam ID from the game's multiplayer session.
 */
using Sandbox.Engine.Multiplayer;

namespace ServerSync
{
    public static class Utilities
    {
        public static string GetPlayerName(ulong steamID)
        {
            return MyMultiplayer.Static.GetMemberName(steamID);
        }
    }
}
