/*
 * Starts a Game, checks that the manager object carries the four party components, that the config
 * file holds the F2 hotkey and that typing party prints its usage, then rewrites the hotkey in
 * that file across restarts to see which keys are kept and which fall back to F2.
 */
using System.IO;
using UnityEngine;
using WeldeTor.Core;
using WeldeTor.Map;
using WeldeTor.Network;
using WeldeTor.UI;
using Xunit;

namespace WeldeTor.Tests;

public class StartTests
{
    [Fact]
    public void PluginStartsWithItsComponentsConfigAndCommand()
    {
        using var game = new Game();
        GameObject host = Game.Find("BepInEx_Manager")!;
        Assert.NotNull(host.GetComponent<PartyManager>());
        Assert.NotNull(host.GetComponent<PartyNetwork>());
        Assert.NotNull(host.GetComponent<PartyHud>());
        Assert.NotNull(host.GetComponent<PartyMapService>());
        Assert.Contains("PartyWindowHotkey = F2", File.ReadAllText(Path.Combine(game.ConfigPath, "__CALSAFEN", "WeldeTor", "dalbetra.weldetor.cfg")));
        game.Type("party");
        Assert.Contains("party create <name> | invite <player>", game.Output);
    }

    [Fact]
    public void SavedSettingsAreReadOnTheNextStartAndBadHotkeysFallBackToF2()
    {
        using var game = new Game();
        string cfg = Path.Combine(game.ConfigPath, "__CALSAFEN", "WeldeTor", "dalbetra.weldetor.cfg");
        // Set before the loop so each restart also shows this setting survives.
        Plugin.Settings.ShowHp.Value = false;
        foreach ((string typed, string kept) in new[] { ("G", "G"), ("R", "F2"), ("F6", "F2"), ("Tab", "F2") })
        {
            // Searching for the current value matches what the last restart left, e.g. after G is
            // kept, the next pass replaces G with R.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("PartyWindowHotkey = " + Plugin.Settings.PartyWindowHotkey.Value, "PartyWindowHotkey = " + typed));
            game.Restart();
            Assert.Equal(kept, Plugin.Settings.PartyWindowHotkey.Value);
            Assert.False(Plugin.Settings.ShowHp.Value);
        }
        // The last pass, Tab, falls back to F2, so the parsed key ends as F2.
        Assert.Equal(KeyCode.F2, Plugin.Settings.ParsedPartyHotkey);
    }
}
