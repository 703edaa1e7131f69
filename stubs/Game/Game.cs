// Stand-in for the game: only the classes and members SoloCrates uses, with the plain game behaviour
// its jobs run through. The seven methods SoloCrates patches are kept out of inlining.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Imitates the game's classes for the host. Each director sets its static instance in Awake.
/// SpawnCosmetics places one Common-rarity spot per requested spot and then fills the spots one
/// crate at a time; once every spot is used, the remaining spawn requests are skipped. ExtractRPC
/// adds a crate to the round's extracted list only while the list is shorter than cosmeticLevelCap,
/// which is 1 by default. While the game state is Result, ResultScreenUI.Update takes turns between
/// moving cosmeticIndex to the next crate and, one frame later, paying a token through
/// CosmeticTokenAdd. Open builds a page of two sliders and one two-option row, and each row's
/// buttons call that row's methods. Slider changes, and option choices when customEvents is off,
/// are stored in DataDirector.settings under the row's name.
/// </summary>
public class SemiFunc
{
    public enum Rarity { Common, Uncommon, Rare }

    // Set by the host: false while the player is a guest in someone else's game.
    public static bool hosting = true;

    public static bool IsMasterClientOrSingleplayer() => hosting;
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Main, Result }
    public static GameDirector instance;
    public gameState currentState;
    void Awake() => instance = this;
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public List<CosmeticWorldObject> cosmeticWorldObjectsExtracted = new();
    void Awake() => instance = this;
}

public class MetaManager : MonoBehaviour
{
    public static MetaManager instance;
    public int cosmeticTokens;
    void Awake() => instance = this;
    public void CosmeticTokenAdd(CosmeticWorldObject crate) => cosmeticTokens++;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public int levelsCompleted;
    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel() => levelsCompleted++;
}

public class ValuableVolume : MonoBehaviour { }

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    // The game's own low cap on the cosmetic crates that count this level.
    public int cosmeticLevelCap = 1;
    void Awake() => instance = this;

    // The level's cosmetic spawning: its spawn spots, then the crates it spawns by itself.
    public void SpawnCosmetics(int spots, int crates)
    {
        var volumes = new[] { new List<ValuableVolume>() };
        for (var i = 0; i < spots; i++)
        {
            var spot = new GameObject("Cosmetic Volume").AddComponent<ValuableVolume>();
            spot.transform.parent = transform;
            volumes[0].Add(spot);
        }
        var volumeIndex = new int[1];
        for (var i = 0; i < crates; i++) SpawnCosmeticWorldObject(SemiFunc.Rarity.Common, volumeIndex, volumes);
    }

    // One crate on the next free spot of its rarity; none when they are used up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnCosmeticWorldObject(SemiFunc.Rarity _cosmeticRarity, int[] _volumeIndex, List<ValuableVolume>[] _volumes)
    {
        var r = (int)_cosmeticRarity;
        if (_volumeIndex[r] >= _volumes[r].Count) return;
        new GameObject("Cosmetic World Object").AddComponent<CosmeticWorldObject>().transform.parent = _volumes[r][_volumeIndex[r]++].transform;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CosmeticWorldObjectLevelLoopsClampedGet() => cosmeticLevelCap;
}

public class CosmeticWorldObject : MonoBehaviour
{
    // Past the level's cap an extracted crate silently counts for nothing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExtractRPC()
    {
        var extracted = RoundDirector.instance.cosmeticWorldObjectsExtracted;
        if (extracted.Count < ValuableDirector.instance.CosmeticWorldObjectLevelLoopsClampedGet()) extracted.Add(this);
    }
}

public class ResultScreenUI : MonoBehaviour
{
    public static ResultScreenUI instance;
    public int cosmeticIndex;
    public bool cosmeticIndexRewarded = true;
    void Awake() => instance = this;

    // One step a frame while the result is shown: move on to the next extracted crate, and a
    // frame later pay the token of the crate moved past.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (GameDirector.instance.currentState != GameDirector.gameState.Result) return;
        var extracted = RoundDirector.instance.cosmeticWorldObjectsExtracted;
        if (!cosmeticIndexRewarded)
        {
            MetaManager.instance.CosmeticTokenAdd(extracted[cosmeticIndex - 1]);
            cosmeticIndexRewarded = true;
        }
        else if (cosmeticIndex < extracted.Count) { cosmeticIndex++; cosmeticIndexRewarded = false; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disable() => gameObject.SetActive(false);
}

public class DataDirector
{
    public enum SettingType { Audio, Gameplay, Graphics, Controls }

    // The game's own settings, by name.
    public static Dictionary<string, int> settings = new();
}

// Ties a row to the game's setting it stores.
public class MenuSetting : MonoBehaviour { public string setting; }
public class MenuInputPercentSetting : MonoBehaviour { }
public class MenuBigSettingText : MonoBehaviour { }
public class MenuBigButton : MonoBehaviour { public MenuButton menuButton; }

public class MenuButton : MonoBehaviour
{
    public Button button;
    public TextMeshProUGUI buttonText;
}

public class MenuScrollBox : MonoBehaviour
{
    public float scrollHeight;
    public void RecalculateScrollHeight() => scrollHeight = transform.Cast<Transform>().Select(t => -t.localPosition.y).DefaultIfEmpty().Max();
}

public class MenuSlider : MonoBehaviour
{
    public class CustomOption { public string customOptionText; }

