/*
 * Carries one stocked input choice for a station, pairing its prefab with the shared name that
 * station checks index by, its display name, icon and source drop. It also holds the carried,
 * nearby and total stock counts that decide whether the choice is available.
 */
using UnityEngine;
using BepInEx.Configuration;

namespace Ellavex.ManualStationPull.Models
{
    /// <summary>One per distinct held input, with its stock carried and nearby.</summary>
    internal sealed class InputCandidate
    {
        internal string PrefabName = null!;
        /// <summary>m_shared.m_name — what every vanilla station check indexes by.</summary>
        internal string SharedName = null!;
        internal string DisplayName = null!;
        internal Sprite? Icon;
        internal int Carried;
        internal int Nearby;
        /// <summary>
        /// Available reads only this value; Carried and Nearby are not summed here.
        /// </summary>
        internal int Total;
        internal ItemDrop SourceDrop = null!;
        /// <summary>
        /// A candidate with zero total stock is filtered out before priorities are tried when ore
        /// is added.
        /// </summary>
        internal bool Available => Total > 0;
    }
}
