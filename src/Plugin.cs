/*
 * Entry point for the plugin loader. Awake sets the shared log first, since the other code logs
 * through it, then binds settings, applies the assembly's Harmony patches and hooks the network
 * events.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace TargetDummy
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "TargetDummy";
        public const string Name = "TargetDummy";
        public const string Version = "1.0.0";

        internal static ManualLogSource Log { get; private set; }

        void Awake()
        {
            Log = Logger;
            Settings.Bind(Config);
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Net.Init();
            Log.LogInfo(Name + " " + Version + " loaded.");
        }
    }
}
