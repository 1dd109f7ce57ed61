using System;
using HarmonyLib;
using SimpleOrbit.Core;
using SimpleOrbit.Space;
using UnityEngine;
using UnityEngine.Audio;

namespace SimpleOrbit.Features;

/// <summary>
/// Travel rumble: a synthesized low rumble loop plus an optional bed of the ship's own
/// motor clip, driven straight off <c>travellingToNewLevel</c> while in orbit.
///
/// Every source is a NEW AudioSource on a host object; only the ship ambience's
/// outputAudioMixerGroup is reused.
///
/// Phases: Build (the rumble swells in over 2.5 s) then Hold (steady, slowly breathing
/// level while travelling). On the travellingToNewLevel falling edge: a short surge plus a
/// camera shake, then a fade that ends with the vanilla arrival sound (at least 0.6 s),
/// or a fixed fade when that end is unknown. Occasional small camera shakes during
/// Build and Hold when enabled.
/// </summary>
internal static class TravelRumble {
    /// <summary>
    /// Seconds: BuildTime is the swell-in, ArriveSurge the surge before fading, FallbackFade the
    /// fade when the arrival sound end is unknown, MinFade the shortest arrival fade.
    /// </summary>
    private const float BuildTime = 2.5f, ArriveSurge = 0.25f, FallbackFade = 1.5f, MinFade = 0.6f;
    private enum Phase { Idle, Build, Hold, Arrive, Fade }

    private static GameObject _go;
    private static AudioSource _rumble, _motor;
    /// <summary>
    /// Kept when the host GameObject is destroyed, so synthesis happens once per session.
    /// </summary>
    private static AudioClip _clip;            // procedural; stable across recreated GOs
    private static Phase _phase = Phase.Idle;
    private static float _env, _t, _nextShake, _total, _fadeFrom, _fadeDur = FallbackFade;
    private static bool _wasTravelling, _seeded;

    internal static void Tick(StartOfRound sor) {
        bool travelling = sor.travellingToNewLevel;
        // The first tick only records the state, so loading mid-travel does not count as a start.
        if (!_seeded) { _seeded = true; _wasTravelling = travelling; } // no fabricated edge at load
        bool ok = Plugin.RumbleAllowed && OrbitState.InOrbitVisual(sor) && !OrbitState.LandingLatched;

        // Start and arrival are detected on edges of travellingToNewLevel only; arrival applies
        // only from Build or Hold.
        if (travelling && !_wasTravelling && ok) Start(sor);
        if (!travelling && _wasTravelling && _phase is Phase.Build or Phase.Hold) Arrive();
        _wasTravelling = travelling;

        if (_phase == Phase.Idle) return;
        // Losing permission mid-effect fades out instead of cutting off; an existing Fade is not
        // restarted.
        if (!ok && _phase != Phase.Fade) BeginFade(FallbackFade);

        float dt = Time.deltaTime;
        _t += dt; _total += dt;
        switch (_phase) {
            case Phase.Build:
                _env = SpaceUtil.Smooth01(_t / BuildTime);
                if (_t >= BuildTime) { _phase = Phase.Hold; _t = 0f; }
                break;
            case Phase.Hold:
                // Breathes between 0.76 and 1.0 with a period of about 7 s.
                _env = 0.88f + 0.12f * Mathf.Sin(_t * 0.9f);
                if (!travelling) Arrive();
                break;
            case Phase.Arrive:
                // Frame-rate independent approach toward 1.1; about 63% of the gap closes in 0.1
                // s.
                _env = Mathf.Lerp(_env, 1.1f, 1f - Mathf.Exp(-dt * 10f));
                if (_t >= ArriveSurge) {
                    float rem = RouteClock.UntilArriveSoundEnd;
                    // Fade length matches the time left on the arrival sound but is at least
                    // MinFade; e.g. 0.3 s left gives 0.6 s.
                    BeginFade(rem > 0f ? Mathf.Max(MinFade, rem) : FallbackFade);
                }
                break;
            case Phase.Fade: {
                float f = 1f - Mathf.Clamp01(_t / _fadeDur);
                // Quadratic fall from the level held at fade start to 0.
                _env = _fadeFrom * f * f;
                if (f <= 0f) {
                    Stop("faded out " + (RouteClock.ArriveSoundEnd > 0f
                        ? $"({Time.time - RouteClock.ArriveSoundEnd:+0.00;-0.00} s vs. end of vanilla arrival sound)" : ""));
                    // Return skips the volume updates below, leaving the stopped sources at their
                    // last volume.
                    return;
                }
                break;
            }
        }

        float vol = ModConfig.RumbleVolume.Value;
        if (_rumble != null) {                      // firm volume, no attenuation
            // _env may exceed 1 during the surge; clamping keeps the volume in Unity's 0..1 range.
            _rumble.volume = Mathf.Clamp01(_env * vol * 0.9f);
            // Pitch rises from 0.85 to 1.02 as the envelope fills.
            _rumble.pitch = 0.85f + 0.17f * Mathf.Clamp01(_env);
        }
        if (_motor  != null) {                    // rising idle bed, same firm volume
            _motor.volume = Mathf.Clamp01(_env * vol * 0.45f);
            _motor.pitch = 0.5f + 0.12f * Mathf.Clamp01(_env);
        }

        // Shakes only during Build and Hold, every 3.5 to 6 s of total time, the first at 1.2 s.
        if (ModConfig.RumbleCameraShake.Value && _phase is Phase.Build or Phase.Hold && _total >= _nextShake) {
            Shake();
            _nextShake = _total + UnityEngine.Random.Range(3.5f, 6f);
        }
    }

