// Stand-in for the PCK explorer tool that the patcher bundles in payload.zip: the real tool is
// outside code that can't be had here. It does only the two commands that PatchCore runs, on the
// Godot 4 pack (format 2) embedded at the end of a game exe: exe bytes, pack, pack size (u64), "GDPC".
//   -s <game exe> <out.exe>                        <out.exe> without the pack, and the pack as <out>.pck
//   -pce <game exe> <folder> <out.exe> <version>   the game's pack plus <folder>'s files, embedded in <out.exe>
// Exit code 0 on success, else non-zero with a message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Main picks a command by argument count and first word, returning 2 on bad usage and 1 with the
/// message on any exception. PackStart locates the pack from the 12-byte trailer and checks the
/// magic at both ends. Rebuild reads the game pack's directory into a map keyed by path, where the
/// folder's files replace or add entries. It then cuts any old pack off out.exe and appends a new
/// one, copying each entry's data from its source file.
/// </summary>
static class PckExplorer
{
    const uint Magic = 0x43504447; // "GDPC"
    const int HeaderSize = 100;    // magic, format, major, minor, patch, flags, file base, 16 reserved, count

    class Entry { public string Path, Source; public long Offset, Size; public byte[] Md5; public uint Flags; }

    static int Main(string[] args)
    {
        try
        {
            if (args.Length == 3 && args[0] == "-s") Split(args[1], args[2]);
            else if (args.Length == 5 && args[0] == "-pce") Rebuild(args[1], args[2], args[3], args[4]);
            else { Console.WriteLine("usage: -s <game exe> <out.exe> | -pce <game exe> <folder> <out.exe> <version>"); return 2; }
            return 0;
        }
        catch (Exception ex) { Console.WriteLine("error: " + ex.Message); return 1; }
    }

    /// <summary>Where the embedded pack starts, or -1 when the file ends without one.</summary>
    static long PackStart(FileStream f)
    {
        if (f.Length < 12 + HeaderSize) return -1;
        var r = new BinaryReader(f);
        f.Position = f.Length - 12;
        long size = r.ReadInt64();
        if (r.ReadUInt32() != Magic || size < HeaderSize || size > f.Length - 12) return -1;
        f.Position = f.Length - 12 - size;
        return r.ReadUInt32() == Magic ? f.Length - 12 - size : -1;
    }

    static long RequirePack(FileStream f)
    {
        long start = PackStart(f);
        if (start < 0) throw new Exception("no embedded pack found in " + f.Name);
        return start;
    }

    static void CopyRange(FileStream from, long offset, long count, Stream to)
    {
        from.Position = offset;
        var buf = new byte[1 << 20];
        for (int n; count > 0 && (n = from.Read(buf, 0, (int)Math.Min(buf.Length, count))) > 0; count -= n) to.Write(buf, 0, n);
        if (count > 0) throw new Exception("unexpected end of " + from.Name);
    }

    static void Split(string exe, string outExe)
    {
        using (var f = File.OpenRead(exe))
        {
            long start = RequirePack(f);
            using (var o = File.Create(outExe)) CopyRange(f, 0, start, o);
            using (var o = File.Create(Path.ChangeExtension(outExe, ".pck"))) CopyRange(f, start, f.Length - 12 - start, o);
        }
        Console.WriteLine("split " + exe + " into " + outExe);
    }

    static void Rebuild(string exe, string folder, string outExe, string version)
    {
        uint[] ver = version.Split('.').Select(uint.Parse).ToArray();
        if (ver.Length != 4) throw new Exception("version must be format.major.minor.patch: " + version);
        var entries = new Dictionary<string, Entry>();
        using (var f = File.OpenRead(exe))
        {
            long start = RequirePack(f);
            var r = new BinaryReader(f);
            f.Position = start + 4;
            uint format = r.ReadUInt32();
            f.Position += 12;
            uint flags = r.ReadUInt32();
            if (format != 2 || (flags & 1) != 0) throw new Exception("unsupported pack (format " + format + ", flags " + flags + ")");
            long fileBase = start + r.ReadInt64();
            f.Position += 64;
            for (uint i = 0, count = r.ReadUInt32(); i < count; i++)
            {
                var e = new Entry { Source = exe };
                e.Path = Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32())).TrimEnd('\0');
                e.Offset = fileBase + r.ReadInt64();
                e.Size = r.ReadInt64();
                e.Md5 = r.ReadBytes(16);
                e.Flags = r.ReadUInt32();
                entries[e.Path] = e;
            }
        }
        string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
        foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
        {
            string path = "res://" + file.Substring(root.Length + 1).Replace('\\', '/');
            using (var md5 = MD5.Create()) using (var s = File.OpenRead(file))
                entries[path] = new Entry { Path = path, Source = file, Size = s.Length, Md5 = md5.ComputeHash(s) };
        }

        using (var o = new FileStream(outExe, FileMode.Open, FileAccess.ReadWrite))
        {
            long start = PackStart(o);
            if (start >= 0) o.SetLength(start);
            start = o.Length;
            o.Position = start;
            var w = new BinaryWriter(o);
            var names = entries.Values.Select(e => Encoding.UTF8.GetBytes(e.Path)).ToList();
            long dirSize = names.Sum(n => 4 + Padded(n.Length) + 8 + 8 + 16 + 4);
            w.Write(Magic);
            foreach (uint v in ver) w.Write(v);
            w.Write(0u);
            w.Write(HeaderSize + dirSize);
            w.Write(new byte[64]);
            w.Write(entries.Count);
            long offset = 0;
            int k = 0;
            foreach (var e in entries.Values)
            {
                byte[] name = names[k++];
                w.Write(Padded(name.Length));
                w.Write(name);
                w.Write(new byte[Padded(name.Length) - name.Length]);
                w.Write(offset);
                w.Write(e.Size);
                w.Write(e.Md5);
                w.Write(e.Flags);
                offset += e.Size;
            }
            w.Flush();
            foreach (var e in entries.Values)
                using (var s = File.OpenRead(e.Source)) CopyRange(s, e.Offset, e.Size, o);
            w.Write(o.Length - start);
            w.Write(Magic);
        }
        Console.WriteLine("embedded " + entries.Count + " files in " + outExe);
    }

    static int Padded(int n) => (n + 3) / 4 * 4;
}
