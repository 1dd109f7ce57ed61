/*
 * Holds one look's loading state, shared between the main thread and background tasks. Job and
 * BlendJob are those tasks, the volatile flags and timings carry their progress and results, and
 * the byte arrays hold the face data they produce.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace SimpleOrbit.Features
{
    /// <summary>Loading state of one look: its sky and moon cubemaps, the background jobs and the face data they produce.</summary>
    internal sealed class LookEntry
    {
        public SimpleOrbit.Space.LookInfo Info;
        public Task Job;
        public Cubemap Sky, Moon;
        public int Stage;             // 2 ready, below 0 failed
        public float LastUsed;
        public float StartedAt;
        /// <summary>
        /// These are volatile because a task may write them while another thread reads them;
        /// volatile keeps each read from using a stale cached value.
        /// </summary>
        public volatile int SkyMs, MoonMs;
        public volatile bool SkyDone, PreviewDone, FullDone;
        public volatile bool WorkerFailed;
        public byte[][] SkyFaces;
        public byte[][] PreviewFaces;
        public byte[][] FullRgba;
        public byte[][][] FullBc;
        public int PreviewRes;
        public volatile int PreviewMs, LoadMs, SaveMs;
        public volatile bool CacheHit;
        public string CacheWhy = "";
        public int MoonLevel;        // 2 full
        public int MoonVersion;
        public Task BlendJob;
        public volatile bool BlendDone;
        public byte[][][][] BlendBc;
        public byte[][][] BlendRgba;
        public int BlendStep, BlendRes;
        public float NextBlendAt;
        /// <summary>
        /// -1 means the moment has not happened yet.
        /// </summary>
        public float FirstLookAt = -1f, FullAt = -1f;
        public bool Ready => Stage == 2;
        public bool Failed => Stage < 0;
        /// <summary>
        /// A look that wants no moon counts as full whatever MoonLevel is.
        /// </summary>
        public bool Full => MoonLevel == 2 || !Info.WantMoon;
    }
}
