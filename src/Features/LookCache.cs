using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using Unity.Netcode;
using SimpleOrbit.Space;

namespace SimpleOrbit.Features
{
    // Keeps every moon look baked this run (sky cubemap plus moon cubemap), keyed on the moon
    // params, so the same moon is looked up instead of baked again. Per moon: the sky cubemap
    // uploads as soon as the worker finishes it, a quick low-resolution moon follows, and the
    // full-resolution moon replaces it later (crossfaded in steps when it is on screen). Uploads
    // are paced one step per frame. Finished bakes are saved to a disk cache, library moons can
    // be pre-baked in the background, and older looks are dropped past the cached-moon limit.
    internal static class LookCache
    {
        internal const int PreviewRes = 256; // the quick first moon
        const float BlendStepSec = 0.25f; // seconds of view between crossfade steps
        const int BlendMaxRes = 1024;    // crossfade intermediates never exceed this

        static SelectableLevel _lastLevel;
        static int _lastStamp;
        static int _stamp = 1;
        static LookEntry _lastEntry;
        static readonly Dictionary<string, LookEntry> _entries = new Dictionary<string, LookEntry>();
        static readonly List<Texture> _retire = new List<Texture>(); // destroyed on the next frame, nothing references them by then
        static IEnumerator _upload;
        static Cubemap _building; // the cube _upload is still filling; Clear destroys it with the upload it drops
        static int _canCompress = -1;

        // The moon entry backing the level on screen: which level, brightness flips, and moon
        // swaps all key off this rather than guessing from the menu state.
        internal static LookEntry Displayed;
        internal static bool DisplayedMoonVisible; // whether the star's moon is inside a visible lighting rig

        // Disk cache state.
        static volatile string _lastSaved; // main-thread note, logged on the next Pump
        static volatile string _cleanNote; // main-thread note about swept leftover folders
        static int _prebakeIdx;
        static Task _prebakeJob;
        static float _prebakeNext;
        static bool _prebakeAllLogged;
        internal static bool PrebakeAllowed;
        static readonly float[] BlendSteps = { 0.25f, 0.5f, 0.75f };

        // Bump so every cached look rebakes next frame; in-flight bakes are abandoned rather than joined.
        internal static void Invalidate() { _stamp++; _lastLevel = null; _lastEntry = null; _prebakeIdx = 0; _prebakeAllLogged = false; } // abandoned bakes still save under their stamped params, so the resumed pre-bake picks up the rest

        // Disk cache setup (main thread, mod startup): resolve the folder once so a path problem is
        // visible and the per-bake code touches no config or Directory calls directly.
        internal static void InitDisk()
        {
            try
            {
                BakeStore.Dir = ModConfig.DiskCache.Value ? Path.Combine(Paths.CachePath, "SimpleOrbit") : null;
                // Values below 64 MB are raised to 64, and the shift by 20 turns megabytes into
                // bytes: 256 becomes 268435456.
                BakeStore.MaxBytes = Math.Max(64L, ModConfig.DiskCacheMB.Value) << 20;
                if (BakeStore.Dir != null) Directory.CreateDirectory(BakeStore.Dir);
                Plugin.Debug($"[Space] bake cache: {BakeStore.Dir ?? "off"} (max {ModConfig.DiskCacheMB.Value} MB, bake version {"sob-0.2.13-1"})");
                if (BakeStore.Dir != null)
                {
                    Task.Run(() =>
                    {
                        int d = BakeStore.DropOldVersions(out long dropped); // removes leftovers from older bake versions
                        if (d > 0) _cleanNote = $"[Space] bake cache: removed {d} bake(s) from older SimpleOrbit versions ({dropped / 1048576f:0.0} MB); those moons bake again once";
                    });
                }
            }
            catch (Exception e)
            {
                BakeStore.Dir = null;
                Plugin.Logger.LogWarning("[Space] bake cache folder not usable (" + e.Message + "); baking in memory only");
            }
        }

        /// <summary>
        /// Two cores are kept free for the game, clamped to between 2 and 6 workers: 8 cores give
        /// 6, 4 cores give 2, 16 cores give 6.
        /// </summary>
        static int Threads => Mathf.Clamp(Environment.ProcessorCount - 2, 2, 6); // leaves headroom for the game

