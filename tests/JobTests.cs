/*
 * xUnit facts that each set the scene up through a World helper (started, latched on the beam, or
 * bounced off the crate), drive it by input names given to Host.Run and by whole frames from
 * Host.Frames, and then check the hand's state, the Rope figures, the drawn line and the sound
 * names gathered in World.Log. Each fact gets its Host from World, so those helpers decide what
 * has already happened before the first assertion.
 */
using System.Linq;
using UnityEngine;
using WhiteKnuckleSwingHook;
using Xunit;
using static WhiteKnuckleSwingHook.HandItem_SwingHook.State;

// One test a job, through the plug-in as the example host joins it.
public class JobTests
{
    [Fact]
    public void AssetManagerStartRegistersTheItemInItsOwnDatabase()
    {
        World.Started();
        // The single prefab in the database under that key must carry the item whose data names
        // the configured item and the swing hook hand item.
        var item = CL_AssetManager.databases["(USER)_swinghook"].itemPrefabs.Single().GetComponent<Item_Object>();
        Assert.Equal("Item_SwingGrapple", item.name);
        Assert.Equal(SwingHookPlugin.ItemName.Value, item.itemData.itemName);
        Assert.IsType<HandItem_SwingHook>(item.itemData.handItemAsset);
        Assert.Contains("spawnitem item_swinggrapple", World.Log);
    }

    [Fact]
    public void ThrownHookLatchesOnTheBeam()
    {
        Host host = World.Latched();
        Assert.Equal(Latched, host.Hand.CurrentState);
        Assert.Equal(12f, Rope.Anchor.y, 0.3f);
        Assert.Contains("grapple_prime", World.Log);
        Assert.Contains("grapple_latchhit", World.Log);
    }

    [Fact]
    public void ReelingInOnTheGroundLiftsThePlayerAndTheRopeHoldsHim()
    {
        Host host = World.Latched();
        float length = Rope.Length;
        host.Run("sprint").ToList();
        // Checked on each of the 60 frames, not only at the end: the rope end may never be farther
        // from the pivot than the free length plus 0.6 of slack.
        for (int i = 0; i < 60; i++) {
            host.Frames(1);
            Assert.True(Vector3.Distance(Rope.RopeEnd(host.Player), Rope.Pivot) <= Rope.FreeLength + 0.6f);
        }
        // After those 60 frames the rope must be at least 3 units shorter than when it latched.
        Assert.True(Rope.Length < length - 3f);
        Assert.False(host.Player.IsGrounded(false));
    }

    [Fact]
    public void RopeWrapsRoundTheWallCorner()
    {
        Host host = World.Latched();
        host.Run("sprint").ToList();
        Assert.True(World.Until(host, () => Rope.Points.Count > 1, 60));
        // A wrap shows as a second rope point, with the pivot moved off the beam anchor (near y
        // 12) to below y 8.5 and before z 7.5.
        Assert.True(Rope.Pivot.y < 8.5f && Rope.Pivot.z < 7.5f);
    }

    [Fact]
    public void ReleasingUseLetsGoWithItsSound()
    {
        Host host = World.Latched();
        host.Run("release").ToList();
        Assert.Equal(Idle, host.Hand.CurrentState);
        Assert.False(Rope.Active);
        Assert.Null(HandItem_SwingHook.Active);
        Assert.Contains("grapple_letgo", World.Log);
    }

    [Fact]
    public void JumpInTheAirLetsGoWithAHopAndWaitsForUseToBeReleased()
    {
        Host host = World.Latched();
        host.Run("sprint").ToList();
        host.Frames(40);
        host.Run("sprint").ToList();
        Assert.False(host.Player.IsGrounded(false));
        host.Run("jump").ToList();
        host.Frames(1);
        // A jump in the air drops the hook at once, and it stays Idle five frames later, so held
        // use alone does not throw again.
        Assert.Equal(Idle, host.Hand.CurrentState);
        host.Frames(5);
        Assert.Equal(Idle, host.Hand.CurrentState);
        // Only releasing use and pressing it again starts a new throw, seen as Flying one frame
        // later.
        host.Run("release").ToList();
        host.Run("use").ToList();
        host.Frames(1);
        Assert.Equal(Flying, host.Hand.CurrentState);
    }

    [Fact]
    public void MissedThrowBouncesOffTheCrateAndIsReeledBack()
    {
        Host host = World.Bounced();
        Assert.Contains("grapple_latchhit", World.Log);
        Assert.Equal(Flying, host.Hand.CurrentState);
        host.Run("sprint").ToList();
        Assert.True(World.Until(host, () => World.Log.Contains("grapple_letgo"), 200));
    }

    [Fact]
    public void RopeIsDrawnFromGripToHookWhileOutAndNothingOnceBack()
    {
        Host host = World.Latched();
        host.Run("crouch").ToList();
        host.Frames(10);
        LineRenderer line = Host.RopeLine;
        Assert.True(line.enabled);
        Assert.True(line.positionCount > 10);
        // The line is drawn twice the rope's thickness wide, with a tiled texture.
        Assert.Equal(2 * Rope.Thickness, line.widthMultiplier);
        Assert.Equal(LineTextureMode.Tile, line.textureMode);
        host.Hand.TryGetGripOnOverlay(out Vector3 grip);
        // The line must start exactly at the grip point on the overlay and end at the anchor.
        Assert.Equal(grip, line.GetPosition(0));
        Assert.Equal(Rope.Anchor, line.GetPosition(line.positionCount - 1));
        Assert.True(Host.HookShown);

        host.Run("release").ToList();
        host.Frames(1);
        Assert.False(line.enabled);
        Assert.False(Host.HookShown);
    }

    [Fact]
    public void WorldItemAcceptsAClick()
    {
        Host host = World.Started();
        string said = host.Run("click").Single();
        // The whole reply string is compared, so its wording, the True and the tag list must match
        // exactly.
        Assert.Equal("click Item_SwingGrapple: can interact True, tags Item", said);
    }
}
