// Stand-in for the game's own types: the asset manager and its databases, items, hand items, the
// player and input. Only what the plug-in calls, plus what the host uses to drive them (said so).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

public class WKAssetDatabase : ScriptableObject
{
    public string id;
    public List<GameObject> itemPrefabs = new List<GameObject>();
}

public static class CL_AssetManager
{
    public static WKAssetDatabase baseDatabase;
    internal static readonly Dictionary<string, WKAssetDatabase> databases = new Dictionary<string, WKAssetDatabase>();

    // The game loads its content here; in this stand-in the host sets baseDatabase beforehand.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitializeAssetManager() { }

    public static WKAssetDatabase GetFullCombinedAssetDatabase()
    {
        if (baseDatabase == null) { throw new InvalidOperationException("The base asset database is not loaded."); }
        var combined = ScriptableObject.CreateInstance<WKAssetDatabase>();
        combined.itemPrefabs.AddRange(baseDatabase.itemPrefabs);
        foreach (WKAssetDatabase db in databases.Values) { combined.itemPrefabs.AddRange(db.itemPrefabs); }
        return combined;
    }

    public static void AddNewDatabase(string id, WKAssetDatabase db) { databases.Add(id, db); }
}

public class Interaction { }

public interface Clickable
{
    bool CanInteract(Interaction info);
    ObjectTagger GetTagger();
    GameObject GetGameObject();
}

public class ObjectTagger : MonoBehaviour
{
    public List<string> tags = new List<string>();
}

public class Item_Data { }
public class ItemExecutionModule { }
public class Item_InteractionModule { }
public class Cosmetic_Item { }
public class SimpleModule { }

public class Item
{
    public enum UnlockType { Default, Unlockable }
    public class DataModuleSave { }

    public string itemName, prefabName, itemTag;
    public List<string> itemTags, data;
    public List<Item_Data> dataModules;
    public List<DataModuleSave> dataModuleSaves;
    public List<ItemExecutionModule> executionModules;
    public List<AudioClip> pickupSounds;
    public Item_Object itemAsset;
    public HandItem handItemAsset;
    public UnlockType unlockType;
    public float inventoryScale = 1f, lockboxScale = 1f, itemWeight = 1f;
    public bool pocketable, pouchable, allowCosmetics;
    public Vector3 upDirection = Vector3.up;
    public int interactType, customDropLayer, worth;
}

public class Item_Object : MonoBehaviour
{
    public Item itemData;
    public ObjectTagger tagger;
    public bool canPickup;
    public UnityEvent pickupEvent, onPlaceInInventory, onPlaceInWorld, onDrop;
}

public class HandItem : MonoBehaviour
{
    public bool canUseWhileHanging, useSprintViewSway;
    public List<Item_InteractionModule> interactionModules;
    public List<Cosmetic_Item> itemCosmetics;
    public List<string> useStats;
    public List<SimpleModule> simpleUseModules;
    public UnityEvent itemUseEvent, firstGrabEvent;

    public virtual void Use() { }
    public virtual void StopUse() { }
    public virtual void Update() { }
    public virtual void LateUpdate() { }
    public virtual bool AllowJump() { return true; }
}

public class HandItem_GrapplingHook : HandItem
{
    public LayerMask grappleMask = ~0;
    public float grappleJumpForce = 1f;
}

public class ViewSway : MonoBehaviour
{
    [Serializable]
    public class ViewSwayParameters
    {
        public float amount = 1f;
        public AnimationCurve curve = new AnimationCurve();
    }

    public float swaySpeed = 1f;
    public ViewSwayParameters parameters = new ViewSwayParameters();
}

public class UT_AudioClipHandler : MonoBehaviour
{
    [Serializable]
    public class AudioSet
    {
        public string name;
        public List<AudioClip> clips = new List<AudioClip>();
        public float minVolume = 1f, maxVolume = 1f, minPitch = 1f, maxPitch = 1f, spatialBlend;
    }

    [Serializable]
    public class AudioGroup
    {
        public string name;
        public List<AudioSet> audioSets = new List<AudioSet>();
    }

    public List<AudioGroup> groups = new List<AudioGroup>();
}

public static class AudioManager
{
    // Nothing is heard here; what would play is written to the console.
    public static void PlaySound(AudioClip clip, Vector3 position, float volume, float pitch, float spatialBlend, bool loop)
    {
        Console.WriteLine(FormattableString.Invariant($"[Sound] {clip.name} at {position} volume {volume:F2} pitch {pitch:F2}"));
    }
}

public class ENT_Player : MonoBehaviour
{
    static ENT_Player player;

    public bool noclip;
    public CharacterController cCon;
    public float gravity = 15f;
    Vector3 vel;
    float gravityMult = 1f;

    void Awake()
    {
        player = this;
        if (cCon == null) { cCon = GetComponent<CharacterController>(); }
    }

    public static ENT_Player GetPlayer() => player;
    public Vector3 GetPlayerUpVector() => transform.rotation * Vector3.up;
    public Vector3 GetPlayerGravityVector() => -GetPlayerUpVector();
    public bool IsGrounded(bool strict) => cCon.grounded;
    public void AddForce(Vector3 force, string source) { vel += force; }

    void FixedUpdate() { Movement(); }

    // Gravity into the velocity, then the controller moves by it; what a collider stopped is
    // taken out of the velocity.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Movement()
    {
        vel += GetPlayerGravityVector() * (gravity * gravityMult) * Time.fixedDeltaTime;
        Vector3 from = transform.position;
        cCon.Move(vel * Time.fixedDeltaTime);
        vel = (transform.position - from) / Time.fixedDeltaTime;
    }
}

public static class InputManager
{
    public class Axis { public Vector2 vector; }
    public class Button { public bool Pressed, Down; }

    static readonly Dictionary<string, Axis> axes = new Dictionary<string, Axis>();
    static readonly Dictionary<string, Button> buttons = new Dictionary<string, Button>();

    public static Axis GetVector(string name) => axes.TryGetValue(name, out Axis a) ? a : axes[name] = new Axis();
    public static Button GetButton(string name) => buttons.TryGetValue(name, out Button b) ? b : buttons[name] = new Button();

    // The host's part: what the player holds; Down lasts for the frame in which it was pressed.
    public static void SetVector(string name, Vector2 value) { GetVector(name).vector = value; }
    public static void SetButton(string name, bool pressed)
    {
        Button b = GetButton(name);
        b.Down = pressed && !b.Pressed;
        b.Pressed = pressed;
    }

    internal static void EndFrame() { foreach (Button b in buttons.Values) { b.Down = false; } }
}
