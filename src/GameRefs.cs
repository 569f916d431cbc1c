/*
 * Holds values and sounds copied from the game's grappling hook so the new item can reuse them.
 * ReadFrom fills the static mask, the jump force and a sound table; Play later looks up a sound by
 * a "group:set" key and plays a random clip at a random volume and pitch. Until ReadFrom runs, the
 * mask covers every layer, the jump force is 1 and Play finds nothing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WhiteKnuckleSwingHook
{
    /// <summary>
    /// Values and sounds shipped with the game, read from the barnacle hook.
    /// </summary>
    internal static class GameRefs
    {
        /// <summary>
        /// Keyed by group name, a colon and set name, e.g. group grapple with set latch gives
        /// "grapple:latch"; a later set with the same key overwrites an earlier one.
        /// </summary>
        static readonly Dictionary<string, Sound> sounds = new Dictionary<string, Sound>();

        /// <summary>
        /// ~0 sets every bit, so all layers are hit until ReadFrom replaces it.
        /// </summary>
        public static LayerMask GrappleMask = ~0;
        public static float JumpForce = 1f;

        /// <summary>
        /// Reads the barnacle hook's grapple mask, jump force and sounds.
        /// </summary>
        public static void ReadFrom(HandItem_GrapplingHook barnacle)
        {
            GrappleMask = barnacle.grappleMask;
            JumpForce = barnacle.grappleJumpForce;

            UT_AudioClipHandler handler = barnacle.GetComponent<UT_AudioClipHandler>();
            if (handler == null || handler.groups == null) { return; }

            foreach (UT_AudioClipHandler.AudioGroup group in handler.groups) {
                if (group == null || group.audioSets == null) { continue; }
                foreach (UT_AudioClipHandler.AudioSet set in group.audioSets) {
                    // Sets without clips are skipped, and the clips are copied into a new list, so
                    // every stored sound has at least one clip.
                    if (set == null || set.clips == null || set.clips.Count == 0) { continue; }
                    sounds[group.name + ":" + set.name] = new Sound {
                        clips = new List<AudioClip>(set.clips),
                        minVolume = set.minVolume,
                        maxVolume = set.maxVolume,
                        minPitch = set.minPitch,
                        maxPitch = set.maxPitch,
                        spatialBlend = set.spatialBlend
                    };
                }
            }
            SwingHookPlugin.Log.LogInfo("Borrowed sounds: " + string.Join(", ", sounds.Keys));
        }

        public static void Play(string key, Vector3 position)
        {
            // Unknown keys play nothing.
            if (!sounds.TryGetValue(key, out Sound sound)) { return; }
            // The int overload of Random.Range excludes its upper bound, so the index runs from 0
            // to Count - 1.
            AudioClip clip = sound.clips[Random.Range(0, sound.clips.Count)];
            if (clip == null) { return; }
            AudioManager.PlaySound(clip, position,
                Random.Range(sound.minVolume, sound.maxVolume),
                Random.Range(sound.minPitch, sound.maxPitch),
                sound.spatialBlend, false);
        }

        class Sound
        {
            public List<AudioClip> clips;
            public float minVolume, maxVolume, minPitch, maxPitch, spatialBlend;
        }
    }
}
