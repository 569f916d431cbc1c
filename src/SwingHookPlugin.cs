/*
 * The plug-in's start. The mod loader adds it to a GameObject; Awake binds the settings that the
 * other files read and applies this assembly's Harmony patches (CustomItem.InitPatch and
 * RopePhysics), and it starts the RopeDrawer. The assets are read from the folder beside the
 * plug-in assembly.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace WhiteKnuckleSwingHook
{
    [BepInPlugin(Guid, "Swing Hook", "1.0.0")]
    public class SwingHookPlugin : BaseUnityPlugin
    {
        public const string Guid = "swinghook";

        public static ManualLogSource Log;
        /// <summary>
        /// Holds grappling_hook.obj, its albedo, the rope texture and the optional hand sprites.
        /// </summary>
        public static string AssetDir;

        public static ConfigEntry<float> ModelScale, ThrowSpeed, ThrowGravity, RopeLengthMax,
            ReelSpeed, MinRopeLength, ReleaseHop, SwingAssist;
        public static ConfigEntry<string> ItemName;

        void Awake()
        {
            Log = Logger;
            AssetDir = Path.Combine(Path.GetDirectoryName(typeof(SwingHookPlugin).Assembly.Location), "assets");

            ItemName = Config.Bind("Item", "ItemName", "Swing Hook", "Name shown for the item.");
            ModelScale = Config.Bind("Item", "ModelScale", 0.5f, "Scale of the hook model in the world.");
            ThrowSpeed = Config.Bind("Hook", "ThrowSpeed", 30f, "Speed of the thrown hook, units per second.");
            ThrowGravity = Config.Bind("Hook", "ThrowGravity", 10f, "Fall of the flying hook, units per second squared.");
            RopeLengthMax = Config.Bind("Rope", "RopeLengthMax", 30f, "Longest rope.");
            ReelSpeed = Config.Bind("Rope", "ReelSpeed", 4f, "Reeling in per second (out is 1.5 times); 0 turns reeling off.");
            MinRopeLength = Config.Bind("Rope", "MinRopeLength", 2f, "Shortest free rope when reeling in.");
            ReleaseHop = Config.Bind("Swing", "ReleaseHop", 1f, "Hop on letting go in the air, times the game's grapple jump force.");
            SwingAssist = Config.Bind("Swing", "SwingAssist", 1f, "Part of gravity across the rope added to the swing; 0 turns it off.");

            new Harmony(Guid).PatchAll(typeof(SwingHookPlugin).Assembly);

            // Draws the rope and the hook while one is out.
            var drawer = new GameObject("SwingHook_RopeDrawer");
            DontDestroyOnLoad(drawer);
            drawer.AddComponent<RopeDrawer>();
        }
    }
}
