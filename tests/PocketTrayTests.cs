using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Xunit;

public class PocketTrayTests
{
    [Fact]
    public void AutostartSwitchesSetAndClearTheRunValue()
    {
        var folder = Tray.Copy();
        var name = Tray.Identity(folder);
        try
        {
            Assert.Equal(0, Programs.Run("PocketTray.exe", "--autostart-on", folder: folder).Code);
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal("\"" + Path.Combine(folder, "PocketTray.exe") + "\"", key.GetValue(name));
            Assert.Equal(0, Programs.Run("PocketTray.exe", "--autostart-off", folder: folder).Code);
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Null(key.GetValue(name));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void UnknownSwitchExitsTwo()
    {
        Assert.Equal(2, Programs.Run("PocketTray.exe", "--bogus").Code);
    }
}

/// <summary>A fresh copy of out/, so that the tray's .local/ and Program.Identity are its own.</summary>
internal static class Tray
{
    public static string Copy()
    {
        var folder = Path.Combine(Path.GetTempPath(), "tray-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        foreach (var file in Directory.GetFiles(Programs.Out)) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        return folder;
    }

    /// <summary>Program.Identity of a tray installed in folder (its base directory keeps the trailing slash).</summary>
    public static string Identity(string folder)
    {
        var root = (folder + "/").ToUpperInvariant();
        return "CodexPocket-" + BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(root))).Replace("-", "").Substring(0, 20);
    }
}
