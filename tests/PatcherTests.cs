/*
 * Tests run the built patcher as a child process against a throwaway folder. WriteGame builds a
 * fake exe with a minimal embedded Godot 4 pack, and Run calls the patcher with a mode and that
 * folder. ReadPack parses the same layout WriteGame writes, and Listing snapshots the folder.
 * Failure tests compare snapshots taken before and after, so any file added, removed or changed
 * makes them fail.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// Each test runs the built program headless on a fake game folder, as a user would.
public class PatcherTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, named with a fresh GUID, and Dispose deletes it with
    /// everything inside.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "bsr_test_" + Guid.NewGuid().ToString("N"));
    string Exe => Path.Combine(dir, "Buckshot Roulette.exe");
    string Backup => Path.Combine(dir, "Buckshot Roulette.exe.bak");

    public PatcherTests() => Directory.CreateDirectory(dir);
    public void Dispose() => Directory.Delete(dir, true);

    static (int code, string output) Run(string mode, string folder)
    {
        // The patcher is looked up beside the test assembly, so it must be copied to the test
        // output; the folder is quoted because the temp path can contain spaces.
        var psi = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BuckshotAccessPatcher.exe"),
                                       mode + " \"" + folder + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
        using (var p = Process.Start(psi))
        {
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output);
        }
    }

    /// <summary>
    /// A fake game exe: `size` bytes, then, unless packFile is null, a Godot 4 pack holding that one
    /// file (its content is its path), the pack's size and "GDPC".
    /// </summary>
    static void WriteGame(string path, long size, string packFile)
    {
        using (var f = File.Create(path))
        {
            f.SetLength(size);
            f.Position = size;
            if (packFile == null) return;
            var w = new BinaryWriter(f);
            byte[] name = Encoding.UTF8.GetBytes(packFile), padded = new byte[(name.Length + 3) / 4 * 4];
            name.CopyTo(padded, 0);
            w.Write(Encoding.ASCII.GetBytes("GDPC"));
            // Format 2, version 4.1.1 and flags 0; the stub's Rebuild rejects any other format and
            // a set bit 0 in flags.
            foreach (uint v in new uint[] { 2, 4, 1, 1, 0 }) w.Write(v);
            w.Write(100L + 40 + padded.Length);      // file base: header, then the one directory entry
            w.Write(new byte[64]);
            w.Write(1);
            w.Write(padded.Length);
            w.Write(padded);
            w.Write(0L);
            w.Write((long)name.Length);
            using (var md5 = MD5.Create()) w.Write(md5.ComputeHash(name));
            w.Write(0u);
            w.Write(name);
            // The pack size runs from the magic to the end of the data and excludes this 12-byte
            // trailer, matching what PackStart subtracts.
            w.Write(f.Position - size);
            w.Write(Encoding.ASCII.GetBytes("GDPC"));
        }
    }

    /// <summary>The files of the pack embedded in a game exe, by path.</summary>
    static Dictionary<string, string> ReadPack(string path)
    {
        using (var f = File.OpenRead(path))
        {
            var r = new BinaryReader(f);
            f.Position = f.Length - 12;
            // The trailer's size points back to the pack start, and a magic must be found at both
            // ends.
            long start = f.Length - 12 - r.ReadInt64();
            Assert.Equal("GDPC", Encoding.ASCII.GetString(r.ReadBytes(4)));
            f.Position = start;
            Assert.Equal("GDPC", Encoding.ASCII.GetString(r.ReadBytes(4)));
            // The rebuilt pack must report the same format and version words as the fake game's
            // pack.
            Assert.Equal(new uint[] { 2, 4, 1, 1 }, Enumerable.Range(0, 4).Select(_ => r.ReadUInt32()));
            f.Position = start + 24;
            long fileBase = start + r.ReadInt64();
            f.Position = start + 96;
            var entries = Enumerable.Range(0, r.ReadInt32()).Select(_ => (
                name: Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32())).TrimEnd('\0'),
                offset: r.ReadInt64(), size: r.ReadInt64(), md5: r.ReadBytes(16), flags: r.ReadUInt32())).ToList();
            var files = new Dictionary<string, string>();
            foreach (var e in entries)
            {
                f.Position = fileBase + e.offset;
                byte[] data = r.ReadBytes((int)e.size);
                // Each file's stored MD5 must match its bytes, and Add throws on a duplicated
                // path.
                using (var md5 = MD5.Create()) Assert.Equal(e.md5, md5.ComputeHash(data));
                files.Add(e.name, Encoding.UTF8.GetString(data));
            }
            return files;
        }
    }

    static string Hash(string path)
    {
        using (var md5 = MD5.Create()) using (var s = File.OpenRead(path)) return Convert.ToBase64String(md5.ComputeHash(s));
    }

    /// <summary>
    /// Sorted names with MD5s, so equal listings mean the same files with the same contents.
    /// </summary>
    string[] Listing() => Directory.GetFileSystemEntries(dir).Select(p => p + " " + Hash(p)).OrderBy(p => p).ToArray();

    [Fact]
    public void Patch_RebuildsTheGameWithTheModAndKeepsTheOriginal()
    {
        // The pack's one file holds its own path as content, so later checks can recognise it by
        // value.
        WriteGame(Exe, 100000000, "res://project.godot");
        string original = Hash(Exe);

        var (code, output) = Run("--patch", dir);
        Assert.Equal(0, code);
        Assert.Contains("PATCH OK", output);
        Assert.Equal(original, Hash(Backup));
        var pack = ReadPack(Exe);
        Assert.Equal("res://project.godot", pack["res://project.godot"]);
        Assert.Contains("res://MOD_SCRIPTS_PLACEHOLDER.txt", pack.Keys);
        Assert.True(File.Exists(Path.Combine(dir, "override.cfg")));
        Assert.False(Directory.Exists(Path.Combine(dir, ".bsr_patch_tmp")));

        // Patching again starts from the backup, not from the live exe, and leaves the backup alone.
        WriteGame(Exe, 100000000, "res://live_only.txt");
        (code, output) = Run("--patch", dir);
        Assert.Equal(0, code);
        Assert.Equal(original, Hash(Backup));
        Assert.Equal(new[] { "res://MOD_SCRIPTS_PLACEHOLDER.txt", "res://project.godot" }, ReadPack(Exe).Keys.OrderBy(k => k, StringComparer.Ordinal));
    }

    [Theory]
    [InlineData(100000000, false, "Could not read the game files")]   // no embedded pack: step 1
    [InlineData(20000000, true, "The game rebuild step failed")]      // under the rebuilt floor: step 2
    public void Patch_FailsAndLeavesTheFolderAsItWas(long size, bool withPack, string message)
    {
        // Null gives a bare exe with no trailer; the other case has a pack but a much smaller exe.
        WriteGame(Exe, size, withPack ? "res://a.txt" : null);
        var before = Listing();

        var (code, output) = Run("--patch", dir);
        Assert.Equal(1, code);
        Assert.Contains("FAILED", output);
        Assert.Contains(message, output);
        // An identical listing shows that a failed patch left no backup or work folder behind and
        // did not alter the exe.
        Assert.Equal(before, Listing());
    }

    [Fact]
    public void Unmodify_RestoresTheOriginalAndRemovesTheModFiles()
    {
        File.WriteAllText(Exe, "patched");
        File.WriteAllText(Backup, "original");
        foreach (var f in new[] { "override.cfg", "Tolk.dll", "prism.dll" }) File.WriteAllText(Path.Combine(dir, f), "mod");
        File.WriteAllText(Path.Combine(dir, "Buckshot Roulette.console.exe"), "game");

        var (code, output) = Run("--unmodify", dir);
        Assert.Equal(0, code);
        Assert.Contains("UNMOD OK", output);
        Assert.Equal("original", File.ReadAllText(Exe));
        // Only these two names remain, so the mod files and the .bak file are gone, and the exe
        // holds the backup's content.
        Assert.Equal(new[] { "Buckshot Roulette.console.exe", "Buckshot Roulette.exe" },
                     Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void Unmodify_WithoutBackupFailsAndChangesNothing()
    {
        File.WriteAllText(Exe, "patched");
        File.WriteAllText(Path.Combine(dir, "override.cfg"), "mod");
        var before = Listing();

        var (code, output) = Run("--unmodify", dir);
        // Exit code 1 with an unchanged listing shows that override.cfg stays when there is no
        // backup to restore.
        Assert.Equal(1, code);
        Assert.Contains("FAILED", output);
        Assert.Equal(before, Listing());
    }
}
