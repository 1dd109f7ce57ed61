using System.Collections.Generic;
using SimpleOrbit.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace SimpleOrbit.Features
{
    /// <summary>
    /// The planet's fog while the orbit view is shown (Plugin.FogOffAllowed). A volume with a fog override that turns
    /// fog and volumetric fog off is placed for the camera, and every enabled local volumetric fog is switched off.
    /// Both are undone when orbit is left, a landing starts or the lever is pulled.
    /// </summary>
    internal static class FogOff
    {
        /// <summary>
        /// Set only by Begin and cleared only by Restore, so Tick acts once per change of state
        /// rather than every call.
        /// </summary>
        private static bool _active;
        private static Volume _vol;              // explicit no-fog override
        private static VolumeProfile _profile;
        private static readonly List<LocalVolumetricFog> _locals = new List<LocalVolumetricFog>();

        /// <summary>
        /// Called repeatedly. Begin and Restore run only when the wanted state differs from the
        /// current one, so the volume is never created twice.
        /// </summary>
        internal static void Tick(StartOfRound sor)
        {
            // Fog stays on during a latched landing or a level load even while the orbit view
            // still shows, so the real fog is back before the planet is visible up close.
            bool want = Plugin.FogOffAllowed && OrbitState.InOrbitVisual(sor)
                && !OrbitState.LandingLatched && !sor.beganLoadingNewLevel;
            if (want == _active)
            {
                return;
            }

            if (want)
            {
                Begin(sor);
            }
            else
            {
                // The reason goes only into the log.
                Restore(OrbitState.LandingLatched ? "lever pulled" : "left orbit / landing / cutscene");
            }
        }

        private static void Begin(StartOfRound sor)
        {
            Camera camera = SpaceUtil.Cam(sor);
            // Reading the current fog is for the log only. A failure there is swallowed so it can
            // never stop fog from being switched off.
            string was = "?";
            try
            {
                Fog existing = SpaceUtil.Stack(camera)?.GetComponent<Fog>();
                if (existing != null)
                {
                    was = $"enabled={existing.enabled.value} volumetric={existing.enableVolumetricFog.value} attenuation={existing.meanFreePath.value:0.#}m";
                }
            }
            catch
            {
            }

            // the planet is covered by an explicit no-fog override; local fog volumes are switched off below.
            _vol = SpaceUtil.MakeVolume("SimpleOrbit_NoFogVolume", camera, out _profile);
            // Both parameters are overridden explicitly, so the volume forces fog off rather than
            // inheriting whatever the planet's profile sets.
            Fog noFog = _profile.Add<Fog>(false);
            noFog.enabled.Override(false);
            noFog.enableVolumetricFog.Override(false);

            // Only volumes that were enabled and switched off here are recorded. Restore therefore
            // never turns on a local fog that was already off before orbit.
            _locals.Clear();
            foreach (LocalVolumetricFog local in Object.FindObjectsOfType<LocalVolumetricFog>())
            {
                if (local != null && local.enabled)
                {
                    local.enabled = false;
                    _locals.Add(local);
                }
            }

            _active = true;
            Plugin.Debug($"[Fog] OFF in orbit (was: {was}); {_locals.Count} local fog volume(s) switched off; volume layer {_vol.gameObject.layer}");
        }

        internal static void Restore(string why)
        {
            // A Restore with nothing active, or a second Restore, does nothing.
            if (!_active)
            {
                return;
            }

            _active = false;
            SpaceUtil.DestroyVolume(_vol, _profile);
            _vol = null;
            _profile = null;
            int shown = 0;
            foreach (LocalVolumetricFog local in _locals)
            {
                // Volumes destroyed since Begin compare equal to null in Unity and are skipped.
                if (local != null)
                {
                    local.enabled = true;
                    shown++;
                }
            }

            _locals.Clear();
            Plugin.Debug($"[Fog] restored ({why}); {shown} local fog volume(s) back on");
        }
    }
}
