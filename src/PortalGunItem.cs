using System.Collections.Generic;
using UnityEngine;

namespace PortalRenderSpike;

/// <summary>
/// Tracks live Portal Gun instances.
/// </summary>
public class PortalGunItem : MonoBehaviour
    {
        // ── Live-instance tracking ───────────────────────────────────────────────
        /// <summary>All currently-active (OnEnable'd, not OnDisable'd) PortalGunItem instances.</summary>
        public static readonly HashSet<PortalGunItem> Active = new();

        /// <summary>
        /// Membership follows enabled state, so disabled or destroyed guns drop out of Active.
        /// </summary>
        private void OnEnable()  { Active.Add(this); }
        private void OnDisable() { Active.Remove(this); }
    }
