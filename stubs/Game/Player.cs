// Stand-in for the host game's player classes (not the game's code): PlayerController, PlayerAvatar, its local camera, CameraAim, Aim.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

// The local player's body: its Rigidbody and the camera object it looks through.
public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public Rigidbody rb;
    public GameObject cameraGameObject;

    void Awake() { instance = this; rb = GetComponent<Rigidbody>(); }

    // Picks up what the host added after this component.
    void Start()
    {
        if (rb == null) rb = GetComponent<Rigidbody>();
        if (cameraGameObject == null) { var c = GetComponentInChildren<Camera>(); if (c != null) cameraGameObject = c.gameObject; }
    }
}

// A player in the room. The local one (isLocal, set by the host) is PlayerAvatar.instance.
public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public bool isLocal;
    public PhotonView photonView;
    public PlayerLocalCamera localCamera;
    public AudioSource voiceSource; // the avatar's voice, on a child object "Voice"

    void Awake()
    {
        if (isLocal) instance = this;
        photonView = GetComponent<PhotonView>();
        if (photonView == null) photonView = gameObject.AddComponent<PhotonView>();
        var voice = new GameObject("Voice");
        voice.transform.SetParent(transform, false);
        voice.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        voiceSource = voice.AddComponent<AudioSource>();
    }

    void Start()
    {
        if (isLocal) instance = this;
        if (localCamera == null) localCamera = GetComponentInChildren<PlayerLocalCamera>();
    }

    // The avatar's per-frame work: keep hold of its voice.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (voiceSource == null) voiceSource = GetComponentInChildren<AudioSource>();
    }
}

// The avatar's camera; the host adds it to the player's camera object.
public class PlayerLocalCamera : MonoBehaviour
{
    public Transform GetOverrideTransform() => transform;
}

// Turns the local player's view.
public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;

    void Awake() { Instance = this; }

    // Yaw goes to the player's body, the full aim to the camera object.
    public void SetPlayerAim(Quaternion aim, bool instant)
    {
        var pc = PlayerController.instance;
        if (pc == null) { transform.rotation = aim; return; }
        pc.transform.rotation = Quaternion.Euler(0f, aim.eulerAngles.y, 0f);
        if (pc.cameraGameObject != null) pc.cameraGameObject.transform.rotation = aim;
    }
}

// The aim reticle's state: what was set this frame, else Default.
public class Aim : MonoBehaviour
{
    public enum State { Default, Cursor }
    public static Aim instance;
    State _state;
    int _frame = -1;

    public State state => _frame == Time.frameCount ? _state : State.Default;

    void Awake() { instance = this; }

    public void SetState(State s) { _state = s; _frame = Time.frameCount; }
}
