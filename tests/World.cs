using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using WhiteKnuckleSwingHook;

// Puts every test in a fresh scene with the plug-in loaded once, as the game would after a restart,
// and captures what the plug-in logs and plays.
static class World
{
    static string assets;
    public static StringWriter Out;

    public static void Reset()
    {
        Host.LoadPlugin();
        assets ??= SwingHookPlugin.AssetDir;
        SwingHookPlugin.AssetDir = assets;
        foreach (GameObject go in GameObject.all.Where(g => g.transform.parent == null).ToList()) {
            if (go.name != "BepInEx_Manager" && go.name != "SwingHook_RopeDrawer") { UnityEngine.Object.Destroy(go); }
        }
        AccessTools.Field(typeof(CustomItem), "registered").SetValue(null, false);
        AccessTools.Field(typeof(HookAssets), "tried").SetValue(null, false);
        AccessTools.Property(typeof(HookAssets), "HookMesh").SetValue(null, null);
        ((System.Collections.IDictionary)AccessTools.Field(typeof(GameRefs), "sounds").GetValue(null)).Clear();
        GameRefs.GrappleMask = ~0;
        GameRefs.JumpForce = 1f;
        CL_AssetManager.databases.Clear();
        CL_AssetManager.baseDatabase = null;
        Rope.Detach(Rope.Owner);
        AccessTools.Property(typeof(HandItem_SwingHook), "Active").SetValue(null, null);
        // One frame of the empty scene, so the drawer hides the rope and hook of the last test.
        PlayerLoop.RunFrame();
        foreach (string b in new[] { "Jump", "Sprint", "Crouch" }) { InputManager.SetButton(b, false); }
        InputManager.SetVector("Move", Vector2.zero);
        Out = new StringWriter();
        Console.SetOut(Out);
    }

    // A started host: plug-in, game content, level, player holding the swing hook.
    public static Host Started()
    {
        Reset();
        var host = new Host();
        host.Start();
        return host;
    }

    public static bool Until(Host host, Func<bool> done, int maxFrames = 300)
    {
        for (int i = 0; i < maxFrames; i++) {
            if (done()) { return true; }
            host.Frames(1);
        }
        return done();
    }

    // Throws at the beam and flies until the hook latches.
    public static Host Latched()
    {
        Host host = Started();
        host.Camera.transform.forward = new Vector3(0, 1.2f, 1);
        host.Hand.Use();
        Until(host, () => host.Hand.CurrentState == HandItem_SwingHook.State.Latched);
        return host;
    }

    // Throws at the loose crate behind and flies until the hook bounces off it.
    public static Host Bounced()
    {
        Host host = Started();
        host.Camera.transform.forward = new Vector3(0, 0.1f, -1);
        host.Hand.Use();
        Until(host, () => Log.Contains("grapple_latchhit"), 20);
        return host;
    }

    public static string Log => Out.ToString();
}
