/*
 * Builds a spawnable swing-hook item once the game's asset manager has initialised. A Harmony
 * postfix calls TryRegister, which picks the game's own grappling hook from the combined item
 * prefabs as a template. Build copies that template's values and sounds into GameRefs and creates
 * an inactive, scene-persistent holder. It builds the hand item before the world prefab, because
 * the world item's data refers to it, and then registers the world prefab through a new asset
 * database. The holder is never activated in this code, so the objects under it act only as
 * templates and are not live in the scene.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace WhiteKnuckleSwingHook
{
    /// <summary>
    /// Grafts a custom, spawnable item into the game: a world prefab (the hook model with
    /// the game's own physics and pickup components), a hand item (with the custom
    /// behaviour), and an asset database that makes the game load it at startup.
    /// </summary>
    internal static class CustomItem
    {
        /// <summary>
        /// Name of the world prefab and of the item's prefabName; the log line suggests its
        /// lower-case form as the spawnitem argument.
        /// </summary>
        public const string PrefabName = "Item_SwingGrapple";
        /// <summary>
        /// Used as the database's name, its id and the key passed to AddNewDatabase.
        /// </summary>
        public const string DatabaseId = "(USER)_swinghook";

        /// <summary>
        /// Set once a template is found and before any asset is loaded, so a failed load or build
        /// is logged once and never retried.
        /// </summary>
        static bool registered;
        /// <summary>
        /// Inactive parent of the built hand and world objects, kept across scene loads.
        /// </summary>
        static GameObject holder;

        /// <summary>
        /// Runs TryRegister after every InitializeAssetManager call; once registration has started,
        /// later calls return at once.
        /// </summary>
        [HarmonyPatch(typeof(CL_AssetManager), "InitializeAssetManager")]
        static class InitPatch
        {
            static void Postfix() { TryRegister(); }
        }

        public static void TryRegister()
        {
            // Returns without setting the flag while the base database is missing, so a later call
            // can still register.
            if (registered || CL_AssetManager.baseDatabase == null) { return; }

            WKAssetDatabase db;
            // If the combined database can't be built yet, give up quietly and leave registration
            // to a later call.
            try { db = CL_AssetManager.GetFullCombinedAssetDatabase(); }
            catch { return; }

            // The template is the first prefab whose item data uses HandItem_GrapplingHook as its
            // hand asset; the null-conditional chain skips null prefabs and prefabs without
            // Item_Object.
            GameObject reference = db.itemPrefabs.FirstOrDefault(p =>
                p != null && p.GetComponent<Item_Object>()?.itemData?.handItemAsset is HandItem_GrapplingHook);
            if (reference == null) {
                SwingHookPlugin.Log.LogError("Couldn't find the game's grappling hook to read hand layout from.");
                return;
            }
            registered = true;

            try {
                // Load logs its own error and returns false when the model can't be read; no item
                // is built then.
                if (!HookAssets.Load()) { return; }
                Build(reference);
            } catch (Exception e) {
                SwingHookPlugin.Log.LogError("Failed to create the Grappling Hook item: " + e);
            }
        }

        static void Build(GameObject reference)
        {
            Item refData = reference.GetComponent<Item_Object>().itemData;
            HandItem_GrapplingHook refHand = (HandItem_GrapplingHook)refData.handItemAsset;
            // GameRefs must be filled here, because the hand item takes its grapple mask, jump
            // force and sounds from it.
            GameRefs.ReadFrom(refHand);

            holder = new GameObject("SwingHook_Prefabs");
            // Deactivated before anything is parented under it, so the hand and world templates
            // never become active objects in the scene.
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);

            // The hand is built first because the world item's data stores a reference to it.
            HandItem_SwingHook hand = BuildHand(refHand);
            Item_Object world = BuildWorld(reference, refData, hand);

            // A database whose only item prefab is the new world object, added to the asset
            // manager under DatabaseId.
            WKAssetDatabase db = ScriptableObject.CreateInstance<WKAssetDatabase>();
            db.name = DatabaseId;
            db.id = DatabaseId;
            db.itemPrefabs.Add(world.gameObject);
            UnityEngine.Object.DontDestroyOnLoad(db);
            CL_AssetManager.AddNewDatabase(DatabaseId, db);

            SwingHookPlugin.Log.LogInfo($"Registered '{world.itemData.itemName}' as {PrefabName}. Spawn it with: spawnitem {PrefabName.ToLower()}");
        }

        /// <summary>
        /// Creates the held object with the template's layer and scale, a copy of its view sway and
        /// a sprite child placed where the template draws its hand sprite, then adds
        /// HandItem_SwingHook.
        /// </summary>
        static HandItem_SwingHook BuildHand(HandItem_GrapplingHook refHand)
        {
            Transform refT = refHand.transform;

            GameObject go = new GameObject("HandItem_SwingGrapple");
            go.layer = refT.gameObject.layer;
            go.transform.SetParent(holder.transform, false);
            go.transform.localScale = refT.localScale;

            // Match the hand item's generic behaviour (hand sway, etc.).
            ViewSway refSway = refHand.GetComponent<ViewSway>();
            // A sway component is always added; it keeps its default values when the template has
            // none.
            var sway = go.AddComponent<ViewSway>();
            if (refSway != null) { CopySway(refSway, sway); }

            // The game draws the held item with Item_Hands_Background_Sprite.
            SpriteRenderer refSprite = refHand.GetComponentsInChildren<SpriteRenderer>(true)
                .FirstOrDefault(r => r.name == "Item_Hands_Background_Sprite");

            // This name must match HandItem_SwingHook.SpriteChildName, which Awake uses to find
            // the child.
            GameObject spriteGo = new GameObject("SwingHook_Sprite");
            spriteGo.layer = go.layer;
            spriteGo.transform.SetParent(go.transform, false);
            var held = spriteGo.AddComponent<SpriteRenderer>();
            // HeldSprite is null when held_hook.png is absent, and the child then shows nothing.
            held.sprite = HookAssets.HeldSprite;

            if (refSprite != null) {
                Transform refSpriteT = refSprite.transform;
                spriteGo.layer = refSpriteT.gameObject.layer;
                // Position and rotation are re-expressed relative to the template's root, so the
                // sprite keeps the same offset under the new root.
                spriteGo.transform.localPosition = refT.InverseTransformPoint(refSpriteT.position);
                spriteGo.transform.localRotation = Quaternion.Inverse(refT.rotation) * refSpriteT.rotation;
                // Local scale is the ratio of world scales per axis, e.g. a sprite at world scale
                // 0.5 under a root at world scale 2 gets 0.25.
                Vector3 refScale = refT.lossyScale;
                spriteGo.transform.localScale = new Vector3(
                    refSpriteT.lossyScale.x / refScale.x,
                    refSpriteT.lossyScale.y / refScale.y,
                    refSpriteT.lossyScale.z / refScale.z);
                // Material, sorting and flip are copied so the sprite draws in the same order and
                // facing; flipX also mirrors the grip point in TryGetGripOnOverlay.
                held.sharedMaterial = refSprite.sharedMaterial;
                held.sortingLayerID = refSprite.sortingLayerID;
                held.sortingOrder = refSprite.sortingOrder;
                held.flipX = refSprite.flipX;
            } else {
                SwingHookPlugin.Log.LogWarning("Couldn't read the hand sprite layout; the held sprite may be misplaced.");
            }

            HandItem_SwingHook swingHand = go.AddComponent<HandItem_SwingHook>();
            swingHand.canUseWhileHanging = true;
            swingHand.useSprintViewSway = refHand.useSprintViewSway;
            return swingHand;
        }

        /// <summary>
        /// Copies every public instance field by reflection, except the parameters object, which
        /// gets its own copy so the two components don't share it.
        /// </summary>
        static void CopySway(ViewSway from, ViewSway to)
        {
            foreach (var f in typeof(ViewSway).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)) {
                if (f.FieldType == typeof(ViewSway.ViewSwayParameters)) { continue; }
                f.SetValue(to, f.GetValue(from));
            }
            to.parameters = CopyParams(from.parameters);
        }

        /// <summary>
        /// Returns a new parameters object, with defaults when the source is null. Animation curves
        /// are rebuilt from their keys so the copy has its own curve objects; all other field
        /// values are assigned as they are.
        /// </summary>
        static ViewSway.ViewSwayParameters CopyParams(ViewSway.ViewSwayParameters p)
        {
            ViewSway.ViewSwayParameters c = new ViewSway.ViewSwayParameters();
            if (p == null) { return c; }
            foreach (var f in typeof(ViewSway.ViewSwayParameters).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)) {
                object value = f.GetValue(p);
                if (value is AnimationCurve curve) { value = new AnimationCurve(curve.keys); }
                f.SetValue(c, value);
            }
            return c;
        }

        static Item_Object BuildWorld(GameObject reference, Item refData, HandItem_SwingHook hand)
        {
            GameObject go = new GameObject(PrefabName);
            go.layer = reference.layer;
            go.transform.SetParent(holder.transform, false);

            // ModelScale is applied to the visual child only.
            float s = SwingHookPlugin.ModelScale.Value;

            // The visual gets the scale; the root stays native so the physics body,
            // collider and the hand item's anchor math keep native-world dimensions.
            GameObject visual = new GameObject("SwingHook_World") { layer = go.layer };
            visual.transform.SetParent(go.transform, false);
            visual.transform.localScale = Vector3.one * s;
            visual.AddComponent<MeshFilter>().sharedMesh = HookAssets.HookMesh;
            Renderer refMr = reference.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault();
            visual.AddComponent<MeshRenderer>().sharedMaterial =
                ModelLoader.MakeMaterial(HookAssets.HookTexture, "SwingHook_World",
                    refMr != null ? refMr.sharedMaterial : null);

            // The box fits the mesh bounds times the same scale, e.g. bounds 1×0.4×0.2 at scale
            // 0.5 give a 0.5×0.2×0.1 box on the root, which lines up with the scaled visual.
            Bounds meshBounds = HookAssets.HookMesh.bounds;
            var box = go.AddComponent<BoxCollider>();
            box.center = meshBounds.center * s;
            box.size = meshBounds.size * s;

            // Physics behaves like the barnacle hook's.
            Rigidbody rb = go.AddComponent<Rigidbody>();
            // Mass, damping, interpolation and collision mode come from the template's body;
            // without one, mass is 2 with no interpolation.
            Rigidbody refRb = reference.GetComponent<Rigidbody>();
            if (refRb != null) {
                rb.mass = refRb.mass;
                rb.linearDamping = refRb.linearDamping;
                rb.angularDamping = refRb.angularDamping;
                rb.interpolation = refRb.interpolation;
                rb.collisionDetectionMode = refRb.collisionDetectionMode;
            } else {
                rb.mass = 2f;
                rb.interpolation = RigidbodyInterpolation.None;
            }

            // Item_Object gets this tagger directly, and ItemClickable reads it through
            // GetComponent.
            var tagger = go.AddComponent<ObjectTagger>();
            tagger.tags = new List<string> { "Item" };
            go.AddComponent<ItemClickable>();

            var itemObject = go.AddComponent<Item_Object>();
            itemObject.tagger = tagger;
            itemObject.canPickup = true;
            // The events start out empty rather than null.
            itemObject.pickupEvent = new UnityEvent();
            itemObject.onPlaceInInventory = new UnityEvent();
            itemObject.onPlaceInWorld = new UnityEvent();
            itemObject.onDrop = new UnityEvent();

            // itemAsset and handItemAsset link the data to this prefab and to the hand item.
            // Pickup sounds go into a new list; sizes, weight, storage flags, orientation,
            // interaction type, drop layer and worth come from the template.
            itemObject.itemData = new Item {
                itemName = SwingHookPlugin.ItemName.Value,
                prefabName = PrefabName,
                itemTag = "",
                itemTags = new List<string> { "Item", "Tool" },
                data = new List<string>(),
                dataModules = new List<Item_Data>(),
                dataModuleSaves = new List<Item.DataModuleSave>(),
                executionModules = new List<ItemExecutionModule>(),
                pickupSounds = refData.pickupSounds != null
                    ? new List<AudioClip>(refData.pickupSounds) : new List<AudioClip>(),
                itemAsset = itemObject,
                handItemAsset = hand,
                unlockType = default(Item.UnlockType),
                inventoryScale = refData.inventoryScale,
                lockboxScale = refData.lockboxScale,
                itemWeight = refData.itemWeight,
                pocketable = refData.pocketable,
                pouchable = refData.pouchable,
                upDirection = refData.upDirection,
                interactType = refData.interactType,
                customDropLayer = refData.customDropLayer,
                worth = refData.worth,
                allowCosmetics = false
            };
            return itemObject;
        }
    }

    /// <summary>
    /// The world copy's click target.
    /// </summary>
    public class ItemClickable : MonoBehaviour, Clickable
    {
        /// <summary>
        /// Interaction is accepted in every case.
        /// </summary>
        public bool CanInteract(Interaction info) { return true; }
        public ObjectTagger GetTagger() { return GetComponent<ObjectTagger>(); }
        public GameObject GetGameObject() { return gameObject; }
    }
}
