/*
 * Finds the containers near a point that a player may pull from. GetEligibleContainers takes a
 * nearest-first candidate list, reused briefly per cache key and otherwise rebuilt from
 * ContainerRegistry.Snapshot. It then drops every container that fails the tombstone, in-use,
 * access, ward, ignore-flag or inventory checks. Only positions are cached, so the per-player
 * checks run on every call. Private game members are reached by reflection, and each static helper
 * returns false or null instead of throwing when a lookup or call fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.ManualStationPull.Core
{
    internal sealed class ContainerScanner
    {
        /// <summary>
        /// The reflected handles are resolved once and can be null if the member is not found;
        /// every use below checks for that before calling.
        /// </summary>
        private static readonly MethodInfo ContainerCheckAccess =
            AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) });

        private static readonly MethodInfo ContainerLoad =
            AccessTools.Method(typeof(Container), "Load");

        private static readonly FieldInfo ContainerNView =
            AccessTools.Field(typeof(Container), "m_nview");

        private readonly ModConfig _settings;
        /// <summary>
        /// Keys are compared ordinally; one entry is kept per caller key and it is replaced, never
        /// appended, on each rebuild.
        /// </summary>
        private readonly Dictionary<string, SpatialCacheEntry> _spatialCache =
            new Dictionary<string, SpatialCacheEntry>(StringComparer.Ordinal);

        private sealed class SpatialCacheEntry
        {
            internal Vector3 Origin;
            internal float CreatedAt;
            internal List<Container> Containers;
        }

        internal ContainerScanner(ModConfig settings) => _settings = settings;

        /// <summary>
        /// The result keeps the candidates' nearest-first order. The player is dereferenced only
        /// when RespectContainerAccess is on.
        /// </summary>
        internal List<Container> GetEligibleContainers(Vector3 origin, Player player, string cacheKey)
        {
            var candidates = GetSpatialCandidates(origin, cacheKey);
            var result = new List<Container>(candidates.Count);
            foreach (var container in candidates)
            {
                if (container == null) continue;
                if (container.transform == null) continue;
                // Containers under a TombStone are always skipped.
                if (container.GetComponentInParent<TombStone>() != null) continue;
                if (_settings.SkipInUseContainers.Value && container.IsInUse()) continue;
                if (_settings.RespectContainerAccess.Value && !CheckContainerAccess(container, player.GetPlayerID())) continue;
                // Only containers flagged m_checkGuardStone are tested against ward access at
                // their own position.
                if (_settings.RespectWards.Value && container.m_checkGuardStone && !PrivateArea.CheckAccess(container.transform.position, 0f, false, false)) continue;

                var view = GetContainerView(container);
                if (view == null || !view.IsValid() || view.GetZDO() == null) continue;
                // The MUC_Ignore flag is read from the container's ZDO, which the line above has
                // confirmed exists.
                if (_settings.RespectMultiUserChestIgnore.Value && view.GetZDO().GetBool("MUC_Ignore")) continue;
                // This can run Load on the container; a container still without an inventory
                // afterwards is left out.
                var inventory = GetLoadedInventory(container);
                if (inventory == null) continue;
                result.Add(container);
            }
            return result;
        }

        private List<Container> GetSpatialCandidates(Vector3 origin, string cacheKey)
        {
            // Callers with no key share one "global" slot.
            var key = string.IsNullOrEmpty(cacheKey) ? "global" : cacheKey;
            var now = Time.unscaledTime;
            SpatialCacheEntry cached;
            // Reuse needs both a young entry and an origin that moved at most 1 m (squared
            // distance ≤ 1). With the default 0.35 s, a second call 0.2 s later from 0.8 m away
            // (0.64) reuses the list.
            if (_spatialCache.TryGetValue(key, out cached)
                && now - cached.CreatedAt <= _settings.SpatialCacheSeconds.Value
                && (cached.Origin - origin).sqrMagnitude <= 1f)
            {
                // Containers destroyed since caching compare equal to null in Unity and are
                // dropped, and a new list is returned so callers never modify the cached one.
                return cached.Containers.Where(c => c != null).ToList();
            }

            // Squared distances avoid a square root: 20 m gives 400.
            var radiusSqr = _settings.RangeMeters.Value * _settings.RangeMeters.Value;

            var containers = ContainerRegistry.Snapshot()
                .Where(c => c != null && c.transform != null && (c.transform.position - origin).sqrMagnitude <= radiusSqr)
                .OrderBy(c => (c.transform.position - origin).sqrMagnitude)
                .ToList();

            _spatialCache[key] = new SpatialCacheEntry
            {
                Origin = origin,
                CreatedAt = now,
                Containers = containers
            };
            return containers;
        }

        internal static bool CheckContainerAccess(Container container, long playerId)
        {
            if (container == null || ContainerCheckAccess == null) return false;
            try
            {
                // Any exception, and any non-bool or false result, counts as denied access.
                var result = ContainerCheckAccess.Invoke(container, new object[] { playerId });
                return result is bool allowed && allowed;
            }
            catch { return false; }
        }

        /// <summary>
        /// Load runs only when the inventory is missing, and the inventory is read again after it.
        /// </summary>
        internal static Inventory GetLoadedInventory(Container container)
        {
            if (container == null) return null;
            try
            {
                var inventory = container.GetInventory();
                if (inventory != null) return inventory;
                ContainerLoad?.Invoke(container, null);
                return container.GetInventory();
            }
            catch { return null; }
        }

        /// <summary>
        /// The reflected m_nview field is tried first; the fallback searches the container and then
        /// its parents.
        /// </summary>
        internal static ZNetView GetContainerView(Container container)
        {
            if (container == null) return null;
            try
            {
                var viewField = ContainerNView?.GetValue(container) as ZNetView;
                if (viewField != null) return viewField;
            }
            catch { }
            return container.GetComponent<ZNetView>() ?? container.GetComponentInParent<ZNetView>();
        }

        internal static Inventory GetInventoryForWithdrawal(Container container, bool automatic)
        {
            var view = GetContainerView(container);
            if (view == null || !view.IsValid()) return null;
            // Automatic passes never take a container that another peer owns. Manual ones try to
            // claim it, and they give up if ownership did not transfer at once.
            if (automatic && view.HasOwner() && !view.IsOwner()) return null;
            if (!view.IsOwner()) view.ClaimOwnership();
            if (!view.IsOwner()) return null;
            // Load runs after ownership is held, so the returned inventory is the owned copy.
            ContainerLoad?.Invoke(container, null);
            return container.GetInventory();
        }
    }
}
