using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace SimpleOrbit.Space
{
    // The six sky faces, the moon (a BC1 mip chain or one RGBA level)
    // and the feature probe are written to disk after the first bake of
    // a look and read back later. The header names the format version,
    // so a file of another version never loads.
    internal static class BakeStore
    {
        /// <summary>
        /// The version goes into every key and every header. Changing it orphans all existing
        /// files: their keys no longer match, and the header check rejects them.
        /// </summary>
        internal const string BakeVersion = "sob-0.2.13-1";
        const uint Magic = 0x32424F53u; // "SOB2" on disk
        // Unset while the disk cache is off.
        internal static string Dir;
        // 512 MiB by default.
        internal static long MaxBytes = 512L * 1024 * 1024;

        static readonly object Lock = new object();

        /// <summary>
        /// An empty Dir counts as off, the same as null.
        /// </summary>
        internal static bool Enabled => !string.IsNullOrEmpty(Dir);

        // The look's identity: walks the look tree generically, so a
        // field added later is hashed without anyone remembering to
        // come here — floats print with 'R' (round-trip), enums by
        // name, and the fields in NotInKey are left out.
        internal static string KeyOf(LookInfo info)
        {
            var sb = new StringBuilder(2048);
            sb.Append(BakeVersion).Append('|');
            Append(sb, info, 0);
            using (var sha = SHA256.Create())
            {
                var h = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                var s = new StringBuilder(24);
                // The first 10 of the 32 hash bytes become 20 hex characters, which is the key
                // part of the file name.
                for (int i = 0; i < 10; i++) s.Append(h[i].ToString("x2"));
                return s.ToString();
            }
        }

        static readonly HashSet<string> NotInKey = new HashSet<string>
        {
            "Key", "WaterMask", "MaskRes",
            // Where the moon's feature sits is carried WITH the bake, so
            // a disk hit restores it and a live bake records it — hashing
            // it in too would make the two keys differ for the same look.
            "HasFeature", "FeatureX", "FeatureY", "FeatureZ",
            "MoonLight", "AirTint", "Source", "Blurb",
        };

        static void Append(StringBuilder sb, object o, int depth)
        {
            if (o == null) { sb.Append("null;"); return; }
            var t = o.GetType();
            // This test must come before the IsPrimitive branch. Float is primitive there and
            // would otherwise print without 'R'.
            if (o is float f) { sb.Append(f.ToString("R", CultureInfo.InvariantCulture)).Append(';'); return; }
            if (t.IsPrimitive || t.IsEnum || o is string || o is decimal)
            {
                sb.Append(Convert.ToString(o, CultureInfo.InvariantCulture)).Append(';');
                return;
            }
            // Anything nested deeper than this adds only "deep;", so changes at that depth do not
            // change the key. It also stops a self-referencing tree.
            if (depth > 4) { sb.Append("deep;"); return; }
            if (o is Array arr)
            {
                sb.Append('[');
                foreach (var e in arr) Append(sb, e, depth + 1);
                sb.Append(']');
                return;
            }
            var fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Declaration order is an assembly-metadata detail; pin it
            // so an untouched tree keeps its key across a recompile.
            Array.Sort(fields, (a, b) => string.CompareOrdinal(a.Name, b.Name));
            sb.Append('{');
            foreach (var fld in fields)
            {
                // Names are matched at every depth, so a nested field with one of these names is
                // skipped as well.
                if (NotInKey.Contains(fld.Name)) continue;
                sb.Append(fld.Name).Append('=');
                Append(sb, fld.GetValue(o), depth + 1);
            }
            sb.Append('}');
        }

        internal static string PathOf(LookInfo info)
        {
            if (!Enabled) return null;
            var safe = new StringBuilder();
            // Each non-letter or non-digit becomes '_', and the name is cut to 32 characters, e.g.
            // "Moon 7" becomes "Moon_7". The key alone keeps the file names distinct.
            var name = Palettes.CleanName(info.MoonName);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                safe.Append(char.IsLetterOrDigit(c) ? c : '_');
            }
            if (safe.Length > 32) safe.Length = 32;
            return Path.Combine(Dir, $"{safe}-{KeyOf(info)}.sobake");
        }

        internal static bool TryLoad(string path, LookInfo info,
            out byte[][] sky, out byte[][][] moonBc, out byte[][] moonRgba, out string why)
        {
            sky = null; moonBc = null; moonRgba = null;
            why = "miss";
            if (path == null) { why = "disk cache off"; return false; }
            try
            {
                if (!File.Exists(path)) return false;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
                using (var r = new BinaryReader(fs))
                {
                    // A wrong magic or version throws into the catch below, which deletes the
                    // file.
                    if (r.ReadUInt32() != Magic || r.ReadString() != BakeVersion)
                        throw new InvalidDataException("old format");
                    int skyRes = r.ReadInt32(), moonRes = r.ReadInt32();
                    int format = r.ReadInt32(); // 0 none, 1 BC1 chain, 2 RGBA chain
                    bool hasFeature = r.ReadBoolean();
                    float fx = r.ReadSingle(), fy = r.ReadSingle(), fz = r.ReadSingle();
                    // The key covers both; a mismatch here means the
                    // file does not fit this look — fall back to the
                    // live bake.
                    if (skyRes != info.SkyRes || (info.WantMoon && moonRes != info.MoonRes))
                        throw new InvalidDataException("size mismatch");
                    if (info.WantMoon && format != (info.Compress ? 1 : 2))
                        throw new InvalidDataException("format mismatch");
                    using (var gz = new GZipStream(fs, CompressionMode.Decompress))
                    {
                        sky = new byte[6][];
                        // Each face is skyRes² × 4 bytes, e.g. 512 gives 1,048,576 bytes.
                        for (int f = 0; f < 6; f++) sky[f] = ReadExact(gz, skyRes * skyRes * 4);
                        if (format == 1)
                        {
                            int mips = Bc1.MipCount(moonRes);
                            moonBc = new byte[6][][];
                            for (int f = 0; f < 6; f++)
                            {
                                moonBc[f] = new byte[mips][];
                                int d = moonRes;
                                for (int m = 0; m < mips; m++)
                                {
                                    // BC1 stores 8 bytes per 4×4 block, rounding up. For example,
                                    // 256 gives 64×64 blocks, or 32,768 bytes, and 2 gives one
                                    // block of 8 bytes.
                                    int b = Math.Max(1, (d + 3) / 4);
                                    moonBc[f][m] = ReadExact(gz, b * b * 8);
                                    d = Math.Max(1, d >> 1);
                                }
                            }
                        }
                        else if (format == 2)
                        {
                            moonRgba = new byte[6][];
                            for (int f = 0; f < 6; f++) moonRgba[f] = ReadExact(gz, moonRes * moonRes * 4);
                        }
                        // Feature data is written back only after every block has been read, so a
                        // failed load leaves info as it was.
                        info.HasFeature = hasFeature;
                        info.FeatureX = fx; info.FeatureY = fy; info.FeatureZ = fz;
                    }
                }
                // Last-used time for the cap's eviction; an advisory
                // failure must not turn a good file into a miss.
                try { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); }
                catch (Exception) { /* read-only dir, share mode */ }
                why = "hit";
                return true;
            }
            catch (Exception ex)
            {
                // Partial arrays are dropped, so a caller never sees half a bake.
                sky = null; moonBc = null; moonRgba = null;
                // A truncated or stale file is deleted and baked again.
                why = "unreadable (" + ex.GetType().Name + ": " + ex.Message + "), baking again";
                try { File.Delete(path); } catch (Exception) { }
                return false;
            }
        }

        static byte[] ReadExact(Stream s, int n)
        {
            var buf = new byte[n];
            int done = 0;
            while (done < n)
            {
                // GZipStream may return fewer bytes than asked, so the loop keeps reading. A
                // return of 0 means a truncated file, which the catch turns into a miss.
                int got = s.Read(buf, done, n - done);
                if (got <= 0) throw new EndOfStreamException();
                done += got;
            }
            return buf;
        }

        // One file per look. Returns the size of the file written.
        internal static long Save(string path, LookInfo info,
            byte[][] sky, byte[][][] moonBc, byte[][] moonRgba)
        {
            // Nothing is written without a sky, and 0 is returned.
            if (path == null || sky == null) return 0;
            // Save, Prune and DropOldVersions serialize on this lock. TryLoad does not take it;
            // the temp file and move keep it from seeing a partial file.
            lock (Lock)
            {
                var dir = Path.GetDirectoryName(path);
                Directory.CreateDirectory(dir);
                // temp + move: a reader sees a whole file or none.
                // Guid-unique, so two writers never share a temp file.
                var tmp = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
                try
                {
                    using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                    {
                        // flag: 1 = moon written in the compressed
                        // shape, 2 = the uncompressed RGBA chain (the
                        // fallback), 0 = sky only.
                        using (var w = new BinaryWriter(fs, Encoding.UTF8, true))
                        {
                            w.Write(Magic);
                            w.Write(BakeVersion);
                            w.Write(info.SkyRes);
                            w.Write(info.MoonRes);
                            // When both are given, the BC1 chain wins and the RGBA chain is not
                            // written.
                            w.Write(moonBc != null ? 1 : moonRgba != null ? 2 : 0);
                            w.Write(info.HasFeature);
                            w.Write(info.FeatureX); w.Write(info.FeatureY); w.Write(info.FeatureZ);
                        }
                        // Fastest: after BCn the sky is the only mass
                        // left to squeeze.
                        using (var gz = new GZipStream(fs, CompressionLevel.Fastest))
                        {
                            foreach (var f in sky) gz.Write(f, 0, f.Length);
                            if (moonBc != null)
                                foreach (var face in moonBc)
                                    foreach (var mip in face) gz.Write(mip, 0, mip.Length);
                            else if (moonRgba != null)
                                foreach (var f in moonRgba) gz.Write(f, 0, f.Length);
                        }
                    }
                    // File.Move throws if the target exists, so an older copy is removed first.
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(tmp, path);
                }
                finally
                {
                    // After a successful move the temp file is gone. This only clears what a
                    // failed write left behind.
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch (Exception) { }
                }
                Prune(path);
                // Prune never deletes this path, so the length read here exists.
                return new FileInfo(path).Length;
            }
        }

        // Header-only pass: deletes every file of another version.
        internal static int DropOldVersions(out long bytes)
        {
            bytes = 0L;
            int n = 0;
            if (!Enabled) return 0;
            lock (Lock)
            {
                try
                {
                    foreach (var fi in new DirectoryInfo(Dir).GetFiles("*.sobake"))
                    {
                        string ver = null;
                        try
                        {
                            using (var fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 256))
                            using (var r = new BinaryReader(fs))
                            {
                                // A file without the magic, or one that cannot be read, keeps ver
                                // at null and is deleted as well.
                                if (r.ReadUInt32() == Magic) ver = r.ReadString();
                            }
                        }
                        catch (Exception) { }
                        // The length is taken before the delete, because the FileInfo cannot be
                        // measured afterwards.
                        if (ver != BakeVersion) { try { long len = fi.Length; fi.Delete(); bytes += len; n++; } catch (Exception) { } }
                    }
                }
                catch (Exception) { }
            }
            return n;
        }

        internal static bool Has(LookInfo info)
        {
            var p = PathOf(info);
            return p != null && File.Exists(p);
        }

        // Hard cap. Oldest-write first; the file just written is kept
        // even if it alone exceeds the cap. Stale .tmp swept.
        static void Prune(string keep)
        {
            try
            {
                var files = new List<FileInfo>(new DirectoryInfo(Path.GetDirectoryName(keep)).GetFiles("*.sobake"));
                long total = 0;
                foreach (var f in files) total += f.Length;
                // TryLoad refreshes the write time on each hit, so the oldest write is the least
                // recently used file.
                files.Sort((a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
                foreach (var f in files)
                {
                    if (total <= MaxBytes) break;
                    // Full paths are compared case-insensitively, so the file just saved is never
                    // dropped.
                    if (string.Equals(f.FullName, Path.GetFullPath(keep), StringComparison.OrdinalIgnoreCase)) continue;
                    total -= f.Length;
                    f.Delete();
                }
                foreach (var f in new DirectoryInfo(Path.GetDirectoryName(keep)).GetFiles("*.tmp"))
                    if (f.LastWriteTimeUtc < DateTime.UtcNow.AddHours(-1)) f.Delete();
            }
            catch (Exception) { /* advisory */ }
        }
    }
}
