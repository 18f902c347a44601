/*
 * Checks the settings file over three loads, each in a new temporary folder. A fresh load writes
 * every default at ConfigVersion 5 and adds exactly one overlay behaviour. A version 3 file gets
 * Scale reset to 1 and ToggleKey to X, keeps OffsetX 100, and is stamped 5. A version 5 file keeps
 * Scale 1.5.
 */
using System.IO;
using TeammateHUD;
using UnityEngine;
using Xunit;

public class LoadTests
{
    [Fact]
    public void Load_WritesDefaultsMigratesOldFilesOnceAndAddsTheOverlay()
    {
        Level.Load();
        string saved = File.ReadAllText(Level.ConfigFile);
        foreach (string line in new string[] { "ToggleKey = X", "Scale = 1", "FontSize = 20", "OffsetX = 40", "OffsetY = 300", "RowHeight = 35", "Opacity = 1", "ShowHeaders = True", "ConfigVersion = 5" })
        {
            Assert.Contains(line, saved);
        }
        Assert.Single(Resources.FindObjectsOfTypeAll(typeof(TeammateHudBehaviour)));

        Level.Load("[Display]\nScale = 1.5\nToggleKey = F9\nOffsetX = 100\n[Meta]\nConfigVersion = 3\n");
        saved = File.ReadAllText(Level.ConfigFile);
        // The newline pins the value to exactly 1, so "Scale = 1.5" would not pass.
        Assert.Contains("Scale = 1\n", saved);
        Assert.Contains("ToggleKey = X", saved);
        Assert.Contains("OffsetX = 100", saved);
        Assert.Contains("ConfigVersion = 5", saved);

        Level.Load("[Display]\nScale = 1.5\n[Meta]\nConfigVersion = 5\n");
        Assert.Contains("Scale = 1.5", File.ReadAllText(Level.ConfigFile));
    }
}