    private static void Start(StartOfRound sor) {
        EnsureSources(sor);
        _phase = Phase.Build; _t = 0f; _total = 0f;
        _env = 0f;
        _nextShake = 1.2f;
        if (_rumble != null) { _rumble.volume = 0f; _rumble.Play(); }
        if (_motor  != null) { _motor.volume = 0f;  _motor.Play();  }          // starts with Build, not yet audible (env = 0)
        Plugin.Debug($"[Rumble] start (route to {(sor.currentLevel != null ? sor.currentLevel.PlanetName : "?")}, motor layer {(_motor != null ? _motor.clip.name : "off")}, shake {ModConfig.RumbleCameraShake.Value})");
    }

    private static void Arrive() {
        _phase = Phase.Arrive;
        _t = 0f;
        if (ModConfig.RumbleCameraShake.Value) Shake();
        Plugin.Debug($"[Rumble] arrived after {_total:0.0}s; silent in {(RouteClock.UntilArriveSoundEnd > 0f ? RouteClock.UntilArriveSoundEnd : ArriveSurge + FallbackFade):0.00}s, with the vanilla arrival sound");
    }

    private static void BeginFade(float seconds) {
        _phase = Phase.Fade;
        _t = 0f;
        // The floor keeps a fade from an envelope of 0 defined; the fade is never shorter than 0.1
        // s.
        _fadeFrom = Mathf.Max(_env, 0.001f);
        _fadeDur = Mathf.Max(0.1f, seconds);
    }

    private static void Shake() {
        var player = OrbitState.Local;
        // No shake without a HUD, without a local player, or for a dead player.
        if (HUDManager.Instance == null || player == null || player.isPlayerDead) return;
        HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
    }

    private static void EnsureSources(StartOfRound sor) {
        if (_go == null) {
            _go = new GameObject("SimpleOrbit_Rumble");
            if (OrbitRunner.Instance != null) _go.transform.SetParent(OrbitRunner.Instance.transform, false);
            // Destroying the host also destroyed its AudioSources, so the cached references are
            // cleared to force rebuilding.
            _rumble = null; _motor = null; // old sources died with the destroyed host GO; rebuild below
        }

        var group = sor.shipAmbianceAudio != null ? sor.shipAmbianceAudio.outputAudioMixerGroup : null;

        if (_rumble == null) {
            if (_clip is null) _clip = Synthesize();      // synthesize once, reuse across recreated GOs
            _rumble = Make(_clip, group);
        }

        AudioClip motorClip = ModConfig.RumbleShipMotorLayer.Value && sor.shipMotorAudio != null
            ? sor.shipMotorAudio.clip : null;
        if (motorClip != null) {
            // The motor source is rebuilt when the ship's motor clip changes and removed when the
            // layer is off or no clip exists.
            if (_motor == null || _motor.clip != motorClip) {
                if (_motor != null) UnityEngine.Object.Destroy(_motor);
                _motor = Make(motorClip, group);
            }
        } else if (_motor != null) {
            UnityEngine.Object.Destroy(_motor);
            _motor = null;
        }
    }

    private static AudioSource Make(AudioClip clip, AudioMixerGroup group) {
        var src = _go.AddComponent<AudioSource>();
        src.clip = clip;
        src.loop = true;
        src.playOnAwake = false;
        // 2D, no Doppler: the sound does not depend on listener position.
        src.spatialBlend = 0f;
        src.dopplerLevel = 0f;
        src.priority = 40;
        src.volume = 0f;
        if (group != null) src.outputAudioMixerGroup = group;
        return src;
    }

