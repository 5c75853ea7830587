/*
 * Checks the plugin's start-up log twice: once with a config text that turns on developer keys,
 * sets High quality and gives shop values, and once with no config, where Auto quality and the
 * default shop values apply.
 */
using Xunit;

namespace Tests;

public class LoadWithConfigTests : World
{
    public LoadWithConfigTests() : base("[Debug]\nDevKeys = true\n[Visual]\nPortalQuality = High\n[Shop]\nPortalGunShopChance = 5\nPortalGunGuaranteeEveryNShops = 4\n") { }

    [Fact]
    public void LoadsConfigSoundsPatchesAndEvents()
    {
        Assert.Contains("Portal quality = High (render downscale 1x, auto-degrade off)", Log);
        // A configured chance of 5 is logged as 1.00.
        Assert.Contains("PortalGunShopChance=1.00, GuaranteeEveryNShops=4", Log);
        // All six sound clips must load, and no load failure may be logged.
        Assert.Contains("Sounds: loaded 6/6 clips", Log);
        Assert.Contains("Harmony patches applied.", Log);
        Assert.Contains("MP sync events registered", Log);
        Assert.Contains("Portal Render Spike loaded.", Log);
        Assert.DoesNotContain("could not load", Log);
    }
}

public class LoadWithoutConfigTests : World
{
    public LoadWithoutConfigTests() : base(null) { }

    [Fact]
    public void DefaultsToAutoQuality()
    {
        Assert.Contains("Portal quality = Auto (render downscale 2x, auto-degrade ON)", Log);
        Assert.Contains("PortalGunShopChance=0.60, GuaranteeEveryNShops=3", Log);
    }
}