        // Start baking a moon before its look is asked for (route confirm screen; a no-op when it is
        // already known).
        internal static void Prewarm(SelectableLevel level)
        {
            if (level == null) return;
            var entry = Start(level, out bool started);
            if (started) Plugin.Debug($"[Space] pre-generating {entry.Info.MoonName} (route confirm screen)");
        }

        // The cached look for a level. Returns the entry; .Stage says how far along it is (-1
        // failed, 0 baking, 1 sky up, 2 first look ready).
        internal static LookEntry Get(SelectableLevel level)
        {
            // Fast path for the same level asked again in the same stamp; Invalidate bumps the
            // stamp so this path is skipped after a change.
            if (level == _lastLevel && _lastStamp == _stamp && _lastEntry != null) { _lastEntry.LastUsed = Time.realtimeSinceStartup; return _lastEntry; }

            LookEntry entry = Start(level, out _);
            _lastLevel = level;
            _lastEntry = entry;
            _lastStamp = _stamp;
            return entry;
        }

        // Look up the moon, creating the cache entry and its worker bake when it is new.
        static LookEntry Start(SelectableLevel level, out bool started)
        {
            started = false;
            // The key comes from the current stamp, so after Invalidate the same level maps to a
            // new key and bakes again, while old entries stay until Trim.
            LookInfo info = MoonLook.Resolve(level, _stamp, false);
            if (!_entries.TryGetValue(info.Key, out LookEntry entry))
            {
                entry = new LookEntry { Info = info, StartedAt = Time.realtimeSinceStartup };
                int threads = Threads;
                // Copies taken before the lambda, so the worker sees the values captured now.
                var captured = info; LookEntry e = entry;
                string bakePath = BakeStore.PathOf(info);
                entry.Job = Task.Run(() => Bake(e, captured, threads, bakePath, true));
                _entries[info.Key] = entry;
                started = true;
                Plugin.Debug($"[Space] generating look for {info.MoonName}: sky palette {info.Sky.Name}, sky {info.SkyRes}px, moon {(info.WantMoon ? info.MoonRes + "px" : "off")}, seed {info.Seed}, {threads} thread(s)");
                Plugin.Debug($"[Moon] {info.MoonName} colours: {info.Moon}; moonlight {info.MoonLight.Hex}, atmosphere {info.AirTint.Hex}");
            }
            entry.LastUsed = Time.realtimeSinceStartup;
            return entry;
        }

