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
    readonly string dir = Path.Combine(Path.GetTempPath(), "bsr_test_" + Guid.NewGuid().ToString("N"));
    string Exe => Path.Combine(dir, "Buckshot Roulette.exe");
    string Backup => Path.Combine(dir, "Buckshot Roulette.exe.bak");

    public PatcherTests() => Directory.CreateDirectory(dir);
    public void Dispose() => Directory.Delete(dir, true);

    static (int code, string output) Run(string mode, string folder)
    {
        var psi = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BuckshotAccessPatcher.exe"),
                                       mode + " \"" + folder + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
        using (var p = Process.Start(psi))
        {
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output);
        }
    }

    static string Hash(string path)
    {
        using (var md5 = MD5.Create()) using (var s = File.OpenRead(path)) return Convert.ToBase64String(md5.ComputeHash(s));
    }

    string[] Listing() => Directory.GetFileSystemEntries(dir).Select(p => p + " " + Hash(p)).OrderBy(p => p).ToArray();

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
        Assert.Equal(1, code);
        Assert.Contains("FAILED", output);
        Assert.Equal(before, Listing());
    }
}
