/*
 * Moves one piece of loose Coal from the ground into a smelter's coal port. It searches the item
 * layer around the station's wood switch and takes the nearest Coal drop that this peer owns and
 * can pick up. If only drops owned by other peers are in range, it asks to own the nearest one and
 * returns false, so a later call can use it. The hit buffer is static and shared, grows as needed,
 * and is cleared entry by entry after each scan.
 */
using System;
using UnityEngine;

namespace Ellavex.ManualStationPull.Core
{
    internal static class GroundCoal
    {
        private static readonly int ItemLayer = LayerMask.GetMask("item");
        /// <summary>
        /// The buffer starts at 32 entries and only ever doubles.
        /// </summary>
        private static Collider[] hits = new Collider[32];

        internal static bool TryRefuel(StationPort target, ModConfig settings)
        {
            if (target == null || target.Port != StationPortKind.Coal
                || !(target.Station is Smelter smelter)
                || target.View == null || !target.View.IsValid()
                || !target.View.IsOwner() || !target.HasRoom(target.Level(target.View.GetZDO())))
                return false;

            var origin = smelter.m_addWoodSwitch.transform.position;
            if (settings.RespectWards.Value && !PrivateArea.CheckAccess(origin, 0f, false, false)) return false;

            var range = settings.RangeMeters.Value;
            int count;
            // A full buffer may have cut off hits, so the size doubles and the query repeats until
            // fewer hits than slots come back: for example 32 hits become 64 slots.
            while ((count = Physics.OverlapSphereNonAlloc(origin, range, hits, ItemLayer)) == hits.Length)
                Array.Resize(ref hits, hits.Length * 2);
            ItemDrop local = null, remote = null;
            var bestLocal = range * range;
            var bestRemote = bestLocal;
            for (var i = 0; i < count; i++)
            {
                var rigidbody = hits[i].attachedRigidbody;
                // Each slot is cleared so that the shared buffer keeps no collider between calls.
                hits[i] = null;
                if (rigidbody == null || !rigidbody.TryGetComponent(out ItemDrop drop) || Utils.GetPrefabName(drop.gameObject) != "Coal") continue;
                var distance = (drop.transform.position - origin).sqrMagnitude;
                var dropView = drop.GetComponent<ZNetView>();
                // The sphere matches colliders that touch it, so the drop's own position is
                // checked against the range again.
                if (distance > range * range || dropView == null || !dropView.IsValid()) continue;
                if (settings.RespectWards.Value && !PrivateArea.CheckAccess(drop.transform.position, 0f, false, false)) continue;
                // Only drops this peer owns can be removed; the nearest drop owned by another peer
                // is remembered separately.
                if (dropView.IsOwner())
                {
                    if (distance <= bestLocal && drop.CanPickup(true))
                    {
                        bestLocal = distance;
                        local = drop;
                    }
                }
                else if (distance <= bestRemote)
                {
                    bestRemote = distance;
                    remote = drop;
                }
            }
            if (local == null)
            {
                if (remote != null) remote.RequestOwn();
                return false;
            }

            // The drop's item data is loaded before the stack size is read.
            local.Load();
            if (local.m_itemData.m_stack < 1) return false;

            var dropPosition = local.transform.position;
            // The item is cloned before RemoveOne, so the copy stays usable even if the drop is
            // consumed.
            var item = local.m_itemData.Clone();
            var before = target.Level(target.View.GetZDO());
            // Room is checked again just before removal, because the level may have changed since
            // the entry check.
            if (!target.HasRoom(before) || !local.RemoveOne()) return false;
            try { target.Add(item, "Coal"); }
            catch (Exception e)
            {
                // If Add threw and the level did not rise, the removed coal is dropped back where
                // it lay. The result is true only when the level rose anyway.
                if (!target.View.IsValid() || target.Level(target.View.GetZDO()) <= before)
                    ItemDrop.DropItem(item, 1, dropPosition, Quaternion.identity);
                ManualStationPullPlugin.Log.LogWarning("Ground coal transfer: " + e.Message);
                return target.View.IsValid() && target.Level(target.View.GetZDO()) > before;
            }
            return true;
        }
    }
}
