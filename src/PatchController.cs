/*
 * Finds prefix methods by attribute and hooks them into the game with Harmony, so the game's
 * events reach the plugin. ServerSyncPlugin.Init calls ApplyPatches before it starts a master or
 * node.
 */
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;

namespace ServerSync
{
    public static class PatchController
    {
        [AttributeUsage(AttributeTargets.Class)]
        public class PatchingClass : Attribute
        {
        }

        [AttributeUsage(AttributeTargets.Method)]
        public class PrefixMethod : Attribute
        {
        }

        [AttributeUsage(AttributeTargets.Method)]
        public class TargetMethod : Attribute
        {
            public Type Type { get; set; }
            public string Method { get; set; }
        }

        // Patches every [PrefixMethod] of every [PatchingClass] in this plugin onto its [TargetMethod].
        public static void ApplyPatches()
        {
            // NodeTests removes these patches by this ID before it runs a second Init.
            var harmony = new Harmony("ServerSync");
            foreach (var patchingClass in typeof(PatchController).Assembly.GetTypes().Where(t => t.IsDefined(typeof(PatchingClass))))
            {
                // GetMethods lists public methods only, so a non-public prefix is never patched.
                foreach (var prefix in patchingClass.GetMethods().Where(m => m.IsDefined(typeof(PrefixMethod))))
                {
                    // A [PrefixMethod] without [TargetMethod] gives null here, and the next line
                    // then throws.
                    var target = prefix.GetCustomAttribute<TargetMethod>();
                    harmony.Patch(AccessTools.Method(target.Type, target.Method), prefix: new HarmonyMethod(prefix));
                }
            }
        }
    }
}
