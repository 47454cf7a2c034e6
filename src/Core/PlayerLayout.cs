/*
 * Saves per-character selector preferences as strings in the player's m_customData: theme,
 * background opacity, and scale percent with window position. Readers fall back to defaults or
 * config values for a missing player, a missing key or unreadable text, and they clamp whatever
 * they read to valid ranges.
 */
using System.Globalization;
using UnityEngine;

namespace Ellavex.ManualStationPull.Core
{
    internal static class PlayerLayout
    {
        /// <summary>
        /// 100 percent scale equals this factor.
        /// </summary>
        internal const float ReferenceScale = 0.7f;
        private const string Key = "Ellavex.ManualStationPull.Layout.v1";
        private const string OpacityKey = "Ellavex.ManualStationPull.BackgroundOpacity.v1";
        private const string ThemeKey = "Ellavex.ManualStationPull.Theme.v1";

        internal static bool IsCompact(Player player)
        {
            // A missing or unknown value means the Classic theme.
            return player && player.m_customData.TryGetValue(ThemeKey, out var value) && value == "Compact";
        }

        internal static void WriteTheme(Player player, bool compact)
        {
            if (player) player.m_customData[ThemeKey] = compact ? "Compact" : "Classic";
        }

        /// <summary>
        /// Defaults to 100 and is clamped to 0–100.
        /// </summary>
        internal static int ReadOpacity(Player player)
        {
            if (!player || !player.m_customData.TryGetValue(OpacityKey, out var text)
                || !int.TryParse(text, out var value))
                return 100;
            return Mathf.Clamp(value, 0, 100);
        }

        internal static void WriteOpacity(Player player, int opacity)
        {
            if (player) player.m_customData[OpacityKey] = Mathf.Clamp(opacity, 0, 100).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The stored format is "percent|x|y", for example "85|0.25|0.6". Any malformed part keeps
        /// both config defaults; otherwise the percent is clamped to 40–150 and each axis to 0–1.
        /// </summary>
        internal static void Read(Player player, ModConfig settings, out int percent, out Vector2 position)
        {
            percent = settings.DefaultScalePercent.Value;
            position = settings.WindowPosition.Value;
            if (!player || !player.m_customData.TryGetValue(Key, out var text)) return;
            var parts = text.Split('|');
            if (parts.Length != 3 || !int.TryParse(parts[0], out var parsedPercent)
                || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                || float.IsNaN(x) || float.IsNaN(y)) return;
            percent = Mathf.Clamp(parsedPercent, 40, 150);
            position = new Vector2(Mathf.Clamp01(x), Mathf.Clamp01(y));
        }

        internal static void Write(Player player, int percent, Vector2 position)
        {
            if (!player) return;
            // Invariant round-trip formatting keeps the position exact and readable under any
            // system culture.
            player.m_customData[Key] = string.Format(CultureInfo.InvariantCulture,
                "{0}|{1:R}|{2:R}", percent, position.x, position.y);
        }
    }
}
