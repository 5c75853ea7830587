using System;
using System.Collections.Generic;
using UnityEngine;

namespace PortalRenderSpike;

/// <summary>
/// One grab object carried by the traveller path (or a held item's hole): the portal it is
/// measured against, its crossing state, and what its hole turned off, kept so
/// CloseTravellerHole can undo exactly that.
/// </summary>
internal sealed class Traveller
{
    /// <summary>The portal whose plane the object is measured against; the swap moves it to the partner.</summary>
    public PortalLink Portal;
    /// <summary>Signed depth of the object's centre in front of <see cref="Portal"/> at the last step.</summary>
    public float PrevSideZ;
    /// <summary>Set once the centre was in front of the plane, so only a pass from the front swaps.</summary>
    public bool Armed;
    /// <summary>1 while the object is held through the pair (on the far side from its holder), else 0; each swap flips it.</summary>
    public int Parity;
    /// <summary>Until this time a parity-1 object counts as held through even before the grabber reports it held.</summary>
    public float HeldThroughGraceUntil;
    public bool HoleOpen;
    /// <summary>Set by OpenTravellerHole once the walls are ignored; an item may cross only then.</summary>
    public bool WallOpened;
    /// <summary>Starts far in the past so the first swap is never held back by the 0.1 s spacing.</summary>
    public float LastSwapTime = float.NegativeInfinity;
    /// <summary>The void-rescue warning is logged once per traveller.</summary>
    public bool VanishLogged;
    /// <summary>The walls, trim, rims and player colliders the hole made the object ignore.</summary>
    public readonly List<Collider> IgnoredEnv = new List<Collider>();
    /// <summary>The object's own colliders the hole applies to.</summary>
    public Collider[] HoleCols = Array.Empty<Collider>();
    /// <summary>The body whose depenetration speed the hole lowered.</summary>
    public Rigidbody Body;
    /// <summary>The saved depenetration speed; -1 while nothing is saved.</summary>
    public float PrevMaxDepen = -1f;
    /// <summary>The mesh-only copy drawn at the exit while the object straddles the plane.</summary>
    public GameObject RenderClone;
    /// <summary>Set when the object had nothing to copy, so the clone is not tried again.</summary>
    public bool RenderCloneFailed;
}
