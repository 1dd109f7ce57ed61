/*
 * Replaces other players' spatial voice with flat, band-limited intercom audio whenever
 * SpaceVoiceMath.Route chooses the Intercom route during orbit. Tick runs as a postfix to both
 * StartOfRound.UpdatePlayerVoiceEffects and each PlayerVoiceIngameSettings.LateUpdate, so the
 * choice is re-applied after the game's own voice processing. The _was map keeps the last decision
 * per player. That decision feeds back into Route, and it lets Apply restore native settings only
 * for voices it actually changed. Drop forces every tracked voice back and forgets them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;
using SimpleOrbit.Core;

namespace SimpleOrbit.Features;

internal static class SpaceIntercom
{
    /// <summary>
    /// Line-of-sight tests hit colliders on layer 8 only; trigger colliders are ignored.
    /// </summary>
    private const int RoomMask = 1 << 8;

    /// <summary>
    /// Maps a player id to whether intercom settings were applied to that voice last time.
    /// </summary>
    private static readonly Dictionary<int, bool> _was = new Dictionary<int, bool>();

    internal static void Tick(StartOfRound sor)
    {
        try { ApplyAll(sor); }
        catch (Exception e) { Plugin.Debug("[Intercom] " + e.Message); }
    }

    // Restore native voice DSP on every tracked speaker right now, and stop
    // re-applying.
    internal static void Drop()
    {
        var sor = StartOfRound.Instance;
        if (sor != null)
        {
            // Every entry is marked as intercom so Apply's restore branch runs for each of them.
            // ApplyAll receives forceOff, which passes enabled=false to the router.
            foreach (var id in new List<int>(_was.Keys)) _was[id] = true;
            ApplyAll(sor, true);
        }
        _was.Clear();
    }

    private static void ApplyAll(StartOfRound sor, bool forceOff = false)
    {
        if (sor == null) return;
        var local = OrbitState.Local;
        // Without a local player, all remembered state is discarded.
        if (local == null) { _was.Clear(); return; }

        var enabled = !forceOff && ModConfig.SpaceIntercom.Value;
        var inOrbit = OrbitState.InOrbitVisual(sor);
        var localDead = local.isPlayerDead;

        var range = ModConfig.SpaceIntercomRange.Value;
        var ownBoth = ModConfig.SpaceIntercomBothWays.Value;

        var listenPos = ListenPos(sor, local);
        var listenInside = OrbitState.IsInsideRoom(sor, listenPos);
        var listenDepth = OrbitState.DepthFromDoor(sor, listenPos);

        var scripts = sor.allPlayerScripts;
        if (scripts == null) return;

        var seen = new HashSet<int>();
        for (var i = 0; i < scripts.Length; i++)
        {
            var speaker = scripts[i];
            if (speaker == null || speaker == local) continue;
            // The player's client id is the key, with the array index as a fallback.
            var id = speaker.playerClientId >= 0 ? (int)speaker.playerClientId : i;
            seen.Add(id);

            var walkieActive = speaker.speakingToWalkieTalkie && local.holdingWalkieTalkie;
            var sp = speaker.transform != null ? speaker.transform.position : SpeakPosFallback(speaker);
            var speakerInside = OrbitState.IsInsideRoom(sor, sp);
            var speakerDepth = OrbitState.DepthFromDoor(sor, sp);
            var dist = Vector3.Distance(listenPos, sp);
            var clear = LineClear(listenPos, sp);
            _was.TryGetValue(id, out var was);

            var route = SpaceVoiceMath.Route(enabled, inOrbit, localDead, walkieActive,
                listenInside, listenDepth,
                speakerInside, speakerDepth,
                dist, clear, range, ownBoth, was);
            var wantIntercom = route == VoiceRoute.Intercom;
            Apply(speaker, wantIntercom, was);
            _was[id] = wantIntercom;
        }

        // Stale ids are pruned only once the map exceeds the live count by more than two. With 4
        // speakers seen, pruning starts at 7 entries.
        if (_was.Count > seen.Count + 2)
        {
            var stale = new List<int>();
            foreach (var kv in _was) if (!seen.Contains(kv.Key)) stale.Add(kv.Key);
            foreach (var k in stale) _was.Remove(k);
        }
    }

    private static Vector3 SpeakPosFallback(PlayerControllerB speaker)
    {
        return speaker.currentVoiceChatAudioSource != null
            ? speaker.currentVoiceChatAudioSource.transform.position
            : Vector3.zero;
    }

    private static Vector3 ListenPos(StartOfRound sor, PlayerControllerB local)
    {
        if (sor.audioListener != null) return sor.audioListener.transform.position;
        return local.transform.position;
    }

    // One ray toward the speaker, lifted slightly so a grounded emitter does
    // not hit the floor.
    private static bool LineClear(Vector3 from, Vector3 to)
    {
        // Near-coincident points count as a clear line, which skips a zero-length linecast.
        if ((to - from).sqrMagnitude < 0.0001f) return true;
        var tip = to + Vector3.up * 0.4f;
        return !Physics.Linecast(from, tip, RoomMask, QueryTriggerInteraction.Ignore);
    }

    private static void Apply(PlayerControllerB speaker, bool intercom, bool was)
    {
        var src = speaker.currentVoiceChatAudioSource;
        var settings = speaker.currentVoiceChatIngameSettings;
        if (src == null || settings == null) return;

        var occ = src.GetComponent<OccludeAudio>();
        // Intercom mode makes the voice fully 2D at full volume, caps the occlusion low-pass at
        // 4000 Hz and enables any high-pass filter present.
        if (intercom)
        {
            src.spatialBlend = 0f;
            settings.set2D = true;
            if (speaker.voicePlayerState != null) speaker.voicePlayerState.Volume = 1f;
            src.bypassListenerEffects = false;
            src.bypassEffects = false;
            if (occ != null)
            {
                occ.overridingLowPass = true;
                occ.lowPassOverride = 4000f;
            }
            var hp = src.GetComponent<AudioHighPassFilter>();
            if (hp != null) hp.enabled = true;
        }
        else if (was)
        {
            src.spatialBlend = 1f;
            settings.set2D = false;
            src.panStereo = 0f;
            if (occ != null && !speaker.voiceMuffledByEnemy && !speaker.speakingToWalkieTalkie)
            {
                occ.overridingLowPass = false;
                occ.lowPassOverride = 20000f;
            }
            var hp = src.GetComponent<AudioHighPassFilter>();
            if (hp != null) hp.enabled = false;
        }
    }
}

[HarmonyPatch(typeof(StartOfRound), "UpdatePlayerVoiceEffects")]
internal static class SpaceIntercomVoicePatch
{
    /// <summary>
    /// Re-routes all voices right after the game recalculates voice effects.
    /// </summary>
    private static void Postfix(StartOfRound __instance) => SpaceIntercom.Tick(__instance);
}

[HarmonyPatch(typeof(PlayerVoiceIngameSettings), "LateUpdate")]
internal static class SpaceIntercomHoldPatch
{
    /// <summary>
    /// Runs after every voice-settings LateUpdate so each frame ends with the routing applied.
    /// </summary>
    private static void Postfix() => SpaceIntercom.Tick(StartOfRound.Instance);
}