        // Worker thread: load the bake from disk or generate the sky, the quick preview moon (for
        // foreground bakes) and the full moon, then save the result to the disk cache.
        static void Bake(LookEntry entry, LookInfo info, int threads, string bakePath, bool foreground)
        {
            try
            {
                var sw = Stopwatch.StartNew();

                // Disk first: a bake for these exact params from an earlier play session skips the
                // whole generator.
                if (BakeStore.TryLoad(bakePath, info, out byte[][] d, out byte[][][] l, out byte[][] p, out string why))
                {
                    if (entry != null)
                    {
                        entry.LoadMs = (int)sw.ElapsedMilliseconds; entry.CacheHit = true; entry.CacheWhy = why;
                        entry.SkyFaces = d; entry.FullBc = l; entry.FullRgba = p;
                        entry.SkyDone = true; entry.FullDone = true;
                    }
                    return;
                }
                // The reason the disk cache missed is kept only for the log lines written when the
                // look becomes ready.
                if (entry != null) entry.CacheWhy = bakePath == null ? "disk cache off" : why;

                byte[][] sky = SkyGen.Generate(info, threads);
                // The sky faces are cloned because the upload nulls out the array slots it
                // consumes, while the original array is still needed for the disk save below.
                if (entry != null) { entry.SkyMs = (int)sw.ElapsedMilliseconds; entry.SkyFaces = (byte[][])sky.Clone(); entry.SkyDone = true; }

                byte[][][] moonBlocks = null;
                byte[][] moonRgba = null;
                if (info.WantMoon)
                {
                    if (foreground && entry != null && info.MoonRes > PreviewRes)
                    {
                        sw.Restart();
                        var preview = info.Clone();
                        preview.MoonRes = PreviewRes;
                        // The preview runs on a clone with only MoonRes lowered, so all other
                        // params, including the seed, stay identical to the full bake.
                        byte[][] quick = MoonGen.Generate(preview, threads); // stashed as-is so a crossfade can reuse it
                        // the full moon places its surface feature where the preview put it
                        info.FeatureX = preview.FeatureX;
                        info.FeatureY = preview.FeatureY;
                        info.FeatureZ = preview.FeatureZ;
                        info.HasFeature = preview.HasFeature;
                        entry.PreviewFaces = quick; entry.PreviewRes = PreviewRes;
                        entry.PreviewMs = (int)sw.ElapsedMilliseconds; entry.PreviewDone = true;
                    }
                    sw.Restart();
                    byte[][] moon = MoonGen.Generate(info, threads);
                    if (info.Compress) moonBlocks = Bc1.Chain(moon, info.MoonRes, threads);
                    else moonRgba = moon;
                    if (entry != null) { entry.MoonMs = (int)sw.ElapsedMilliseconds; entry.FullBc = moonBlocks; entry.FullRgba = moonRgba; entry.FullDone = true; }
                }
                else if (entry != null) entry.FullDone = true;

                if (bakePath != null)
                {
                    sw.Restart();
                    try
                    {
                        long bytes = BakeStore.Save(bakePath, info, sky, moonBlocks, moonRgba);
                        if (entry != null) entry.SaveMs = (int)sw.ElapsedMilliseconds;
                        _lastSaved = $"{info.MoonName}: {bytes / 1048576f:0.0} MB in {sw.ElapsedMilliseconds} ms";
                    }
                    catch (Exception ex) { _lastSaved = info.MoonName + ": not saved (" + ex.Message + ")"; }
                }
            }
            catch (Exception)
            {
                if (entry != null) entry.WorkerFailed = true;
                // Rethrowing leaves the task faulted, and Next logs the base exception when it
                // sees the completed job.
                throw; // the task stays faulted for the log line
            }
        }

        // Main thread: finalise finished bakes and run one upload step per frame, so a moon switch
        // never lands as one frame spike.
        internal static void Pump()
        {
            // Textures replaced in SetMoon are destroyed a frame late so no material still points
            // at them while they are freed.
            if (_retire.Count > 0) // textures dropped the previous frame: safe to destroy now
            {
                foreach (var t in _retire) if (t != null) UnityEngine.Object.Destroy(t);
                _retire.Clear();
            }
            string note = _cleanNote; if (note != null) { _cleanNote = null; Plugin.Debug(note); }
            string saved = _lastSaved;
            if (saved != null) { _lastSaved = null; Plugin.Debug("[Space] bake cached to disk (" + saved + ")"); }

            // The background pre-bake holds back while any live moon is still baking, blending or
            // waiting for its full-detail upload.
            bool fg = false;
            foreach (var kv in _entries)
            {
                LookEntry e = kv.Value;
                // Failed entries never hold back the pre-bake, otherwise a single broken moon
                // would pause it for the whole session.
                if (e.Stage < 0) continue;
                if ((e.Job != null && !e.Job.IsCompleted)
                    || (e.BlendJob != null && !e.BlendDone)
                    || (e.Ready && !e.Full)) { fg = true; break; }
            }
            if (fg != MoonGen.Hold)
            {
                MoonGen.Hold = fg;
                if (_prebakeJob != null && !_prebakeJob.IsCompleted)
                    Plugin.Debug(fg ? "[Space] pre-bake paused while the shown moon bakes" : "[Space] pre-bake resumed");
            }

            PumpPrebake();
            if (_upload != null)
            {
                bool more;
                try { more = _upload.MoveNext(); }
                catch (Exception e) { more = false; Plugin.Logger.LogError($"[Space] upload failed: {e}"); }
                if (!more) _upload = null;
                // The return keeps at most one upload step per frame, including the first step of
                // the next entry, which waits until the following frame.
                return; // one upload step at a time; everything else waits a frame
            }
            // Nearest-first: the entry handed out last goes first, then the rest.
            LookEntry nearest = _lastEntry != null && _entries.ContainsValue(_lastEntry) ? _lastEntry : null;
            if (nearest != null && Next(nearest)) return;
            foreach (var kv in _entries)
            {
                if (kv.Value == nearest) continue;
                if (Next(kv.Value)) return;
            }
        }

