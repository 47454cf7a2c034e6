/*
 * Serves as the plugin entry point: Awake builds the shared services once, with each one receiving
 * the ones it depends on, and the same instances are exposed through the properties below. Update
 * then ticks the selector window, the hotkey and auto-refill every frame, in that order. OnDestroy
 * reverses setup.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Ellavex.ManualStationPull.Core;
using Ellavex.ManualStationPull.UI;

namespace Ellavex.ManualStationPull
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("chazman.RunicCrafting", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class ManualStationPullPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "Ellavex.ManualStationPull";
        public const string PluginName = "Manual Station Pull";
        public const string PluginVersion = "0.3.1";

        private Harmony _harmony;
        private AutoRefillService autoRefill;
        /// <summary>
        /// Static access point, set in Awake and cleared in OnDestroy.
        /// </summary>
        internal static ManualStationPullPlugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }
        internal ModConfig Settings { get; private set; }
        internal ContainerScanner Scanner { get; private set; }
        internal SelectionStore Selections { get; private set; }
        internal StationInputService Stations { get; private set; }
        internal StationSupplies Supplies { get; private set; }
        internal SelectorHotkeyService SelectorHotkey { get; private set; }
        internal OreSelectorUI SelectorUI { get; private set; }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            Settings = new ModConfig(Config);
            Scanner = new ContainerScanner(Settings);
            Selections = new SelectionStore(null);
            // Must follow Settings, Scanner and Selections, since it takes all three.
            Stations = new StationInputService(Settings, Scanner, Selections);
            Supplies = new StationSupplies(Settings, Scanner);
            SelectorHotkey = new SelectorHotkeyService(Settings, Stations);
            SelectorUI = gameObject.AddComponent<OreSelectorUI>();
            // The component is created without arguments, so it is unusable until Initialize
            // supplies its services.
            SelectorUI.Initialize(Settings, Stations, Selections);
            // Receives the plugin itself, so it comes after every property it could read has been
            // assigned.
            autoRefill = new AutoRefillService(this);
            _harmony = new Harmony(PluginGuid);
            // Patches go in only after all services exist.
            _harmony.PatchAll();
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        private void Update()
        {
            SelectorUI?.Tick();
            SelectorHotkey?.Tick();
            autoRefill?.Tick();
        }

        private void OnDestroy()
        {
            SelectorUI?.Close();
            // Removes only the patches registered under this plugin's Harmony id.
            _harmony?.UnpatchAll(PluginGuid);
            ModText.Dispose();
            _harmony = null;
            Instance = null;
        }
    }
}
