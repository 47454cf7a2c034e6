/*
 * Binds every setting to the BepInEx config file once, in the constructor. Before binding, it
 * reads the raw file to migrate an old SelectorLayout Scale value into DefaultScalePercent, and it
 * makes one-time backup copies of the file. The migrated number is only the default given to Bind,
 * so a value already stored in the file still takes precedence. Other classes read these entries
 * through .Value at the moment they need them.
 */
using System;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace Ellavex.ManualStationPull.Core
{
    /// <summary>Kept so that old settings files still bind; choices are always saved per world.</summary>
    internal enum SelectionPersistenceMode { World }

    internal sealed class ModConfig
    {
        internal readonly ConfigEntry<bool> Enabled;
        /// <summary>
        /// Limited to 1–50 m. It is used both as the container search radius and as the ground coal
        /// search radius.
        /// </summary>
        internal readonly ConfigEntry<float> RangeMeters;
        /// <summary>
        /// This is how long a cached container list may be reused (0.05–2 s); access checks are not
        /// cached.
        /// </summary>
        internal readonly ConfigEntry<float> SpatialCacheSeconds;
        internal readonly ConfigEntry<KeyCode> SelectorModifier;
        internal readonly ConfigEntry<KeyCode> SelectorKey;
        internal readonly ConfigEntry<KeyCode> CloseSelectorKey;
        internal readonly ConfigEntry<bool> ShowHoverHint;
        internal readonly ConfigEntry<bool> PullKilnWood;
        internal readonly ConfigEntry<bool> ShowUnavailableInputs;
        internal readonly ConfigEntry<SelectionPersistenceMode> SelectionPersistence;
        internal readonly ConfigEntry<bool> RespectContainerAccess;
        internal readonly ConfigEntry<bool> RespectWards;
        internal readonly ConfigEntry<bool> SkipInUseContainers;
        internal readonly ConfigEntry<bool> RespectMultiUserChestIgnore;
        internal readonly ConfigEntry<bool> DebugLogging;
        /// <summary>
        /// Comma-separated, case-sensitive prefab IDs.
        /// </summary>
        internal readonly ConfigEntry<string> ExtraWoods;
        /// <summary>
        /// Percent of PlayerLayout.ReferenceScale, within 40–150.
        /// </summary>
        internal readonly ConfigEntry<int> DefaultScalePercent;
        /// <summary>
        /// Normalized screen position, where each axis runs from 0 to 1.
        /// </summary>
        internal readonly ConfigEntry<Vector2> WindowPosition;
        internal readonly ConfigEntry<bool> AutoRefill;
        internal readonly ConfigEntry<bool> AutoUseBackpack;
        internal readonly ConfigEntry<float> AutoInterval;

        internal ModConfig(ConfigFile config)
        {
            var configPath = config.ConfigFilePath;
            // Stays 100 unless a valid old Scale value is migrated below.
            var scalePercent = 100;
            if (File.Exists(configPath))
            {
                var section = "";
                string oldLayoutScale = null;
                var hasPercent = false;
                // Tracks the current [section] header, so that only keys inside [SelectorLayout]
                // are considered.
                foreach (var raw in File.ReadLines(configPath))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("["))
                    {
                        section = line;
                        continue;
                    }
                    if (section != "[SelectorLayout]") continue;
                    var split = line.IndexOf('=');
                    // Lines with no '=' or with an empty key (split at 0) are skipped.
                    if (split <= 0) continue;
                    var key = line.Substring(0, split).Trim();
                    if (key == "DefaultScalePercent") hasPercent = true;
                    if (key == "Scale") oldLayoutScale = line.Substring(split + 1).Trim();
                }
                // Migration happens only when an old Scale exists and DefaultScalePercent does
                // not, so it never overrides a percent already in the file.
                if (!hasPercent && oldLayoutScale != null)
                {
                    var backup = configPath + ".pre-personal-layout.bak";
                    if (!File.Exists(backup)) File.Copy(configPath, backup);
                    // The old value was an absolute scale in which 0.7 counts as 100 percent: 0.7
                    // gives 100, 0.5 gives 71, and 1.2 gives 171, which is clamped to 150. Text
                    // that does not parse, NaN or infinity leaves 100.
                    if (float.TryParse(oldLayoutScale, NumberStyles.Float, CultureInfo.InvariantCulture, out var migrated)
                        && !float.IsNaN(migrated) && !float.IsInfinity(migrated))
                        scalePercent = Mathf.Clamp(Mathf.RoundToInt(migrated * 100f / PlayerLayout.ReferenceScale), 40, 150);
                }
            }
            // A file that lacks a [SelectorLayout] section gets its own one-time backup. The check
            // runs before the Bind calls below, which can add that section.
            if (File.Exists(configPath) && !File.ReadAllText(configPath).Contains("[SelectorLayout]") && !File.Exists(configPath + ".pre-0.3.0.bak"))
                File.Copy(configPath, configPath + ".pre-0.3.0.bak");
            Enabled = config.Bind("General", "Enabled", true, "Enable Manual Station Pull.");
            RangeMeters = config.Bind("General", "RangeMeters", 20.0f,
                new ConfigDescription("Nearby-container search range in meters.", new AcceptableValueRange<float>(1f, 50f)));
            SpatialCacheSeconds = config.Bind("General", "SpatialCacheSeconds", 0.35f,
                new ConfigDescription("How long nearby-container spatial results are reused. Access checks still run on every interaction.",
                    new AcceptableValueRange<float>(0.05f, 2f)));
            SelectorModifier = config.Bind("Controls", "SelectorModifier", KeyCode.LeftAlt,
                "Modifier used with SelectorKey to open the ore selector while aiming at a furnace input. Set None for a single-key shortcut.");
            SelectorKey = config.Bind("Controls", "SelectorKey", KeyCode.F1,
                "Key used with SelectorModifier to open the ore selector while aiming at a furnace input.");
            CloseSelectorKey = config.Bind("Controls", "CloseSelectorKey", KeyCode.Escape, "Key used to close the selector.");
            ShowHoverHint = config.Bind("Controls", "ShowHoverHint", true, "Show current selection and selector shortcut in hover text.");
            PullKilnWood = config.Bind("Stations", "PullKilnWood", true,
                "Use your shared wood list at charcoal kilns. Disable to use the game's original kiln interaction.");
            ShowUnavailableInputs = config.Bind("Stations", "ShowUnavailableInputs", false,
                "Show station-compatible inputs with zero availability as disabled rows in the selector.");
            SelectionPersistence = config.Bind("Selection", "Persistence", SelectionPersistenceMode.World,
                "Legacy setting retained for older versions. New choices are saved with the character in each world.");
            RespectContainerAccess = config.Bind("Safety", "RespectContainerAccess", true,
                "Respect Container.CheckAccess(long). Recommended with SimpleAccessControl/private containers.");
            RespectWards = config.Bind("Safety", "RespectWards", true,
                "Ignore containers blocked by ward/private-area access.");
            SkipInUseContainers = config.Bind("Safety", "SkipInUseContainers", true,
                "Ignore containers currently being used by another interaction.");
            RespectMultiUserChestIgnore = config.Bind("Safety", "RespectMultiUserChestIgnore", true,
                "Ignore containers marked MUC_Ignore.");
            DebugLogging = config.Bind("Diagnostics", "DebugLogging", false, "Enable detailed diagnostic logging.");
            ExtraWoods = config.Bind("Wood", "AdditionalWoodPrefabs", "",
                "Comma-separated, case-sensitive prefab IDs of extra wood items to offer in the selector. Each starts protected.");
            // The migrated value only supplies the default for characters without a saved layout.
            DefaultScalePercent = config.Bind("SelectorLayout", "DefaultScalePercent", scalePercent,
                new ConfigDescription("Starting scale for characters without a saved layout. 100 percent equals the former 70 percent size.", new AcceptableValueRange<int>(40, 150)));
            WindowPosition = config.Bind("SelectorLayout", "Position", new Vector2(0.5f, 0.5f), "Selector position within the available screen area, from 0 to 1.");
            AutoRefill = config.Bind("Automation", "AutoRefill", false,
                "Top up nearby stations from accessible chests. Follow the wood and ore priorities. Smelters and blast furnaces use coal for fuel.");
            AutoUseBackpack = config.Bind("Automation", "UseBackpack", false, "Also allow automatic loading from the local player's backpack.");
            // Limited to 1–60 s between passes.
            AutoInterval = config.Bind("Automation", "IntervalSeconds", 3f,
                new ConfigDescription("Seconds between automatic refill passes.", new AcceptableValueRange<float>(1f, 60f)));
        }
    }
}
