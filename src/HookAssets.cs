/*
 * Loads the hook mesh, its texture, a rope texture and two optional hand sprites from the plugin's
 * asset folder a single time, keeping them across scene loads. Later calls to Load report success
 * by whether the mesh exists, so they return the first result without reading any files. An
 * exception anywhere in the loading logs an error, clears the mesh and makes Load return false,
 * which stops CustomItem from building the item.
 */
using System.IO;
using UnityEngine;

namespace WhiteKnuckleSwingHook
{
    /// <summary>
    /// Meshes and textures loaded from .obj / .png files.
    /// </summary>
    internal static class HookAssets
    {
        public static Mesh HookMesh { get; private set; }
        public static Texture2D HookTexture { get; private set; }
        public static Texture2D RopeTexture { get; private set; }

        // The hand item shows the held sprite, replaced by the coil sprite while
        // the hook is out.
        public static Sprite HeldSprite { get; private set; }
        public static Sprite CoilSprite { get; private set; }

        /// <summary>
        /// Set on the first call, before any file is read, so a failed load is never retried.
        /// </summary>
        static bool tried;

        /// <summary>
        /// Pixels per world unit for both sprites; also converts GripPixels to units.
        /// </summary>
        public const float SpritePixelsPerUnit = 100f;

        public static bool Load()
        {
            // Called once when the item database is built.
            if (tried) { return HookMesh != null; }
            tried = true;

            try {
                string dir = SwingHookPlugin.AssetDir;
                HookMesh = ModelLoader.LoadObj(Path.Combine(dir, "grappling_hook.obj"));
                HookTexture = ModelLoader.LoadTexture(Path.Combine(dir, "grappling_hook_albedo.png"), false);
                RopeTexture = ModelLoader.LoadTexture(Path.Combine(dir, "rope_albedo.png"), true);

                Object.DontDestroyOnLoad(HookMesh);
                Object.DontDestroyOnLoad(HookTexture);
                Object.DontDestroyOnLoad(RopeTexture);

                // These files are optional.
                HeldSprite = LoadSprite(Path.Combine(dir, "held_hook.png"), "SwingHook_Held");
                CoilSprite = LoadSprite(Path.Combine(dir, "held_coil.png"), "SwingHook_Coil");

                SwingHookPlugin.Log.LogInfo($"Hook model loaded ({HookMesh.vertexCount} verts)");
                return true;
            } catch (System.Exception e) {
                // Clearing the mesh makes later calls report failure too.
                HookMesh = null;
                SwingHookPlugin.Log.LogError($"Couldn't load the hook model from {SwingHookPlugin.AssetDir}: {e}");
                return false;
            }
        }

        /// <summary>The grip's offset from the sprite's centre, in pixels.</summary>
        public static readonly Vector2 GripPixels = new Vector2(20f, -26f);

        static Sprite LoadSprite(string path, string name)
        {
            // A missing file gives a null sprite instead of an error.
            if (!File.Exists(path)) { return null; }
            Texture2D tex = ModelLoader.LoadTexture(path, false);
            Object.DontDestroyOnLoad(tex);
            Sprite sprite = Sprite.Create(tex,
                new Rect(0, 0, tex.width, tex.height),
                new Vector2(0.5f, 0.5f),
                SpritePixelsPerUnit);
            sprite.name = name;
            Object.DontDestroyOnLoad(sprite);
            return sprite;
        }
    }
}
