using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

// The saved part of the look cache.
//
// A local bake outcome is a file <Dir>/<name>-<key>.sobake; every client writes or
// reads its own copy. Format: a small uncompressed header (magic, format version,
// sizes, moon format, feature flags) followed by gzip(sky x 6 as RGBA8, then the
// moon as BC1 mip chains or RGBA8). The key hashes BakeVersion together with every
// field of LookInfo outside NotInKey, so a new look field can never serve a file
// baked before it existed.
namespace SimpleOrbit.Space
{
    /// <summary>
    /// Serialises access to the cache folder; loads take no lock and rely on atomic rename plus
    /// delete-on-failure.
    /// </summary>
    internal static class BakeStore
    {
        // Bump if display truth changes: same source data and renderer math must
        // otherwise yield equivalent bytes. Files from an older build are dropped
        // at the version check.
        internal const string BakeVersion = "sob-0.2.13-1";
        /// <summary>
        /// Read first on load and in the sweep, so files with any other prefix are rejected before
        /// the version string is read.
        /// </summary>
        private const uint Magic = 0x32424F53; // "SOB2" little-endian

        // Null or empty while the disk cache is off.
        internal static string Dir;
        /// <summary>
        /// Every public entry point checks this or a null path, so with the cache off nothing
        /// touches the disk.
        /// </summary>
        internal static bool Enabled => !string.IsNullOrEmpty(Dir);

        private static readonly object Lock = new object();

        // ---- Keying ----
        internal static string KeyOf(LookInfo info)
        {
            // Canonical text of the look, hashed; the same fields and values always give the same
            // key.
            var sb = new StringBuilder(2048);
            sb.Append(BakeVersion).Append('|');
            Append(sb, info, 0);
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                var hex = new StringBuilder(24);
                // Keeps the first 10 hash bytes as 20 hex characters, so the file name stays
                // short.
                for (int i = 0; i < 10; i++) hex.Append(hash[i].ToString("x2"));
                return hex.ToString();
            }
        }

        private static void Append(StringBuilder sb, object o, int depth)
        {
            if (o == null) { sb.Append("null;"); return; }
            var t = o.GetType();
            // Invariant culture keeps floats like 0.5 from turning into "0,5" on some locales,
            // which would change the key.
            if (t.IsPrimitive || t.IsEnum || o is string || o is decimal)
            {
                sb.Append(Convert.ToString(o, CultureInfo.InvariantCulture)).Append(';');
                return;
            }
            // Limits recursion; anything nested deeper only contributes the marker "deep;".
            if (depth > 4) { sb.Append("deep;"); return; }
            if (o is Array a)
            {
                sb.Append('[');
                foreach (var e in a) Append(sb, e, depth + 1);
                sb.Append(']');
                return;
            }
            var fields = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // GetFields order is not guaranteed, so fields are sorted ordinally to keep the key
            // stable.
            System.Array.Sort(fields, (x, y) => string.CompareOrdinal(x.Name, y.Name));
            sb.Append('{');
            foreach (var fd in fields)
            {
                // The exclusion applies by name at every nesting level, not only on LookInfo
                // itself.
                if (NotInKey.Contains(fd.Name)) continue;
                sb.Append(fd.Name).Append('=');
                Append(sb, fd.GetValue(o), depth + 1);
            }
            sb.Append('}');
        }

        // LookInfo fields excluded from the fingerprint.
        private static readonly HashSet<string> NotInKey = new HashSet<string>
        {
            "Key", "WaterMask", "MaskRes", "HasFeature", "FeatureX", "FeatureY",
            "FeatureZ", "MoonLight", "AirTint",
            "Source", "Blurb",
        };

