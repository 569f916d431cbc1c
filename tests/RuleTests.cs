/*
 * Checks the plug-in's rules and error paths, one case per test. Every test first rebuilds a fresh
 * scene through World, either directly or through Started, Latched or Bounced. It then drives the
 * asset manager, model loader, materials, sounds, hand item or rope, and asserts on their state or
 * on the text captured in World.Log.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using WhiteKnuckleSwingHook;
using Xunit;
using static WhiteKnuckleSwingHook.HandItem_SwingHook.State;

// The rules and error paths that the jobs rest on.
public class RuleTests
{
    /// <summary>
    /// Each call makes a new temp directory, so files written by one test never meet another's.
    /// </summary>
    static string Dir() => Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public void RegistrationWaitsForBaseDatabaseAndTemplateAndRunsOnce()
    {
        World.Reset();
        // With no base database, initialization registers nothing.
        CL_AssetManager.InitializeAssetManager();
        Assert.Empty(CL_AssetManager.databases);
        // An empty database lacks the game's hook template, so registration only logs and still
        // adds nothing.
        CL_AssetManager.baseDatabase = ScriptableObject.CreateInstance<WKAssetDatabase>();
        CL_AssetManager.InitializeAssetManager();
        Assert.Contains("Couldn't find the game's grappling hook", World.Log);
        CL_AssetManager.baseDatabase = Host.GameContent();
        CL_AssetManager.InitializeAssetManager();
        // The second call proves registration runs once: databases stays at a single entry.
        CL_AssetManager.InitializeAssetManager();
        Assert.Single(CL_AssetManager.databases);
    }

    [Fact]
    public void UnreadableModelGivesNoItem()
    {
        World.Reset();
        SwingHookPlugin.AssetDir = Dir();
        // "v 1 2" has two coordinates, not three, and it is the only model file in the fresh asset
        // directory.
        File.WriteAllText(Path.Combine(SwingHookPlugin.AssetDir, "grappling_hook.obj"), "v 1 2\n");
        CL_AssetManager.baseDatabase = Host.GameContent();
        CL_AssetManager.InitializeAssetManager();
        Assert.Empty(CL_AssetManager.databases);
        Assert.Contains("Couldn't load the hook model", World.Log);
    }

    [Fact]
    public void ObjIsMirroredOnXWithReversedWindingAndSharedCorners()
    {
        World.Reset();
        string path = Path.Combine(Dir(), "m.obj");
        // The quad face 1 2 3 4 fans into (0,1,2) and (0,2,3); reversed winding gives 0,2,1 and
        // 0,3,2 over four shared vertices, and vertex 0's x of 1 mirrors to -1.
        File.WriteAllText(path, "v 1 0 0\nv 0 1 0\nv 0 0 1\nv 1 1 1\nf 1 2 3 4\n");
        Mesh mesh = ModelLoader.LoadObj(path);
        Assert.Equal(4, mesh.vertexCount);
        Assert.Equal(-1f, mesh.vertices[0].x);
        Assert.Equal(new[] { 0, 2, 1, 0, 3, 2 }, mesh.triangles);
        Assert.Equal(Vector3.up, mesh.normals[0]);
        Assert.Equal(UnityEngine.Rendering.IndexFormat.UInt16, mesh.indexFormat);
    }

    [Fact]
    public void TexturesArePointFilteredAndOnlyTheRopeRepeats()
    {
        World.Reset();
        Assert.True(HookAssets.Load());
        Assert.Equal(FilterMode.Point, HookAssets.HookTexture.filterMode);
        Assert.Equal(TextureWrapMode.Clamp, HookAssets.HookTexture.wrapMode);
        Assert.Equal(TextureWrapMode.Repeat, HookAssets.RopeTexture.wrapMode);
        Assert.Equal(8, HookAssets.RopeTexture.width);
    }

    [Fact]
    public void MaterialFallsBackToAStockShaderWithoutATemplate()
    {
        World.Reset();
        // A null template must yield the stock Unlit/Texture shader and a log line.
        Material m = ModelLoader.MakeMaterial(null, "X");
        Assert.Equal("Unlit/Texture", m.shader.name);
        Assert.Contains("falling back", World.Log);
        // With a template, the copy keeps its shader, and _Wiggle is expected at 0.
        Material copy = ModelLoader.MakeMaterial(null, "Y", new Material(new Shader("Game/Lit", "_Wiggle")));
        Assert.Equal("Game/Lit", copy.shader.name);
        Assert.Equal(0f, copy.values["_Wiggle"]);
    }

    [Fact]
    public void UnknownSoundKeyPlaysNothing()
    {
        // Reset leaves JumpForce at 1, so the 6 asserted below shows that starting the host set
        // it.
        World.Started();
        GameRefs.Play("grapple:nothing", Vector3.zero);
        Assert.DoesNotContain("[Sound]", World.Log);
        Assert.Equal(6f, GameRefs.JumpForce);
    }

    [Fact]
    public void DisablingTheHandLetsGoSilently()
    {
        Host host = World.Latched();
        // ToList enumerates Run to its end so the disable step actually happens.
        host.Run("disable").ToList();
        Assert.Equal(Idle, host.Hand.CurrentState);
        Assert.DoesNotContain("grapple_letgo", World.Log);
    }

    [Fact]
    public void DestroyedAnchorLetsGo()
    {
        Host host = World.Latched();
        Object.Destroy(host.Beam);
        host.Frames(1);
        // Use is still held, so the same frame throws again.
        Assert.NotEqual(Latched, host.Hand.CurrentState);
        Assert.Contains("grapple_letgo", World.Log);
    }

    [Fact]
    public void ReelingOutStopsAtTheLongestRope()
    {
        Host host = World.Latched();
        // Crouching reels out; 200 frames is enough to reach the limit, and the length must equal
        // RopeLengthMax exactly.
        host.Run("crouch").ToList();
        host.Frames(200);
        Assert.Equal(SwingHookPlugin.RopeLengthMax.Value, Rope.Length);
    }

    [Fact]
    public void CoilShowsWhileOutAndGripIsMirroredByFlipX()
    {
        Host host = World.Latched();
        var sprite = host.Hand.GetComponentsInChildren<SpriteRenderer>().Single();
        Assert.Same(HookAssets.CoilSprite, sprite.sprite);
        // This grip is read with the sprite as the latched hand leaves it; clearing flipX must
        // move the grip.
        host.Hand.TryGetGripOnOverlay(out Vector3 flipped);
        sprite.flipX = false;
        host.Hand.TryGetGripOnOverlay(out Vector3 plain);
        Assert.NotEqual(flipped, plain);
        // After release and one frame, the hand shows the held sprite again.
        host.Run("release").ToList();
        host.Frames(1);
        Assert.Same(HookAssets.HeldSprite, sprite.sprite);
    }

    [Fact]
    public void SlackRopeInFlightHangsBelowTheStraightLine()
    {
        Host host = World.Bounced();
        host.Frames(5);
        Assert.False(host.Hand.IsTaut);
        LineRenderer line = Host.RopeLine;
        Vector3 grip = line.GetPosition(0), hook = line.GetPosition(line.positionCount - 1);
        Vector3 middle = line.GetPosition(line.positionCount / 2), along = (hook - grip).normalized;
        // Projects the middle rope point onto the grip-hook line; with grip (0,0,0), hook (4,0,0)
        // and middle (2,-0.5,0), onLine is (2,0,0) and -0.5 is below -0.1.
        Vector3 onLine = grip + along * Vector3.Dot(middle - grip, along);
        Assert.True(middle.y < onLine.y - 0.1f);
    }
}
