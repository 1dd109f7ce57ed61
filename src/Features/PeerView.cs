/*
 * Replays MASK and FEED payloads from modded peers on the matching player's body by calling that
 * player's own RPC methods locally, and keeps the set of masked players that SkipVanilla checks.
 * ApplyMask adds or removes a player in that set; ApplyFeed decodes one feed kind and replays it.
 * Each replay runs through Exec, which raises Applying so SkipVanilla lets the replayed call
 * through. Prune and Forget drop stale entries. Every read must follow the write order in PeerSync
 * exactly, or later fields come out shifted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;
using SimpleOrbit.Core;

namespace SimpleOrbit.Features
{
    // applies MASK and FEED messages from modded peers, and the gate that
    // skips vanilla updates for a masked body.
    internal static class PeerView
    {
        /// <summary>
        /// Indices (playerClientId) of players whose MASK is active, i.e. whose real position is
        /// shown here.
        /// </summary>
        private static readonly HashSet<int> _real = new HashSet<int>();

        /// <summary>
        /// True only while Exec runs a replayed call, so SkipVanilla returns false for it.
        /// </summary>
        internal static bool Applying { get; private set; }

        /// <summary>
        /// Returns true only for a masked player other than the local one, outside a replay, whose
        /// stage IsSendStage does not accept; the empty-set check comes first as the cheap exit.
        /// </summary>
        internal static bool SkipVanilla(PlayerControllerB p)
        {
            if (Applying || _real.Count == 0) return false;
            if (p == null || p == OrbitState.Local) return false;   // never our own player
            if (!_real.Contains((int)p.playerClientId)) return false;
            return !OrbitState.IsSendStage(p);
        }

        internal static void ClearAll() => _real.Clear();
        internal static void Forget(int idx) => _real.Remove(idx);

        // drops masked players that are gone, no longer controlled, or no
        // longer on a modded client
        internal static void Prune()
        {
            if (_real.Count == 0) return;
            var sor = StartOfRound.Instance;
            // Iterates a copy because removing from a HashSet while enumerating it throws.
            foreach (int idx in new List<int>(_real))
            {
                // A missing StartOfRound or an index past the array gives null, which drops that
                // entry.
                PlayerControllerB p = (sor != null && sor.allPlayerScripts != null && idx < sor.allPlayerScripts.Length)
                    ? sor.allPlayerScripts[idx] : null;
                if (p == null || !p.isPlayerControlled || !OrbitNet.IsModdedClient(p.actualClientId))
                    _real.Remove(idx);
            }
        }

        /// <summary>
        /// The finally resets the stage to 0 and Applying to false even when the call throws, so
        /// the gate never stays open; the exception is only logged, so one bad update does not stop
        /// later ones.
        /// </summary>
        private static void Exec(PlayerControllerB p, Action a)
        {
            Applying = true;
            try { OrbitState.SetStage(p, 1); a(); }
            catch (Exception e) { Plugin.Debug($"[Sync] applying a real update for {p.playerUsername} failed: {e.Message}"); }
            finally { OrbitState.SetStage(p, 0); Applying = false; }
        }

        /// <summary>
        /// The sender's index comes before these fields in the payload and is not read here; the
        /// rest follows SendMask's order: active, position, elevator, ship room, yaw, pitch.
        /// </summary>
        internal static void ApplyMask(PlayerControllerB p, BinaryReader r)
        {
            bool active = r.ReadBoolean();
            Vector3 pos = PeerSync.ReadVector(r);
            bool inE = r.ReadBoolean(), inS = r.ReadBoolean();
            float yaw = r.ReadSingle(), pitch = r.ReadSingle();
            int idx = (int)p.playerClientId;

            if (active)
            {
                // HashSet.Add returns false for a repeat, so the info log fires only once per
                // mask, while every active packet still reapplies position and rotation.
                bool first = _real.Add(idx);
                // Passes the body as not exhausted and grounded, the same slots FeedPos fills.
                Exec(p, () => p.UpdatePlayerPositionRpc(pos, inE, inS, false, true));
                // Angles round to short, pitch first and yaw second as in FRot; e.g. pitch 12.6
                // becomes 13.
                Exec(p, () => p.UpdatePlayerRotationClientRpc((short)Mathf.RoundToInt(pitch), (short)Mathf.RoundToInt(yaw)));
                if (first) Plugin.Logger.LogInfo($"[Sync] {p.playerUsername} opened the orbit door - showing their real position (vanilla players see them standing inside)");
            }
            else if (_real.Remove(idx))
                Plugin.Debug($"[Sync] {p.playerUsername}: mask off, back to normal updates");
        }

        // a modded sender's real behaviour, applied to its body here
        internal static void ApplyFeed(PlayerControllerB p, BinaryReader r)
        {
            // Updates for dead or uncontrolled players are dropped before the kind byte is read.
            if (!p.isPlayerControlled || p.isPlayerDead) return;
            byte kind = r.ReadByte();
            // An unknown kind matches no case and changes nothing.
            switch (kind)
            {
                case PeerSync.FPos:
                {
                    Vector3 pos = PeerSync.ReadVector(r);
                    bool inE = r.ReadBoolean(), inS = r.ReadBoolean(), ex = r.ReadBoolean(), gr = r.ReadBoolean();
                    Exec(p, () => p.UpdatePlayerPositionRpc(pos, inE, inS, ex, gr));
                    break;
                }
                case PeerSync.FRot:
                {
                    short a = r.ReadInt16(), b = r.ReadInt16();
                    Exec(p, () => p.UpdatePlayerRotationClientRpc(a, b));
                    break;
                }
                case PeerSync.FRotFull:
                {
                    Vector3 e = PeerSync.ReadVector(r), cam = PeerSync.ReadVector(r);
                    bool syncCam = r.ReadBoolean();
                    if (syncCam) Exec(p, () => p.UpdatePlayerRotationFullWithCameraClientRpc(e, cam));
                    else Exec(p, () => p.UpdatePlayerRotationFullClientRpc(e));
                    break;
                }
                case PeerSync.FAnim:
                {
                    int st = r.ReadInt32(); float sp = r.ReadSingle();
                    Exec(p, () => p.UpdatePlayerAnimationClientRpc(st, sp));
                    break;
                }
                case PeerSync.FSpecial:
                {
                    bool special = r.ReadBoolean(); float timed = r.ReadSingle(); bool ladder = r.ReadBoolean(); short yVal = r.ReadInt16();
                    Exec(p, () => p.IsInSpecialAnimationClientRpc(special, timed, ladder));
                    // yVal is replayed as a rotation with pitch 0, only when the special animation
                    // starts.
                    if (special) Exec(p, () => p.UpdatePlayerRotationClientRpc(0, yVal));
                    break;
                }
                case PeerSync.FJump:
                    Exec(p, () => p.PlayerJumpedClientRpc());
                    break;
                case PeerSync.FLand:
                {
                    bool hard = r.ReadBoolean(), soft = r.ReadBoolean();
                    Exec(p, () => p.LandFromJumpRpc(hard, soft));
                    break;
                }
                case PeerSync.FPhysSet:
                {
                    Vector3 pos = PeerSync.ReadVector(r);
                    ulong id = r.ReadUInt64();
                    bool ov = r.ReadBoolean();
                    bool inE = r.ReadBoolean(), inS = r.ReadBoolean();
                    NetworkManager nm = NetworkManager.Singleton;
                    // The parent is looked up by network id among locally spawned objects; if it
                    // is not found, the update is dropped.
                    if (nm != null && nm.SpawnManager != null && nm.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject no) && no != null)
                        Exec(p, () => p.UpdatePlayerPhysicsParentClientRpc(pos, new NetworkObjectReference(no), ov, inE, inS));
                    break;
                }
                case PeerSync.FJetpack:
                {
                    ulong id = r.ReadUInt64();
                    bool on = r.ReadBoolean(), down = r.ReadBoolean();
                    // Not wrapped in Exec, so Applying and the stage stay unchanged for jetpack
                    // updates.
                    JetpackMask.ApplyRemote(p, id, on, down);
                    break;
                }
                case PeerSync.FPhysRemove:
                {
                    Vector3 pos = PeerSync.ReadVector(r);
                    bool ro = r.ReadBoolean(), rb = r.ReadBoolean();
                    bool inE = r.ReadBoolean(), inS = r.ReadBoolean();
                    Exec(p, () => p.RemovePlayerPhysicsParentClientRpc(pos, ro, rb, inE, inS));
                    break;
                }
            }
        }
    }
}
