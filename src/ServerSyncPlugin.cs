/*
 * Starts one side of the link from its settings. It copies the two chat flags into ServerSyncCore
 * and patches the game. Then it builds a Master when ServerID.ServerType is Master, and a Node for
 * any other type, NotSet included.
 */
using Newtonsoft.Json;
using ServerSync.Services;
using System.IO;
using VRage.Plugins;

namespace ServerSync
{
    // The game's server loads this plugin, and Init reads ServerSync.json from the working folder.
    public class ServerSyncPlugin : IPlugin
    {
        public class Settings
        {
            public ServerID ServerID;
            public string MasterIP;
            public int MasterPort;
            public bool ProcessLinkedChat;
            public bool BroadcastChatToNetwork;
        }

        // Kept so that the host can call Master.PingConnections and Node.AttemptMasterConnect
        public Master Master { get; private set; }
        public Node Node { get; private set; }

        public void Init(object gameInstance)
        {
            // A missing file throws here, and settings without a ServerID throw at the type check
            // below.
            var settings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText("ServerSync.json"));
            ServerSyncCore.ProcessLinkedChat = settings.ProcessLinkedChat;
            ServerSyncCore.BroadcastChatToNetwork = settings.BroadcastChatToNetwork;
            PatchController.ApplyPatches();
            if (settings.ServerID.ServerType == PluginType.Master)
            {
                // The master takes its password and owner account from ServerID; MasterIP is used
                // only by a Node.
                Master = new Master(settings.ServerID, settings.ServerID.Password, settings.MasterPort, settings.ServerID.User);
            }
            else
            {
                Node = new Node(settings.ServerID, settings.MasterIP, settings.MasterPort);
            }
        }

        public void Update()
        {
        }

        public void Dispose()
        {
        }
    }
}