        // One upload/finalisation step for one entry. Returns true when it started work.
        static bool Next(LookEntry e)
        {
            if (e.Stage < 0) return false;
            if (e.Job != null && e.Job.IsCompleted)
            {
                if (e.Job.IsFaulted || e.Job.IsCanceled) Plugin.Logger.LogError($"[Space] generating {e.Info.MoonName} failed: {e.Job.Exception?.GetBaseException()}");
                // Clearing Job is what lets workerDone become true when the bake did not finish;
                // Trim also refuses to drop entries whose Job is still set.
                e.Job = null; // the quick moon may already be in, if any
            }

            // workerDone means the worker threw, or its task finished without publishing FullDone
            // (faulted before the full moon); a job still running never counts as done.
            bool workerDone = e.WorkerFailed || (e.Job == null && !e.FullDone);
            // An entry that never reached a first look is marked failed (-1), which stops Next
            // from touching it again and lets Trim drop it.
            if (workerDone && !e.Ready) { e.Stage = -1; return true; } // never gets a look to show
            // A worker that died after the preview uploaded keeps the quick moon as final:
            // MoonLevel 2 stops further upload attempts and dropping PreviewFaces frees the
            // crossfade source.
            if (workerDone && e.Info.WantMoon && e.MoonLevel < 2 && !e.FullDone)
            {
                e.MoonLevel = 2; e.PreviewFaces = null;
                Plugin.Logger.LogWarning($"[Space] {e.Info.MoonName}: full-detail bake failed, keeping the quick {e.PreviewRes}px moon");
                return true;
            }

            // Sky cubemap upload (no mip chain).
            if (e.SkyDone && e.Sky == null && e.SkyFaces != null)
            {
                byte[][] faces = e.SkyFaces; e.SkyFaces = null;
                _upload = UploadRgba(faces, e.Info.SkyRes, false, "SimpleOrbit_Sky_" + e.Info.MoonName, t => { e.Sky = t; if (e.Stage == 0) e.Stage = 1; CheckReady(e); });
                return true;
            }
            if (e.Sky == null) return false;

            // Quick preview moon: straight to the moon slot.
            if (e.PreviewDone && e.MoonLevel == 0 && !e.FullDone && e.PreviewFaces != null)
            {
                // keepFaces keeps the preview faces in memory, because MakeBlends later blends
                // from them toward the full moon.
                _upload = UploadRgba(e.PreviewFaces, e.PreviewRes, true, "SimpleOrbit_MoonQuick_" + e.Info.MoonName, t => { SetMoon(e, t, 1); CheckReady(e); }, keepFaces: true);
                return true;
            }

            // Nothing more to upload until the full bake is done; a moonless look is marked final
            // here so it can count as ready and settled.
            if (!e.FullDone || e.MoonLevel == 2 || !e.Info.WantMoon)
            {
                if (e.FullDone && !e.Info.WantMoon && e.MoonLevel != 2) { e.MoonLevel = 2; CheckReady(e); }
                return false;
            }

            // Crossfade from the quick moon when it is on screen: blends between the preview and the
            // finished moon are computed on a worker, then uploaded one step at a time with a pause
            // between steps.
            bool blend = e.MoonLevel == 1 && e == Displayed && DisplayedMoonVisible && e.PreviewFaces != null;
            if (blend && e.BlendJob == null && !e.BlendDone)
            {
                var info = e.Info; byte[][] pv = e.PreviewFaces; int pr = e.PreviewRes;
                byte[][][] fbc = e.FullBc; byte[][] frgba = e.FullRgba; int threads = Threads;
                e.BlendJob = Task.Run(() => MakeBlends(e, info, pv, pr, fbc, frgba, threads));
                return false;
            }
            if (e.BlendJob != null && !e.BlendDone)
            {
                if (e.BlendJob.IsFaulted || e.BlendJob.IsCanceled) { Plugin.Debug("[Space] crossfade for " + e.Info.MoonName + " failed (" + e.BlendJob.Exception?.GetBaseException().Message + "); swapping directly"); e.BlendDone = true; e.BlendBc = null; e.BlendRgba = null; }
                else return false;
            }
            int total = e.BlendBc != null ? e.BlendBc.Length : e.BlendRgba != null ? e.BlendRgba.Length : 0;
            if (e.BlendStep < total)
            {
                if (Time.realtimeSinceStartup < e.NextBlendAt) return false; // view time between steps
                int step = e.BlendStep++;
                var tag = $"SimpleOrbit_MoonBlend{step}_" + e.Info.MoonName;
                Action<Cubemap> place = t => { SetMoon(e, t, 1); e.NextBlendAt = Time.realtimeSinceStartup + BlendStepSec; };
                if (e.BlendBc != null)
                {
                    // Each step's data is nulled once handed to the upload, so memory for a shown
                    // step is released as the crossfade advances.
                    byte[][][] steps = e.BlendBc[step]; e.BlendBc[step] = null;
                    _upload = UploadBc1(steps, e.BlendRes > 0 ? e.BlendRes : e.Info.MoonRes, tag, place);
                }
                else
                {
                    byte[][] faces = e.BlendRgba[step]; e.BlendRgba[step] = null;
                    _upload = UploadRgba(faces, e.Info.MoonRes, true, tag, place);
                }
                return true;
            }
            // After the last blend step, waits one more BlendStepSec so the final swap gets the
            // same view time as each intermediate step.
            if (total > 0 && Time.realtimeSinceStartup < e.NextBlendAt) return false;

            // Final: the full-detail moon.
            string fullTag = "SimpleOrbit_Moon_" + e.Info.MoonName;
            Action<Cubemap> done = t =>
            {
                SetMoon(e, t, 2);
                e.PreviewFaces = null;
                e.BlendBc = null; e.BlendRgba = null;
                e.FullAt = Time.realtimeSinceStartup;
                CheckReady(e);
                Plugin.Debug($"[Space] {e.Info.MoonName}: full detail ({e.Info.MoonRes}px) up {e.FullAt - e.StartedAt:0.0}s after the request " +
                    $"({(e.CacheHit ? "disk cache hit, read in " + e.LoadMs + " ms" : $"cache {e.CacheWhy}: sky {e.SkyMs} ms, quick moon {e.PreviewMs} ms, full moon {e.MoonMs} ms on {Threads} worker thread(s)")}{(total > 0 ? $", crossfaded in {total + 1} steps" : "")})");
            };
            if (e.FullBc != null)
            {
                byte[][][] faces = e.FullBc; e.FullBc = null;
                _upload = UploadBc1(faces, e.Info.MoonRes, fullTag, done);
            }
            else if (e.FullRgba != null)
            {
                byte[][] faces = e.FullRgba; e.FullRgba = null;
                _upload = UploadRgba(faces, e.Info.MoonRes, true, fullTag, done);
            }
            else { e.MoonLevel = 2; CheckReady(e); }
            return true;
        }

