namespace PortalRenderSpike;

/// <summary>
/// Which end of the pair. A byte because it travels in the fire payload (BuildFirePayload).
/// Blue is the gun's name for A; declared after A, so logs print "A".
/// </summary>
public enum PortalId : byte
{
    A = 0,
    B = 1,
    Blue = A,
}
