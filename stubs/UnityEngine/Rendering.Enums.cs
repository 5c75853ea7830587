// Stand-in for the Unity engine (UnityEngine.Rendering): the rendering enums. Not the real engine.
namespace UnityEngine.Rendering;

public enum AmbientMode { Skybox = 0, Flat = 3 }
public enum ShadowCastingMode { Off = 0, On = 1, ShadowsOnly = 3 }
