using System.IO;
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;
using SimpleOrbit.Core;

namespace SimpleOrbit.Features
{
    // Two kinds of packets between modded players.
    //
    // ── MASK (a door edge, once) ──────────────────────────
    // When a modded player opens the orbit door they say so, together with
    // their position, posture and rotation. The packet is kept per player and
    // published to the other modded players.
    //
    // ── FEED (real behaviour, modded -> modded only) ──────
    // A modded sender reports its real events (position, rotation, animation
    // state, special animation, jump, landing, physics parent changes) to the
    // other modded players. Only sent while another modded peer is present.
    internal static class PeerSync
    {
        // feed kinds
        internal const byte FPos = 1, FRot = 2, FRotFull = 3, FAnim = 4, FSpecial = 5,
                            FJump = 6, FLand = 7, FPhysSet = 8, FPhysRemove = 9;
        internal const byte FJetpack = 10;

        // Feed needs the mod on and at least one other modded peer.
        internal static bool FeedOn => OrbitNet.On && OrbitNet.AnyModdedPeer;

        /// <summary>
        /// -1 when there is no local player yet. Every sender checks for this so a packet never
        /// carries a negative index.
        /// </summary>
        private static int MyIdx => OrbitState.Local != null ? (int)OrbitState.Local.playerClientId : -1;
        /// <summary>
        /// Writes three floats, x then y then z. ReadVector must read them back in the same order.
        /// </summary>
        private static void WriteVector(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        /// <summary>
        /// Reads exactly the 12 bytes that WriteVector writes.
        /// </summary>
        internal static Vector3 ReadVector(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        // ─── SENDING (modded client only) ─────────────────
        internal static void SendDoor(bool open)
        {
            // The door packet is only published once the link is up and the local index is known.
            // A packet that is dropped here is not retried later.
            if (!OrbitNet.On || !OrbitNet.Linked || MyIdx < 0) return;
            int idx = MyIdx;
            // The index is copied into a local before the lambda runs, so the payload keeps the
            // value checked above.
            OrbitNet.Publish(OrbitNet.NDoor, OrbitNet.Payload(w => { w.Write(idx); w.Write(open); }));
            Plugin.Debug($"[Sync] told modded players: door {(open ? "OPEN" : "closed")}");
        }

        internal static void SendMask(PlayerControllerB p, bool active)
        {
            // This takes any player, not only the local one, so the index comes from p itself
            // rather than from MyIdx.
            if (!OrbitNet.On || !OrbitNet.Linked || p == null) return;
            int idx = (int)p.playerClientId;
            // Falls back to the root transform when the body is missing. The position and yaw are
            // then read in that transform's local frame.
            var pb = p.thisPlayerBody != null ? p.thisPlayerBody : p.transform;
            Vector3 pos = pb.localPosition;
            bool inE = p.isInElevator, inS = p.isInHangarShipRoom;
            // Yaw comes from the body, pitch from the camera. ApplyMask reads them in this order,
            // then rounds them to shorts as (pitch, yaw).
            float yaw = pb.localEulerAngles.y, pitch = p.cameraUp;
            // kept per player: a modded client joining later must still be told
            byte[] c = OrbitNet.Payload(w => { w.Write(idx); w.Write(active); WriteVector(w, pos); w.Write(inE); w.Write(inS); w.Write(yaw); w.Write(pitch); });
            // The packet is stored before it is published, so a later joiner gets the same bytes
            // everyone else saw.
            OrbitNet.RememberMask(idx, c);
            OrbitNet.Publish(OrbitNet.NMask, c);
        }

        // ─── FEED (modded client -> other modded clients) ─
        private static void Feed(byte kind, System.Action<BinaryWriter> body)
        {
            // Nothing is sent while no other modded peer is present. Events raised in that time
            // are simply lost, not queued.
            if (!FeedOn || MyIdx < 0) return;
            int idx = MyIdx;
            // Layout is index, kind, then body. PeerView.ApplyFeed reads the kind first and the
            // body fields in exactly the order the Feed* methods write them.
            OrbitNet.Publish(OrbitNet.NFeed, OrbitNet.Payload(w => { w.Write(idx); w.Write(kind); body(w); }));
        }

        internal static void FeedPos(Vector3 pos, bool inE, bool inS, bool exhausted, bool grounded)
            => Feed(FPos, w => { WriteVector(w, pos); w.Write(inE); w.Write(inS); w.Write(exhausted); w.Write(grounded); });

        internal static void FeedRot(short rot, short yRot)
            => Feed(FRot, w => { w.Write(rot); w.Write(yRot); });

        internal static void FeedRotFull(Vector3 eulers, Vector3 cam, bool syncCam)
            => Feed(FRotFull, w => { WriteVector(w, eulers); WriteVector(w, cam); w.Write(syncCam); });

        internal static void FeedAnim(int state, float speed)
            => Feed(FAnim, w => { w.Write(state); w.Write(speed); });

        // (special, timed, ladder, yVal) - yVal is applied as a rotation by
        // receivers when the special animation starts
        internal static void FeedSpecial(bool special, float timed, bool ladder, short yVal)
            => Feed(FSpecial, w => { w.Write(special); w.Write(timed); w.Write(ladder); w.Write(yVal); });

        /// <summary>
        /// A jump has no body, only the index and kind.
        /// </summary>
        internal static void FeedJump() => Feed(FJump, w => { });

        internal static void FeedLand(bool hard, bool soft)
            => Feed(FLand, w => { w.Write(hard); w.Write(soft); });

        /// <summary>
        /// Sends the network object id, not a reference. Receivers drop the event when that id is
        /// not spawned on their side.
        /// </summary>
        internal static void FeedPhysSet(Vector3 pos, ulong objectId, bool isOverride, bool inE, bool inS)
            => Feed(FPhysSet, w =>
            {
                WriteVector(w, pos);
                w.Write(objectId);
                w.Write(isOverride);
                w.Write(inE);
                w.Write(inS);
            });

        /// <summary>
        /// The masked owner's jetpack switch, by the item's network id; receivers hand it to
        /// JetpackMask.ApplyRemote.
        /// </summary>
        internal static void FeedJetpack(JetpackItem jp, bool onOff, bool buttonDown)
            => Feed(FJetpack, w => { w.Write(jp.NetworkObjectId); w.Write(onOff); w.Write(buttonDown); });

        internal static void FeedPhysRemove(Vector3 pos, bool removeOverride, bool removeBoth, bool inE, bool inS)
            => Feed(FPhysRemove, w =>
            {
                WriteVector(w, pos);
                w.Write(removeOverride);
                w.Write(removeBoth);
                w.Write(inE);
                w.Write(inS);
            });
    }
}
