/*
 * The plug-in's own translations, loaded into the game's language table, and the open window
 * following a change of language.
 */
using Ellavex.ManualStationPull.Core;
using UnityEngine.UI;
using Xunit;

namespace ManualStationPull.Tests;

public sealed class TextTests : PluginTest
{
    [Fact]
    public void TextsAndTheOpenWindowFollowTheGameLanguage()
    {
        OpenSelector("smelter.ore");
        Assert.Equal("Pack: 3", ModText.Get("$msp_pack_count", "3"));
        Assert.Equal("Select ore", Title);

        Localization.instance.SetLanguage("zh_TW");
        Assert.Equal("Chinese_Trad", ModText.Language);
        Assert.Equal("背包：3", ModText.Get("$msp_pack_count", "3"));
        Assert.Equal("選擇礦石", Title);
        // The built-in font has no Chinese, so the window falls back to an installed font that has.
        Assert.Equal("Noto Sans CJK TC", Panel.Find("Header").Find("Title").GetComponent<Text>().font.name);
    }
}
