using GameNetcodeStuff;
using HarmonyLib;
using SimpleOrbit.Core;
using BepInEx;
using Unity.Netcode;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;

namespace SimpleOrbit.Features
{
    // ================================================================ the jetpack ======================================================================
    // While masked, the owner's jetpack toggle goes to SimpleOrbit players through the mod's own sync instead of
    // vanilla's rpc; Reconcile brings both sides back in line with the item's actual state.
    internal static class JetpackMask
    {
        private static JetpackItem _jp;
        private static bool _vanillaOn;   // last state vanilla / everyone already has
        private static bool _peersOn;     // last state SimpleOrbit players should see
        private static bool _own;         // bypass while we re-send vanilla's call after a reconcile

        internal static void Reset()
        {
            _jp = null;
            _vanillaOn = false;
            _peersOn = false;
            _own = false;
        }

        private static void Track(JetpackItem jp)
        {
            // A different jetpack resets both states, because they described the previous item.
            if (_jp == jp) return;
            _jp = jp;
            _vanillaOn = _peersOn = false;
        }

        /// <summary>Intercept the owner's jetpack toggle while masked.</summary>
        internal static bool BeforeSend(GrabbableObject item, bool onOff, bool buttonDown)
        {
            JetpackItem jp = item as JetpackItem;
            if (jp == null) return true;
            PlayerControllerB lp = OrbitState.Local;
            // Only the local owner's own held jetpack at send stage is intercepted. Every other
            // call goes out unchanged.
            if (lp == null || jp.playerHeldBy != lp || !jp.IsOwner || !OrbitState.IsSendStage(jp)) return true;
            Track(jp);
            // Our own re-send, or an unmasked player: vanilla's rpc reaches everyone, so both
            // states take the new value.
            if (_own || !PresenceMask.AppliesTo(lp)) { _vanillaOn = _peersOn = buttonDown; return true; }
            _peersOn = buttonDown;
            PeerSync.FeedJetpack(jp, onOff, buttonDown);
            PresenceMask.NoteDropped(buttonDown ? "Jetpack on" : "Jetpack off", false);
            // _vanillaOn keeps the last state everyone received, which Reconcile compares against.
            return false;
        }

        /// <summary>
        /// Reconcile vanilla's wire state and the SimpleOrbit players' state with the jetpack's actual state:
        /// feed the masked peers when they are behind, and re-send vanilla's call to everyone when vanilla is.
        /// </summary>
        internal static void Reconcile(PlayerControllerB p, string why)
        {
            try
            {
                if (p == null || p != OrbitState.Local) return;
                JetpackItem jp = p.currentlyHeldObjectServer as JetpackItem;
                if (jp == null || jp.playerHeldBy != p || !jp.IsOwner) return;
                Track(jp);
                bool wanted = jp.jetpackActivated;
                // ZeroGMath decides which side, if either, lags the item's actual state.
                ZeroGMath.JetpackResync(PresenceMask.AppliesTo(p), wanted, _vanillaOn, _peersOn, out bool resendVanilla, out bool feedPeers);
                if (feedPeers)
                {
                    _peersOn = wanted;
                    PeerSync.FeedJetpack(jp, wanted, wanted);
                    Plugin.Debug("[Mask] jetpack " + (wanted ? "on" : "off") + " sent to SimpleOrbit players (" + why + ")");
                }
                if (resendVanilla)
                {
                    // Skipped when there is no live networking.
                    if (jp.NetworkManager == null || !jp.NetworkManager.IsListening) return;
                    // _own lets BeforeSend pass this call through and set both states to wanted,
                    // instead of masking it again.
                    _own = true;
                    try { jp.ActivateItemRpc(wanted, wanted); }
                    finally { _own = false; }
                    Plugin.Logger.LogInfo("[Mask] jetpack " + (wanted ? "on" : "off") + " re-sent to everyone (" + why + ")");
                }
            }
            catch (System.Exception e) { Plugin.Debug("[Mask] jetpack resync failed: " + e.Message); }
        }

        /// <summary>Drive the remote owner's jetpack FX from a SimpleOrbit feed.</summary>
        internal static void ApplyRemote(PlayerControllerB p, ulong itemId, bool onOff, bool buttonDown)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || nm.SpawnManager == null) return;
            if (!nm.SpawnManager.SpawnedObjects.TryGetValue(itemId, out NetworkObject no) || no == null) return;
            JetpackItem jp = no.GetComponent<JetpackItem>();
            // Only a non-owner copy held by p is driven. The owner's item runs its own activation.
            if (jp == null || jp.IsOwner || jp.playerHeldBy != p) return;
            jp.isBeingUsed = onOff;
            jp.ItemActivate(onOff, buttonDown);
        }
    }
}
