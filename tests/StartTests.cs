/*
 * Starts the plug-in from nothing with a written .cfg and checks that it binds settings, writes
 * its model file, patches InitializeAssetManager and Movement once each, and leaves one
 * RopeDrawer. The assembly attribute turns off test parallelization, so tests that share these
 * statics run one at a time.
 */
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using WhiteKnuckleSwingHook;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StartTests
{
    [Fact]
    public void PluginBindsSettingsFromItsCfgAndAppliesBothPatches()
    {
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        // Only ReelSpeed is set, so MinRopeLength staying at 2 shows that unset keys keep their
        // defaults.
        File.WriteAllText(Path.Combine(Paths.ConfigPath, SwingHookPlugin.Guid + ".cfg"), "[Rope]\nReelSpeed = 6.5\n");
        // A fresh start: the loader's earlier plug-in object, its drawer and its patches go first.
        foreach (var o in Object.FindObjectsByType<SwingHookPlugin>(FindObjectsSortMode.None)) { Object.Destroy(o.gameObject); }
        foreach (var o in Object.FindObjectsByType<RopeDrawer>(FindObjectsSortMode.None)) { Object.Destroy(o.gameObject); }
        // Removing the earlier patches keeps the single-patch counts below from doubling.
        new Harmony(SwingHookPlugin.Guid).UnpatchAll(SwingHookPlugin.Guid);

        new GameObject("BepInEx_Manager").AddComponent<SwingHookPlugin>();

        Assert.Equal(6.5f, SwingHookPlugin.ReelSpeed.Value);
        Assert.Equal(2f, SwingHookPlugin.MinRopeLength.Value);
        Assert.True(File.Exists(Path.Combine(SwingHookPlugin.AssetDir, "grappling_hook.obj")));
        var init = Harmony.GetPatchInfo(AccessTools.Method(typeof(CL_AssetManager), "InitializeAssetManager"));
        var movement = Harmony.GetPatchInfo(AccessTools.Method(typeof(ENT_Player), "Movement"));
        Assert.Single(init.Postfixes);
        Assert.Single(movement.Prefixes);
        Assert.Single(movement.Postfixes);
        Assert.Single(Object.FindObjectsByType<RopeDrawer>(FindObjectsSortMode.None));
        // Sets the shared static setting back to 4 so the 6.5 from the file doesn't carry into
        // other tests.
        SwingHookPlugin.ReelSpeed.Value = 4f;
    }
}