        static void SetMoon(LookEntry e, Cubemap t, int level)
        {
            // The outgoing moon is not destroyed right away; it goes to the retire list, which
            // Pump empties on the next frame.
            if (e.Moon != null) _retire.Add(e.Moon);
            e.Moon = t;
            e.MoonLevel = level;
            // MoonVersion rises on every swap, so consumers holding the cubemap can tell they need
            // to rebind.
            e.MoonVersion++;
        }

        static void CheckReady(LookEntry e)
        {
            // Without a procedural moon, or with the moon off, the sky alone is enough for a first
            // look; Stage never moves back from -1 or forward past 2.
            if (e.Stage >= 0 && e.Stage < 2 && e.Sky != null && (e.Moon != null || !e.Info.WantMoon || !Plugin.ProceduralMoon))
            {
                e.Stage = 2;
                e.FirstLookAt = Time.realtimeSinceStartup;
                Plugin.Debug($"[Space] {e.Info.MoonName}: first look ready {e.FirstLookAt - e.StartedAt:0.00}s after the request " +
                    $"({(e.CacheHit ? "disk cache hit, read in " + e.LoadMs + " ms" : $"cache {e.CacheWhy}: sky {e.SkyMs} ms + quick {e.PreviewRes}px moon {e.PreviewMs} ms, full {e.Info.MoonRes}px moon still baking")})");
            }
        }