    public string elementName;
    public TextMeshProUGUI elementNameText, segmentText, segmentMaskText;
    public UnityEvent onChange = new();
    public List<CustomOption> customOptions = new();
    public bool hasCustomOptions, hasCustomValues, hasBar = true, wrapAround;
    public int buttonSegmentJump = 10, pointerSegmentJump = 1, startValue, endValue = 100, currentValue;
    public float settingsValue;
    public string stringAtStartOfValue = "", stringAtEndOfValue = "";
    int stored;

    void Start() => stored = currentValue = startValue + (int)System.Math.Round(settingsValue * (endValue - startValue));

    public void OnIncrease() => Step(buttonSegmentJump);
    public void OnDecrease() => Step(-buttonSegmentJump);

    void Step(int by)
    {
        var v = currentValue + by;
        if (v > endValue) v = wrapAround ? startValue : endValue;
        if (v < startValue) v = wrapAround ? endValue : startValue;
        currentValue = v;
    }

    // Shows the value, and stores a changed one in the game's setting.
    void Update()
    {
        elementNameText.text = elementName;
        segmentText.text = segmentMaskText.text = stringAtStartOfValue +
            (hasCustomOptions ? customOptions[currentValue - startValue].customOptionText : currentValue.ToString()) + stringAtEndOfValue;
        if (currentValue == stored) return;
        stored = currentValue;
        var setting = GetComponent<MenuSetting>();
        if (setting != null) DataDirector.settings[setting.setting] = currentValue;
        onChange.Invoke();
    }

    public void SetBarScaleInstant() { }
}

public class MenuTwoOptions : MonoBehaviour
{
    public string settingName;
    public TextMeshProUGUI option1TextMesh, option2TextMesh;
    public UnityEvent onOption1 = new(), onOption2 = new(), fetchSetting = new();
    public bool customEvents, customFetch, settingSet, startSettingFetch;
    // The option shown as chosen: 1 or 2.
    public int selectedOption;

    void Start()
    {
        if (customFetch) fetchSetting.Invoke();
        selectedOption = startSettingFetch ? 1 : 2;
    }

    public void OnOption1() => Choose(1, onOption1);
    public void OnOption2() => Choose(2, onOption2);

    void Choose(int option, UnityEvent custom)
    {
        selectedOption = option;
        if (customEvents) custom.Invoke();
        else DataDirector.settings[GetComponent<MenuSetting>().setting] = option == 1 ? 1 : 0;
    }
}

public class MenuPageSettingsPage : MonoBehaviour
{
    public DataDirector.SettingType settingType;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }

    // The game's settings page of a type: a scroll box of its rows, 40 apart — two sliders (the
    // second with custom options) and a two-option row.
    public static MenuPageSettingsPage Open(DataDirector.SettingType type)
    {
        var page = new GameObject("Menu Page Settings").AddComponent<MenuPageSettingsPage>();
        page.settingType = type;
        var box = new GameObject("Scroll Box").AddComponent<MenuScrollBox>().transform;
        box.parent = page.transform;
        var names = type == DataDirector.SettingType.Gameplay
            ? new[] { "Camera Shake", "Camera Smoothing", "Tutorial Hints" }
            : new[] { "Master Volume", "Music Volume", "Push To Talk" };
        Slider(box, 0, names[0], null);
        Slider(box, -40, names[1], new[] { "Off", "Low", "High" });

        var two = Row<MenuTwoOptions>(box, -80, names[2]);
        two.settingName = names[2];
        Text(two.transform, "Title", names[2]);
        two.option1TextMesh = Button(two, "ON", "OnOption1");
        two.option2TextMesh = Button(two, "OFF", "OnOption2");
        two.startSettingFetch = DataDirector.settings.GetValueOrDefault(names[2], 1) == 1;
        return page;
    }

    static void Slider(Transform box, float y, string name, string[] options)
    {
        var slider = Row<MenuSlider>(box, y, name);
        slider.elementName = name;
        slider.elementNameText = Text(slider.transform, "Element Name", name);
        slider.segmentText = Text(slider.transform, "Segment Text", "");
        slider.segmentMaskText = Text(slider.transform, "Segment Mask Text", "");
        if (options != null)
        {
            slider.hasCustomOptions = true;
            slider.buttonSegmentJump = 1;
            slider.endValue = options.Length - 1;
            slider.customOptions = options.Select(o => new MenuSlider.CustomOption { customOptionText = o }).ToList();
        }
        slider.settingsValue = DataDirector.settings.GetValueOrDefault(name, slider.endValue) / (float)slider.endValue;
        Button(slider, "-", "OnDecrease");
        Button(slider, "+", "OnIncrease");
    }

    static T Row<T>(Transform box, float y, string name) where T : Component
    {
        var row = new GameObject(name);
        row.transform.parent = box;
        row.transform.localPosition = new Vector3(0, y, 0);
        row.AddComponent<MenuSetting>().setting = name;
        return row.AddComponent<T>();
    }

    static TextMeshProUGUI Text(Transform parent, string name, string text)
    {
        var go = new GameObject(name);
        go.transform.parent = parent;
        go.AddComponent<CanvasRenderer>();
        var label = go.AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    // A button whose click calls the row's method, wired as the game's scene wires it.
    static TextMeshProUGUI Button(Component row, string label, string method)
    {
        var text = Text(row.transform, "Button " + label, label);
        var menuButton = text.gameObject.AddComponent<MenuButton>();
        menuButton.button = text.gameObject.AddComponent<Button>();
        menuButton.button.onClick.AddPersistentListener(row, method);
        menuButton.buttonText = text;
        return text;
    }
}
