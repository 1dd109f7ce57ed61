/*
 * Replaces the ship's sky while it is in orbit. Tick runs the per-frame logic: it decides whether
 * the orbit view should show, builds a client-side HDRP volume with a PhysicallyBasedSky on the
 * first frame, and swaps in a LookCache entry's star and moon textures once that entry is ready
 * and the old moon has faded out. Two 0..1 factors, _skyVis and _moonVis, pace every fade from the
 * fade settings and the RouteClock departure and arrival times. UpdateSky then places, swings and
 * spins the planet sphere relative to the ship door, after which UpdateSun and UpdateLight steer a
 * sky-only sun and two hull lights. Placements come from seeded Rng streams, and OrbitNet time is
 * used where present, so host and clients agree. Restore tears everything down and re-enables the
 * vanilla planet.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using SimpleOrbit.Core;
using SimpleOrbit.Space;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace SimpleOrbit.Features
{
    // Looking-out orbital view. A client-side Volume redefines the space sky (per-moon cubemap,
    // look-matched), ground color/emission texture (our generated moon), airDensity (per-moon
    // atmosphere), and planet center/radius (so the rays bend at its limb) during an orbit view.
    internal static class SpaceView
    {
        /// <summary>
        /// True from Begin until Restore; every per-frame update in Tick runs only while this
        /// holds.
        /// </summary>
        internal static bool Active => _active;

        /// <summary>
        /// Reports the backdrop as up only once the sky is at least 85% faded in, not merely
        /// created.
        /// </summary>
        internal static bool BackdropUp => _active && _skyVis >= 0.85f;

        /// <summary>
        /// When neither procedural part is enabled, Tick restores any active view and does nothing
        /// else.
        /// </summary>
        private static bool FeatureOn => Plugin.ProceduralSky || Plugin.ProceduralMoon;

        /// <summary>
        /// Radius in metres given to the sky's planet. UpdateSky places the sphere's centre at R /
        /// sin(angular radius) so that it covers the chosen angle; for example, a 30° radius puts
        /// the centre 2R from the hull.
        /// </summary>
        private const float PlanetRadius = 6_378_100f;
        /// <summary>
        /// Sentinel zone outside the valid -1..1 range, meaning no placement zone has been picked
        /// or reported yet.
        /// </summary>
        private const int NoZone = 99;

        private static bool _active;
        private static Volume _vol;
        private static VolumeProfile _profile;
        private static PhysicallyBasedSky _pbs;
        /// <summary>
        /// Cache entry whose textures are applied to the sky right now. It is null after Begin
        /// resets it until Apply runs, and again after Restore.
        /// </summary>
        private static LookEntry _shown;
        /// <summary>
        /// _moonVis and _skyVis are 0..1 visibility factors. _drift and _skyAngle are degrees
        /// wrapped to [0,360). _since counts seconds since Begin and feeds StarSky.Ease.
        /// </summary>
        private static float _moonVis, _skyVis, _drift, _skyAngle, _since;
        /// <summary>
        /// Time.time stamps where -1 means unset. Only the swap inside Tick sets _appliedAt; the
        /// first Apply from Begin leaves it at -1, so the first look never counts as swapped during
        /// a trip.
        /// </summary>
        private static float _begunAt = -1f, _appliedAt = -1f;
        private static int _visits;
        /// <summary>
        /// Arrival fly-in progress: -1 when off, otherwise 0..1 as the moon shrinks from far away
        /// to its orbit size.
        /// </summary>
        private static float _approach = -1f;
        /// <summary>
        /// Time a differing target was first seen while another entry was shown; -1 when nothing is
        /// pending.
        /// </summary>
        private static float _waitSince = -1f;
        /// <summary>
        /// MoonVersion last pushed to the ground textures. A mismatch in Tick re-applies the moon
        /// texture, so a later full-detail bake replaces the quick one without a swap.
        /// </summary>
        private static int _moonVersion = -1;

        /// <summary>
        /// Per-visit layout of moon, stars and companion planet. Angles are in degrees unless
        /// noted; Az and Top are the moon's azimuth from the door and its top-edge elevation.
        /// </summary>
        private struct Placement
        {
            public float Az, Top, Size, Drift, AxisYaw;
            public OrbitSlot Slot;
            public Quaternion SurfaceRot;
            public Vector3 SkyEuler;   // yaw = per-visit offset; pitch/roll = per-visit tilt
            public float OrbitPhase;   // where on the swing this visit starts (radians)
            public float OrbitDir;     // horizontal sway direction this visit (+1 or -1)
            public float OrbitArc;     // vertical pass direction (+1 up first, -1 down)
            public float SpinYaw;      // compass yaw of this visit's spin pole (degrees)
            public float SpinTilt;     // pole tilt off vertical (degrees) - kept small
            public float PlanetAz;     // where the companion planet sits relative to the door (+ = right)
            public float PlanetEl;     // its height (>0 above the horizon) when pinned
            public float PlanetTwist;  // rotation about its look direction (deg)
        }
        /// <summary>
        /// Placement used by UpdateSky, replaced on each Apply and on a host-forced re-pick.
        /// </summary>
        private static Placement _place;
        /// <summary>
        /// Zone (-1 left, 0 middle, 1 right) of the latest pick and of the one before it.
        /// PickPlacement avoids one of them so that back-to-back visits do not repeat a side.
        /// </summary>
        private static int _lastZone = NoZone, _prevZone = NoZone;
        /// <summary>
        /// Last zone the host reported for a map seed and level; int.MinValue and NoZone mean no
        /// report.
        /// </summary>
        private static int _hostSeed = int.MinValue, _hostLevel = int.MinValue, _hostZone = NoZone;
        /// <summary>
        /// Rotation that turns the moon's main feature toward the viewer. It is computed once per
        /// visit and multiplied onto the surface rotation every frame.
        /// </summary>
        private static Quaternion _featureAlign = Quaternion.identity;
        /// <summary>
        /// Feature direction in the moon texture's space, with X negated in Apply.
        /// </summary>
        private static Vector3 _featureTex;
        private static bool _alignPending;
        /// <summary>
        /// Door direction in ship-local space, so that DoorDir follows the hull as it moves in
        /// orbit.
        /// </summary>
        private static Vector3 _doorLocal = Vector3.forward;
        /// <summary>
        /// Realtime stamp for the next exposure sample; Tick resamples every 2 seconds.
        /// </summary>
        private static float _nextCalib;
        /// <summary>
        /// _white eases toward _whiteTarget each frame and scales every emission and light
        /// intensity, so brightness follows the camera exposure.
        /// </summary>
        private static float _white = 1f, _whiteTarget = 1f;
        private static string _exposureHow = "";

        private const float LateFade = 0.7f;

        private static bool _riseLogged;

        /// <summary>
        /// Extra degrees the moon sinks below its resting height while it fades out.
        /// </summary>
        private const float SinkDeg = 24f;
        private const float OutMax = 2f;
        /// <summary>
        /// Seconds the sky takes to dip out during a swap and to climb back after a quick fade-in.
        /// </summary>
        private const float SwapDip = 0.3f;
        /// <summary>
        /// At the start of a fly-in the moon sits this many times its resting distance away.
        /// </summary>
        private const float ApproachFar = 6f;
        /// <summary>
        /// Seconds for the moon to fade in once it has been swapped in during a flight.
        /// </summary>
        private const float ApproachFadeIn = 0.8f;
        /// <summary>
        /// Shortest time the fly-in may take, even if the predicted arrival end is sooner.
        /// </summary>
        private const float ApproachMinSec = 1.5f;
        /// <summary>
        /// _quickIn lets the sky recover at the SwapDip rate after a faded swap, instead of at the
        /// slower fade rate.
        /// </summary>
        private static bool _swapDip, _quickIn;
        private static bool _waitLogged;
        /// <summary>
        /// Sky visibility at the end of the previous frame, which the quick fade-in climbs from.
        /// </summary>
        private static float _skyVisPrev;
        // Orbital swing: the view's direction drifts back and forth near the door so the planet
        // slides across the window instead of sitting below it. Driven by the network clock where
        // one exists.
        private const double OrbitPeriodSec = 300d;
        /// <summary>
        /// At speed 1 one full swing lasts OrbitPeriodSec (300 s). The vertical swell is a quarter
        /// of the horizontal swing.
        /// </summary>
        private const float ArcShare = 0.25f;               // vertical swing as a fraction of the horizontal one
        /// <summary>
        /// DoorAzMax caps the azimuth range a placement may pick. ViewAzMax clamps azimuth after
        /// the swing is added.
        /// </summary>
        private const float DoorAzMax = 34f;
        private const float ViewAzMax = 40f;
        /// <summary>
        /// DoorTop lifts the configured top edge by 9° and keeps it within 1..10°; ViewTop bounds
        /// the view's top edge.
        /// </summary>
        private const float DoorLift = 9f;
        private const float DoorTopMin = 1f;
        private const float DoorTopMax = 10f;
        private const float ViewTopMin = -1f;
        private const float ViewTopMax = 12f;
        /// <summary>
        /// Local orbit clock, used only when no network time is available.
        /// </summary>
        private static double _localOrbitT;
        /// <summary>
        /// Current swing offsets in degrees and surface spin angle, written by UpdateOrbit each
        /// frame.
        /// </summary>
        private static float _swingAz, _swingEl, _spin;

        /// <summary>
        /// Prefab whose renderers are hidden. _hidden holds only the renderers this class switched
        /// off, so restoring never enables a renderer that was already off.
        /// </summary>
        private static GameObject _hiddenFor;
        private static readonly List<Renderer> _hidden = new List<Renderer>();

        /// <summary>
        /// Moonlight on the hull, created lazily and destroyed by Restore. _lightVis fades it, and
        /// _lastLightIntensity (-1 = force write) skips writes that change by under 1%.
        /// </summary>
        private static GameObject _lightGo;
        private static HDAdditionalLightData _light;
        private static float _lightVis;
        private static float _lastLightIntensity = -1f;
        /// <summary>
        /// Light from above onto the roof, managed like the moonlight. _topRamp scales it by the
        /// local player's height above the floor.
        /// </summary>
        private static GameObject _topGo;
        private static HDAdditionalLightData _top;
        private static float _topVis, _topRamp;
        private static float _lastTopIntensity = -1f;

        /// <summary>
        /// Map seed, level ID and moon seed of the last varied placement. They let a repeat pick
        /// for the same arrival be recognised.
        /// </summary>
        private static int _placeSeed, _placeLevel, _placeMoon;
        private static bool _havePlace;

        /// <summary>
        /// Sky-only sun light. _sunUse (0..1) is how present it is, and _eclBlend (0..1) blends
        /// toward the eclipse position and look.
        /// </summary>
        private static GameObject _sunGo;
        private static HDAdditionalLightData _sun;
        private static float _sunUse, _eclBlend;
        /// <summary>
        /// Local sun clock, used when no network time exists.
        /// </summary>
        private static double _localSunT;
        private static float _nextSunLog;
        private static bool _sunLoggedEclipse;
        private static bool _sunPlacedLog;
        /// <summary>
        /// Whether the sun currently sits inside the door view cone and outside the moon disk;
        /// shown in the sun log.
        /// </summary>
        private static bool _sunInDoorView;
        /// <summary>
        /// Smoothed sun direction; the light's rotation is taken from it.
        /// </summary>
        private static Vector3 _sunDir = Vector3.up;
        /// <summary>
        /// When set, the next UpdateSun jumps straight to its target instead of turning toward it.
        /// </summary>
        private static bool _sunSnap = true;
        private static float _lastSunLux = -1f;
        /// <summary>
        /// White level captured on the first frame exposure is ready; -1 means not captured yet.
        /// Sun lux may follow _white only within 0.7x..1.4x of it.
        /// </summary>
        private static float _sunWhiteRef = -1f;
        private static Vector3 _doorOut = Vector3.forward;
        private static Vector3 _moonDir = Vector3.forward;
        private static Vector3 _limbDir = Vector3.forward;
        private static readonly Color SunColor = new Color(1f, 0.98f, 0.95f);
        private static readonly Color CoronaColor = new Color(0.92f, 0.95f, 1f);
        /// <summary>
        /// Foreign sky lights and sun meshes muted during an eclipse, kept so they can be restored
        /// exactly.
        /// </summary>
        private static readonly List<HDAdditionalLightData> _mutedLights = new List<HDAdditionalLightData>();
        private static readonly List<Renderer> _mutedRenderers = new List<Renderer>();
        /// <summary>
        /// Realtime stamp for the next search for foreign suns, spaced 0.5 s apart.
        /// </summary>
        private static float _nextForeignScan;

        /// <summary>
        /// Caps on sun disk and flare brightness, in units of the per-lux factor computed in
        /// UpdateSun.
        /// </summary>
        private const float DiskCap = 2.5f;
        private const float GlowCap = 1f;

        // Sun flare size for orbit-view backdrop sun.
        private const float SunFlareSize = 1.75f;
        /// <summary>
        /// Degrees of sky the sun must keep beyond the moon's edge in KeepClear.
        /// </summary>
        private const float MoonEdgeClear = 20f;
        /// <summary>
        /// Half-width in degrees of the cone straight out of the door that the moving sun is pushed
        /// out of.
        /// </summary>
        private const float DoorViewHalf = 45f;
        /// <summary>
        /// Limits for how far the sun's white level may follow exposure away from the locked
        /// reference.
        /// </summary>
        private const float WhiteFollowDown = 0.7f;
        private const float WhiteFollowUp = 1.4f;
        /// <summary>
        /// Sun disk diameter in degrees at full eclipse, replacing the configured size.
        /// </summary>
        private const float EclipseDiameter = 4.5f;
        private const float DwellK = 0.25f;

        /// <summary>
        /// Example: a resting top of 5° gives clamp(14, 1, 10) = 10°, and -5° gives 4°, so the moon
        /// always shows through the door band.
        /// </summary>
        internal static float DoorTop(float top)
        {
            return Mathf.Clamp(top + DoorLift, DoorTopMin, DoorTopMax);
        }

        /// <summary>
        /// Passes the moon, planet and level names (null when missing), in that order, to
        /// OrbitSlotMath.Resolve together with the forced-slot setting.
        /// </summary>
        private static OrbitSlot SlotFor(StartOfRound sor, LookInfo i)
        {
            string moon = i != null ? i.MoonName : null;
            string planet = sor != null && sor.currentLevel != null ? sor.currentLevel.PlanetName : null;
            string level = sor != null && sor.currentLevel != null ? sor.currentLevel.name : null;
            return OrbitSlotMath.Resolve(ModConfig.ForceMoonSlot.Value, new[] { moon, planet, level });
        }

        /// <summary>
        /// Runs once per frame from the caller. It decides whether to show the view, steps the
        /// fades, swaps entries, publishes state to LookCache, samples exposure and then updates
        /// planet, sky and lights in that order.
        /// </summary>
        internal static void Tick(StartOfRound sor)
        {
            // With both features off, an active view is torn down and nothing else runs.
            if (!FeatureOn)
            {
                if (_active)
                    Restore(sor, "switched off");
                return;
            }

            // Pumps the cache and requests the current level's entry while in orbit or leaving, so
            // that its bake can start before it is needed.
            LookCache.Pump();
            bool inOrbit = OrbitState.InOrbitVisual(sor);
            if (sor.currentLevel != null && (inOrbit || sor.shipIsLeaving))
                LookCache.Get(sor.currentLevel);

            // Shows the view only in orbit, before the lever latches a landing, while no new level
            // is loading, and only with a level and a ship transform present.
            bool show = inOrbit && !OrbitState.LandingLatched && !sor.beganLoadingNewLevel
                && sor.currentLevel != null && sor.elevatorTransform != null;
            if (!show)
            {
                if (_active)
                    Restore(sor, OrbitState.LandingLatched ? "lever pulled" : !inOrbit ? "left orbit / landing / cutscene" : "loading level");
                return;
            }

            LookEntry target = LookCache.Get(sor.currentLevel);
            // On a fresh start nothing is shown until the target has baked; Begin then applies it
            // directly.
            if (!_active)
            {
                if (!target.Ready)
                    return;
                Begin(sor, target);
            }
            else if (target.Failed && _shown != target)
            {
                // A failed bake tears the view down only when the failed entry is not the one
                // already on screen.
                Restore(sor, "texture generation failed");
                return;
            }

            // step is the per-frame fraction of a full fade. For example, fadeSec 2 at dt 0.016
            // gives 0.008, so a full fade takes 2 s. With fades off, step is 1 and values snap.
            float dt = Time.deltaTime;
            float now = Time.time;
            _since += dt;
            bool fade = ModConfig.TransitionFade.Value;
            float fadeSec = Mathf.Max(0.1f, ModConfig.FadeSeconds.Value);
            float step = fade ? dt / fadeSec : 1f;
            bool travelling = sor.travellingToNewLevel;

            // The pending-wait stamp is cleared as soon as the target is the shown entry.
            if (target == _shown)
                _waitSince = -1f;

            // Swap path. The moon fades out first, while the sky stays up until the target is
            // ready and the moon is gone. The sky then dips out within SwapDip, and only when both
            // are at 0 does Apply switch the textures.
            if (target != _shown)
            {
                // The moon fade never takes longer than 2 s. For example, fadeSec 3 still fades
                // the moon out in 2 s.
                float moonStep = fade ? dt / Mathf.Min(2f, fadeSec) : 1f;
                _moonVis = Mathf.MoveTowards(_moonVis, 0f, moonStep);
                if (_waitSince < 0f)
                {
                    _waitSince = now;
                    _waitLogged = false;
                }
                // While the new entry is still baking or the old moon is visible, the old sky is
                // pushed back to full so the screen is never empty.
                if (!target.Ready || _moonVis > 0f)
                {
                    _swapDip = false;
                    _skyVis = Mathf.MoveTowards(_skyVis, 1f, step);
                    if (!target.Ready && !_waitLogged && now - _waitSince > 0.5f)
                    {
                        _waitLogged = true;
                        Plugin.Debug("[Space] " + target.Info.MoonName + " still baking; keeping "
                            + (_shown != null ? _shown.Info.MoonName + "'s" : "the old") + " sky, stars and sun up meanwhile");
                    }
                }
                else
                {
                    // Ready and moon gone: the sky drops to 0 over SwapDip seconds, or at once
                    // with fades off.
                    _swapDip = true;
                    _skyVis = fade ? Mathf.MoveTowards(_skyVis, 0f, dt / SwapDip) : 0f;
                }

                // Both factors at 0 and the target ready; _quickIn is set so that the new sky can
                // climb back quickly.
                if (_moonVis <= 0f && _skyVis <= 0f && target.Ready)
                {
                    Apply(sor, target);
                    _appliedAt = now;
                    _riseLogged = false;
                    _swapDip = false;
                    _quickIn = fade;
                    Plugin.Debug($"[Space] swapped to {target.Info.MoonName} {now - _waitSince:0.00}s after it was requested here " +
                        $"(first look ready {(target.FirstLookAt >= 0f ? target.FirstLookAt - target.StartedAt : -1f):0.00}s after its bake started; " +
                        $"{(target.Full ? "full detail" : "quick moon, full detail follows")})");
                    _waitSince = -1f;
                    // Diagnostic only: logs when the entry became ready after an arrival that
                    // happened during this session.
                    if (RouteClock.ArriveAt >= _begunAt && RouteClock.ArriveAt >= RouteClock.DepartAt && RouteClock.ArriveAt >= 0f
                        && _appliedAt > RouteClock.ArriveAt)
                        Plugin.Debug($"[Space] {target.Info.MoonName} was ready {now - RouteClock.ArriveAt:0.0}s after arrival: quick fade-in");
                }
            }
            else if (!fade)
            {
                // Fades off: the sky snaps to full, and during a trip the moon stays hidden until
                // a swap has happened on this trip.
                _skyVis = 1f;
                _moonVis = travelling && !SwappedThisTrip() ? 0f : 1f;
            }
            else if (travelling)
            {
                // Flying: the sky returns to full. The moon rises over ApproachFadeIn seconds once
                // the new entry has been swapped in this trip; otherwise it keeps fading out.
                _skyVis = Mathf.MoveTowards(_skyVis, 1f, step);
                bool swapped = SwappedThisTrip();
                _moonVis = Mathf.MoveTowards(_moonVis, swapped ? 1f : 0f, swapped ? dt / ApproachFadeIn : step);
                if (swapped && !_riseLogged)
                {
                    _riseLogged = true;
                    // Setting _approach to 0 starts the fly-in, which the block after this one
                    // advances until it reaches 1.
                    _approach = 0f;
                    Plugin.Debug($"[Space] {_shown?.Info.MoonName} approaching during the flight " +
                        $"({(_shown != null && _shown.Full ? "full detail" : $"quick {_shown?.PreviewRes}px moon, full detail crossfades in")}; " +
                        $"full size when the arrival sound ends, predicted in {PredictedArrivalEnd(sor) - now:0.0}s)");
                }
            }
            else if (ArrivedThisSession() && (_moonVis < 1f || _skyVis < 1f))
            {
                // After arrival, both factors are timed to finish when the arrival sound ends, but
                // at least 0.7 s after a swap that only happened after arrival.
                float end = RouteClock.ArriveSoundEnd;
                if (_appliedAt > RouteClock.ArriveAt)
                    end = Mathf.Max(end, _appliedAt + 0.7f);
                TimedTo(ref _skyVis, end, now, dt, 0f);
                bool rising = _moonVis < 1f;
                // If the swap landed between departure and arrival, the moon rises at a fixed
                // RiseSec rate instead of being timed to the sound.
                if (_appliedAt >= RouteClock.DepartAt && RouteClock.DepartAt >= 0f && _appliedAt <= RouteClock.ArriveAt)
                    _moonVis = Mathf.MoveTowards(_moonVis, 1f, dt / RiseSec(fadeSec));
                else
                    TimedTo(ref _moonVis, end, now, dt, RiseSec(fadeSec));
                if (rising && _moonVis >= 1f)
                    Plugin.Debug($"[Space] moon up ({now - RouteClock.ArriveSoundEnd:+0.00;-0.00}s vs. end of vanilla arrival sound)");
            }
            else
            {
                // Steady state: the sky returns at the fade rate and the moon at 0.6 of it.
                _skyVis = Mathf.MoveTowards(_skyVis, 1f, step);
                _moonVis = Mathf.MoveTowards(_moonVis, 1f, step * 0.6f);
            }

            if (_approach >= 0f)
            {
                // A fly-in ends early if the shown entry changes, fades are turned off or the
                // procedural moon is off.
                if (target != _shown || !fade || !Plugin.ProceduralMoon)
                {
                    _approach = -1f;
                }
                else
                {
                    // Uses the real end of the arrival sound once an arrival after departure has
                    // been recorded; otherwise it uses the predicted end.
                    bool heard = RouteClock.ArriveAt >= RouteClock.DepartAt && RouteClock.ArriveSoundEnd > 0f;
                    TimedTo(ref _approach, heard ? RouteClock.ArriveSoundEnd : PredictedArrivalEnd(sor), now, dt, ApproachMinSec);
                    if (_approach >= 1f)
                    {
                        _approach = -1f;
                        Plugin.Debug("[Space] " + _shown?.Info.MoonName + " reached orbit size ("
                            + (heard ? $"{now - RouteClock.ArriveSoundEnd:+0.00;-0.00}s vs. end of vanilla arrival sound" : "before arrival") + ")");
                    }
                }
            }

            if (_quickIn && target == _shown)
            {
                // The quick fade-in may only raise the sky, never lower it. It ends when the sky
                // reaches full.
                _skyVis = Mathf.Max(_skyVis, Mathf.MoveTowards(_skyVisPrev, 1f, dt / SwapDip));
                if (_skyVis >= 1f)
                    _quickIn = false;
            }
            _skyVisPrev = _skyVis;

            // A newer bake of the shown moon is applied in place, which raises detail without a
            // fade.
            if (_shown != null && _shown.MoonVersion != _moonVersion && _pbs != null)
            {
                _moonVersion = _shown.MoonVersion;
                if (_shown.Moon != null)
                {
                    _pbs.groundColorTexture.Override(_shown.Moon);
                    _pbs.groundEmissionTexture.Override(_shown.Moon);
                }
            }

            // Publishes what is on screen. Prebaking other moons is allowed only once the shown
            // entry is full detail, the ship is not flying and the sky is fully up.
            LookCache.Displayed = _shown;
            LookCache.DisplayedMoonVisible = _moonVis > 0.01f;
            LookCache.PrebakeAllowed = target == _shown && target.Full && !travelling && _skyVis >= 1f;

            // Exposure is sampled every 2 realtime seconds. A log is written only when the method
            // changes or the value moves by more than 10%.
            if (Time.realtimeSinceStartup >= _nextCalib)
            {
                _nextCalib = Time.realtimeSinceStartup + 2f;
                float white = SpaceUtil.WhiteLevel(SpaceUtil.Cam(sor), out string how);
                if (how != _exposureHow || Mathf.Abs(white - _whiteTarget) > _whiteTarget * 0.1f)
                    Plugin.Debug($"[Space] exposure: {how} -> white level {white:0.###}");
                _exposureHow = how;
                _whiteTarget = white;
            }
            // Exponential easing at a rate of 2/s. For example, at dt 0.5 the value covers 1 -
            // e^-1 ≈ 63% of the gap.
            _white = Mathf.Lerp(_white, _whiteTarget, 1f - Mathf.Exp(-dt * 2f));

            // UpdateSky must run before UpdateLight, because the moonlight aims from the planet
            // centre that UpdateSky writes this frame.
            HideVanillaPlanet(sor);
            UpdateSky(sor, dt);
            UpdateLight(sor, dt);
        }

        private static bool ArrivedThisSession()
        {
            // True only when an arrival has been recorded since Begin and it is no older than the
            // latest departure.
            return RouteClock.ArriveAt >= 0f && RouteClock.ArriveAt >= _begunAt && RouteClock.ArriveAt >= RouteClock.DepartAt;
        }

        // Moves v toward 1 so that it arrives at `end`, but never faster than 1/minSec per second.
        private static void TimedTo(ref float v, float end, float now, float dt, float minSec = 0f)
        {
            // Values already at or above 1 are clamped there and left alone.
            if (v >= 1f)
            {
                v = 1f;
                return;
            }
            // Example: v 0.5 with 1 s left at dt 0.1 gives 0.5 + 0.5 × 0.1 = 0.55; repeated each
            // frame this reaches 1 exactly at end. With 1 s or less left, the value jumps to 1
            // unless minSec caps it; for example, minSec 1.5 allows at most +0.067 per 0.1 s.
            float left = end - now;
            float next = left <= dt ? 1f : v + (1f - v) * (dt / left);
            if (minSec > 0f)
                next = Mathf.Min(next, v + dt / minSec);
            v = Mathf.Min(1f, next);
        }

        private static bool SwappedThisTrip()
        {
            // True when the latest Apply came after the latest departure and no arrival has
            // followed it yet, which means the swap happened mid-flight.
            return _appliedAt >= 0f && RouteClock.DepartAt >= 0f && _appliedAt >= RouteClock.DepartAt
                && RouteClock.ArriveAt < RouteClock.DepartAt;
        }

        private static float PredictedArrivalEnd(StartOfRound sor)
        {
            // Example: timeToArrive 10 predicts the end at departure + 2 + 10 + 2.5 = 14.5 s.
            // Travel is clamped to 0.5..30 s, and 2 s is used when no level is known.
            float travel = sor != null && sor.currentLevel != null ? Mathf.Clamp(sor.currentLevel.timeToArrive, 0.5f, 30f) : 2f;
            return RouteClock.DepartAt + 2f + travel + 2.5f;
        }

        private static float RiseSec(float fadeSec)
        {
            // Example: fadeSec 2 gives 1.6 s; 1 gives 1.2 s and 5 gives 3 s because of the clamp.
            return Mathf.Clamp(fadeSec * 0.8f, 1.2f, 3f);
        }

        private static void Begin(StartOfRound sor, LookEntry target)
        {
            // Creates the volume and a profile. VisualEnvironment is added without overriding all
            // its fields, so only the sky type, cloud type and optional ambient mode are set.
            Camera cam = SpaceUtil.Cam(sor);
            _vol = SpaceUtil.MakeVolume("SimpleOrbit_SpaceVolume", cam, out _profile);
            VisualEnvironment env = _profile.Add<VisualEnvironment>(false);
            env.skyType.Override((int)SkyType.PhysicallyBased);
            env.cloudType.Override(0);
            if (Plugin.AmbientForceAllowed && ModConfig.ForceStaticAmbient.Value)
                env.skyAmbientMode.Override(SkyAmbientMode.Static);

            // The sky is added with every parameter overridden. It uses a spherical custom planet
            // of PlanetRadius with no aerosols, unit exposure scaling and realtime updates.
            _pbs = _profile.Add<PhysicallyBasedSky>(true);
            _pbs.type.Override(PhysicallyBasedSkyModel.Custom);
            _pbs.sphericalMode.Override(true);
            _pbs.planetaryRadius.Override(PlanetRadius);
            _pbs.groundTint.Override(Color.white);
            _pbs.aerosolDensity.Override(0f);
            _pbs.skyIntensityMode.Override(SkyIntensityMode.Exposure);
            _pbs.exposure.Override(0f);
            _pbs.multiplier.Override(1f);
            _pbs.rotation.Override(0f);
            _pbs.updateMode.Override(EnvironmentUpdateMode.Realtime);
            _pbs.updatePeriod.Override(0.5f);

            // Resets all per-session fade and timing state before the first Apply, because these
            // fields are static and survive earlier sessions.
            _active = true;
            _shown = null;
            _moonVis = 0f;
            _skyVis = 0f;
            _since = 0f;
            _drift = 0f;
            _skyAngle = 0f;
            _nextCalib = 0f;
            _begunAt = Time.time;
            _appliedAt = -1f;
            _swapDip = _quickIn = false;
            _approach = -1f;
            _waitSince = -1f;
            _skyVisPrev = 0f;

            // The ambient mode and white level are read here for the log and for immediate
            // brightness.
            string ambient = AmbientMode(cam);
            _white = _whiteTarget = SpaceUtil.WhiteLevel(cam, out _exposureHow);
            ComputeDoorDirection(sor);
            // The door direction must exist before Apply, because PickPlacement and UpdateSky
            // measure azimuths from it.
            Apply(sor, target);
            // Apply itself leaves the sky factor alone; it is set here so that with fades on the
            // sky starts invisible and fades in.
            _skyVis = ModConfig.TransitionFade.Value ? 0f : 1f;
            // The sun is created up front only when the moving sun is enabled or an eclipse is
            // active; otherwise UpdateSun creates it on demand.
            if (Plugin.ProceduralSky && (LookSync.Sun || EclipseNow(sor)))
                EnsureSun();

            Plugin.Debug($"[Space] first look on screen for {target.Info.MoonName}: {Time.realtimeSinceStartup - target.StartedAt:0.00}s after its bake started " +
                $"({(target.CacheHit ? "disk cache hit" : "cache " + target.CacheWhy)}, " +
                $"{(target.Full ? "full detail" : $"quick {target.PreviewRes}px moon, full detail follows")})");
            Plugin.Debug($"[Space] on: procedural sky={Plugin.ProceduralSky}, huge moon={Plugin.ProceduralMoon}, volume layer {_vol.gameObject.layer}, " +
                $"exposure {_exposureHow} -> white {_white:0.###}, ship ambient mode {ambient}{(ModConfig.ForceStaticAmbient.Value ? " -> forced Static" : "")}");
        }

        private static string AmbientMode(Camera cam)
        {
            // Any exception while reading the camera's volume stack is reported as "?", because
            // the value is only logged.
            try
            {
                VolumeStack stack = SpaceUtil.Stack(cam);
                VisualEnvironment env = stack?.GetComponent<VisualEnvironment>();
                return env?.skyAmbientMode.value.ToString() ?? "?";
            }
            catch
            {
                return "?";
            }
        }

        private static void Apply(StartOfRound sor, LookEntry e)
        {
            // Sets the star and moon textures and records the moon version, so that later bakes of
            // the same entry are recognised.
            LookInfo info = e.Info;
            _pbs.spaceEmissionTexture.Override(e.Sky);
            _pbs.groundColorTexture.Override(e.Moon);
            _pbs.groundEmissionTexture.Override(e.Moon);
            _moonVersion = e.MoonVersion;
            // A black ground tint hides the sphere's surface when the procedural moon is off.
            _pbs.groundTint.Override(Plugin.ProceduralMoon ? Color.white : Color.black);

            // Atmosphere strength clamps air density to 0..1. The maximum altitude scales with
            // atmosphere, with a floor of 0.2 for the factor and 1000 m overall; for example,
            // atmosphere 0.5 gives 22500 m and 0 gives 9000 m.
            float atmo = Plugin.ProceduralMoon ? LookSync.Atmosphere : 0f;
            float density = Mathf.Clamp01(atmo);
            _pbs.airDensityR.Override(0.05f * density);
            _pbs.airDensityG.Override(0.056f * density);
            _pbs.airDensityB.Override(0.066f * density);
            _pbs.airTint.Override(new Color(info.AirTint.R, info.AirTint.G, info.AirTint.B));
            _pbs.airMaximumAltitude.Override(Mathf.Max(1000f, 45000f * Mathf.Max(0.2f, atmo)));

            // Every Apply rolls a new placement and clears the feature alignment. Alignment is
            // re-armed only for moons that have a feature while the procedural moon is on.
            _place = PickPlacement(sor, info, false);
            _featureAlign = Quaternion.identity;
            _alignPending = info.HasFeature && Plugin.ProceduralMoon;
            _featureTex = new Vector3(-info.FeatureX, info.FeatureY, info.FeatureZ);
            // A moonlight that already exists is recoloured for the new moon; one created later
            // takes the colour from _shown.
            if (_light != null)
                _light.SetColor(new Color(info.MoonLight.R, info.MoonLight.G, info.MoonLight.B));
            _shown = e;
            // Forces the sun to jump to its new position and to log it once.
            _sunSnap = true;
            _sunPlacedLog = true;
            LookCache.Trim(e, null);

            string planet = info.Sky.Planet != null
                ? " +ringed planet (" + (LookSync.PlanetInView ? $"pinned {_place.PlanetAz:+0;-0}° from the door, {_place.PlanetEl:0}° up" : "turning with the stars") + ")"
                : "";
            Plugin.Debug($"[Space] showing {info.MoonName}: sky {(info.Sky.IsLook ? "look" : "palette")} {info.Sky.Name}" +
                $"{(info.Sky.Galaxy > 0f ? " +galaxy band" : "")}{planet}{(info.Sky.Belt > 0f ? " +asteroid belt" : "")}; " +
                $"moon {info.Moon}; moonlight {info.MoonLight.Hex}; atmosphere {info.AirTint.Hex} x{atmo:0.00}; " +
                $"weather {(sor != null && sor.currentLevel != null ? sor.currentLevel.currentWeather.ToString() : "?")}");
        }

        internal static bool CurrentPlacement(out int seed, out int level, out int zone)
        {
            // Returns true only when a placement exists and its zone is a real -1..1 zone.
            seed = _placeSeed;
            level = _placeLevel;
            zone = _lastZone;
            return _havePlace && _lastZone >= -1 && _lastZone <= 1;
        }

        internal static void ZoneFromHost(int seed, int level, int zone)
        {
            // Stores the host's zone so that the next PickPlacement for the same seed and level
            // adopts it.
            _hostSeed = seed;
            _hostLevel = level;
            _hostZone = zone;
            // Only a disagreement about the current placement matters. If the moon is nearly
            // hidden (at most 5% visible), the placement is re-picked now and picks up the host
            // zone; otherwise only _lastZone is replaced, so the visible moon does not jump.
            if (_havePlace && seed == _placeSeed && level == _placeLevel && zone != _lastZone)
            {
                Plugin.Logger.LogInfo($"[Sync] host shows this moon in zone {zone} (we picked {_lastZone}) - following the host"
                    + (_moonVis > 0.05f ? " from the next arrival" : ""));
                if (_moonVis <= 0.05f && _shown != null)
                {
                    _place = PickPlacement(StartOfRound.Instance, _shown.Info, true);
                    return;
                }
                _lastZone = zone;
            }
        }

        internal static void ResetSession()
        {
            // Forgets placement history and host reports, so the next pick neither avoids a past
            // zone nor follows an old host.
            _havePlace = false;
            _lastZone = NoZone;
            _hostSeed = _hostLevel = int.MinValue;
            _hostZone = NoZone;
        }

        private static Placement PickPlacement(StartOfRound sor, LookInfo i, bool force = false)
        {
            // fixedRng depends on the moon seed alone and gives the baseline layout used when
            // variance is off. Its draws also keep the surface and sky angles stable.
            Rng fixedRng = new Rng(i.Seed ^ 30583);
            OrbitSlot slot = SlotFor(sor, i);
            Placement p = new Placement
            {
                Az = 0f,
                Slot = slot,
                Top = slot == OrbitSlot.Above
                    ? OrbitSlotMath.RestingTop(slot, LookSync.MoonTop, 0f, LookSync.MoonSize)
                    : DoorTop(LookSync.MoonTop),
                Size = LookSync.MoonSize,
                Drift = LookSync.MoonDrift,
                AxisYaw = 0f,
                SurfaceRot = Quaternion.Euler(fixedRng.Range(0f, 360f), fixedRng.Range(0f, 360f), fixedRng.Range(0f, 360f))
            };
            // Draw order (sky yaw, then AddOrbit, then AddExtras) fixes every value. Reordering or
            // adding draws changes all placements and breaks agreement between machines.
            p.SkyEuler = new Vector3(0f, fixedRng.Range(0f, 360f), 0f);
            AddOrbit(ref p, ref fixedRng);
            AddExtras(ref p, ref fixedRng, i);
            if (!LookSync.Variance)
            {
                Plugin.Debug("[Space] placement for " + i.MoonName + ": fixed (MoonPlacementVariance off)");
                return p;
            }

            // The varied roll depends on the moon, map seed and level, so every machine on the
            // same round gets the same numbers.
            int seed = sor != null ? sor.randomMapSeed : 0;
            int level = sor != null ? sor.currentLevelID : -1;
            // A repeat pick for the same round, level and moon avoids _prevZone, which is the same
            // input the first pick used, so it reproduces that pick instead of changing sides.
            bool same = _havePlace && seed == _placeSeed && level == _placeLevel && i.Seed == _placeMoon;
            int avoid = same ? _prevZone : _lastZone;
            _visits++;

            Rng rng = new Rng(i.Seed * 486187739 + seed * 16777619 + level * 7919 + 625341585);
            float azRange = Mathf.Min(LookSync.AzRange, DoorAzMax);
            float pick = rng.Float();
            float within = rng.Float();
            // The zone pick avoids the chosen zone; a valid host zone for this seed and level then
            // overrides it, reusing the same within-zone fraction.
            p.Az = PlacementMath.PickAzimuth(azRange, pick, within, avoid, out int zone);
            if (seed == _hostSeed && level == _hostLevel && _hostZone >= -1 && _hostZone <= 1 && _hostZone != zone)
            {
                zone = _hostZone;
                p.Az = PlacementMath.AzimuthInZone(azRange, within, zone);
            }
            // _prevZone only moves forward on a genuinely new pick, which keeps repeat picks
            // reproducible.
            if (!same)
                _prevZone = _lastZone;
            _lastZone = zone;
            _havePlace = true;
            _placeSeed = seed;
            _placeLevel = level;
            _placeMoon = i.Seed;

            float heightRange = LookSync.HeightRange;
            float sizeRange = LookSync.SizeRange;
            // Example: size 30°, range 0.2 and a draw of 0.75 give a factor of 1 + 0.5 × 0.2 =
            // 1.1, so 33°, clamped to 12..80°.
            p.Size = Mathf.Clamp(p.Size * (1f + (rng.Float() * 2f - 1f) * sizeRange), 12f, 80f);
            // Above-slot moons rest with up to 0.3 × heightRange of extra lift. Others move
            // between -heightRange and +0.4 × heightRange around the configured top before DoorTop
            // clamps.
            if (p.Slot == OrbitSlot.Above)
                p.Top = OrbitSlotMath.RestingTop(p.Slot, LookSync.MoonTop, Mathf.Lerp(0f, 0.3f * heightRange, rng.Float()), p.Size);
            else
                p.Top = DoorTop(LookSync.MoonTop + Mathf.Lerp(-heightRange, 0.4f * heightRange, rng.Float()));
            float driftRange = LookSync.DriftRange;
            // Drift speed is varied by up to ±driftRange and given a random sign.
            p.Drift = p.Drift * (1f + (rng.Float() * 2f - 1f) * driftRange) * (rng.Float() < 0.5f ? -1f : 1f);
            p.AxisYaw = rng.Range(-35f, 35f);
            p.SurfaceRot = Quaternion.Euler(rng.Range(0f, 360f), rng.Range(0f, 360f), rng.Range(0f, 360f));
            // Stars get a random yaw plus pitch and roll of up to ±60°; AddExtras scales the tilt
            // down for belt skies.
            p.SkyEuler = new Vector3(rng.Range(-60f, 60f), rng.Range(0f, 360f), rng.Range(-60f, 60f));
            AddOrbit(ref p, ref rng);
            AddExtras(ref p, ref rng, i);

            string orbit = LookSync.Orbit
                ? $"swing ±{LookSync.OrbitSwing:0.#}° {(p.OrbitDir > 0f ? "right" : "left")}-first, arc {(p.OrbitArc > 0f ? "up" : "down")}, " +
                  $"phase {p.OrbitPhase * Mathf.Rad2Deg:0}°, spin pole tilt {p.SpinTilt:0}°, speed x{LookSync.OrbitSpeed:0.##}"
                : "off";
            Plugin.Debug($"[Space] placement for {i.MoonName} (visit {_visits}, seed {seed}, level {level}{(same ? ", same arrival" : "")}): " +
                $"{(zone < 0 ? "LEFT" : zone > 0 ? "RIGHT" : "MIDDLE")} {p.Az:+0;-0}° around from the door (negative = left looking out), " +
                $"slot {p.Slot}, top edge {p.Top:0.0}°, size {p.Size:0.0}°, drift {p.Drift:+0.000;-0.000}°/s (axis {p.AxisYaw:+0;-0}°), " +
                $"stars turned ({p.SkyEuler.x:0},{p.SkyEuler.y:0},{p.SkyEuler.z:0}); orbit {orbit}");
            // The picked zone is handed to OrbitNet.
            OrbitNet.OnPlacementPicked(seed, level, zone);
            return p;
        }

        private static void ComputeDoorDirection(StartOfRound sor)
        {
            // The door direction comes from the door node minus the ship-middle node, flattened,
            // and must be longer than 0.5 to count.
            Transform ship = sor.elevatorTransform;
            Vector3 old = OldDoorDirection(sor, out string oldHow);

            Vector3 doorDir = Vector3.zero;
            string doorHow = "";
            if (sor.shipDoorNode != null && sor.middleOfShipNode != null)
            {
                Vector3 d = sor.shipDoorNode.position - sor.middleOfShipNode.position;
                d.y = 0f;
                if (d.sqrMagnitude > 0.25f)
                {
                    d.Normalize();
                    doorDir = d;
                    doorHow = "door node - middle of ship";
                    // Snap to the room's nearest wall axis if the door is within 30° of it.
                    if (sor.shipInnerRoomBounds is BoxCollider bc)
                    {
                        Vector3 best = Vector3.zero;
                        float bestDot = -2f;
                        foreach (Vector3 w in new[]
                        {
                            bc.transform.right, bc.transform.forward, bc.transform.up
                        })
                        {
                            Vector3 u = w;
                            u.y = 0f;
                            if (u.sqrMagnitude < 0.25f) continue;
                            u.Normalize();
                            foreach (Vector3 cand in new[] { u, -u })
                            {
                                float dt = Vector3.Dot(cand, d);
                                if (dt > bestDot) { bestDot = dt; best = cand; }
                            }
                        }
                        // Snaps only within 30° (cos ≈ 0.866). For example, a door 20° off the
                        // room's forward axis (dot 0.94) becomes that axis exactly.
                        if (bestDot > Mathf.Cos(30f * Mathf.Deg2Rad))
                        {
                            doorHow += $", squared to the room wall ({Mathf.Acos(Mathf.Clamp(bestDot, -1f, 1f)) * Mathf.Rad2Deg:0}° off)";
                            doorDir = best;
                        }
                    }
                }
            }
            // Without usable nodes, OldDoorDirection's answer is used, and failing that the ship's
            // right axis.
            if (doorDir.sqrMagnitude < 0.25f)
            {
                doorDir = old.sqrMagnitude > 0.25f ? old : ship.right;
                doorDir.y = 0f;
                doorHow = "0.2.6 method: " + oldHow;
            }

            // Stored in ship-local space, so DoorDir can re-derive the world direction each frame
            // as the hull moves.
            _doorLocal = ship.InverseTransformDirection(doorDir.normalized);
            Plugin.Debug(
                $"[Space] door direction {doorDir.normalized} via {doorHow}; 0.2.6 used {(old.sqrMagnitude > 0.0001f ? old.ToString() : "n/a")} via {oldHow} " +
                $"({(old.sqrMagnitude > 0.0001f ? Vector3.SignedAngle(doorDir, old, Vector3.up) : 0f):+0;-0}° off)");
        }

        // The 0.2.6 computation, kept only so the log says what actually changed.
        private static Vector3 OldDoorDirection(StartOfRound sor, out string how)
        {
            // Finds the room wall nearest the foyer door. The door position is normalised by the
            // room's half size, so each axis reads -1..1 at the walls, and WallAxis picks which
            // face it is nearest.
            Transform ship = sor.elevatorTransform;                 // dynamic: the hull lifts off in orbit
            Transform foyerDoor = OrbitDoor.DoorTransform;
            Collider room = sor.shipInnerRoomBounds;
            Vector3 roomCenter = room != null ? room.bounds.center : ship.position;
            Vector3 center = foyerDoor != null ? foyerDoor.position - roomCenter : Vector3.zero;
            center.y = 0f;

            Vector3 doorDir = Vector3.zero;
            how = "fallback (ship right)";
            if (foyerDoor != null && room != null)
            {
                Vector3 p;                // door relative to the room
                Vector3 a0, a1;           // room's two horizontal wall axes (world space)
                if (room is BoxCollider box)
                {
                    // Box path: the door is measured in box space relative to the box's centre,
                    // and the half size is kept from reaching 0.
                    Vector3 local = box.transform.InverseTransformPoint(foyerDoor.position) - box.center;
                    Vector3 half = Vector3.Scale(box.size, Vector3.one * 0.5f);
                    p = new Vector3(local.x / Mathf.Max(0.01f, half.x), local.y / Mathf.Max(0.01f, half.y), local.z / Mathf.Max(0.01f, half.z));
                    a0 = box.transform.right;
                    a1 = box.transform.forward;
                    // If it's tilted, the non-horizontal axis doesn't count as a wall.
                    if (Mathf.Abs(box.transform.up.y) < 0.5f)
                    {
                        if (Mathf.Abs(a0.y) > Mathf.Abs(a1.y))  // a0 is the steeper one...
                        {
                            a0 = box.transform.up;
                            p.x = p.y;
                        }
                        else                                        // ...or a1 is
                        {
                            a1 = box.transform.up;
                            p.z = p.y;
                        }
                    }
                    how = "room box face";
                }
                else
                {
                    // Non-box colliders use world-aligned bounds, so the wall axes are world X and
                    // Z.
                    Bounds b = room.bounds;
                    Vector3 local = foyerDoor.position - b.center;
                    p = new Vector3(local.x / Mathf.Max(0.01f, b.extents.x), 0f, local.z / Mathf.Max(0.01f, b.extents.z));
                    a0 = Vector3.right;
                    a1 = Vector3.forward;
                    how = "room bounds face";
                }

                int axis = PlacementMath.WallAxis(p.x, p.z, out int sign);
                // The chosen wall axis, with the sign of the door's side, becomes the flattened
                // outward direction.
                doorDir = (axis == 0 ? a0 : a1) * sign;
                doorDir.y = 0f;
                how += $" ({(axis == 0 ? "X" : "Z")}{(sign > 0 ? "+" : "-")}, door at {p.x:+0.00;-0.00}/{p.z:+0.00;-0.00} of the half size)";
            }

            // Nothing usable: fall back to the old centre->door answer, then ship-right.
            if (doorDir.sqrMagnitude < 0.25f)
            {
                doorDir = center.sqrMagnitude > 0.25f ? center : ship.right;
                doorDir.y = 0f;
                how = center.sqrMagnitude > 0.25f ? "centre-to-door fallback" : "fallback (ship right)";
            }

            // Returns zero when even the fallback is degenerate, which the caller treats as
            // unusable.
            return doorDir.sqrMagnitude > 1e-6f ? doorDir.normalized : Vector3.zero;
        }

        // Outward direction from the hull center out the door, horizontal.
        private static Vector3 DoorDir(StartOfRound sor)
        {
            // Falls back to world forward if the ship-local door has turned nearly vertical.
            Vector3 d = sor.elevatorTransform.TransformDirection(_doorLocal);
            d.y = 0f;
            return d.sqrMagnitude > 1e-4f ? d.normalized : Vector3.forward;
        }

        // Wraps an angle into [0,360), also for negative input.
        private static double Repeat360(double a)
        {
            // Example: -30 gives 330, because C#'s % keeps the sign of the dividend.
            a %= 360d;
            return a < 0d ? a + 360d : a;
        }

        // Per frame: star and surface rotation (anchored to the shared network clock where one
        // exists, so host and clients agree), moon distance/direction for the fade, spin and the
        // one-time crater alignment, then sun and emission levels.
        private static void UpdateSky(StartOfRound sor, float dt)
        {
            // With shared network time, angles come straight from rate × t, so all machines match.
            // Otherwise they are integrated locally and eased in by StarSky.Ease after Begin.
            float ease = StarSky.Ease(_since);
            if (OrbitNet.SharedTime(out double t))
            {
                _skyAngle = (float)Repeat360(LookSync.SkyRot * t);
                _drift = (float)Repeat360(_place.Drift * t);
            }
            else
            {
                _skyAngle = Mathf.Repeat(_skyAngle + LookSync.SkyRot * ease * dt, 360f);
                _drift = Mathf.Repeat(_drift + _place.Drift * ease * dt, 360f);
            }

            // Smoothed visibility. The moon counts as invisible when the procedural moon is off,
            // so it takes no part in any fade.
            float vis = SpaceUtil.Smooth01(_skyVis);
            float moonVis = Plugin.ProceduralMoon ? SpaceUtil.Smooth01(_moonVis) : 0f;

            UpdateOrbit(dt);
            float size = _place.Size * Mathf.Deg2Rad;
            // The top edge includes the vertical swing and is clamped per slot before conversion
            // to radians.
            float top = OrbitSlotMath.ClampViewTop(_place.Slot, _place.Top + _swingEl, _place.Size) * Mathf.Deg2Rad;

            // While fading the moon sits farther away and sinks below the horizon; it settles at its
            // resting distance and height as it becomes fully visible.
            float hidden = 1f - moonVis;
            // hidden is how far the moon is faded out. riseK drives the shrink and sink up to 75%
            // hidden, and landK starts at 60% hidden; for example, hidden 0.8 gives landK (0.2 /
            // 0.4)² = 0.25.
            float riseK = SpaceUtil.Smooth01(hidden / 0.75f);
            float landK = Mathf.Clamp01((hidden - 0.6f) / 0.4f);
            landK *= landK;

            // Example: 30° radius gives 2R. Full riseK divides by 0.8 (2.5R), and full landK with
            // the procedural moon pushes it 25 times farther. With the moon off, the 0.002 factor
            // always applies, sending the sphere 500 times away.
            float d = PlanetRadius / Mathf.Sin(size)
                / Mathf.Lerp(1f, 0.8f, riseK)
                / Mathf.Lerp(1f, Plugin.ProceduralMoon ? 0.04f : 0.002f, Plugin.ProceduralMoon ? landK : 1f);
            // The centre's elevation is top minus radius, minus SinkDeg while fading. It slides
            // toward straight down as landK reaches 1, or always when the moon is off.
            float topE = Mathf.Lerp(top - size - SinkDeg * Mathf.Deg2Rad * riseK, -Mathf.PI * 0.5f, Plugin.ProceduralMoon ? landK : 1f);

            if (_approach >= 0f && Plugin.ProceduralMoon)
            {
                // Arrival fly-in: shrink the distance toward orbital size as approach reaches 1.
                float u = 1f - (1f - _approach) * (1f - _approach);
                float far = Mathf.Lerp(ApproachFar, 1f, u);
                d = PlanetRadius / Mathf.Sin(size) * far;
                topE = top - Mathf.Asin(Mathf.Clamp01(Mathf.Sin(size) / far));
            }

            Vector3 doorOut = DoorDir(sor);

            // Swing is added to the picked azimuth, then clamped so the moon never leaves ±40° of
            // the door.
            float az = Mathf.Clamp(_place.Az + _swingAz, -ViewAzMax, ViewAzMax);  // signed degrees
            _doorOut = doorOut;
            PlacementMath.CenterDir(doorOut.x, doorOut.z, az, topE, out float dx, out float dy, out float dz);
            Vector3 planetCenter = new Vector3(dx, dy, dz);
            _moonDir = planetCenter;
            Vector3 hull = sor.elevatorTransform.position;
            // The sphere's centre is placed in world space relative to the hull, so it moves with
            // the ship.
            _pbs.planetCenterPosition.value = hull + planetCenter * d;

            Vector3 centerDir = planetCenter;
            // centerDir is the resting direction without fade offsets. The crater alignment and
            // the sun use it so that they do not shift during fades.
            if (Plugin.ProceduralMoon)
            {
                PlacementMath.CenterDir(doorOut.x, doorOut.z, az, top - size,
                    out float cx, out float cy, out float cz);
                centerDir = new Vector3(cx, cy, cz).normalized;
            }

            // The drift axis is the horizontal direction toward the moon's azimuth, turned by
            // AxisYaw. Drift rolls the surface about this axis on top of the fixed SurfaceRot.
            PlacementMath.Yaw(doorOut.x, doorOut.z, _place.Az, out float yawX, out float yawZ);
            Vector3 yawVec = new Vector3(yawX, 0f, yawZ).normalized;
            Vector3 spawnAxis = Quaternion.AngleAxis(_place.AxisYaw, Vector3.up) * yawVec;

            Quaternion dayRot = Quaternion.AngleAxis(_drift, spawnAxis) * _place.SurfaceRot;
            if (_spin != 0f)
            {
                // The spin pole leans SpinTilt degrees off vertical toward SpinYaw, measured from
                // the moon's azimuth, and the spin is applied after the drift.
                Vector3 lon = Quaternion.AngleAxis(_place.SpinYaw, Vector3.up) * yawVec;
                float lean = _place.SpinTilt * Mathf.Deg2Rad;
                Vector3 pole = (Vector3.up * Mathf.Cos(lean) + lon * Mathf.Sin(lean)).normalized;
                dayRot = Quaternion.AngleAxis(_spin, pole) * dayRot;
            }
            if (_alignPending)
            {
                // Once per visit, turn the moon so its big crater faces the viewer: aim just below
                // the center direction and rotate the crater onto where that ray meets the sphere.
                _alignPending = false;
                // The aim point is 0.45 radius below the resting top edge, which is slightly above
                // the centre.
                PlacementMath.CenterDir(doorOut.x, doorOut.z, az, top - 0.45f * size,
                    out float ex, out float ey, out float ez);
                Vector3 aim = new Vector3(ex, ey, ez).normalized;
                // In moon radii the sphere's center sits at centerDir / sin(size) from the viewer,
                // because d = R / sin(size). Solving |aim·s − to| = 1 gives s = ti − √rt for the
                // nearer hit, and hitNormal is the outward surface normal there. When the ray misses
                // (rt ≤ 0), the point facing the viewer is used instead.
                Vector3 to = centerDir.normalized / Mathf.Sin(size);
                float ti = Vector3.Dot(aim, to);
                float rt = ti * ti - (to.sqrMagnitude - 1f);
                Vector3 hitNormal = rt > 0f ? (aim * (ti - Mathf.Sqrt(rt)) - to).normalized : -centerDir.normalized;
                Vector3 moonNormal = Quaternion.Inverse(dayRot) * hitNormal;
                // Skips alignment when the feature vector is degenerate; the pending flag is still
                // cleared, so it is not retried.
                if (_featureTex.sqrMagnitude > 0.5f)
                    _featureAlign = Quaternion.FromToRotation(_featureTex.normalized, moonNormal);
                Plugin.Debug("[Space] turned the moon's big crater into view");
            }
            // Multiplying on the right applies the alignment in the moon's own space, so the
            // feature then moves with drift and spin.
            dayRot *= _featureAlign;
            _pbs.planetRotation.value = dayRot.eulerAngles;

            _pbs.spaceRotation.value = SkyRotation(doorOut);

            // The sun sees the moon fade as moonVis^1.5, or full when the moon is off. The resting
            // radius is passed only with the procedural moon, and -1 makes UpdateSun measure the
            // sphere instead.
            UpdateSun(sor, dt, vis, Plugin.ProceduralMoon ? moonVis * Mathf.Sqrt(moonVis) : 1f, doorOut, hull, centerDir,
                Plugin.ProceduralMoon ? size : -1f);

            // Star emission follows exposure, config brightness and sky fade. Moon emission also
            // uses moonVis^1.5 and MoonGlowScale, which darkens it while the sun lights it.
            _pbs.spaceEmissionMultiplier.value = Plugin.ProceduralSky ? _white * ModConfig.SkyBrightness.Value * vis : 0f;
            _pbs.groundEmissionMultiplier.value = _white * ModConfig.MoonBrightness.Value * moonVis * Mathf.Sqrt(moonVis) * MoonGlowScale;
        }

        // Slow orbital swing, pure math off a clock so host and client agree without syncing:
        // horizontal back and forth plus a smaller vertical swell around the resting spot, and
        // the surface spin.
        private static void UpdateOrbit(float dt)
        {
            // Swing and spin are zeroed when orbit motion or the procedural moon is off.
            if (!LookSync.Orbit || !Plugin.ProceduralMoon)
            {
                _spin = _swingEl = _swingAz = 0f;
                return;
            }

            // Without network time a local clock is used, which starts from 0 on each machine.
            if (!OrbitNet.NetworkTime(out double t))
            {
                _localOrbitT += dt;
                t = _localOrbitT;
            }

            double speed = Mathf.Clamp(LookSync.OrbitSpeed, 0f, 5f);
            // Example: speed 1 at t = 75 s gives 75 × 2π / 300 = π/2, so the azimuth swing is at
            // its full size and the vertical swell at 0.
            double phase = t * speed * (2d * System.Math.PI / OrbitPeriodSec) + _place.OrbitPhase;
            phase %= 2d * System.Math.PI;
            // Swing is capped at 25°, and the vertical swell is ArcShare of it; for example, 20°
            // gives ±20° across and ±5° up and down.
            float swing = Mathf.Clamp(LookSync.OrbitSwing, 0f, 25f);
            _swingAz = _place.OrbitDir * swing * (float)System.Math.Sin(phase);
            _swingEl = _place.OrbitArc * swing * ArcShare * (float)System.Math.Cos(phase);
            float dir = LookSync.SkyRot < 0f ? -1f : 1f;
            // The spin turns in the same sense as the sky rotation and scales with the orbit
            // speed.
            _spin = (float)Repeat360(dir * OrbitSpinMath.ClampDegreesPerSecond(LookSync.OrbitSpin) * speed * t);
        }

        // Per-visit roll: where on the swing the visit starts, which way it first leans, and the
        // spin pole. All from r.
        private static void AddOrbit(ref Placement p, ref Rng r)
        {
            // Four draws in fixed order; PickPlacement depends on this count to keep its streams
            // aligned.
            p.OrbitPhase = r.Range(0f, Mathf.PI * 2f);
            p.OrbitDir = r.Float() < 0.5f ? -1f : 1f;
            p.OrbitArc = r.Float() < 0.5f ? -1f : 1f;
            // Pole orientation: yaw spins around straight up; tilt leans it off by 8-25 degrees.
            p.SpinYaw = r.Range(0f, 360f);
            p.SpinTilt = r.Range(8f, 25f);
        }

        // Companion planet: always rolled so the roll stream stays in lockstep across machines.
        private static void AddExtras(ref Placement p, ref Rng r, LookInfo i)
        {
            // side is drawn even when it is then overridden, so the stream keeps the same length.
            // A moon more than 12° to one side puts the planet on the other side.
            float side = r.Float() < 0.5f ? -1f : 1f;
            float planetAz = r.Range(16f, 30f);
            if (p.Az > 12f)
                side = -1f;
            else if (p.Az < -12f)
                side = 1f;

            p.PlanetAz = side * planetAz;
            // The planet sits at least 14° above the moon's top edge, so it clears the moon.
            p.PlanetEl = Mathf.Max(r.Range(14f, 22f), p.Top + 14f);
            p.PlanetTwist = r.Range(0f, 360f);

            // Belt skies read cleaner with less tilt.
            if (i != null && i.Sky != null && i.Sky.Belt > 0f)
            {
                // Belt skies keep only a tenth of the rolled pitch and roll.
                p.SkyEuler.x *= 0.1f;
                p.SkyEuler.z *= 0.1f;
            }
        }

        // Is the sky's ringed planet pinned in view near the door?
        private static bool PlanetPinned => _shown?.Info.Sky.Planet != null && LookSync.PlanetInView;

        private static Vector3 SkyRotation(Vector3 doorOut)
        {
            // When the planet is pinned, the sky is rotated so its planet lands at the chosen
            // door-relative spot. It is then turned about that direction by twist plus sky angle,
            // so the stars wheel around the still planet.
            if (PlanetPinned)
            {
                LookInfo i = _shown.Info;
                PlacementMath.CenterDir(doorOut.x, doorOut.z, _place.PlanetAz, _place.PlanetEl * Mathf.Deg2Rad,
                    out float cx, out float cy, out float cz);
                Vector3 want = new Vector3(cx, cy, cz).normalized;
                Vector3 planetInSky = new Vector3(i.PlanetX, i.PlanetY, i.PlanetZ).normalized;
                Quaternion rot = Quaternion.AngleAxis(_place.PlanetTwist + _skyAngle, want) * Quaternion.FromToRotation(planetInSky, want);
                return rot.eulerAngles;
            }

            // Otherwise only the yaw advances with the sky angle, and the rolled pitch and roll
            // stay fixed.
            return new Vector3(_place.SkyEuler.x, Mathf.Repeat(_place.SkyEuler.y + _skyAngle, 360f), _place.SkyEuler.z);
        }

        private static void HideVanillaPlanet(StartOfRound sor)
        {
            // Does nothing when the target prefab has not changed. On a change, it first
            // re-enables what it hid for the previous prefab.
            GameObject planet = OrbitModeMath.HideVanillaPlanetAllowed(Plugin.ModeAllowsVisuals, Plugin.ProceduralMoon)
                ? sor.currentPlanetPrefab
                : null;
            if (planet == _hiddenFor)
                return;
            ShowVanillaPlanet();
            if (planet == null)
                return;
            // Inactive children are included, but only renderers that are enabled are switched off
            // and recorded.
            foreach (Renderer r in planet.GetComponentsInChildren<Renderer>(true))
            {
                if (r != null && r.enabled)
                {
                    r.enabled = false;
                    _hidden.Add(r);
                }
            }
            _hiddenFor = planet;
            Plugin.Debug($"[Space] vanilla planet {planet.name} hidden ({_hidden.Count} renderer(s))");
        }

        private static void ShowVanillaPlanet()
        {
            // Re-enables exactly the recorded renderers, skipping any that have been destroyed
            // since.
            foreach (Renderer r in _hidden)
            {
                if (r != null)
                    r.enabled = true;
            }
            _hidden.Clear();
            _hiddenFor = null;
        }

        private static void UpdateLight(StartOfRound sor, float dt)
        {
            // The roof light is updated first and independently of the moonlight conditions.
            UpdateTopLight(sor, dt);
            // The moonlight is wanted only when allowed, enabled with a positive strength, the
            // procedural moon is on and the player is outside; it fades over 0.8 s.
            bool want = Plugin.MoonLightAllowed && Plugin.ProceduralMoon && ModConfig.MoonLightOnShip.Value
                && ModConfig.MoonLightStrength.Value > 0f && OrbitDoor.PlayerOutside;
            _lightVis = Mathf.MoveTowards(_lightVis, want ? 1f : 0f, dt / 0.8f);
            if (_lightVis <= 0f)
            {
                if (_lightGo != null && _lightGo.activeSelf)
                    _lightGo.SetActive(false);
                return;
            }

            // Created lazily under the runner with no shadows and no sky or volumetric effect, so
            // it lights only the hull.
            if (_lightGo == null)
            {
                _lightGo = new GameObject("SimpleOrbit_MoonLight");
                if (OrbitRunner.Instance != null)
                    _lightGo.transform.SetParent(OrbitRunner.Instance.transform, false);
                _light = _lightGo.AddHDLight(HDLightTypeAndShape.DirectionalLight);
                _light.interactsWithSky = false;
                _light.affectsVolumetric = false;
                _light.EnableShadows(false);
                if (_shown != null)
                    _light.SetColor(new Color(_shown.Info.MoonLight.R, _shown.Info.MoonLight.G, _shown.Info.MoonLight.B));
                _lastLightIntensity = -1f;
                Plugin.Debug("[Space] moonlight on the hull: created");
            }
            if (!_lightGo.activeSelf)
                _lightGo.SetActive(true);

            Vector3 hull = sor.elevatorTransform.position;
            // Points from the moon's centre toward the hull. A moon centre at the hull keeps the
            // last rotation.
            Vector3 fromMoon = hull - _pbs.planetCenterPosition.value;
            if (fromMoon.sqrMagnitude > 1f)
                _lightGo.transform.rotation = Quaternion.LookRotation(fromMoon.normalized);

            // Intensity follows exposure, strength and both fades. Writes are skipped unless the
            // change exceeds 1% (or 0.001).
            float intensity = _white * 2.5f * ModConfig.MoonLightStrength.Value * SpaceUtil.Smooth01(_lightVis) * SpaceUtil.Smooth01(_moonVis);
            if (Mathf.Abs(intensity - _lastLightIntensity) > Mathf.Max(0.001f, _lastLightIntensity * 0.01f))
            {
                _light.intensity = intensity;
                _lastLightIntensity = intensity;
            }
        }

        private static void UpdateTopLight(StartOfRound sor, float dt)
        {
            // Same gating and 0.8 s fade as the moonlight, but independent of the procedural moon.
            bool want = Plugin.HullTopLightAllowed && ModConfig.HullTopLight.Value
                && ModConfig.HullTopLightStrength.Value > 0f && OrbitDoor.PlayerOutside;
            _topVis = Mathf.MoveTowards(_topVis, want ? 1f : 0f, dt / 0.8f);
            if (_topVis <= 0f)
            {
                if (_topGo != null && _topGo.activeSelf)
                    _topGo.SetActive(false);
                return;
            }

            if (_topGo == null)
            {
                _topGo = new GameObject("SimpleOrbit_TopLight");
                if (OrbitRunner.Instance != null)
                    _topGo.transform.SetParent(OrbitRunner.Instance.transform, false);
                _top = _topGo.AddHDLight(HDLightTypeAndShape.DirectionalLight);
                _top.interactsWithSky = false;
                _top.affectsVolumetric = false;
                _top.EnableShadows(false);
                _lastTopIntensity = -1f;
                Plugin.Debug("[Space] light from above on the roof: created");
            }
            if (!_topGo.activeSelf)
                _topGo.SetActive(true);

            Vector3 doorOut = DoorDir(sor);
            // The light comes from about 23° off vertical, tilted toward the door side.
            Vector3 from = (Vector3.up * 0.92f + doorOut * 0.39f).normalized;
            _topGo.transform.rotation = Quaternion.LookRotation(-from);

            // A cool base tint moved 25% toward the shown moon's light colour.
            Color tint = new Color(0.8f, 0.87f, 1f);
            if (_shown != null)
                tint = Color.Lerp(tint, new Color(_shown.Info.MoonLight.R, _shown.Info.MoonLight.G, _shown.Info.MoonLight.B), 0.25f);
            _top.SetColor(tint);

            PlayerControllerB local = OrbitState.Local;
            // Height is measured from the last recorded inside floor point, or from the ship
            // origin.
            float floorY = OrbitDoor.HaveInside
                ? sor.elevatorTransform.TransformPoint(OrbitDoor.LastInsideLocal).y
                : sor.elevatorTransform.position.y;
            float height = local != null ? local.transform.position.y - floorY : 0f;
            // Example: at 3 m above the floor the ramp is 0.4 + 0.6 × 0.5 = 0.7; it reaches 1 at
            // 4.5 m. A zero ramp jumps straight to the target, and later changes move at 1 / 0.6
            // per second.
            float ramp = Mathf.Lerp(0.4f, 1f, Mathf.Clamp01((height - 1.5f) / 3f));
            _topRamp = Mathf.MoveTowards(_topRamp <= 0f ? ramp : _topRamp, ramp, dt / 0.6f);

            float intensity = _white * 2.5f * ModConfig.HullTopLightStrength.Value * _topRamp * SpaceUtil.Smooth01(_topVis);
            if (Mathf.Abs(intensity - _lastTopIntensity) > Mathf.Max(0.001f, _lastTopIntensity * 0.01f))
            {
                _top.intensity = intensity;
                _lastTopIntensity = intensity;
            }
        }

        internal static void Restore(StartOfRound sor, string why)
        {
            // The view is marked off first. The volume, lights, sun and hidden planet are
            // released, and the cache is told nothing is shown.
            bool wasActive = _active;
            _active = false;
            ShootingStars.Drop(why);
            SpaceUtil.DestroyVolume(_vol, _profile);
            _vol = null;
            _profile = null;
            _pbs = null;
            _shown = null;
            LookCache.Displayed = null;
            LookCache.PrebakeAllowed = false;
            _swapDip = _quickIn = false;
            _approach = -1f;
            _waitSince = -1f;

            if (_lightGo != null)
                Object.Destroy(_lightGo);
            _lightGo = null;
            _light = null;
            _lightVis = 0f;

            if (_topGo != null)
                Object.Destroy(_topGo);
            _topGo = null;
            _top = null;
            _topVis = 0f;
            _topRamp = 0f;

            DestroySun();
            ShowVanillaPlanet();
            // Only logs when a view was actually up, so repeated calls stay quiet.
            if (wasActive)
                Plugin.Debug("[Space] off (" + why + "): vanilla sky and planet restored");
        }

        /// <summary>
        /// With the sun fully up, the moon glow scales by the night-side setting, halved further
        /// during an eclipse; for example, 0.4 with full eclipse gives 0.2. With no sun the factor
        /// is 1.
        /// </summary>
        private static float MoonGlowScale =>
            Mathf.Lerp(1f, Mathf.Clamp01(ModConfig.MoonNightSide.Value) * Mathf.Lerp(1f, 0.5f, _eclBlend), _sunUse);

        private static bool EclipseNow(StartOfRound sor)
        {
            // True only with the procedural moon and the eclipse option on while the current
            // level's weather is Eclipsed.
            return Plugin.ProceduralMoon && LookSync.Eclipse && sor.currentLevel != null
                && sor.currentLevel.currentWeather == LevelWeatherType.Eclipsed;
        }

        private static void EnsureSun()
        {
            // The light drives the sky's sun disk, with a dimmer of 0.0001 so it barely lights the
            // scene, and specular, volumetrics and shadows off.
            if (_sunGo == null)
            {
                _sunGo = new GameObject("SimpleOrbit_Sun");
                if (OrbitRunner.Instance != null)
                    _sunGo.transform.SetParent(OrbitRunner.Instance.transform, false);
                _sun = _sunGo.AddHDLight(HDLightTypeAndShape.DirectionalLight);
                _sun.interactsWithSky = true;
                _sun.lightDimmer = 0.0001f;
                _sun.affectSpecular = false;
                _sun.affectsVolumetric = false;
                _sun.volumetricDimmer = 0f;
                _sun.EnableShadows(false);
                _sun.distance = 1.5e11f;
                _sun.SetColor(SunColor);
                _sun.intensity = 0f;
                _lastSunLux = 0f;
                _sunSnap = true;
                Plugin.Debug("[Sun] sky-only sun light created with the backdrop (dimmer 0.0001, no shadows)");
            }
            // Re-activating after a hide snaps the direction and re-locks the white reference on
            // the next ready frame.
            if (!_sunGo.activeSelf)
            {
                _sunGo.SetActive(true);
                _sunSnap = true;
                _sunWhiteRef = -1f;
            }
        }

        private static void UpdateSun(StartOfRound sor, float dt, float sky, float moonFade, Vector3 doorOut, Vector3 ship, Vector3 restDir, float restR0)
        {
            // The sun is wanted when a look is shown and either the moving sun or an eclipse
            // applies.
            bool eclipse = EclipseNow(sor);
            bool moving = Plugin.ProceduralSky && LookSync.Sun;
            bool want = _shown != null && (moving || eclipse);
            // While the sky is nearly invisible, or on a snap, presence and eclipse blend jump to
            // their targets; otherwise they fade over 1.5 s and 2.5 s.
            if (sky <= 0.01f || _sunSnap)
            {
                _sunUse = want ? 1f : 0f;
                _eclBlend = eclipse ? 1f : 0f;
            }
            else
            {
                _sunUse = Mathf.MoveTowards(_sunUse, want ? 1f : 0f, dt / 1.5f);
                _eclBlend = Mathf.MoveTowards(_eclBlend, eclipse ? 1f : 0f, dt / 2.5f);
            }

            // Foreign suns are muted only during an eclipse in the ship phase, and restored as
            // soon as that ends.
            HideForeignSuns(eclipse && _shown != null && sor.inShipPhase);
            if (_sunUse <= 0f || _pbs == null)
            {
                if (_sunGo != null && _sunGo.activeSelf)
                    _sunGo.SetActive(false);
                _sunSnap = false;
                return;
            }

            // The clock prefers network time so every machine puts the sun in the same place.
            EnsureSun();
            if (!OrbitNet.NetworkTime(out double t))
            {
                _localSunT += dt;
                t = _localSunT;
            }

            LookInfo info = _shown.Info;
            // Seeded by the moon alone: phase offset, first side and tilt stay the same on every
            // visit to that moon. Draw order matters.
            Rng r = new Rng(info.Seed ^ 20673);
            double offset = r.Float();
            float side = r.Float() < 0.5f ? -1f : 1f;
            float tilt = r.Range(35f, 60f) * Mathf.Deg2Rad;

            // Moon direction and angular radius as seen from the ship.
            Vector3 moon;
            // Uses the resting direction and radius when given; otherwise it measures the actual
            // sphere, with angular radius asin(R / distance).
            float moonR;
            if (restR0 > 0f && restDir.sqrMagnitude > 0.5f)
            {
                moon = restDir.normalized;
                moonR = restR0;
            }
            else
            {
                Vector3 toCenter = _pbs.planetCenterPosition.value - ship;
                float dist = toCenter.magnitude;
                moon = dist > 1f ? toCenter / dist : Vector3.down;
                moonR = Mathf.Asin(Mathf.Clamp01(PlanetRadius / Mathf.Max(PlanetRadius, dist)));
            }

            // Builds a frame around the moon: up is world up with its moon component removed, or
            // the door if the moon is straight overhead, and across completes it.
            Vector3 up = Vector3.up - moon * Vector3.Dot(Vector3.up, moon);
            if (up.sqrMagnitude < 0.0001f)
                up = doorOut;
            up.Normalize();
            Vector3 across = Vector3.Cross(up, moon).normalized;

            Vector3 sun = Vector3.up;
            float phaseDeg = 0f;
            if (moving)
            {
                // The cycle is given in minutes and clamped to 4..120, so 20 gives 1200 s. The
                // moon seed's offset shifts where in the cycle each moon starts.
                double cycle = Mathf.Clamp(LookSync.SunCycle, 4f, 120f) * 60d;
                double frac = t / cycle + offset;
                frac -= System.Math.Floor(frac);
                double ang = 2d * System.Math.PI * frac;
                // Warping by 0.25 sin(2·ang) makes the angle move 1.5x as fast near 0 and π and
                // 0.5x near π/2 and 3π/2, so the sun lingers at its side positions.
                ang += 0.25 * System.Math.Sin(2d * ang);
                float sin = (float)System.Math.Sin(ang);
                float cos = (float)System.Math.Cos(ang);
                float maxPhase = Mathf.Clamp(ModConfig.SunMaxPhase.Value, 0f, 180f);
                // Full-range mode: at ang 0 the sun sits opposite the moon (fully lit face), at π
                // it is behind the moon, and in between it swings out to one side at the rolled
                // tilt.
                if (maxPhase >= 179.5f)
                {
                    float s = (sin >= 0f ? 1f : -1f) * side;
                    Vector3 sideDir = (across * (s * Mathf.Cos(tilt)) + up * Mathf.Sin(tilt)).normalized;
                    sun = (-moon * cos + sideDir * Mathf.Abs(sin)).normalized;
                    phaseDeg = Mathf.Acos(Mathf.Clamp(cos, -1f, 1f)) * Mathf.Rad2Deg;
                }
                else
                {
                    // Limited mode: the phase runs from min to max with sin². For example, max 120
                    // gives min 25, so 25° at sin 0 and 120° at sin ±1, while the side angle
                    // sweeps from straight up toward the rolled side.
                    float minPhase = Mathf.Min(25f, maxPhase * 0.5f);
                    float around = (90f + side * (90f - tilt * Mathf.Rad2Deg) * sin) * Mathf.Deg2Rad;
                    float phase = Mathf.Lerp(minPhase, maxPhase, sin * sin) * Mathf.Deg2Rad;
                    Vector3 sideDir = (across * Mathf.Cos(around) + up * Mathf.Sin(around)).normalized;
                    sun = (-moon * Mathf.Cos(phase) + sideDir * Mathf.Sin(phase)).normalized;
                    phaseDeg = phase * Mathf.Rad2Deg;
                }
            }

            // Eclipse spot: just inside the moon's limb on the side facing the door view, kept
            // above the horizon.
            Vector3 view = (doorOut * Mathf.Cos(8f * Mathf.Deg2Rad) + Vector3.up * Mathf.Sin(8f * Mathf.Deg2Rad)).normalized;
            // Direction 8° above the door's horizon. Its component off the moon picks the limb
            // that faces the door view.
            Vector3 limb = view - moon * Vector3.Dot(view, moon);
            limb = limb.sqrMagnitude > 0.0001f ? limb.normalized : up;
            // Over 480 s the limb point wobbles ±6° around the moon.
            float wobble = 6f * Mathf.Sin((float)(2d * System.Math.PI * (t / 480d + offset)));
            limb = (Quaternion.AngleAxis(wobble, moon) * limb).normalized;
            // The eclipse sun sits a fixed 0.011780973 rad (about 0.68°) inside the limb.
            float behind = moonR - 0.011780973f;
            Vector3 eclipseDir = (moon * Mathf.Cos(behind) + limb * Mathf.Sin(behind)).normalized;
            float moonTopEl = Mathf.Asin(Mathf.Clamp(moon.y, -1f, 1f)) + moonR;
            // Up to 12 nudges move the limb 30% toward up until the eclipse point reaches 3°
            // elevation, or 3° below the moon's top if that is lower.
            float minEl = Mathf.Min(3f * Mathf.Deg2Rad, moonTopEl - 3f * Mathf.Deg2Rad);
            for (int n = 0; n < 12 && eclipseDir.y < Mathf.Sin(minEl); n++)
            {
                limb = Vector3.Slerp(limb, up, 0.3f).normalized;
                eclipseDir = (moon * Mathf.Cos(behind) + limb * Mathf.Sin(behind)).normalized;
            }
            _limbDir = (moon * Mathf.Cos(moonR) + limb * Mathf.Sin(moonR)).normalized;

            // A moving sun is kept out of the door cone and off the moon; without motion only the
            // eclipse point applies. The eclipse blend then slerps between the two.
            if (moving)
                sun = KeepClear(sun, moon, moonR, doorOut);
            if (!moving)
                sun = eclipseDir;

            float ecl = SpaceUtil.Smooth01(_eclBlend);
            Vector3 target = Vector3.Slerp(sun, eclipseDir, ecl).normalized;
            // Smooth turning happens only once everything is fully faded in; before that, or
            // within 2°, it snaps. The turn rate is 8°/s plus half the remaining angle per second,
            // so 40° off turns at 28°/s.
            bool settled = sky >= 0.999f && (!Plugin.ProceduralMoon || _moonVis >= 1f) && _skyVis >= 1f;
            if (_sunSnap || !settled || Vector3.Angle(_sunDir, target) < 2f)
                _sunDir = target;
            else
                _sunDir = Vector3.RotateTowards(_sunDir, target,
                    dt * 8f * Mathf.Deg2Rad + Vector3.Angle(_sunDir, target) * Mathf.Deg2Rad * dt * 0.5f, 0f);
            _sunSnap = false;
            // The light's forward points from the sun toward the scene, opposite the sun
            // direction.
            _sunGo.transform.rotation = Quaternion.LookRotation(-_sunDir);

            if (_sunPlacedLog)
            {
                _sunPlacedLog = false;
                Vector3 toMoon = (_pbs.planetCenterPosition.value - ship).normalized;
                Plugin.Debug($"[Sun] placed with the backdrop (frame {Time.frameCount}, sky {sky:0.00}, moon {_moonVis:0.00}): " +
                    $"elevation {Mathf.Asin(Mathf.Clamp(_sunDir.y, -1f, 1f)) * Mathf.Rad2Deg:0}°, {SignedAz(_sunDir, doorOut):+0;-0}° from the door, " +
                    $"{Vector3.Angle(_sunDir, moon) - moonR * Mathf.Rad2Deg:+0.0;-0.0}° outside the resting moon's edge, " +
                    $"{Vector3.Angle(_sunDir, toMoon):0}° from the rising moon's centre");
            }

            Vector3 flat = new Vector3(_sunDir.x, 0f, _sunDir.z);
            // In door view means within 45° of the door azimuth, above about -5° elevation and
            // outside the moon's disk.
            _sunInDoorView = flat.sqrMagnitude > 0.0001f && Vector3.Angle(flat, doorOut) < DoorViewHalf && _sunDir.y > -0.087f
                && Vector3.Angle(_sunDir, moon) > moonR * Mathf.Rad2Deg;

            float moonBright = Mathf.Max(0.05f, ModConfig.MoonBrightness.Value);
            float sunBright = Mathf.Clamp(ModConfig.SunBrightness.Value, 0.1f, 4f);
            float diameter = Mathf.Lerp(Mathf.Clamp(ModConfig.SunSize.Value, 0.5f, 6f), EclipseDiameter, ecl);
            // Solid angle of the disk. For example, 2° across gives 2π(1 - cos 1°) ≈ 9.6e-4 sr.
            // Dividing by π × moon brightness × fade relates disk and flare brightness to the lux
            // set below.
            float solid = 2f * Mathf.PI * (1f - Mathf.Cos(0.5f * diameter * Mathf.Deg2Rad));
            float fadeK = Mathf.Max(0.02f, Mathf.Clamp01(moonFade));
            float perLux = solid / (Mathf.PI * moonBright * fadeK);
            float dim = Mathf.Min(sunBright, 1f);
            // The disk fades to nothing at full eclipse, leaving only the flare, tinted toward the
            // corona colour.
            float disk = Mathf.Lerp(DiskCap * dim * perLux, 0f, ecl);
            float glow = GlowCap * dim * perLux;
            _sun.angularDiameter = diameter;
            _sun.surfaceTint = new Color(disk, disk, disk, 1f);
            _sun.flareSize = SunFlareSize;
            _sun.flareFalloff = Mathf.Lerp(4f, 2.5f, ecl);
            Color flare = Color.Lerp(SunColor, CoronaColor, ecl) * glow;
            flare.a = 1f;
            _sun.flareTint = flare;

            float white = 0f;
            if (SpaceUtil.WhiteReady)
            {
                if (_sunWhiteRef <= 0f)
                {
                    _sunWhiteRef = _white;
                    Plugin.Debug($"[Sun] white level locked at {_white:0.###} (follows {WhiteFollowDown:0.0}-{WhiteFollowUp:0.0}x)");
                }
                // Before exposure is ready, white is 0 and the sun gives no light. After that it
                // follows _white within 0.7x..1.4x of the locked reference.
                white = Mathf.Clamp(_white, _sunWhiteRef * WhiteFollowDown, _sunWhiteRef * WhiteFollowUp);
            }
            // Lux scales with exposure, moon brightness, moon fade, sun presence and sky fade.
            // Writes under a 1% change are skipped.
            float lux = Mathf.PI * white * moonBright * fadeK * SpaceUtil.Smooth01(_sunUse) * sky;
            if (Mathf.Abs(lux - _lastSunLux) > Mathf.Max(0.001f, _lastSunLux * 0.01f))
            {
                _sun.intensity = lux;
                _lastSunLux = lux;
            }

            // Logs every 30 s, or at once when the eclipse state flips.
            if (ModConfig.DebugLogging.Value && (Time.realtimeSinceStartup >= _nextSunLog || eclipse != _sunLoggedEclipse))
            {
                _nextSunLog = Time.realtimeSinceStartup + 30f;
                _sunLoggedEclipse = eclipse;
                float phaseAngle = Vector3.Angle(-moon, _sunDir);
                // Lit fraction from the phase angle: 0° gives 100%, 90° gives 50%.
                float lit = (1f + Mathf.Cos(phaseAngle * Mathf.Deg2Rad)) * 0.5f;
                string clock = moving
                    ? $"clock phase {phaseDeg:0}° ({(side > 0f ? "R" : "L")}-first, tilt {tilt * Mathf.Rad2Deg:0}°), "
                    : "";
                Plugin.Logger.LogInfo($"[Sun] {(eclipse ? "ECLIPSED" : moving ? "moving" : "off")}: {clock}" +
                    $"elevation {Mathf.Asin(Mathf.Clamp(_sunDir.y, -1f, 1f)) * Mathf.Rad2Deg:0}°, {SignedAz(_sunDir, doorOut):+0;-0}° from the door" +
                    $"{(_sunInDoorView ? " (in door view)" : "")}, phase angle {phaseAngle:0}° (moon {lit * 100f:0}% lit), " +
                    $"disk {diameter:0.0}°, lux {lux:0.#}, net time {t:0}s");
            }
        }

        // Keeps the sun out of the straight door view and clear of the moon's disk.
        private static Vector3 KeepClear(Vector3 s, Vector3 c, float r0, Vector3 doorOut)
        {
            // Up to four passes. Each pass first rotates a sun above about -5° that lies within
            // the door cone to 1° outside it, then stops if the sun is at least the moon radius
            // plus 20° from the moon.
            Vector3 door = new Vector3(doorOut.x, 0f, doorOut.z);
            door = door.sqrMagnitude > 1e-6f ? door.normalized : Vector3.forward;
            float clear = r0 * Mathf.Rad2Deg + MoonEdgeClear;
            for (int n = 0; n < 4; n++)
            {
                Vector3 flat = new Vector3(s.x, 0f, s.z);
                if (flat.sqrMagnitude > 0.0001f && s.y > -0.087f)
                {
                    float az = Vector3.SignedAngle(door, flat, Vector3.up);
                    if (Mathf.Abs(az) < DoorViewHalf)
                        s = (Quaternion.AngleAxis((az >= 0f ? 1f : -1f) * (DoorViewHalf + 1f - Mathf.Abs(az)), Vector3.up) * s).normalized;
                }
                if (Vector3.Angle(s, c) >= clear)
                    break;
                // Otherwise the sun is placed exactly at the clearance angle from the moon, away
                // from its current side. Falls back to up, then to a cross product, when that side
                // is undefined; for example, a 15° moon radius gives 35°.
                Vector3 away = s - c * Vector3.Dot(s, c);
                if (away.sqrMagnitude < 1e-6f)
                    away = Vector3.up - c * c.y;
                if (away.sqrMagnitude < 1e-6f)
                    away = Vector3.Cross(c, Vector3.right);
                away.Normalize();
                // A move here can re-enter the door cone, which the next pass corrects; after four
                // passes the last result stands.
                s = (c * Mathf.Cos(clear * Mathf.Deg2Rad) + away * Mathf.Sin(clear * Mathf.Deg2Rad)).normalized;
            }
            return s;
        }

        private static float SignedAz(Vector3 v, Vector3 doorOut)
        {
            // Signed yaw from the door, positive clockwise seen from above; 0 for straight up or
            // down.
            Vector3 flat = new Vector3(v.x, 0f, v.z);
            return flat.sqrMagnitude < 1e-6f ? 0f : Vector3.SignedAngle(doorOut, flat, Vector3.up);
        }

        // During an eclipse, other directional sky lights and the vanilla sun mesh are muted so
        // only our eclipsed sun shows.
        private static void HideForeignSuns(bool on)
        {
            // The off path restores only what was muted, then clears the lists; it returns at once
            // when nothing is muted.
            if (!on)
            {
                if (_mutedLights.Count == 0 && _mutedRenderers.Count == 0)
                    return;
                foreach (HDAdditionalLightData l in _mutedLights)
                {
                    if (l != null)
                        l.interactsWithSky = true;
                }
                foreach (Renderer r in _mutedRenderers)
                {
                    if (r != null)
                        r.enabled = true;
                }
                Plugin.Debug($"[Sun] eclipse over: restored {_mutedLights.Count} sky light(s), {_mutedRenderers.Count} sun mesh(es)");
                _mutedLights.Clear();
                _mutedRenderers.Clear();
                return;
            }

            // Rescans at most every 0.5 s realtime. Muted lights and disabled meshes fail the
            // checks below, so nothing is added twice.
            if (Time.realtimeSinceStartup < _nextForeignScan)
                return;
            _nextForeignScan = Time.realtimeSinceStartup + 0.5f;

            foreach (HDAdditionalLightData l in Object.FindObjectsOfType<HDAdditionalLightData>())
            {
                // Only other active directional lights that still interact with the sky are muted,
                // never our own sun.
                if (l == null || l == _sun || !l.interactsWithSky || !l.isActiveAndEnabled)
                    continue;
                Light light = l.GetComponent<Light>();
                if (light == null || light.type != LightType.Directional)
                    continue;
                l.interactsWithSky = false;
                _mutedLights.Add(l);
                Plugin.Logger.LogInfo("[Sun] Eclipsed: hid extra sky sun '" + l.gameObject.name + "' (interactsWithSky off); so_ecl_extra_sun_hidden=" + l.gameObject.name);
            }

            foreach (Renderer r in Object.FindObjectsOfType<Renderer>())
            {
                if (r == null || !r.enabled)
                    continue;
                string name = r.gameObject.name;
                // Sun meshes are matched by object name or by parent name.
                if (name == "SunTexture" || (r.transform.parent != null && r.transform.parent.name == "SunAnimContainer"))
                {
                    r.enabled = false;
                    _mutedRenderers.Add(r);
                    Plugin.Logger.LogInfo("[Sun] Eclipsed: hid sun mesh '" + name + "'; so_ecl_extra_sun_hidden=" + name);
                }
            }
        }

        private static void DestroySun()
        {
            // Restores muted foreign suns first, then destroys the light and resets sun state, so
            // the next EnsureSun starts with a snap and a fresh white lock.
            HideForeignSuns(false);
            if (_sun != null)
                Object.Destroy(_sun);
            if (_sunGo != null)
                Object.Destroy(_sunGo);
            _sunGo = null;
            _sun = null;
            _sunUse = 0f;
            _eclBlend = 0f;
            _sunSnap = true;
            _lastSunLux = -1f;
            _sunWhiteRef = -1f;
        }
    }
}
