/*
 * Keeps each character's ore order for each smelter in the player's m_customData. The key holds
 * the world UID and a station ID that the owning peer stamps into the station's ZDO. A stored
 * value is "+" for a ranked list or "=" for a single choice, followed by comma-joined prefab
 * names. Read migrates older entries on first access: position-based keys move to the stamped key,
 * and entries from the TSV file at _path are copied in after a backup is made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Ellavex.ManualStationPull.Core
{
    internal sealed class SelectionStore
    {
        /// <summary>
        /// The ZDO string key that holds the stamped station ID.
        /// </summary>
        private const string Stamp = "Ellavex.ManualStationPull.StationID";
        private readonly string _path;
        private readonly Dictionary<string, string> _legacy = new Dictionary<string, string>(StringComparer.Ordinal);
        private bool _loaded;

        internal SelectionStore(string legacyPath = null)
        {
            _path = legacyPath ?? Path.Combine(BepInEx.Paths.ConfigPath, "Ellavex.ManualStationPull.selections.tsv");
        }

        /// <summary>
        /// The backup is made once; a copy error is ignored only if the backup exists anyway.
        /// </summary>
        internal static void BackupLegacy(string path)
        {
            var backup = path + ".pre-character-storage.bak";
            try { if (!File.Exists(backup)) File.Copy(path, backup); }
            catch (IOException) when (File.Exists(backup)) { }
        }

        /// <summary>
        /// locationKey is built from the world UID, the prefab and the position in centimetres: x
        /// 12.34 gives 1234. Only the owner writes a missing stamp, using the ZDO uid. A non-owner
        /// that sees no stamp falls back to the location key.
        /// </summary>
        private static string CharacterKey(Smelter station, out string locationKey, out string stamp)
        {
            var view = station.GetComponent<ZNetView>();
            var zdo = view.GetZDO();
            var position = zdo.GetPosition();
            var prefix = "Ellavex.ManualStationPull.Ore.v1." + ZNet.instance.GetWorldUID() + "/";
            locationKey = prefix + zdo.GetPrefab() + "/" + Mathf.RoundToInt(position.x * 100f)
                + "/" + Mathf.RoundToInt(position.y * 100f) + "/" + Mathf.RoundToInt(position.z * 100f);
            stamp = zdo.GetString(Stamp);
            if (stamp.Length == 0 && view.IsOwner())
            {
                stamp = zdo.m_uid.ToString();
                zdo.Set(Stamp, stamp);
            }
            return stamp.Length == 0 ? locationKey : prefix + "station/" + stamp;
        }

        /// <summary>
        /// Lookup order is the stamped key, then the location key, then the TSV entries. Each hit
        /// found under an older key is moved to the current key.
        /// </summary>
        private string Read(Smelter station, Player player)
        {
            if (!station || !player || !ZNet.instance || station.GetComponent<ZNetView>()?.GetZDO() == null) return null;
            var key = CharacterKey(station, out var oldKey, out var stamp);
            var data = player.m_customData;
            if (data.TryGetValue(key, out var selection)) return selection;
            if (key != oldKey && data.TryGetValue(oldKey, out selection)) { data[key] = selection; data.Remove(oldKey); return selection; }
            EnsureLoaded();
            if (_legacy.Count == 0) return null;
            // TSV keys look like "worldUID|playerID|zdo:id".
            var oldPrefix = ZNet.instance.GetWorldUID() + "|" + player.GetPlayerID() + "|zdo:";
            var oldStationKey = oldPrefix + (stamp.Length > 0 ? stamp : station.GetComponent<ZNetView>().GetZDO().m_uid.ToString());
            // A ranked "|ore-order-v1" entry wins over a plain one; "-" stands for an empty ranked
            // list.
            if (_legacy.TryGetValue(oldStationKey + "|ore-order-v1", out var order)) selection = "+" + (order == "-" ? "" : order);
            else if (_legacy.TryGetValue(oldStationKey, out var legacy)) selection = "=" + legacy;
            else return null;
            // The value is saved to the character only after the TSV file is backed up. If the
            // backup fails, the value is still returned, and the next read finds it in the file
            // again.
            try { BackupLegacy(_path); }
            catch (IOException e) { ManualStationPullPlugin.Log.LogWarning(e.Message); return selection; }
            catch (System.UnauthorizedAccessException e) { ManualStationPullPlugin.Log.LogWarning(e.Message); return selection; }
            return data[key] = selection;
        }

        internal bool TryGet(Smelter station, Player player, out string prefabName)
        {
            // Returns the top-ranked or single chosen prefab; an empty order gives false.
            prefabName = GetOrder(station, player).FirstOrDefault();
            return prefabName != null;
        }

        internal bool HasRankedOrder(Smelter station, Player player)
        {
            return Read(station, player)?.StartsWith("+", StringComparison.Ordinal) == true;
        }

        internal IReadOnlyList<string> GetOrder(Smelter station, Player player)
        {
            var text = Read(station, player);
            // The marker character is stripped, so a value of just "+" or "=" yields an empty
            // order.
            return text != null && text.Length > 1 ? text.Substring(1).Split(',') : Array.Empty<string>();
        }

        /// <summary>
        /// Moves the prefab to the front. Ranked "+A,B,C" with B becomes "+B,A,C", while an
        /// unranked value is replaced by "=B".
        /// </summary>
        internal bool Set(Smelter station, Player player, string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return false;
            var ranked = HasRankedOrder(station, player);
            var order = ranked ? GetOrder(station, player).ToList() : new List<string>();
            order.Remove(prefabName);
            order.Insert(0, prefabName);
            return Save(station, player, order, ranked);
        }
        internal bool SetOrder(Smelter station, Player player, List<string> order)
        {
            // Duplicates are removed and each name's first position is kept.
            return Save(station, player, order.Distinct(StringComparer.Ordinal), true);
        }

        private static bool Save(Smelter station, Player player, IEnumerable<string> order, bool ranked)
        {
            if (!station || !player || !ZNet.instance || station.GetComponent<ZNetView>()?.GetZDO() == null) return false;
            var key = CharacterKey(station, out _, out _);
            player.m_customData[key] = (ranked ? "+" : "=") + string.Join(",", order);
            return true;
        }

        /// <summary>
        /// Uses the ZDO uid when one exists and the Unity instance ID otherwise, so the key is
        /// never empty.
        /// </summary>
        internal static string StationCacheKey(Component smelter)
        {
            if (smelter == null) return "station:null";
            try
            {
                var zdo = (smelter.GetComponent<ZNetView>() ?? smelter.GetComponentInParent<ZNetView>())?.GetZDO();
                if (zdo != null) return "zdo:" + zdo.m_uid;
            }
            catch { }
            return "unity:" + smelter.GetInstanceID();
        }

        /// <summary>
        /// Runs at most once per successful load. Each line is split at its last tab, so keys may
        /// contain tabs. On an error, _loaded is reset so that a later read tries again, while
        /// entries already parsed stay in _legacy.
        /// </summary>
        private void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            if (!File.Exists(_path)) return;
            try
            {
                foreach (var line in File.ReadAllLines(_path))
                {
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                    var tab = line.LastIndexOf('\t');
                    if (tab > 0 && tab < line.Length - 1)
                    {
                        var key = line.Substring(0, tab);
                        var value = line.Substring(tab + 1);
                        _legacy[key] = value;
                    }
                }
            }
            catch (Exception e)
            {
                _loaded = false;
                ManualStationPullPlugin.Log?.LogWarning("Could not load selection store: " + e.Message);
            }
        }
    }
}
