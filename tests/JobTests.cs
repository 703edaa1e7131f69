using System.IO;
using System.Linq;
using HarmonyLib;
using SoloCrates;
using SoloShared;
using UnityEngine;
using Xunit;
using static DataDirector.SettingType;

// One class, so the tests run one at a time: the plug-in and its Harmony patches are process-wide.
public class JobTests
{
    static readonly string Lang = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "lang");
    /// <summary>
    /// This copy is kept because later Value assignments rewrite the file.
    /// </summary>
    static readonly string StartConfig;

    // The plug-in loaded once, as the example loads it, over no config file.
    static JobTests()
    {
        // With no file, every Bind keeps its default, so StartConfig holds the defaults.
        if (File.Exists(Host.ConfigPath)) File.Delete(Host.ConfigPath);
        Host.Load();
        StartConfig = File.ReadAllText(Host.ConfigPath);
    }

    // A new game, with the settings given and the rest at their defaults, and no language files.
    static void New(int extra = 0, int keep = 20, bool hostOnly = true, bool list = false)
    {
        // This removes language files and any translation list a previous test left.
        if (Directory.Exists(Lang)) Directory.Delete(Lang, true);
        Plugin.ExtraPerCrate.Value = extra;
        Plugin.MaxCosmeticsPerLevel.Value = keep;
        Plugin.HostOnlyEverything.Value = hostOnly;
        Plugin.ShowInGameSettings.Value = true;
        // These are set before Language, which passes this value to Loc.Init.
        Plugin.DumpTranslationList.Value = list;
        Language(null);
        Host.NewGame();
    }

    // The game's language, picked up as the plug-in's start picks it up.
    static void Language(string code)
    {
        Host.Language(code);
        // When the last argument is true, Loc writes _english.txt into the lang folder beside the
        // assembly.
        Loc.Init(Plugin.Name, typeof(Plugin).Assembly.Location, s => Plugin.Log.LogInfo(s), s => Plugin.Log.LogWarning(s), Plugin.DumpTranslationList.Value);
    }

    static void Write(string code, string text)
    {
        Directory.CreateDirectory(Lang);
        File.WriteAllText(Path.Combine(Lang, code + ".txt"), text);
    }

    [Fact]
    public void Start_PatchesTheSevenGameMethodsAndWritesTheDefaults()
    {
        New();
        Assert.Equal(7, new Harmony(Plugin.Guid).GetPatchedMethods().Count());
        foreach (var line in new[] { "HostOnlyEverything = true", "ExtraCratesPerSpawn = 0", "MaxCosmeticsPerLevel = 20", "ShowInGameSettings = true", "WriteTranslationList = false" })
            Assert.Contains(line, StartConfig);
    }

    [Fact]
    public void ExtraCrates_FollowEachSpawn()
    {
        New(extra: 2);
        // Spawning 3 crates with 2 extra after each gives 3 + 3 × 2 = 9 spawned, and all 9 are
        // counted.
        Assert.Equal((9, 9), Host.PlayLevel(20, 3, false));
    }

    [Fact]
    public void ExtraCrates_AreBoundBySpotsAndByTheHostSwitch()
    {
        New(extra: 2);
        // With only 4 spots, the 9 crates wanted are cut to 4.
        Assert.Equal(4, Host.PlayLevel(4, 3, false).spawned);
        New(extra: 2);
        // With the third argument true and the host switch on, no extras follow, so 3 spawn.
        Assert.Equal(3, Host.PlayLevel(20, 3, true).spawned);
        New(extra: 2, hostOnly: false);
        Assert.Equal(9, Host.PlayLevel(20, 3, true).spawned);
    }

    [Fact]
    public void CratesYouCanKeep_CountPastTheGamesCapOnlyDuringAnExtract()
    {
        New();
        Assert.Equal(5, Host.PlayLevel(20, 5, false).counted);
        Assert.Equal(1, ValuableDirector.instance.CosmeticWorldObjectLevelLoopsClampedGet());
        New(keep: 2);
        // With a game cap of 4 above a keep of 2, 4 of the 5 crates count: the game's 4 applies,
        // not the plug-in's 2.
        ValuableDirector.instance.cosmeticLevelCap = 4;
        Assert.Equal(4, Host.PlayLevel(20, 5, false).counted);
    }

    // 5 frames leave the screen at index 3 with that entry not yet rewarded: it paid 2, the rescue
    // steps back and pays 3. After 10 frames the screen paid all 5 and nothing is left.
    [Theory]
    [InlineData(5, "ended")]
    [InlineData(5, "closed")]
    [InlineData(5, "level")]
    [InlineData(10, "ended")]
    public void TokenRescue_PaysWhatTheScreenDidNotReachOnce(int frames, string end)
    {
        New();
        Host.PlayLevel(20, 5, false);
        // frames / 2 is what the screen itself paid, however it ended.
        Assert.Equal(frames / 2, Host.ResultScreen(frames, end));
        Assert.Equal(5, MetaManager.instance.cosmeticTokens);
        // Re-entering Result for 20 frames must pay nothing more, so the total stays 5.
        GameDirector.instance.currentState = GameDirector.gameState.Result;
        Engine.RunFrames(20);
        Assert.Equal(5, MetaManager.instance.cosmeticTokens);
    }

    [Fact]
    public void Settings_GameplayPageGetsTheRowsAndPressesStoreOnlyThem()
    {
        New();
        var page = Host.OpenPage(Gameplay);
        Assert.Equal(new[] { "Camera Shake 100", "Camera Smoothing High", "Tutorial Hints ON", "SOLOCRATES", "Crates You Can Keep 20",
            "Extra Crates Per Spawn OFF", "Extra Crates Only When Hosting ON" }, Host.Rows(page));
        Host.Press(page, "Crates You Can Keep", "+");
        Host.Press(page, "Extra Crates Only When Hosting", "2");
        Assert.Equal(25, Plugin.MaxCosmeticsPerLevel.Value);
        Assert.False(Plugin.HostOnlyEverything.Value);
        // DataDirector.settings stays empty, so the presses changed only the plug-in's entries.
        Assert.Empty(DataDirector.settings);
    }

    [Fact]
    public void Settings_NoRowsOnOtherPagesWhenSwitchedOffOrTwice()
    {
        New();
        Assert.DoesNotContain("SOLOCRATES", Host.Rows(Host.OpenPage(Audio)));
        Plugin.ShowInGameSettings.Value = false;
        Assert.DoesNotContain("SOLOCRATES", Host.Rows(Host.OpenPage(Gameplay)));
        Plugin.ShowInGameSettings.Value = true;
        var page = Host.OpenPage(Gameplay);
        // Start runs a second time, then frames pass for any deferred work, and still only one
        // header shows.
        AccessTools.Method(typeof(MenuPageSettingsPage), "Start").Invoke(page, null);
        Engine.RunFrames(5);
        Assert.Single(Host.Rows(page), "SOLOCRATES");
    }

    [Fact]
    public void Settings_OpeningThePageStoresNothing()
    {
        New(keep: 7);
        // 7 shows as 6 on the row, yet the stored 7 is untouched, so opening the page wrote
        // nothing back.
        Assert.Contains("Crates You Can Keep 6", Host.Rows(Host.OpenPage(Gameplay)));
        Assert.Equal(7, Plugin.MaxCosmeticsPerLevel.Value);
    }

    [Fact]
    public void Translations_FollowTheGamesLanguage()
    {
        New();
        Write("de", "= SOLOCRATES\n> SOLOKISTEN\n= Crates You Can Keep\n> Behaltbare Kisten");
        Language("de");
        var rows = Host.Rows(Host.OpenPage(Gameplay));
        Assert.Contains("SOLOKISTEN", rows);
        Assert.Contains("Behaltbare Kisten 20", rows);
        // An en file is ignored: with en chosen, the English text shows even though en.txt
        // translates it.
        Write("en", "= SOLOCRATES\n> SOLOKISTEN");
        Language("en");
        Assert.Equal("SOLOCRATES", Loc.T("SOLOCRATES"));
    }

    [Fact]
    public void TranslationList_HoldsEveryLineShownAndReadsBack()
    {
        New(list: true);
        Host.OpenPage(Gameplay);
        // Every line shown appears as "= line" followed by an empty "> " slot.
        var list = File.ReadAllText(Path.Combine(Lang, "_english.txt"));
        foreach (var line in new[] { "SOLOCRATES", "Crates You Can Keep", "Extra Crates Per Spawn", "Extra Crates Only When Hosting" })
            Assert.Contains($"= {line}\n> \n", list);
        // Filling one slot and loading the list as xx proves the list reads back as a language
        // file.
        Write("xx", list.Replace("= SOLOCRATES\n> ", "= SOLOCRATES\n> SOLO"));
        Language("xx");
        Assert.Equal("SOLO", Loc.T("SOLOCRATES"));
    }

    // Only the first file found is read: each file translates its own name too, which no other may show.
    [Theory]
    [InlineData("pt-BR pt pt-PT", "pt-BR")]
    [InlineData("pt pt-PT", "pt")]
    [InlineData("pt-PT", "pt-PT")]
    public void Loc_FallsBackFromTheExactCodeToTheLanguageToAnyRegion(string files, string read)
    {
        New();
        foreach (var f in files.Split(' ')) Write(f, $"= SOLOCRATES\n> {f}\n= {f}\n> read");
        Language("pt-BR");
        Assert.Equal(read, Loc.T("SOLOCRATES"));
        // Files not read give their codes back untranslated: with pt pt-PT, pt-PT stays pt-PT.
        Assert.All(files.Split(' '), f => Assert.Equal(f == read ? "read" : f, Loc.T(f)));
    }

    [Fact]
    public void Loc_ReadsTheFileFormatAndFallsBackToTheEnglishFormat()
    {
        New();
        Write("de", "> orphan\n# = Comment\n= Empty\n>\n= Two\\nLines\n> Zwei\\nZeilen\n= Again\n> first\n= Again\n> second\n= {0} crates\n> {1} Kisten");
        Language("de");
        // An empty translation falls back to the English text.
        Assert.Equal("Empty", Loc.T("Empty"));
        // A literal \n in the file becomes a real newline on both the English and the translated
        // side.
        Assert.Equal("Zwei\nZeilen", Loc.T("Two\nLines"));
        Assert.Equal("second", Loc.T("Again"));
        // {1} Kisten needs a second argument that F is not given, so F uses the English format and
        // gives 3 crates.
        Assert.Equal("3 crates", Loc.F("{0} crates", 3));
    }
}