        // Worker-thread side of the crossfade: decode the finished compressed cube at the first mip
        // no larger than BlendMaxRes, then blend the preview toward it once per step (chained back
        // to BC1), or blend straight against the RGBA faces when the moon is uncompressed.
        static void MakeBlends(LookEntry e, LookInfo info, byte[][] pv, int pr, byte[][][] fbc, byte[][] frgba, int threads)
        {
            try
            {
                int n = info.MoonRes;
                var par = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, threads) };
                int steps = BlendSteps.Length;
                if (fbc != null)
                {
                    int k = 0, blendN = n;
                    // Walks down the baked mip chain until the size is at most BlendMaxRes, but
                    // never past the last mip; for a 4096px moon with a full chain this picks mip
                    // 2 at 1024px.
                    while (blendN > BlendMaxRes && k + 1 < fbc[0].Length) { blendN >>= 1; k++; }
                    var blends = new byte[steps][][][];
                    for (int i = 0; i < steps; i++) blends[i] = new byte[6][][];
                    for (int face = 0; face < 6; face++)
                    {
                        byte[] fine = Bc1.Decode(fbc[face][k], blendN);
                        for (int i = 0; i < steps; i++)
                            blends[i][face] = Bc1.ChainFace(Bc1.BlendFace(pv[face], pr, fine, blendN, BlendSteps[i], par), blendN, par);
                    }
                    // BlendRes tells the upload step the blend cubes are smaller than MoonRes;
                    // results are published before BlendDone is set in finally, so the main thread
                    // never sees BlendDone with half-written arrays.
                    e.BlendRes = blendN; e.BlendBc = blends;
                }
                else
                {
                    var blends = new byte[steps][][];
                    for (int i = 0; i < steps; i++)
                    {
                        blends[i] = new byte[6][];
                        for (int face = 0; face < 6; face++) blends[i][face] = Bc1.BlendFace(pv[face], pr, frgba[face], n, BlendSteps[i], par);
                    }
                    e.BlendRgba = blends;
                }
            }
            finally { e.BlendDone = true; }
        }

        static IEnumerator UploadRgba(byte[][] faces, int n, bool mips, string name, Action<Cubemap> done, bool keepFaces = false) // keepFaces: the caller still needs them (the quick preview feeds the crossfade)
        {
            var cm = new Cubemap(n, GraphicsFormat.R8G8B8A8_SRGB,
                mips ? TextureCreationFlags.MipChain : TextureCreationFlags.None)
            { name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, anisoLevel = 0, hideFlags = HideFlags.DontSave };
            _building = cm;
            bool small = n <= 512;
            for (int face = 0; face < 6; face++)
            {
                cm.SetPixelData(faces[face], 0, (CubemapFace)face);
                if (!keepFaces) faces[face] = null;
                // Faces of 512px or smaller are all set in one frame; larger ones yield after each
                // face so the six uploads spread over six frames.
                if (!small) yield return null; // pacing: large faces get a frame each; small ones are too cheap to be worth it
            }
            // makeNoLongerReadable drops the CPU copy once the GPU holds the data.
            cm.Apply(updateMipmaps: mips, makeNoLongerReadable: true);
            _building = null;
            done(cm);
        }

        // Static for the session: does this machine take BC1 moon cubes? When it does not, every
        // moon uses the RGBA path and the refused format is never retried.
        internal static bool CanCompress
        {
            get
            {
                if (_canCompress < 0)
                {
                    bool ok;
                    try { ok = SystemInfo.IsFormatSupported(GraphicsFormat.RGBA_DXT1_SRGB, FormatUsage.Sample); }
                    catch (Exception) { ok = false; }
                    _canCompress = ok ? 1 : 0;
                    Plugin.Debug("[Space] BC1 moon textures " + (ok ? "supported" : "not supported, using RGBA"));
                }
                return _canCompress == 1;
            }
        }

        // Compressed moon cube: every mip is uploaded as baked, one face per frame.
        // Any exception falls back to decoding the top mip back to RGBA on the spot.
        static IEnumerator UploadBc1(byte[][][] mips, int n, string name, Action<Cubemap> done)
        {
            Cubemap cm = null; byte[][] fallback = null;
            try
            {
                cm = new Cubemap(n, GraphicsFormat.RGBA_DXT1_SRGB, TextureCreationFlags.MipChain)
                { name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 0, hideFlags = HideFlags.DontSave };
                _building = cm;
            }
            catch (Exception e) { fallback = Refused(e, mips, n); }
            if (fallback == null)
            {
                // Only mips that both the cube and the bake have are set, so a bake with a shorter
                // chain than the texture expects never indexes past its arrays.
                int count = Mathf.Min(cm.mipmapCount, mips[0].Length);
                for (int face = 0; face < 6 && fallback == null; face++)
                {
                    try { for (int m = 0; m < count; m++) cm.SetPixelData(mips[face][m], m, (CubemapFace)face); }
                    catch (Exception e) { fallback = Refused(e, mips, n); } // a mid-upload refusal abandons the compressed path: never publish a half-filled cube
                    // Yields after each fully uploaded face, so a compressed cube takes six frames
                    // before Apply.
                    if (fallback == null) yield return null;
                }
                if (fallback == null)
                {
                    try { cm.Apply(updateMipmaps: false, makeNoLongerReadable: true); _building = null; done(cm); yield break; }
                    catch (Exception e) { fallback = Refused(e, mips, n); }
                }
                // A cube refused halfway is destroyed rather than shown; the RGBA retry below then
                // rebuilds it from the decoded top mip.
                if (cm != null) UnityEngine.Object.Destroy(cm);
            }
            // The retry is stepped inside this enumerator, so Pump still drives it one frame at a
            // time through the same _upload slot.
            var retry = UploadRgba(fallback, n, true, name, done);
            while (retry.MoveNext()) yield return null;
        }

        static byte[][] Refused(Exception ex, byte[][][] mips, int n)
        {
            _canCompress = 0; // never try the compressed path again this session
            Plugin.Logger.LogWarning("[Space] compressed moon texture refused (" + ex.Message + "); using RGBA");
            var decoded = new byte[6][];
            // Only mip 0 is decoded; the RGBA upload rebuilds the lower mips itself with
            // updateMipmaps.
            for (int face = 0; face < 6; face++) decoded[face] = Bc1.Decode(mips[face][0], n);
            return decoded;
        }

        // Opportunistic library pre-bake: once allowed, every level without a look or a bake on
        // disk gets one in the background, one moon per pass, passes 3 s apart, and only while
        // every live look is settled.
        static void PumpPrebake()
        {
            if (_prebakeJob != null)
            {
                if (!_prebakeJob.IsCompleted) return;
                if (_prebakeJob.IsFaulted) Plugin.Debug("[Space] pre-bake failed: " + _prebakeJob.Exception?.GetBaseException().Message);
                _prebakeJob = null;
            }
            if (!PrebakeAllowed || !BakeStore.Enabled || !ModConfig.PrebakeMoons.Value || Time.realtimeSinceStartup < _prebakeNext) return;
            // Waits until every live look is full or failed, so the pre-bake never competes for
            // threads with a moon being shown.
            foreach (var kv in _entries) if (!kv.Value.Full && !kv.Value.Failed) return; // wait until every live look is settled
            _prebakeNext = Time.realtimeSinceStartup + 3f;
            var sor = StartOfRound.Instance;
            if (sor == null || sor.levels == null || sor.levels.Length == 0) return;
            for (int n = 0; n < sor.levels.Length; n++)
            {
                int i = _prebakeIdx;
                if (i >= sor.levels.Length)
                {
                    if (!_prebakeAllLogged) { _prebakeAllLogged = true; Plugin.Debug($"[Space] pre-bake: all {sor.levels.Length} moons are baked on disk"); }
                    return;
                }
                // The index moves forward before any checks, so a level that is skipped or throws
                // is not tried again until Invalidate or Clear resets it.
                _prebakeIdx = i + 1;
                var level = sor.levels[i];
                if (level == null) continue;
                LookInfo info;
                // A level whose params cannot be resolved is skipped quietly instead of stopping
                // the whole pre-bake pass.
                try { info = MoonLook.Resolve(level, _stamp, true); }
                catch (Exception) { continue; }
                if (_entries.ContainsKey(info.Key)) continue; // has a look: the live path owns it
                if (BakeStore.Has(info)) continue; // already baked on disk
                string path = BakeStore.PathOf(info);
                int done = i + 1, total = sor.levels.Length;
                Plugin.Debug($"[Space] pre-baking {info.MoonName} in the background ({done}/{total}, 1 low-priority thread)");
                _prebakeJob = Task.Run(() =>
                {
                    var prio = Thread.CurrentThread.Priority;
                    try
                    {
                        Thread.CurrentThread.Priority = System.Threading.ThreadPriority.BelowNormal;
                        MoonGen.Background = true;
                        var sw = Stopwatch.StartNew();
                        // A null entry means nothing gets uploaded and no preview is made; the
                        // bake only writes the disk cache for later sessions.
                        Bake(null, info, 1, path, false); // one worker thread
                        _lastSaved = $"{info.MoonName}, pre-baked in {sw.ElapsedMilliseconds / 1000f:0.0}s";
                    }
                    finally { Thread.CurrentThread.Priority = prio; MoonGen.Background = false; }
                });
                return; // one moon per pass
            }
        }

        // Past the cached-moon limit, drops the least recently used moons that no longer feed a
        // live preview (anything still generating is never touched).
        internal static void Trim(LookEntry keepA, LookEntry keepB)
        {
            int limit = Mathf.Max(2, ModConfig.CachedMoons.Value);
            while (_entries.Count > limit)
            {
                string oldest = null; float oldTime = float.MaxValue;
                foreach (var kv in _entries)
                {
                    LookEntry e = kv.Value;
                    // Kept entries: the two passed in, the last one handed out, and any still
                    // baking, blending or waiting for a Job to be cleared; only settled ones can
                    // go.
                    if (e == keepA || e == keepB || e == _lastEntry || !(e.Full || e.Failed) || e.Job != null || (e.BlendJob != null && !e.BlendDone)) continue;
                    if (e.LastUsed < oldTime) { oldTime = e.LastUsed; oldest = kv.Key; }
                }
                // When every entry is protected the cache may stay above the limit until something
                // settles.
                if (oldest == null) return;
                Plugin.Debug($"[Space] dropping cached look {_entries[oldest].Info.MoonName}");
                Free(_entries[oldest]);
                _entries.Remove(oldest);
                // Resets the Get fast path if it pointed at the entry just dropped, so the next
                // Get makes a fresh lookup.
                if (_lastEntry != null && !_entries.ContainsValue(_lastEntry)) { _lastEntry = null; _lastLevel = null; }
            }
        }

        static void Free(LookEntry e)
        {
            if (e.Sky != null) UnityEngine.Object.Destroy(e.Sky);
            if (e.Moon != null) UnityEngine.Object.Destroy(e.Moon);
            // Stage -1 makes Next and the pre-bake checks skip this entry if any code still holds
            // a reference to it.
            e.Sky = null; e.Moon = null; e.SkyFaces = e.PreviewFaces = null; e.FullRgba = null; e.FullBc = null; e.BlendBc = null; e.BlendRgba = null; e.Stage = -1;
        }

        internal static void Clear()
        {
            // Dropping the pending upload first stops a half-done enumerator from later writing
            // into a freed entry; the cube it was filling is destroyed with it.
            _upload = null;
            if (_building != null) UnityEngine.Object.Destroy(_building);
            _building = null;
            foreach (var kv in _entries) Free(kv.Value);
            _entries.Clear();
            foreach (var t in _retire) if (t != null) UnityEngine.Object.Destroy(t);
            _retire.Clear();
            _lastEntry = null; _lastLevel = null;
            Displayed = null; PrebakeAllowed = false; _prebakeIdx = 0; _prebakeAllLogged = false;
            MoonLook.ClearCache();
        }
    }
}
