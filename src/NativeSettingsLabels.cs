/*
 * Overrides the text of chosen settings labels with strings from UiText in the requested language.
 * Refresh rescans the scene at most once per second of unscaled time, walking up from every
 * horizontal selector and toggle to an ancestor whose name is a Titles key and caching that
 * ancestor's first TextMeshProUGUI, with its Localize component disabled. Each cached label that
 * is active in the hierarchy then receives its looked-up text.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace FollowerTalk {
internal static class NativeSettingsLabels {
    /// <summary>
    /// Keys are GameObject names matched in Remember, and values are UiText keys; the two model
    /// entries use the shared "model" key plus a provider suffix instead.
    /// </summary>
    static readonly Dictionary<string, string> Titles = new Dictionary<string, string> {
        ["Provider"] = "provider",
        ["OpenAI model"] = "model.openai",
        ["Gemini model"] = "model.gemini",
        ["Reply language"] = "reply.language",
        ["Interface language"] = "ui.language",
        ["Follower conflict"] = "conflict.mode",
        ["Settings"] = "settings.open"
    };
    static readonly Dictionary<string, TextMeshProUGUI> Labels = new Dictionary<string, TextMeshProUGUI>();
    static float nextSearch;

    internal static void Refresh(string language) {
        // Unscaled time keeps the scan interval the same even when timeScale is zero.
        if (Time.unscaledTime >= nextSearch) { nextSearch = Time.unscaledTime + 1; FindLabels(); }
        foreach (var pair in Labels) {
            var label = pair.Value;
            // Destroyed labels compare equal to null through Unity's overload and are skipped
            // rather than removed.
            if (label == null || !label.gameObject.activeInHierarchy) continue;
            string text = pair.Key == "OpenAI model"
                ? UiText.Get(language, "model") + " - OpenAI"
                : pair.Key == "Gemini model"
                    ? UiText.Get(language, "model") + " - Gemini"
                    : UiText.Get(language, Titles[pair.Key]);
            // Writing only on change avoids reassigning the text on every call.
            if (label.text != text) label.text = text;
        }
    }

    static void FindLabels() {
        foreach (var existing in Resources.FindObjectsOfTypeAll<Lamb.UI.MMHorizontalSelector>())
            Remember(existing.transform);
        foreach (var toggle in Resources.FindObjectsOfTypeAll<Lamb.UI.MMToggle>())
            Remember(toggle.transform);
    }
    /// <summary>
    /// The nearest matching ancestor wins, and the walk stops there even if it has no text; a later
    /// scan overwrites an entry that has the same name.
    /// </summary>
    static void Remember(Transform child) {
        for (var node = child; node != null; node = node.parent) {
            if (!Titles.ContainsKey(node.name)) continue;
            // Passing true also searches inactive children.
            var text = node.GetComponentInChildren<TextMeshProUGUI>(true);
            if (text == null) return;
            var localize = text.GetComponent<I2.Loc.Localize>();
            if (localize != null) localize.enabled = false;
            Labels[node.name] = text;
            return;
        }
    }
}}
