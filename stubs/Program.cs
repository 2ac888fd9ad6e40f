// A stand-in for the game's dedicated server program: it loads the plugin dll named on its command
// line, calls Init, and turns typed lines into the game's events:
//   join <steamid> <name> | leave <steamid> | chat <steamid> <text> | ban <steamid>
using System;
using System.Linq;
using System.Reflection;
using Sandbox.Engine.Multiplayer;
using Sandbox.Game.Gui;
using VRage.GameServices;
using VRage.Plugins;

namespace DedicatedServer
{
    public static class Program
    {
        private const string Commands = "join <steamid> <name> | leave <steamid> | chat <steamid> <text> | ban <steamid>";

        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: mono DedicatedServer.exe <plugin.dll>");
                return;
            }
            var pluginType = Assembly.LoadFrom(args[0]).GetTypes()
                .First(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            var plugin = (IPlugin)Activator.CreateInstance(pluginType);
            // The game passes its own game instance here; this passes null, which
            // ServerSyncPlugin.Init does not use.
            plugin.Init(null);
            var game = MyMultiplayer.Static;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words.Length < 2 || !ulong.TryParse(words[1], out var steamId))
                {
                    Console.WriteLine(Commands);
                    continue;
                }
                switch (words[0])
                {
                    case "join":
                        game.RaiseClientJoined(steamId, words.Length > 2 ? words[2] : steamId.ToString());
                        break;
                    case "leave":
                        var msg = new MyControlDisconnectedMsg();
                        game.OnDisconnectedClient(ref msg, steamId);
                        break;
                    case "chat":
                        game.RaiseChatMessageReceived(steamId, words.Length > 2 ? words[2] : "", ChatChannel.Global, 0);
                        break;
                    case "ban":
                        game.BanClient(steamId, true);
                        game.RaiseClientLeft(steamId, MyChatMemberStateChangeEnum.Banned);
                        break;
                    default:
                        Console.WriteLine(Commands);
                        break;
                }
                plugin.Update();
            }
            plugin.Dispose();
            Environment.Exit(0);
        }
    }
}
