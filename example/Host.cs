// The host's part, as the game and its mod loader would play it: the plug-in is added to a
// GameObject, the game's content (its grappling hook item) goes into the base database, the asset
// manager starts, and a small level of box colliders holds the player and the item.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using WhiteKnuckleSwingHook;

public class Host
{
    /// <summary>
    /// Reads and writes ENT_Player's private vel field through a by-ref delegate; State calls it to
    /// print the player's velocity.
    /// </summary>
    static readonly AccessTools.FieldRef<ENT_Player, Vector3> Vel = AccessTools.FieldRefAccess<ENT_Player, Vector3>("vel");

    public ENT_Player Player;
    public Camera Camera;
    public HandItem_SwingHook Hand;
    public Item_Object WorldItem;
    /// <summary>
    /// Kept so callers can reach the level's pieces; this class only assigns them.
    /// </summary>
    public GameObject Beam, Wall, Crate;

    // The mod loader's part: BepInEx adds each plug-in to its manager object, once.
    public static void LoadPlugin()
    {
        // Any SwingHookPlugin already in the scene ends the call, so a second LoadPlugin adds no
        // second plug-in, whose Awake would bind settings, patch and make a RopeDrawer again.
        if (UnityEngine.Object.FindObjectsByType<SwingHookPlugin>(FindObjectsSortMode.None).Any()) { return; }
        new GameObject("BepInEx_Manager").AddComponent<SwingHookPlugin>();
    }

    public void Start()
    {
        // GiveItem needs a prefab named item_swinggrapple, which GameContent does not hold, so it
        // must come from a database in the manager's list. The plug-in is loaded and the base
        // database is set before the manager starts. BuildLevel runs before GiveItem because
        // GiveItem parents the hand to its Camera.
        LoadPlugin();
        CL_AssetManager.baseDatabase = GameContent();
        CL_AssetManager.InitializeAssetManager();
        BuildLevel();
        GiveItem();
    }