        // ---- Location ----
        internal static string PathOf(LookInfo info)
        {
            if (!Enabled) return null;
            var sb = new StringBuilder();
            // Only letters and digits are kept and the name is capped at 32 characters; the hash
            // key keeps names unique when cleaned names collide.
            var name = Palettes.CleanName(info.MoonName);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                sb.Append(char.IsLetterOrDigit(c) ? c : '_');
            }
            if (sb.Length > 32) sb.Length = 32;
            return Path.Combine(Dir, $"{sb}-{KeyOf(info)}.sobake");
        }

        // ---- Load ----
        internal static bool TryLoad(string path, LookInfo info, out byte[][] sky, out byte[][][] moonBc,
                                     out byte[][] moonRgba, out string why)
        {
            // Out values are reset first, so callers never see partial arrays on a miss.
            sky = null; moonBc = null; moonRgba = null;
            why = "miss";
            if (path == null) { why = "disk cache off"; return false; }
            try
            {
                // A missing file is a plain miss and is not deleted.
                if (!File.Exists(path)) return false;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024))
                using (var hdr = new BinaryReader(fs))
                {
                    // Header fields are read in the exact order Save writes them; any reordering
                    // breaks every existing file.
                    if (hdr.ReadUInt32() != Magic || hdr.ReadString() != BakeVersion)
                        throw new InvalidDataException("old format");
                    int skyRes = hdr.ReadInt32(), moonRes = hdr.ReadInt32(), fmt = hdr.ReadInt32();
                    bool has = hdr.ReadBoolean();
                    float fx = hdr.ReadSingle(), fy = hdr.ReadSingle(), fz = hdr.ReadSingle();
                    // Moon size and format are checked only when a moon is wanted, so a sky-only
                    // request can still use a file baked with a moon.
                    if (skyRes != info.SkyRes || (info.WantMoon && moonRes != info.MoonRes))
                        throw new InvalidDataException("size mismatch");
                    if (info.WantMoon && fmt != (info.Compress ? 1 : 2))
                        throw new InvalidDataException("format mismatch");
                    using (var gz = new GZipStream(fs, CompressionMode.Decompress))
                    {
                        sky = new byte[6][];
                        for (int f = 0; f < 6; f++) sky[f] = ReadExact(gz, skyRes * skyRes * 4);
                        if (fmt == 1)
                        {
                            int mips = Bc1.MipCount(moonRes);
                            moonBc = new byte[6][][];
                            for (int f = 0; f < 6; f++)
                            {
                                moonBc[f] = new byte[mips][];
                                int w = moonRes;
                                for (int m = 0; m < mips; m++)
                                {
                                    int bw = Math.Max(1, (w + 3) / 4);
                                    // Mip sizes follow Encode: a 256 face has 9 levels, from 64x64
                                    // blocks of 8 bytes (32768 bytes) down to one 8-byte block at
                                    // 1x1.
                                    moonBc[f][m] = ReadExact(gz, bw * bw * 8);
                                    w = Math.Max(1, w >> 1);
                                }
                            }
                        }
                        else if (fmt == 2)
                        {
                            moonRgba = new byte[6][];
                            for (int f = 0; f < 6; f++) moonRgba[f] = ReadExact(gz, moonRes * moonRes * 4);
                        }
                        // Feature values are written back into info only after every chunk has
                        // been read.
                        info.HasFeature = has; info.FeatureX = fx; info.FeatureY = fy; info.FeatureZ = fz;
                    }
                }
                // Touching the write time on a hit is what makes Prune drop the least recently
                // used files.
                try { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); } catch (Exception) { }
                why = "hit";
                return true;
            }
            catch (Exception ex)
            {
                // Truncated or malformed: drop it so the next bake rewrites it.
                sky = null; moonBc = null; moonRgba = null;
                // Every failure, including the header checks, ends here and deletes the file.
                why = "unreadable (" + ex.GetType().Name + ": " + ex.Message + "), baking again";
                try { File.Delete(path); } catch (Exception) { }
                return false;
            }
        }

        private static byte[] ReadExact(Stream s, int n)
        {
            var buf = new byte[n];
            int off = 0;
            while (off < n)
            {
                // GZipStream may return fewer bytes than asked, so reading loops; a zero read
                // means the file is truncated.
                int r = s.Read(buf, off, n - off);
                if (r <= 0) throw new EndOfStreamException();
                off += r;
            }
            return buf;
        }

        // ---- Save ----
        // Writes to a temp file and renames it into place, so an interrupted
        // write leaves at most one half-empty .tmp which a later prune removes.
        internal static long Save(string path, LookInfo info, byte[][] sky, byte[][][] moonBc, byte[][] moonRgba)
        {
            if (path == null || sky == null) return 0;
            lock (Lock)
            {
                // The folder can be removed while the game runs, so it is created again on each
                // save.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // A random suffix keeps two saves of the same path from writing one temp file.
                string tmp = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
                try
                {
                    using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
                    {
                        // leaveOpen is true so disposing the writer flushes the header without
                        // closing fs before the gzip part.
                        using (var hdr = new BinaryWriter(fs, Encoding.UTF8, true))
                        {
                            hdr.Write(Magic);
                            hdr.Write(BakeVersion);
                            hdr.Write(info.SkyRes);
                            hdr.Write(info.MoonRes);
                            // Format 1 means BC1 mips, 2 means RGBA and 0 means no moon; TryLoad
                            // reads these same codes.
                            hdr.Write(moonBc != null ? 1 : moonRgba != null ? 2 : 0);
                            hdr.Write(info.HasFeature);
                            hdr.Write(info.FeatureX); hdr.Write(info.FeatureY); hdr.Write(info.FeatureZ);
                        }
                        using (var gz = new GZipStream(fs, CompressionLevel.Fastest))
                        {
                            foreach (var p in sky) gz.Write(p, 0, p.Length);
                            if (moonBc != null)
                                foreach (var m in moonBc)
                                    foreach (var mip in m) gz.Write(mip, 0, mip.Length);
                            else if (moonRgba != null)
                                foreach (var p in moonRgba) gz.Write(p, 0, p.Length);
                        }
                    }
                    // File.Move does not overwrite here, so any existing target is removed first.
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(tmp, path);
                }
                finally
                {
                    // Runs only if the move did not happen, for example when writing threw.
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch (Exception) { }
                }
                Prune(path);
                // Returns the size on disk, compressed header included.
                return new FileInfo(path).Length;
            }
        }

        // The startup sweep: removes .sobake files that do not carry the current
        // BakeVersion. Returns the number removed and the bytes freed; unreadable
        // files count as old.
        internal static int DropOldVersions(out long bytes)
        {
            bytes = 0;
            int removed = 0;
            if (!Enabled) return 0;
            lock (Lock)
            {
                try
                {
                    // A file whose header fails to read keeps ver null and is deleted as old.
                    foreach (var fi in new DirectoryInfo(Dir).GetFiles("*.sobake"))
                    {
                        string ver = null;
                        try
                        {
                            using (var fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 256))
                            using (var hdr = new BinaryReader(fs))
                                if (hdr.ReadUInt32() == Magic) ver = hdr.ReadString();
                        }
                        catch (Exception) { }
                        if (ver == BakeVersion) continue;
                        try
                        {
                            long len = fi.Length;
                            fi.Delete();
                            bytes += len;
                            removed++;
                        }
                        catch (Exception) { }
                    }
                }
                catch (Exception) { }
            }
            return removed;
        }

        internal static bool Has(LookInfo info)
        {
            var path = PathOf(info);
            return path != null && File.Exists(path);
        }

        /// <summary>
        /// Default 512 MiB.
        /// </summary>
        internal static long MaxBytes = 512L * 1024 * 1024;

        // Keep the folder under the cap by dropping least-recently-used files,
        // sparing the one just written. Caller holds the lock.
        private static void Prune(string keep)
        {
            try
            {
                var files = new List<FileInfo>(new DirectoryInfo(Path.GetDirectoryName(keep)).GetFiles("*.sobake"));
                long total = 0;
                foreach (var f in files) total += f.Length;
                // Oldest write time first, so the least recently used files go first.
                files.Sort((a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
                foreach (var f in files)
                {
                    if (total <= MaxBytes) break;
                    // The file just saved is never deleted, even if it alone exceeds the cap.
                    if (!string.Equals(f.FullName, Path.GetFullPath(keep), StringComparison.OrdinalIgnoreCase))
                    {
                        total -= f.Length;
                        f.Delete();
                    }
                }
                foreach (var tmp in new DirectoryInfo(Path.GetDirectoryName(keep)).GetFiles("*.tmp"))
                    if (tmp.LastWriteTimeUtc < DateTime.UtcNow.AddHours(-1)) tmp.Delete();
            }
            catch (Exception) { }
        }
    }
}
