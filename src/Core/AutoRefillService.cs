/*
 * Holds the automatic refill loop and a registry of live containers. Tick is meant to be called
 * often but does real work only once per configured interval. On each pass it gathers smelters,
 * ovens and fireplaces around the local player into ports. It then walks them from a saved cursor
 * under fixed budgets and loads the first usable supply into each one. The registry is filled by a
 * Container Awake patch and pruned of destroyed containers whenever a snapshot is taken.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Ellavex.ManualStationPull.Core
{
    /// <summary>
    /// Periodically refills ore, coal and wood ports of owned stations around the local player.
    /// </summary>
    internal sealed class AutoRefillService
    {
        private static readonly string[] Coal = ["Coal"];
        private readonly ManualStationPullPlugin mod;
        /// <summary>
        /// Time of the next pass, in unscaled time, so the interval keeps running while time scale
        /// is changed.
        /// </summary>
        private float nextPass;
        /// <summary>
        /// Index into ports where the next pass resumes; it persists across passes.
        /// </summary>
        private int cursor;
        /// <summary>
        /// Both lists are reused and cleared on each pass, so a pass builds no new lists.
        /// </summary>
        private readonly List<Piece> pieces = new();
        private readonly List<StationPort> ports = new();

        internal AutoRefillService(ManualStationPullPlugin mod) => this.mod = mod;

        internal void Tick()
        {
            if (!mod.Settings.Enabled.Value || !mod.Settings.AutoRefill.Value || Time.unscaledTime < nextPass) return;
            // The next pass is scheduled before the player checks, so a pass skipped for death,
            // teleport, menu or an open picker still waits a full interval.
            nextPass = Time.unscaledTime + mod.Settings.AutoInterval.Value;
            var player = Player.m_localPlayer;
            if (!player || !ZNet.instance || !ZNetScene.instance || player.IsDead() || player.IsTeleporting() ||
                player.InIntro() || mod.SelectorUI.IsOpen || Menu.IsVisible()) return;
            pieces.Clear();
            ports.Clear();
            Piece.GetAllPiecesInRadius(player.transform.position, mod.Settings.RangeMeters.Value, pieces);
            foreach (var piece in pieces)
                if (piece.TryGetComponent(out Smelter smelter))
                {
                    // A smelter's ore switch is treated as a wood port when the supply service
                    // recognises one; otherwise it becomes an ore port. The fuel switch prefers
                    // coal and falls back to wood.
                    Add(mod.Supplies.WoodPort(smelter.m_addOreSwitch) ?? StationPort.ForOre(smelter));
                    Add(StationPort.ForCoal(smelter) ?? mod.Supplies.WoodPort(smelter.m_addWoodSwitch));
                }
                else if (piece.TryGetComponent(out CookingStation station))
                    Add(mod.Supplies.WoodPort(station.m_addFuelSwitch) ?? StationPort.ForCoal(station));
                else if (piece.TryGetComponent(out Fireplace fireplace))
                    Add(mod.Supplies.WoodPort(fireplace) ?? StationPort.ForCoal(fireplace));
            if (ports.Count == 0)
            {
                // With no ports in range the cursor resets, so the next pass in a new area starts
                // at the first port.
                cursor = 0;
                return;
            }
            // Resume where the last pass stopped, so a large base is covered
            // over several passes without exceeding the per-pass check budget.
            var checks = 0;
            var actions = 0;
            // At most 24 ports are checked, or fewer when fewer are present, and at most 8
            // successful loads are made per pass. With 30 ports, one pass checks 0 to 23, and the
            // next pass checks 24 to 29 and then 0 to 17.
            while (checks++ < Mathf.Min(24, ports.Count) && actions < 8)
            {
                cursor %= ports.Count;
                var target = ports[cursor++];
                // Ports are skipped when their network view is invalid or owned elsewhere, when
                // they are full, or when ward checks are enabled and the spot is warded.
                if (!target.View || !target.View.IsValid() || !target.View.IsOwner() ||
                    !target.HasRoom(target.Level(target.View.GetZDO())) ||
                    mod.Settings.RespectWards.Value &&
                    !PrivateArea.CheckAccess(target.Station.transform.position, 0f, false, false)) continue;
                IEnumerable<string>? ids;
                if (target.Port == StationPortKind.Coal) ids = Coal;
                else if (target.Port == StationPortKind.Ore)
                {
                    Smelter smelter = (Smelter)target.Station;
                    // Ore candidates follow the player's saved order for this smelter, with
                    // entries the smelter does not accept removed.
                    ids = mod.Selections.GetOrder(smelter, player).Where(id => mod.Stations.IsAcceptedInput(smelter, id));
                }
                else ids = mod.Supplies.Preferences.Read(player).Where(mod.Supplies.Preferences.IsWood);
                if (mod.Supplies.TryLoadFirst(target, player, ids, true)) actions++;
            }
        }

        private void Add(StationPort? target)
        {
            if (target != null) ports.Add(target);
        }
    }

    /// <summary>Container instances that actually initialized.</summary>
    internal static class ContainerRegistry
    {
        /// <summary>
        /// Destroyed Unity objects compare equal to null, which lets the set be pruned without
        /// tracking destruction.
        /// </summary>
        private static readonly HashSet<Container> Containers = new();
        internal static void Register(Container container)
        {
            if (container != null) Containers.Add(container);
        }
        /// <summary>
        /// Drops destroyed containers from the set and returns a separate list, so callers can
        /// iterate it while containers register.
        /// </summary>
        internal static List<Container> Snapshot()
        {
            Containers.RemoveWhere(c => c == null);
            return Containers.Where(c => c != null).ToList();
        }
        internal static void Clear() => Containers.Clear();
    }
}
