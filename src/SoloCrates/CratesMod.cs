using System.Collections;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SoloShared;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SoloCrates
{
    // Adds the mod's rows to the game's own Gameplay settings page, built from
    // copies of the rows the page already has.
    internal static class CrateSettings
    {
        // The values the "Crates You Can Keep" slider steps through.
        internal static readonly int[] KeepSteps = { 1, 2, 3, 4, 5, 6, 8, 10, 12, 15, 20, 25, 30, 40, 50, 75, 100, 150, 200, 300, 500, 1000 };

        /// <summary>
        /// All added rows and the heading carry this name. AddTo checks for it so a page that
        /// starts again gets no second set, and template lookups skip it.
        /// </summary>
        private const string Tag = "SoloCrates Row";

        private const string Prefix = "";

        // The page's rows are not ready on Start, so the rows are added a couple of frames later.
        [HarmonyPatch(typeof(MenuPageSettingsPage), "Start")]
        internal static class GameplayPagePatch
        {
            private static void Postfix(MenuPageSettingsPage __instance)
            {
                if (!Plugin.Ready || __instance == null) return;
                if (!Plugin.ShowInGameSettings.Value) return;
                if (__instance.settingType != DataDirector.SettingType.Gameplay) return;
                try { __instance.StartCoroutine(AddTo(__instance)); }
                catch (System.Exception e) { Plugin.Log.LogWarning($"[SoloCrates] Gameplay page hook failed: {e.Message}"); }
            }
        }

        private static IEnumerator AddTo(MenuPageSettingsPage page)
        {
            yield return null;
            yield return null;
            // Picks up a language change before the labels below are translated.
            Loc.Tick(UnityEngine.Time.unscaledTime);
            // The page may have been destroyed during the two-frame wait.
            if (page == null) yield break;
            if (page.GetComponentsInChildren<Transform>(true).Any(t => t != null && t.name == Tag))
                yield break;   // the page already has our rows

            // Templates: a plain slider of the game's (one without custom options if there is one) and a two-option toggle.
            var sliders = page.GetComponentsInChildren<MenuSlider>(true);
            // Falls back to any slider. AddSlider clears its custom options anyway.
            var slider = sliders.FirstOrDefault(s => s != null && !s.hasCustomOptions && s.name != Tag) ?? sliders.FirstOrDefault();
            var toggle = page.GetComponentsInChildren<MenuTwoOptions>(true).FirstOrDefault(t => t != null && t.name != Tag);

            if (slider == null || toggle == null)
            {
                Plugin.Log.LogWarning("[SoloCrates] Gameplay page has no row to copy — leaving it alone.");
                yield break;
            }

            // The game's rows, top to bottom.
            var own = page.GetComponentsInChildren<Transform>(true).Where(t => t != null &&
                (t.GetComponent<MenuSlider>() != null || t.GetComponent<MenuTwoOptions>() != null))
                .OrderByDescending(t => t.localPosition.y).ToList();
            // This list is never empty here, because a slider and a toggle were found. New rows go
            // under the lowest row's parent.
            var parent = own[own.Count - 1].parent;
            // Spacing between the top two rows. For rows at y 0 and -40 the gap is 40. Falls back
            // to 34 when there is one row or the rows overlap.
            var gap = own.Count > 1 ? Mathf.Abs(own[0].localPosition.y - own[1].localPosition.y) : 34f;
            if (gap < 1f) gap = 34f;

            // Below the lowest row the page already has, at the game's own spacing.
            var y = own[own.Count - 1].localPosition.y;
            // Also looks below other children whose names end in " Row", so the new rows go under
            // those too.
            foreach (Transform s in parent)
                if (s != null && s.name.EndsWith(" Row", System.StringComparison.Ordinal) && s.localPosition.y < y) y = s.localPosition.y;

            var added = 0;
            // For a lowest row at -200 with a gap of 40, the heading sits at -260 and the rows at
            // -300, -340 and -380.
            y -= gap * 1.5f;
            Header(toggle, TitleOf(toggle), parent, y, "SOLOCRATES", true, Tag);
            y -= gap;
            if (AddSlider(slider, parent, y, "Crates You Can Keep",
                    KeepSteps.Select(n => n >= 1000 ? "1000 (no cap)" : n.ToString()).ToArray(),
                    read: () => Nearest(KeepSteps, Plugin.MaxCosmeticsPerLevel.Value),
                    write: i => Plugin.MaxCosmeticsPerLevel.Value = KeepSteps[i]))
                added++;
            y -= gap;
            // The index is the count itself, 0 to 20. Stored values above 20 show as 20.
            if (AddSlider(slider, parent, y, "Extra Crates Per Spawn",
                    Enumerable.Range(0, 21).Select(n => n == 0 ? "OFF" : n.ToString()).ToArray(),
                    read: () => Mathf.Clamp(Plugin.ExtraPerCrate.Value, 0, 20),
                    write: i => Plugin.ExtraPerCrate.Value = i))
                added++;
            y -= gap;
            if (AddToggle(toggle, parent, y, "Extra Crates Only When Hosting",
                    read: () => Plugin.HostOnlyEverything.Value,
                    write: v => Plugin.HostOnlyEverything.Value = v))
                added++;

            // The page is a scroll box; tell it about the rows we added so they are reachable.
            foreach (var box in page.GetComponentsInChildren<MenuScrollBox>(true))
                if (box != null) try { box.RecalculateScrollHeight(); } catch { }
            Plugin.Log.LogInfo($"[SoloCrates] Added {added} row(s) to the game's Gameplay settings.");
            Loc.DumpSeen();
        }

        /// <summary>
        /// Ties keep the earlier step. An empty array returns 0.
        /// </summary>
        private static int Nearest(int[] steps, int value)
        {
            var best = 0;
            for (var i = 0; i < steps.Length; i++)
                if (Mathf.Abs(steps[i] - value) < Mathf.Abs(steps[best] - value)) best = i;
            return best;
        }

        // Clones the row while the template is switched off, so the copy starts
        // inactive and can be set up before any of its components run. Localize*
        // components are removed so the game does not rewrite the copy's text.
        internal static GameObject CloneDormant(Component template, Transform parent, float y, string tag)
        {
            var tmplGo = template.gameObject;
            var wasActive = tmplGo.activeSelf;
            // The clone copies the inactive state, so its Awake and OnEnable wait until the caller
            // activates it. The finally restores the template even if Instantiate throws.
            tmplGo.SetActive(false);
            GameObject go;
            try { go = Object.Instantiate(tmplGo, parent); }
            finally { tmplGo.SetActive(wasActive); }

            go.name = tag;
            go.transform.localPosition = new Vector3(template.transform.localPosition.x, y, template.transform.localPosition.z);
            go.transform.localScale = template.transform.localScale;
            go.transform.localRotation = template.transform.localRotation;

            // DestroyImmediate, because the clone is activated this same frame. A deferred Destroy
            // would still let the component run once.
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb != null && mb.GetType().Name.IndexOf("Localize", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    Object.DestroyImmediate(mb);
            return go;
        }

        private static bool AddSlider(MenuSlider template, Transform parent, float y, string name, string[] labels, System.Func<int> read, System.Action<int> write)
        {
            try
            {
                var go = CloneDormant(template, parent, y, Tag);

                // Remove the game's setting persistence from the copy, so it stores nothing of the game's.
                var slider = go.GetComponent<MenuSlider>();
                // The unusable clone is removed rather than left on the page.
                if (slider == null) { Object.DestroyImmediate(go); return false; }
                foreach (var s in go.GetComponentsInChildren<MenuSetting>(true)) if (s != null) Object.DestroyImmediate(s);
                foreach (var i in go.GetComponentsInChildren<MenuInputPercentSetting>(true)) if (i != null) Object.DestroyImmediate(i);
                foreach (var b in go.GetComponentsInChildren<MenuBigSettingText>(true)) if (b != null) Object.DestroyImmediate(b);

                slider.onChange = new UnityEvent();
                slider.customOptions = new System.Collections.Generic.List<MenuSlider.CustomOption>();
                slider.hasCustomOptions = false;
                slider.hasCustomValues = false;
                slider.hasBar = true;
                slider.wrapAround = false;
                slider.buttonSegmentJump = 1;
                slider.pointerSegmentJump = 1;
                slider.startValue = 0;
                slider.endValue = labels.Length - 1;
                slider.stringAtStartOfValue = "";
                slider.stringAtEndOfValue = "";
                slider.elementName = Loc.T(name) ?? "";
                var start = Mathf.Clamp(read(), 0, labels.Length - 1);
                // Position as a fraction of the range. Index 5 of 22 labels gives 5/21, about
                // 0.238.
                slider.settingsValue = (float)start / (labels.Length - 1);

                // Only the slider's own step buttons stay wired. Listeners copied from the
                // template would change the game's settings.
                PruneClicks(go, slider, "OnIncrease", "OnDecrease");
                // The chosen step reaches the setting through CrateSliderRow, not through
                // onChange.
                go.AddComponent<CrateSliderRow>().Bind(slider, Loc.T(name) ?? "", labels, write);

                go.SetActive(true);
                return true;
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"[SoloCrates] Couldn't add the '{name}' row: {e.Message}"); return false; }
        }

        private static bool AddToggle(MenuTwoOptions template, Transform parent, float y, string name, System.Func<bool> read, System.Action<bool> write)
        {
            try
            {
                var go = CloneDormant(template, parent, y, Tag);

                // The game's own two-option row, wired to our setting instead of the game's.
                var two = go.GetComponent<MenuTwoOptions>();
                if (two == null) { Object.DestroyImmediate(go); return false; }
                two.onOption1 = new UnityEvent();
                two.onOption2 = new UnityEvent();
                two.fetchSetting = new UnityEvent();
                // With custom events and fetch on, the row reads and writes through the listeners
                // below. Option 1 means on and option 2 means off. Exceptions from read and write
                // are swallowed so the menu keeps working.
                two.customEvents = true;
                two.customFetch = true;
                two.settingSet = false;
                two.settingName = Loc.T(name) ?? "";
                two.fetchSetting.AddListener(() => { try { two.startSettingFetch = read(); } catch { } });
                two.onOption1.AddListener(() => { try { write(true); } catch { } });
                two.onOption2.AddListener(() => { try { write(false); } catch { } });

                PruneClicks(go, two, "OnOption1", "OnOption2");
                go.AddComponent<CrateToggleRow>().Bind(two, Loc.T(name) ?? "");
                go.SetActive(true);
                return true;
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"[SoloCrates] Couldn't add the '{name}' row: {e.Message}"); return false; }
        }

        // The row's own name plate, not an option button.
        internal static TextMeshProUGUI TitleOf(Component row)
        {
            var exclude = new System.Collections.Generic.HashSet<TextMeshProUGUI>();
            // Option labels and a big button's caption are not the title.
            if (row is MenuTwoOptions two) { exclude.Add(two.option1TextMesh); exclude.Add(two.option2TextMesh); }
            var big = row.GetComponent<MenuBigButton>();
            if (big != null && big.menuButton != null) exclude.Add(big.menuButton.buttonText);
            return row.GetComponentsInChildren<TextMeshProUGUI>(true)
                      .FirstOrDefault(t => t != null && !exclude.Contains(t));
        }

        // A heading, copied off the given row's title.
        internal static void Header(Component row, TextMeshProUGUI title, Transform parent, float y, string text, bool major, string tag)
        {
            if (row == null || title == null || parent == null) return;
            try
            {
                // Where the title sits, relative to its row.
                var local = parent.InverseTransformPoint(title.transform.position);
                var centreX = local.x;
                var offsetY = local.y - row.transform.localPosition.y;

                var go = Object.Instantiate(title.gameObject, parent);
                go.name = tag;

                // Keep only the text itself: no children and no components besides the transform, the text and its renderer.
                for (var i = go.transform.childCount - 1; i >= 0; i--) Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
                foreach (var c in go.GetComponents<Component>())
                    if (c != null && !(c is Transform) && !(c is TextMeshProUGUI) && !(c is CanvasRenderer))
                        Object.DestroyImmediate(c);

                go.transform.localPosition = new Vector3(centreX, y + offsetY, local.z);
                go.transform.localRotation = title.transform.rotation == Quaternion.identity ? Quaternion.identity
                    : Quaternion.Inverse(parent.rotation) * title.transform.rotation;
                // Matches the title's on-screen size under the new parent. Falls back to 1 when
                // either scale is zero or negative.
                go.transform.localScale = title.transform.lossyScale.x > 0f && parent.lossyScale.x > 0f
                    ? new Vector3(title.transform.lossyScale.x / parent.lossyScale.x,
                                  title.transform.lossyScale.y / parent.lossyScale.y, 1f)
                    : Vector3.one;

                var label = go.GetComponent<TextMeshProUGUI>();
                // "NAME" alone for a major heading, "— NAME —" for a minor one.
                text = Loc.T(text);
                label.text = major ? text : $"— {text} —";
                label.fontStyle = FontStyles.Bold;
                label.enableWordWrapping = false;
                label.overflowMode = TextOverflowModes.Overflow;
                if (major)
                {
                    // A major heading is 1.25 times the title size.
                    label.fontSize = title.fontSize * 1.25f;
                    label.color = new Color(0.68f, 0.84f, 0.51f, 1f);
                }
                else label.color = new Color(label.color.r, label.color.g, label.color.b, label.color.a * 0.75f);
                go.SetActive(true);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"[SoloCrates] Couldn't add the '{text}' heading: {e.Message}"); }
        }

        // Switches off every persistent click listener in the clone's buttons
        // except the given methods on the row we keep.
        private static void PruneClicks(GameObject clone, Component keep, params string[] keepMethods)
        {
            foreach (var b in clone.GetComponentsInChildren<MenuButton>(true))
            {
                var e = b != null && b.button != null ? b.button.onClick : null;
                if (e == null) continue;
                // Listeners are switched off rather than removed, because persistent listeners
                // can't be removed at runtime.
                for (var i = 0; i < e.GetPersistentEventCount(); i++)
                    if (!(e.GetPersistentTarget(i) == keep && System.Array.IndexOf(keepMethods, e.GetPersistentMethodName(i)) >= 0))
                        e.SetPersistentListenerState(i, UnityEngine.Events.UnityEventCallState.Off);
            }
        }

        private static void Strip<T>(GameObject go) where T : Component
        {
            foreach (var c in go.GetComponentsInChildren<T>(true)) if (c != null) Object.DestroyImmediate(c);
        }

        private static string[] Steps(int first, int step, int count, string suffix)
        {
            var a = new string[count];
            for (var i = 0; i < count; i++) a[i] = (first + i * step) + suffix;
            return a;
        }

    }


    // Keeps a cloned slider's name and value label on our own text, and writes
    // the chosen step to the setting when the slider's value changes.
    internal sealed class CrateSliderRow : MonoBehaviour
    {
        private MenuSlider _slider;
        private string _name;
        private string[] _labels;
        private System.Action<int> _write;
        /// <summary>
        /// -1 means nothing has been seen yet. The first index is recorded without writing, so
        /// opening the page does not store the rounded step, e.g. 7 as 6.
        /// </summary>
        private int _shown = -1;

        public void Bind(MenuSlider slider, string name, string[] labels, System.Action<int> write)
        {
            _slider = slider; _name = name; _labels = labels; _write = write;
        }

        // LateUpdate, so this runs after the slider's own Update has set its value and texts.
        private void LateUpdate()
        {
            if (_slider == null || _labels == null) return;

            // Text is compared first so it is only assigned when it differs.
            if (_slider.elementNameText != null && _slider.elementNameText.text != _name) _slider.elementNameText.text = _name;

            // Guards against the slider holding a value outside the label range.
            var index = Mathf.Clamp(_slider.currentValue, 0, _labels.Length - 1);
            if (_shown < 0)
            {
                _shown = index;
                try { _slider.SetBarScaleInstant(); } catch { }
            }
            else if (index != _shown)
            {
                _shown = index;
                try { _write(index); }
                catch (System.Exception e) { Plugin.Log.LogWarning($"[SoloCrates] '{_name}' failed to apply: {e.Message}"); }
            }

            var text = _labels[index];
            if (_slider.segmentText     != null && _slider.segmentText.text     != text) _slider.segmentText.text     = text;
            if (_slider.segmentMaskText != null && _slider.segmentMaskText.text != text) _slider.segmentMaskText.text = text;
        }
    }

    // Keeps a cloned two-option row's name plate on our own text.
    internal sealed class CrateToggleRow : MonoBehaviour
    {
        private TextMeshProUGUI[] _titles = new TextMeshProUGUI[0];
        private string _name;

        public void Bind(MenuTwoOptions two, string name)
        {
            _name = name;
            _titles = two.GetComponentsInChildren<TextMeshProUGUI>(true)
                         .Where(t => t != null && t != two.option1TextMesh && t != two.option2TextMesh).ToArray();
            // Sets the name at once, before the first frame draws.
            LateUpdate();
        }

        // Every text in the row other than the two option labels shows the row's name.
        private void LateUpdate()
        {
            foreach (var t in _titles)
                if (t != null && t.text != _name) t.text = _name;
        }
    }
}
