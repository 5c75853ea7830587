// The host's console: one command a line drives the engine stand-in's frame loop, the player's input and the game's events.
using System;
using System.Globalization;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example;

/// <summary>
/// Turns each console line into one command on the level: the first word picks the action and the
/// rest are its arguments. The remote peer and the talker avatar stay in fields, so later commands
/// reuse them.
/// </summary>
public class Host
{
    public const string Help = "commands: frames N [ms] | press KEY[+KEY] | hold KEY | release KEY | aim YAW PITCH | pos X Y Z | vel X Y Z"
        + " | grab NAME | drop | spawngun | place NAME X Y Z | push NAME X Y Z | collider NAME SIZE | shop | currency N | buy NAME"
        + " | level | noise X Y Z [RADIUS] | enemies | flashlight on|off | room N | remote fire A|B X Y Z YAW | remote clear"
        + " | talker X Y Z | show TEXT | gui | destroy NAME";

    readonly Level _level;
    /// <summary>
    /// Made by the first 'room' command that finds more than one player; 'remote' refuses to run
    /// until then.
    /// </summary>
    RemotePeer _peer;
    PlayerAvatar _talker;

    public Host(Level level) { _level = level; }

    public void Execute(string line)
    {
        string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Blank lines and '#' lines return before the echo, so a script's notes never show in the
        // output.
        if (w.Length == 0 || w[0].StartsWith("#")) return;
        Console.WriteLine("> " + line.Trim());
        // Only parse failures, missing words and no-match lookups (ArgumentException, or
        // InvalidOperationException from First) are reported here with the help text; any other
        // exception leaves Execute.
        try { Run(w); }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException || e is InvalidOperationException)
        {
            Say($"could not do '{line.Trim()}': {e.Message}. {Help}");
        }
    }

    void Run(string[] w)
    {
        var pc = _level.Player;
        switch (w[0].ToLowerInvariant())
        {
            case "frames":
                // The optional third word is the step in milliseconds: 'frames 30 50' runs 30
                // steps of 0.05 s, and 'frames 30' runs 30 steps of 1/60 s.
                float dt = w.Length > 2 ? F(w[2]) / 1000f : 1f / 60f;
                for (int i = 0, n = int.Parse(w[1]); i < n; i++) EngineLoop.RunFrame(dt);
                break;
            case "press":
                // Every key of 'W+Space' is pressed before the one frame below runs.
                foreach (string key in w[1].Split('+')) Input.Press(Key(key));
                EngineLoop.RunFrame();
                break;
            case "hold": Input.Hold(Key(w[1])); break;
            case "release": Input.Release(Key(w[1])); break;
            // The rotations are set outright rather than added, so 'aim 90 0' faces +x whatever
            // the player faced before.
            case "aim":
                // Unity's angles: yaw about up, pitch positive looking down.
                pc.transform.rotation = Quaternion.Euler(0f, F(w[1]), 0f);
                pc.cameraGameObject.transform.localRotation = Quaternion.Euler(F(w[2]), 0f, 0f);
                break;
            // Sets the body directly and runs no frame. The player's collider spans 0 to 1.8 m
            // above its origin, so 'pos 0 0 0' stands on the floor's top.
            case "pos": pc.rb.position = V(w, 1); break;
            case "vel": pc.rb.velocity = V(w, 1); break;
            // Find takes the first grabbable whose name contains the word, ignoring case: 'grab
            // vase' picks 'Valuable Vase'.
            case "grab": PhysGrabber.instance.Grab(Find(w[1])); break;
            case "drop": PhysGrabber.instance.Release(); break;
            case "spawngun":
                // The gun appears 1.5 m ahead of the player's origin and 1 m up: at the origin
                // facing +z, that is (0, 1, 1.5).
                Items.SpawnItem(_level.PortalGun, pc.transform.position + pc.transform.forward * 1.5f + Vector3.up, Quaternion.identity);
                break;
            case "place": Find(w[1]).Teleport(V(w, 2), Quaternion.identity); break;
            case "push": Find(w[1]).rb.velocity = V(w, 2); break;
            case "collider":
                var extra = new GameObject(w[1] + " extra collider");
                extra.transform.SetParent(Find(w[1]).transform, false);
                extra.AddComponent<BoxCollider>().size = Vector3.one * F(w[2]);
                break;
            case "shop":
                ShopManager.instance.GetAllItemsFromStatsManager();
                Say("shop pool: " + string.Join(", ", ShopManager.instance.potentialItems.Select(i => i.itemName)));
                break;
            case "currency": ShopManager.instance.totalCurrency = int.Parse(w[1]); break;
            // Matches display names ignoring case and buys by the asset name, which Level also
            // uses as the dictionary key. Level leaves the Portal Gun out of that dictionary.
            case "buy": StatsManager.instance.ItemPurchase(StatsManager.instance.itemDictionary.Values.First(i => i.itemName.Contains(w[1], StringComparison.OrdinalIgnoreCase)).name); break;
            case "level": RunManager.instance.ChangeLevel(true, false); break;
            case "noise": EnemyDirector.instance.SetInvestigate(V(w, 1), w.Length > 4 ? F(w[4]) : 20f, false); break;
            case "enemies":
                foreach (var ev in Object.FindObjectsOfType<EnemyVision>())
                {
                    Say($"{ev.name} heard at: {string.Join(" ", ev.investigatePoints)}; saw: {string.Join(" ", ev.seenPlayers.Select(p => p != null ? p.name : "?").Distinct())}");
                    // Cleared after printing, so each 'enemies' reports only what came since the
                    // previous one.
                    ev.investigatePoints.Clear();
                    ev.seenPlayers.Clear();
                }
                break;
            // Only the exact word 'on' turns the light on; anything else turns it off.
            case "flashlight": FlashlightController.Instance.LightActive = w[1] == "on"; break;
            case "room":
                PhotonNetwork.SetRoom(int.Parse(w[1]));
                // The peer is made once, as actor 2. A later 'room' keeps it, and a one-player
                // room makes none.
                if (PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.PlayerCount > 1 && _peer == null)
                {
                    _peer = new RemotePeer(2);
                    _peer.Received += e => Say($"peer {_peer.ActorNumber} received {NetworkedEvent.All.FirstOrDefault(n => n.EventByteCode == e.Code)?.Name ?? e.Code.ToString()}: {Show(e.CustomData)}");
                    PhotonNetwork.AddPeer(_peer);
                }
                break;
            case "remote":
                if (_peer == null) throw new InvalidOperationException("no remote player: 'room 2' first");
                // Any second word but 'clear' fires. 'remote fire B 0 1 9.9 180' sends ["PGUN.v1",
                // 1, (0, 1, 9.9), yaw 180]; any portal word but 'B' sends 0, matching the byte
                // values of PortalId A and B.
                if (w[1] == "clear") _peer.RaiseEvent(NetworkedEvent.Find("PortalGunClear").EventByteCode, new object[] { "PGUN.v1" });
                else _peer.RaiseEvent(NetworkedEvent.Find("PortalGunFire").EventByteCode,
                    new object[] { "PGUN.v1", (byte)(w[2] == "B" ? 1 : 0), V(w, 3), Quaternion.Euler(0f, F(w[6]), 0f) });
                break;
            case "talker":
                if (_talker == null)
                {
                    _talker = new GameObject("Remote Player").AddComponent<PlayerAvatar>();
                    // 4410 mono samples at 44100 Hz make a 0.1 s clip, started once when the
                    // talker is built.
                    _talker.voiceSource.clip = AudioClip.Create("voice", 4410, 1, 44100, false);
                    _talker.voiceSource.Play();
                }
                _talker.transform.position = V(w, 1);
                break;
            case "show": ShowObjects(w[1]); break;
            // What the last frame's OnGUI drew (the crosshair in portal mode).
            case "gui": Say($"gui: {GUI.Drawn.Count} draw(s)" + string.Concat(GUI.Drawn.Select(d => $" | {d.rect} {d.color}"))); break;
            // Rejoins the remaining words, so 'destroy Wall North' works; unlike Find, the whole
            // name must match.
            case "destroy": Object.Destroy(GameObject.Find(string.Join(" ", w.Skip(1))) ?? throw new ArgumentException("no such object")); break;
            default: Say(Help); break;
        }
    }

    // Position, facing and state of each scene object whose name contains the text.
    static void ShowObjects(string text)
    {
        foreach (var t in Object.FindObjectsOfType<Transform>(true).Where(t => t.name.Contains(text, StringComparison.OrdinalIgnoreCase)).OrderBy(t => t.name))
        {
            string extra = "";
            var cam = t.GetComponent<Camera>();
            var light = t.GetComponent<Light>();
            var src = t.GetComponent<AudioSource>();
            if (cam != null) extra += $" cullingMask=0x{cam.cullingMask:X8} far={cam.farClipPlane:F1}";
            if (light != null) extra += $" light={light.type} enabled={light.enabled}";
            var col = t.GetComponent<Collider>();
            // Lists every collider that physics ignores against this one, with names deduplicated.
            var ignored = col == null ? Enumerable.Empty<string>() : Object.FindObjectsOfType<Collider>().Where(o => Physics.GetIgnoreCollision(col, o)).Select(o => o.name).Distinct();
            if (ignored.Any()) extra += " ignores=" + string.Join(",", ignored);
            if (src != null) extra += $" clip={(src.clip != null ? src.clip.name : "none")} volume={src.volume:F2}";
            // Found by type name and read by reflection from the non-public 'Gain' property, so
            // the host needs no reference to that type.
            foreach (var c in t.GetComponents<Component>().Where(c => c.GetType().Name == "PortalVoiceGain"))
                extra += $" gain={c.GetType().GetProperty("Gain", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(c):F2}";
            Say($"{t.name} pos={t.position} fwd={t.forward} active={t.gameObject.activeInHierarchy} layer={t.gameObject.layer}{extra}");
        }
    }

    static PhysGrabObject Find(string name) =>
        Object.FindObjectsOfType<PhysGrabObject>().FirstOrDefault(p => p.name.Contains(name, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException($"no grabbable object named '{name}'");

    /// <summary>
    /// Recurses into nested object arrays: "PGUN.v1" with byte 1 prints as [PGUN.v1, 1]. Other
    /// values use invariant culture.
    /// </summary>
    static string Show(object o) => o is object[] a ? "[" + string.Join(", ", a.Select(Show)) + "]" : Convert.ToString(o, CultureInfo.InvariantCulture);
    static KeyCode Key(string name) => Enum.Parse<KeyCode>(name, true);
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    /// <summary>
    /// Reads three words from index i; too few throws IndexOutOfRangeException, which Execute
    /// reports.
    /// </summary>
    static Vector3 V(string[] w, int i) => new Vector3(F(w[i]), F(w[i + 1]), F(w[i + 2]));
    static void Say(string text) => Console.WriteLine("[host] " + text);
}