    // The game's own grappling hook item: world prefab and hand item, under an inactive holder.
    public static WKAssetDatabase GameContent()
    {
        var content = new GameObject("GameContent");
        // Inactive, so the objects under it sit out of play as templates; only the copies made by
        // Instantiate enter the level.
        content.SetActive(false);

        var hand = new GameObject("HandItem_GrapplingHook") { layer = 5 };
        hand.transform.SetParent(content.transform, false);
        hand.transform.localScale = Vector3.one * 2f;
        var grapple = hand.AddComponent<HandItem_GrapplingHook>();
        // Every layer bit is set except bit 2, so the hook may catch on any layer but layer 2.
        grapple.grappleMask = ~(1 << 2);
        grapple.grappleJumpForce = 6f;
        var audio = hand.AddComponent<UT_AudioClipHandler>();
        var group = new UT_AudioClipHandler.AudioGroup { name = "grapple" };
        // Four sets go into the one "grapple" group, each with a single clip named after it (e.g.
        // "latch" holds "grapple_latch"), played at volume 0.8 to 1 and pitch 0.9 to 1.1.
        foreach (string set in new[] { "prime", "latch", "latchhit", "letgo" }) {
            group.audioSets.Add(new UT_AudioClipHandler.AudioSet {
                name = set, clips = { new AudioClip { name = "grapple_" + set } },
                minVolume = 0.8f, maxVolume = 1f, minPitch = 0.9f, maxPitch = 1.1f });
        }
        audio.groups.Add(group);
        hand.AddComponent<ViewSway>().parameters.curve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1));
        var sprite = new GameObject("Item_Hands_Background_Sprite") { layer = 5 };
        sprite.transform.SetParent(hand.transform, false);
        sprite.transform.localPosition = new Vector3(0.3f, -0.2f, 0.5f);
        sprite.AddComponent<SpriteRenderer>().flipX = true;

        var world = new GameObject("Item_GrapplingHook");
        world.transform.SetParent(content.transform, false);
        var model = new GameObject("Model");
        model.transform.SetParent(world.transform, false);
        // The shader lists _MainTex, _Color and _Wiggle, so the material's HasProperty is true for
        // those three and false for any other.
        model.AddComponent<MeshRenderer>().sharedMaterial = new Material(new Shader("Game/Lit", "_MainTex", "_Color", "_Wiggle")) {
            name = "M_Item", mainTexture = new Texture2D(4, 4, TextureFormat.RGBA32, false) };
        world.AddComponent<Rigidbody>().mass = 3f;
        // handItemAsset points at the grapple component above, which is how the world item leads
        // to its hand item.
        world.AddComponent<Item_Object>().itemData = new Item {
            itemName = "Grappling Hook", prefabName = "Item_GrapplingHook", handItemAsset = grapple,
            pickupSounds = new List<AudioClip> { new AudioClip { name = "pickup" } }, worth = 5 };

        var db = ScriptableObject.CreateInstance<WKAssetDatabase>();
        db.id = "base";
        // Only the world prefab is listed; the hand item under the same holder is reached through
        // itemData.handItemAsset.
        db.itemPrefabs.Add(world);
        return db;
    }

    /// <summary>
    /// The collider keeps its default zero centre, so the box fills size around center; e.g. a
    /// height of 1 at y -0.5 spans y -1 to 0.
    /// </summary>
    static GameObject Box(string name, Vector3 center, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.position = center;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    // A floor, a high beam to latch onto, a wall whose corner the rope wraps round, a loose crate.
    public void BuildLevel()
    {
        Box("Floor", new Vector3(0, -0.5f, 0), new Vector3(60, 1, 60));
        // The beam spans y 11.8 to 12.2 at z 10, straight ahead of the player along +z.
        Beam = Box("Beam", new Vector3(0, 12, 10), new Vector3(20, 0.4f, 0.4f));
        // The wall rises from y 0 to 8 at z 6.8 to 7.2, between the player and the beam, so a rope
        // from the player to the beam crosses its top edge.
        Wall = Box("Wall", new Vector3(0, 4, 7), new Vector3(20, 8, 0.4f));
        // The crate stands on the floor from y 0 to 2, 4 units behind the player, and its
        // Rigidbody lets it be moved.
        Crate = Box("Crate", new Vector3(0, 1, -4), new Vector3(1, 2, 1));
        Crate.AddComponent<Rigidbody>().mass = 20f;

        var body = new GameObject("Player");
        // With the camera 0.7 above the body, the eye sits at y 1.6.
        body.transform.position = new Vector3(0, 0.9f, 0);
        body.AddComponent<CharacterController>();
        Player = body.AddComponent<ENT_Player>();
        var eye = new GameObject("Main Camera");
        eye.transform.SetParent(body.transform, false);
        eye.transform.localPosition = new Vector3(0, 0.7f, 0);
        Camera = eye.AddComponent<Camera>();
    }

    // As "spawnitem item_swinggrapple" would: the world item goes into the level and its hand item
    // into the player's hand, active.
    public void GiveItem()
    {
        // Names are compared in lower case, so any casing matches; First throws
        // InvalidOperationException when no prefab matches.
        GameObject prefab = CL_AssetManager.GetFullCombinedAssetDatabase().itemPrefabs
            .First(p => p.name.ToLower() == "item_swinggrapple");
        // Instantiating the component copies its whole GameObject and returns the copy's
        // Item_Object, which is set down just beside the player.
        WorldItem = UnityEngine.Object.Instantiate(prefab.GetComponent<Item_Object>());
        WorldItem.transform.position = new Vector3(1, 0.2f, 1);
        // The cast throws InvalidCastException unless the item's hand asset is a
        // HandItem_SwingHook.
        Hand = (HandItem_SwingHook)UnityEngine.Object.Instantiate(WorldItem.itemData.handItemAsset);
        // Passing false keeps the hand's local position, rotation and scale, so it sits relative
        // to the camera and turns with look.
        Hand.transform.SetParent(Camera.transform, false);
    }

    /// <summary>
    /// Each pass is one frame of the player loop, and an n of 0 or less runs none.
    /// </summary>
    public void Frames(int n) { for (int i = 0; i < n; i++) { PlayerLoop.RunFrame(); } }

    /// <summary>
    /// Invariant culture makes "0.5" read with a dot whatever the machine's locale.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// An iterator, so a command takes effect only when its result is enumerated, as Program's
    /// foreach does. Words split on whitespace, so a blank line yields nothing; a missing argument
    /// throws IndexOutOfRangeException and a bad number throws FormatException.
    /// </summary>
    public IEnumerable<string> Run(string line)
    {
        string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) { yield break; }
        switch (w[0]) {
            // Sets the camera's facing; e.g. look 0 1 1 aims up and toward the beam along +z.
            case "look": Camera.transform.forward = new Vector3(F(w[1]), F(w[2]), F(w[3])); break;
            case "use": Hand.Use(); break;
            case "release": Hand.StopUse(); break;
            case "move": Toggle("Move"); break;
            case "jump": Toggle("Jump"); break;
            case "sprint": Toggle("Sprint"); break;
            case "crouch": Toggle("Crouch"); break;
            // Only the hand component is switched off; StopUse is not called.
            case "disable": Hand.enabled = false; break;
            case "click":
                // The world item's ItemClickable is read through the game's Clickable interface,
                // and its three answers are printed on one line.
                Clickable c = WorldItem.GetComponent<ItemClickable>();
                yield return $"click {c.GetGameObject().name}: can interact {c.CanInteract(new Interaction())}, tags {string.Join(",", c.GetTagger().tags)}";
                break;
            case "frames":
                // Runs the frames first, then reports the state they left.
                Frames(int.Parse(w[1]));
                yield return State();
                break;
            default: yield return "unknown command: " + w[0]; break;
        }
    }

    // Held inputs: each command switches one on or off.
    static void Toggle(string input)
    {
        if (input == "Move") {
            // Move switches between standing still and full forward (0, 1), while a button flips
            // its Pressed; SetButton marks Down only in the frame it turns on.
            InputManager.SetVector(input, InputManager.GetVector(input).vector.magnitude > 0 ? Vector2.zero : new Vector2(0, 1));
        } else {
            InputManager.SetButton(input, !InputManager.GetButton(input).Pressed);
        }
        // Prints on when either the button or the vector is set. GetButton and GetVector create an
        // entry for a name they have not seen, so this check also makes a Move button and axes for
        // the buttons, all left off.
        Console.WriteLine($"{input} {(InputManager.GetButton(input).Pressed || InputManager.GetVector(input).vector.magnitude > 0 ? "on" : "off")}");
    }

    public string State()
    {
        // Once latched, wraps counts the rope's points less one (3 points give 2 wraps), and "to
        // pivot" is the distance from the player's rope end to Rope.Pivot. Otherwise it prints the
        // hook's place, its flight wraps and whether the rope is taut; Invariant keeps the decimal
        // points as dots.
        string rope = Rope.Active
            ? FormattableString.Invariant($"at {Rope.Anchor}, rope length {Rope.Length:F2}, points {Rope.Points.Count}, wraps {Rope.Points.Count - 1}, free {Rope.FreeLength:F2}, to pivot {Vector3.Distance(Rope.RopeEnd(Player), Rope.Pivot):F2}")
            : $"at {Hand.HookPosition}, flight wraps {Hand.FlightWraps.Count}, {(Hand.IsTaut ? "taut" : "slack")}";
        return $"hook {Hand.CurrentState} {rope}; " +
            $"player at {Player.transform.position} vel {Vel(Player)} grounded {Player.IsGrounded(false)}\n" + Drawing();
    }

    // What the plug-in's rope drawer shows: the rope line and the hook model.
    public static LineRenderer RopeLine => UnityEngine.Object.FindObjectsByType<RopeDrawer>(FindObjectsSortMode.None)[0]
        .GetComponentsInChildren<LineRenderer>(true).FirstOrDefault();
    /// <summary>
    /// Indexing [0] throws when no RopeDrawer exists. Without includeInactive only active mesh
    /// filters count, so a hook model switched off by SetActive(false) reads as hidden.
    /// </summary>
    public static bool HookShown => UnityEngine.Object.FindObjectsByType<RopeDrawer>(FindObjectsSortMode.None)[0]
        .GetComponentsInChildren<MeshFilter>().Any();

    static string Drawing()
    {
        LineRenderer line = RopeLine;
        // The middle point is at positionCount / 2, e.g. index 2 of 5 points; a disabled or
        // missing line prints no rope.
        string rope = line != null && line.enabled
            ? $"rope drawn {line.widthMultiplier} wide, {line.textureMode}, with {line.positionCount} points from {line.GetPosition(0)} through {line.GetPosition(line.positionCount / 2)} to {line.GetPosition(line.positionCount - 1)}"
            : "no rope drawn";
        return $"  {rope}, hook model {(HookShown ? "shown" : "hidden")}";
    }
}
