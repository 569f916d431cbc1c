/*
 * Draws the rope of HandItem_SwingHook.Active each frame and shows its hook. The rope runs from
 * the hand's grip point to the hook through the wrap points: Rope.Points once latched (drawn from
 * the pivot back to the anchor), FlightWraps in flight (from the hand side to the hook side). A
 * taut rope is drawn straight; a slack one hangs as a SlackRope along its free stretch, which is
 * the one next to the player once latched and the one next to the hook in flight. The line and the
 * hook model are made on first use, since the assets load only when the item is registered.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WhiteKnuckleSwingHook
{
    /// <summary>
    /// The rope's and the hook's look in the world; created by the plug-in's start.
    /// </summary>
    internal class RopeDrawer : MonoBehaviour
    {
        LineRenderer line;
        GameObject hookModel;
        readonly SlackRope slack = new SlackRope();
        // The rope's corners from the grip to the hook, and the points drawn through them.
        readonly List<Vector3> bends = new List<Vector3>();
        readonly List<Vector3> drawn = new List<Vector3>();

        void LateUpdate()
        {
            HandItem_SwingHook hand = HandItem_SwingHook.Active;
            ENT_Player player = ENT_Player.GetPlayer();
            if (hand == null || !hand.IsOut || player == null || HookAssets.HookMesh == null) {
                Hide();
                return;
            }
            if (line == null) { Make(); }

            Vector3 grip;
            // The hand itself stands in for the grip while the held sprite is missing or hidden.
            if (!hand.TryGetGripOnOverlay(out grip)) { grip = hand.transform.position; }

            bool latched = hand.CurrentState == HandItem_SwingHook.State.Latched && Rope.Active;
            Vector3 hook = latched ? Rope.Anchor : hand.HookPosition;
            bends.Clear();
            bends.Add(grip);
            if (latched) {
                for (int i = Rope.Points.Count - 1; i >= 1; i--) { bends.Add(Rope.Points[i].Position); }
            } else {
                for (int i = hand.FlightWraps.Count - 1; i >= 0; i--) { bends.Add(hand.FlightWraps[i].Position); }
            }
            bends.Add(hook);

            // Latched, the rope is taut once the player's end reaches the free length, as RopePhysics
            // holds it; in flight the hand item tells.
            bool taut = latched
                ? Vector3.Distance(Rope.RopeEnd(player), Rope.Pivot) >= Rope.FreeLength - 0.01f
                : hand.IsTaut;
            drawn.Clear();
            if (taut) {
                slack.Reset();
                drawn.AddRange(bends);
            } else {
                // The free stretch: grip to pivot once latched, last bend to hook in flight, where
                // it is the rope out less the rope from the hand through the wraps, as Fly holds it.
                int k = latched ? 0 : bends.Count - 2;
                float length = latched ? Rope.FreeLength : hand.FlightLength;
                for (int i = 1; i <= k; i++) { length -= Vector3.Distance(i == 1 ? Rope.RopeEnd(player) : bends[i - 1], bends[i]); }
                slack.Step(player, bends[k], bends[k + 1], length, player.GetPlayerUpVector(), Time.deltaTime);
                drawn.AddRange(bends.GetRange(0, k));
                slack.AddTo(drawn);
                drawn.AddRange(bends.GetRange(k + 2, bends.Count - k - 2));
            }
            line.positionCount = drawn.Count;
            line.SetPositions(drawn.ToArray());
            line.enabled = true;

            hookModel.transform.position = hook;
            hookModel.SetActive(true);
        }

        void Make()
        {
            var rope = new GameObject("SwingHook_Rope");
            rope.transform.SetParent(transform, false);
            line = rope.AddComponent<LineRenderer>();
            line.sharedMaterial = ModelLoader.MakeMaterial(HookAssets.RopeTexture, "SwingHook_Rope");
            // As thick as the sphere the rope is swept as, and the repeating rope texture tiles along it.
            line.widthMultiplier = Rope.Thickness * 2f;
            line.textureMode = LineTextureMode.Tile;

            hookModel = new GameObject("SwingHook_Hook");
            hookModel.transform.SetParent(transform, false);
            hookModel.transform.localScale = Vector3.one * SwingHookPlugin.ModelScale.Value;
            hookModel.AddComponent<MeshFilter>().sharedMesh = HookAssets.HookMesh;
            hookModel.AddComponent<MeshRenderer>().sharedMaterial =
                ModelLoader.MakeMaterial(HookAssets.HookTexture, "SwingHook_Hook");
        }

        void Hide()
        {
            if (line != null) { line.enabled = false; }
            if (hookModel != null) { hookModel.SetActive(false); }
            slack.Reset();
        }
    }
}
