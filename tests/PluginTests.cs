/*
 * Checks what the plug-in's Awake leaves behind: an admin-only config entry for the longest rope
 * or chain, English texts, and hammer pieces that are not doubled when the vanilla-prefabs event
 * is raised again.
 */
using BepInEx.Configuration;
using Jotunn.Managers;
using Xunit;

namespace SolteDor.Tests;

public class PluginTests
{
    [Fact]
    public void AwakeBindsTheLongestEntryAddsTextAndBuildsPiecesOnce()
    {
        Plugin plugin = Host.Plugin;

        ConfigEntryBase longest = plugin.Config["1 - Ropes and chains", "Ropes and chains: longest"];
        Assert.Equal(false, longest.DefaultValue);
        // The entry has exactly one tag, and that tag must mark it as admin-only.
        Assert.True(Assert.Single(longest.Description.Tags) is ConfigurationManagerAttributes { IsAdminOnly: true });

        var english = LocalizationManager.Instance.GetLocalization().GetTranslations("English");
        Assert.Equal("Rope", english["piece_soltedor_swag_rope"]);
        Assert.Equal("Stone network", english["soltedor_way_title"]);

        int pieces = PieceManager.Instance.GetPieces("Hammer").Count;
        // Raising the event a second time must not register the pieces again, so the hammer count
        // stays the same.
        PrefabManager.RaiseVanillaPrefabsAvailable();
        Assert.Equal(pieces, PieceManager.Instance.GetPieces("Hammer").Count);
        // Host collects every log event, so any error logged so far fails this test.
        Assert.Empty(Host.Log.FindAll(e => e.Level == BepInEx.Logging.LogLevel.Error));
    }
}
