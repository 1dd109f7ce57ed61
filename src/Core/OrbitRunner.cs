/*
 * Drives the mod from one MonoBehaviour. LateUpdate, while a round and a local player exist, ticks
 * the state latch, then the network link, then each feature in a fixed order. OnGUI draws the ship
 * marker, and OnDestroy undoes each feature's global changes and shuts the link down. Instance
 * points at the runner that woke up most recently.
 */
using System;
using SimpleOrbit.Features;
using UnityEngine;

namespace SimpleOrbit.Core
{
    internal class OrbitRunner : MonoBehaviour
    {
        internal static OrbitRunner Instance;

        private void Awake()
        {
            Instance = this;
        }

        private void LateUpdate()
        {
            StartOfRound sor = StartOfRound.Instance;
            GameNetcodeStuff.PlayerControllerB player = OrbitState.Local;
            if (sor == null || player == null) { return; }

            // An exception anywhere in this chain skips the steps after it for that frame and is
            // logged as an error.
            try
            {
                OrbitState.TickLatch(sor);
                OrbitNet.Tick();
                RouteClock.Tick(sor);
                OrbitDoor.Tick(sor, player);
                PresenceMask.Tick(sor, player);
                // The exterior shows only while the door is open and the view is in orbit, and it
                // reads the door state that OrbitDoor.Tick has just updated.
                ShipExterior.Tick(sor, OrbitDoor.IsOpen && OrbitState.InOrbitVisual(sor));
                LadderAssist.Tick(sor, player);
                FogOff.Tick(sor);
                SpaceView.Tick(sor);
                // Stars and the intercom have their own try blocks, so their failures go only to
                // the debug log and the rest of the chain keeps running.
                try { ShootingStars.Tick(sor); } catch (Exception ex) { Plugin.Debug("[Stars] " + ex.Message); }
                try { SpaceIntercom.Tick(sor); } catch (Exception ex) { Plugin.Debug("[Intercom] " + ex.Message); }
                StarSky.Tick(sor);
                PlanetOrbit.Tick(sor);
                TravelRumble.Tick(sor);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError("[Runner] " + ex);
            }
        }

        private void OnGUI()
        {
            try { ShipMarker.Draw(); }
            catch (Exception ex) { Plugin.Debug("[Marker] " + ex.Message); }
        }

        private void OnDestroy()
        {
            // The runner dies with the game object: put every global change back before that.
            // Each restore has its own try, so one failure does not stop the rest.
            try { OrbitDoor.Reset(); } catch { }
            try { ShipExterior.Reset(); } catch { }
            try { StarSky.Restore(StartOfRound.Instance); } catch { }
            try { PlanetOrbit.Restore(StartOfRound.Instance); } catch { }
            try { SpaceView.Restore(StartOfRound.Instance, "lobby closed / scene change"); } catch { }
            try { ShootingStars.Drop("lobby closed / scene change"); } catch { }
            try { SpaceIntercom.Drop(); } catch { }
            try { FogOff.Restore("lobby closed / scene change"); } catch { }
            try { TravelRumble.Reset(); } catch { }
            try { RouteClock.Reset(); } catch { }
            try { LadderAssist.Reset(); } catch { }
            try { ZeroG.Reset(OrbitState.Local); } catch { }
            try { JetpackMask.Reset(); } catch { }
            try { LookCache.Clear(); } catch { }
            try { OrbitNet.Shutdown("lobby closed / scene change"); } catch { }
            try { SpaceView.ResetSession(); } catch { }
            // Cleared outside any try, so the next scene always starts unlatched.
            OrbitState.LandingLatched = false;
            // Instance is cleared only if it still points here, so a newer runner's reference
            // survives.
            if (Instance == this) { Instance = null; }
        }
    }
}
