using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using LethalClawMachine.Integration;

namespace LethalClawMachine
{
    /// <summary>
    /// Main entry point for LethalClawMachine mod.
    /// Registers configuration, initializes Harmony patches, and ties the Lucky Pipe luck integration.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("casinomaker.LethalCasino", BepInDependency.DependencyFlags.SoftDependency)] // Optional dependency!
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// This string is also the Harmony ID, and BepInEx names the config file after the GUID.
        /// Changing it leaves players' saved settings behind in the old file.
        /// </summary>
        public const string PluginGuid = "LethalClawMachine";
        public const string PluginName = "LethalClawMachine";
        public const string PluginVersion = "1.0.0";

        public static ManualLogSource Log { get; private set; }

        private static Harmony _harmony;

        private void Awake()
        {
            Log = Logger;

            // Bind all configurations
            ClawConfig.Bind(Config);

            // Initialize and run Harmony patches automatically via reflection
            _harmony = new Harmony(PluginGuid);
            // Config is bound before patching because the ClawConfig entries stay null until Bind
            // runs.
            _harmony.PatchAll(typeof(Plugin).Assembly);

            // Initialize Lucky Pipe Casino luck bridge cross-mod reader
            LethalCasinoBridge.EnsureInitialized();

            Log.LogInfo($"{PluginName} v{PluginVersion} loaded! 3 Claw Machines will spawn inside LethalCasino on Gordion.");
        }
    }
}