    /// <summary>
    /// 4 s looping rumble: low tones between 27.5 and 114 Hz mixed with low-passed noise,
    /// under a slow 0.5 Hz swell. The noise runs 0.5 s past the loop and is cross-faded into
    /// its start so the loop is seamless; the result is normalized to a 0.85 peak.
    /// </summary>
    private static AudioClip Synthesize() {
        int sr    = AudioSettings.outputSampleRate > 0 ? AudioSettings.outputSampleRate : 48000;
        // Loop length equals the sample rate times four, so it is 4 s at any output rate.
        int total = sr * 4;                  // 4 s loop
        int x     = sr / 2;                  // 0.5 s cross-fade
        // The extra half second after the loop end is blended into the loop start below so the
        // wrap point stays continuous.
        var noise = new float[total + x];    // extra tail used only for the splice

        // leaky-integrated noise through a 140 Hz then a 90 Hz one-pole low-pass
        var rng = new Rng(0x52554D42);
        float lcg = 0f, s1 = 0f, s2 = 0f, peak = 0f;
        float a1 = 1f - Mathf.Exp(-2f * Mathf.PI * 140f / sr);
        float a2 = 1f - Mathf.Exp(-2f * Mathf.PI * 90f / sr);
        for (int i = 0; i < noise.Length; i++) {
            float n = rng.Float() * 2f - 1f;
            // Leaky integrator: each step keeps 1/1.02 of the state and adds scaled noise, giving
            // a low-frequency random walk.
            lcg = (lcg + 0.02f * n) / 1.02f;
            s1 += a1 * (lcg - s1);
            s2 += a2 * (s1 - s2);
            noise[i] = s2;
            peak = Mathf.Max(peak, Mathf.Abs(s2));
        }
        // Normalizes the noise to a peak of 1; an all-silent result is left at 0.
        float ln = peak > 1e-6f ? 1f / peak : 0f;

        var d = new float[total];
        float two = 2f * Mathf.PI, peakc = 0f;
        for (int i = 0; i < total; i++) {
            float t = i / (float)sr;
            float swellRaw = noise[i] * ln;
            // Over the first 0.5 s the tail continuing past the loop end fades into the fresh
            // start, e.g. at k = 0.5 half of each.
            if (i < x) { float k = i / (float)x; swellRaw = Mathf.Lerp(noise[total + i] * ln, swellRaw, k); }
            float swell = 0.75f + 0.25f * Mathf.Sin(two * 0.5f * t), f;
            f = 0.5f * Mathf.Sin(two * 38f * t + 0.6f * Mathf.Sin(two * 0.5f * t))
                + 0.28f * Mathf.Sin(two * 55f * t) * (0.6f + 0.4f * Mathf.Sin(two * 0.25f * t))
                + 0.22f * Mathf.Sin(two * 27.5f * t)
                + 0.13f * Mathf.Sin(two * 76f * t) * (0.5f + 0.5f * swellRaw)
                + 0.07f * Mathf.Sin(two * 114f * t) * (0.5f + 0.5f * swellRaw)
                + 0.55f * swellRaw;
            f *= swell;
            d[i] = f;
            peakc = Mathf.Max(peakc, Mathf.Abs(f));
        }
        // Scales the mix so its loudest sample is 0.85.
        float cnorm = peakc > 1e-6f ? 0.85f / peakc : 1f;
        for (int i = 0; i < total; i++) d[i] *= cnorm;

        var clip = AudioClip.Create("SimpleOrbit_Rumble", total, 1, sr, false);
        clip.SetData(d, 0);
        return clip;
    }

    private static void Stop(string why) {
        bool was = _phase != Phase.Idle;
        _phase = Phase.Idle;
        _env = 0f;
        if (_rumble != null) _rumble.Stop();
        if (_motor  != null) _motor.Stop();
        if (was) Plugin.Debug("[Rumble] stop (" + why + ")");
    }

    /// <summary>Stops everything and releases the host GO.</summary>
    internal static void Reset() {
        Stop("reset");
        if (_go != null) UnityEngine.Object.Destroy(_go);
        // Clearing _seeded makes the next Tick re-seed without firing a start edge.
        _go = null; _rumble = null; _motor = null; _seeded = false; _wasTravelling = false;
    }
}
