/*
 * Adds one extra announcement button to the game's altar menu and keeps its label in the current
 * UI language. Install clones the last of the five existing altar buttons, points the clone at the
 * plugin's announcement screen, gives it a generated icon and respaces the row to fit six buttons.
 * Each installed button is stored per menu controller, so Refresh and RefreshActive can later
 * relabel it without installing it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using I2.Loc;
using Lamb.UI.AltarMenu;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FollowerTalk;

internal static class AltarAnnouncementMenu
{
    private const string ButtonName = "FollowerTalk_Announcement";
    private static readonly FieldInfo DescriptionField = AccessTools.Field(typeof(UIAltarMenuController), "_description");
    private static readonly string[] ButtonFields = { "_sermonButton", "_playerUpgradesButton", "_ritualsButton", "_doctrineButton", "_cultUpgradeButton" };
    /// <summary>
    /// Keyed by controller, so each altar menu gets at most one added button, and later relabeling
    /// can find it.
    /// </summary>
    private static readonly Dictionary<UIAltarMenuController, MMButton> Buttons = new();
    private static Sprite icon;

    public static void Install(UIAltarMenuController __instance)
    {
        // Returning early for a known controller also keeps Reflow from shrinking the row a second
        // time.
        if (!__instance || Buttons.ContainsKey(__instance)) return;
        var originals = ButtonFields.Select(name => AccessTools.Field(typeof(UIAltarMenuController), name)?.GetValue(__instance)).OfType<MMButton>().Where(button => button).ToList();
        // The list keeps the order of ButtonFields, so a count of five means every field was found
        // and non-null, and index 4 is _cultUpgradeButton.
        if (originals.Count != ButtonFields.Length) return;
        MMButton prototype = originals[4];
        GameObject clone = UnityEngine.Object.Instantiate(prototype.gameObject, prototype.transform.parent);
        clone.name = ButtonName;
        clone.transform.SetAsLastSibling();
        MMButton button = clone.GetComponent<MMButton>();
        // Clearing the copied listeners keeps a click on the clone from also running the
        // prototype's action.
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(() => Plugin.Instance.OpenAnnouncement(__instance));
        button.OnSelected = () => { if (DescriptionField?.GetValue(__instance) is TextMeshProUGUI description) description.text = UiText.Get(Plugin.Instance.UiLanguage, "altar.title"); };
        // Disabling the copied Localize components stops them from writing the prototype's
        // localized text over the label SetLabel sets.
        foreach (Localize localize in clone.GetComponentsInChildren<Localize>(true)) localize.enabled = false;
        SetIcon(clone);
        Reflow(originals, button);
        Buttons[__instance] = button;
        SetLabel(button, Plugin.Instance.UiLanguage);
    }

    public static void Refresh(UIAltarMenuController __instance)
    {
        if (__instance && Buttons.TryGetValue(__instance, out var button)) SetLabel(button, Plugin.Instance.UiLanguage);
    }

    internal static void RefreshActive(string language)
    {
        var menu = Lamb.UI.UIManager.GetActiveMenu<UIAltarMenuController>();
        if (menu && Buttons.TryGetValue(menu, out var button)) SetLabel(button, language);
    }

    private static void SetLabel(MMButton button, string language)
    {
        if (!button) return;
        string text = UiText.Get(language, "altar.button");
        // Every text component under the button gets the same string, and each is written only
        // when its text differs.
        foreach (TextMeshProUGUI item in button.GetComponentsInChildren<TextMeshProUGUI>(true)) if (item.text != text) item.text = text;
    }

    private static void Reflow(List<MMButton> originals, MMButton added)
    {
        // When the parent has a LayoutGroup, the layout already places the new sibling, so no
        // manual positions are set.
        if (originals[0].transform.parent.GetComponent<LayoutGroup>()) return;
        var rects = originals.Select(item => item.transform as RectTransform).ToList();
        if (rects.Any(item => !item) || !(added.transform is RectTransform extra)) return;
        float left = rects.Min(item => item.anchoredPosition.x);
        float right = rects.Max(item => item.anchoredPosition.x);
        var ordered = rects.OrderBy(item => item.anchoredPosition.x).ToList();
        ordered.Add(extra);
        for (int index = 0; index < ordered.Count; index++)
        {
            RectTransform rect = ordered[index];
            Vector2 position = rect.anchoredPosition;
            // Six buttons spread over the old span in five equal steps: with left -400 and right
            // 400 they land at -400, -240, -80, 80, 240 and 400, the clone last.
            position.x = Mathf.Lerp(left, right, index / 5f);
            rect.anchoredPosition = position;
            // Each button is scaled to 84 percent so six fit in the space that held five.
            rect.localScale *= 0.84f;
        }
    }

    private static void SetIcon(GameObject clone)
    {
        // The icon image is the first child Image whose name contains "icon" in any case; without
        // one, the clone keeps the prototype's sprite.
        Image image = clone.GetComponentsInChildren<Image>(true).FirstOrDefault(item => item.name.IndexOf("icon", StringComparison.OrdinalIgnoreCase) >= 0);
        if (!image) return;
        // One sprite is drawn once and shared by all clones.
        icon ??= DrawIcon();
        image.sprite = icon;
    }

    private static Sprite DrawIcon()
    {
        // Point filtering keeps the drawn pixels hard-edged when scaled.
        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
        var pixels = new Color[64 * 64];
        var ink = new Color(1f, 0.94f, 0.77f);
        void Dot(int x, int y, int radius)
        {
            for (int dy = -radius; dy <= radius; dy++)
                for (int dx = -radius; dx <= radius; dx++)
                    if (dx * dx + dy * dy <= radius * radius && x + dx >= 0 && x + dx < 64 && y + dy >= 0 && y + dy < 64) pixels[(y + dy) * 64 + x + dx] = ink;
        }
        void Line(int x1, int y1, int x2, int y2, int width = 2)
        {
            // Using the larger axis distance keeps samples at most one pixel apart; equal
            // endpoints give steps 0 and a single dot.
            int steps = Mathf.Max(Mathf.Abs(x2 - x1), Mathf.Abs(y2 - y1));
            for (int index = 0; index <= steps; index++)
            {
                float s = steps == 0 ? 0 : index / (float)steps;
                Dot(Mathf.RoundToInt(Mathf.Lerp(x1, x2, s)), Mathf.RoundToInt(Mathf.Lerp(y1, y2, s)), width);
            }
        }
        Line(8, 35, 26, 35);
        Line(26, 35, 35, 44);
        Line(35, 44, 35, 19);
        Line(35, 19, 26, 28);
        Line(26, 28, 8, 28);
        Line(8, 28, 8, 35);
        Line(13, 28, 16, 15);
        Line(16, 15, 22, 15);
        Line(42, 25, 49, 20);
        Line(43, 32, 54, 32);
        Line(42, 39, 49, 44);
        texture.SetPixels(pixels);
        texture.Apply();
        // Pixels per unit of 64 makes the sprite one unit wide, pivoted at its centre.
        return Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 64);
    }
}
