// The host's part: loads SoloCrates as the mod loader does, then plays the game's part on the
// user's options — a level, its result screen and a settings page. See README.md for the options.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

public static class Host
{
    public const string ConfigPath = "BepInEx/config/com.solo.repo.solocrates.cfg";
    static GameObject game;

    // As the loader does: the BaseUnityPlugin type carrying [BepInPlugin] in SoloCrates.dll, added to
    // a new GameObject.
    public static void Load()
    {
        var dll = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "SoloCrates.dll"));
        var type = dll.GetTypes().First(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null);
        new GameObject("BepInEx_Manager").AddComponent(type);
    }

    public static void Language(string code) => LocalizationSettings.SelectedLocale = code == null ? null : Locale.CreateLocale(code);

    // A new game with its directors; the last one's objects are gone.
    public static void NewGame()
    {
        if (game != null) UnityEngine.Object.DestroyImmediate(game);
        game = new GameObject("Game");
        foreach (var t in new[] { typeof(GameDirector), typeof(RoundDirector), typeof(MetaManager), typeof(RunManager), typeof(ValuableDirector) })
            game.AddComponent(t);
    }

    // A level: the game spawns its crates, then every crate spawned is extracted.
    public static (int spawned, int counted) PlayLevel(int spots, int spawns, bool guest)
    {
        SemiFunc.hosting = !guest;
        ValuableDirector.instance.SpawnCosmetics(spots, spawns);
        var crates = ValuableDirector.instance.GetComponentsInChildren<CosmeticWorldObject>(true);
        foreach (var crate in crates) crate.ExtractRPC();
        return (crates.Length, RoundDirector.instance.cosmeticWorldObjectsExtracted.Count);
    }

    // The result screen runs for some frames, then ends: "ended" (the state leaves Result), "closed"
    // (Disable) or "level" (the run changes level). Returns the tokens the screen paid itself.
    public static int ResultScreen(int frames, string end)
    {
        GameDirector.instance.currentState = GameDirector.gameState.Result;
        var screen = new GameObject("Result Screen").AddComponent<ResultScreenUI>();
        screen.transform.parent = game.transform;
        Engine.RunFrames(frames);
        var paid = MetaManager.instance.cosmeticTokens;
        if (end == "closed") screen.Disable();
        else if (end == "level") RunManager.instance.ChangeLevel();
        else GameDirector.instance.currentState = GameDirector.gameState.Main;
        Engine.RunFrames(1);
        return paid;
    }

    public static MenuPageSettingsPage OpenPage(DataDirector.SettingType type)
    {
        var page = MenuPageSettingsPage.Open(type);
        page.transform.parent = game.transform;
        Engine.RunFrames(5);
        return page;
    }

    // Each row's name and value text, top to bottom.
    public static List<string> Rows(MenuPageSettingsPage page) =>
        page.GetComponentsInChildren<MenuScrollBox>(true)[0].transform.Cast<Transform>().OrderByDescending(t => t.localPosition.y).Select(t =>
        {
            var two = t.GetComponent<MenuTwoOptions>();
            var slider = t.GetComponent<MenuSlider>();
            if (slider != null) return slider.elementNameText.text + " " + slider.segmentText.text;
            var title = t.GetComponentsInChildren<TextMeshProUGUI>(true)[0].text;
            return two == null ? title : title + " " + (two.selectedOption == 1 ? two.option1TextMesh : two.option2TextMesh).text;
        }).ToList();

    // Presses a row's button: "-" or "+" on a slider, "1" or "2" on a two-option row; then a frame runs.
    public static void Press(MenuPageSettingsPage page, string row, string button)
    {
        var buttons = page.GetComponentsInChildren<MenuButton>(true).Where(b => b.transform.parent.name == "SoloCrates Row" &&
            b.transform.parent.GetComponentsInChildren<TextMeshProUGUI>(true)[0].text == row).ToList();
        buttons[button == "-" || button == "1" ? 0 : 1].button.onClick.Invoke();
        Engine.RunFrames(1);
    }
}

public static class Program
{
    public static void Main(string[] args)
    {
        string Option(string name, string fallback) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;
        Host.Language(Option("--language", null));
        Host.Load();
        Host.NewGame();

        var (spawned, counted) = Host.PlayLevel(int.Parse(Option("--spots", "20")), int.Parse(Option("--spawns", "3")), args.Contains("--guest"));
        Console.WriteLine($"Level: {spawned} crate(s) spawned, {counted} counted.");
        var paid = Host.ResultScreen(int.Parse(Option("--frames", "3")), Option("--end", "ended"));
        Console.WriteLine($"Result screen: {paid} token(s) paid by the screen, {MetaManager.instance.cosmeticTokens} banked in all.");

        var page = Host.OpenPage(Enum.Parse<DataDirector.SettingType>(Option("--page", "Gameplay"), true));
        Console.WriteLine("Settings page:");
        Host.Rows(page).ForEach(r => Console.WriteLine("  " + r));
        var presses = args.Select((a, i) => (a, i)).Where(p => p.a == "--press").Select(p => args[p.i + 1]).ToList();
        if (presses.Count == 0) return;
        foreach (var press in presses)
        {
            var at = press.LastIndexOf('=');
            Console.WriteLine($"Pressing {press[(at + 1)..]} on {press[..at]}");
            Host.Press(page, press[..at], press[(at + 1)..]);
        }
        Host.Rows(page).ForEach(r => Console.WriteLine("  " + r));
        Console.WriteLine("Config:");
        foreach (var line in File.ReadLines(Host.ConfigPath).Where(l => !l.StartsWith("#") && l.Contains(" = ")))
            Console.WriteLine("  " + line);
    }
}
