// Stand-in for the modding API's custom settings, the game's settings menu and its localization
// (I2.Loc), written from what src/ calls.
using System;
using System.Collections.Generic;
using COTL_API.CustomSettings.Elements;
using TMPro;
using UnityEngine;

namespace I2.Loc
{
    public static class LocalizationManager
    {
        /// <summary>
        /// Setting this only stores the code here. In I2 Localization the setter switches to the
        /// language known for that code and relocalizes the Localize components that are loaded. An
        /// unknown code changes nothing there.
        /// </summary>
        public static string CurrentLanguageCode { get; set; } = "en";
    }

    /// <summary>Marks a label that the game localizes by its term.</summary>
    public class Localize : MonoBehaviour
    {
        /// <summary>
        /// Here Term is a plain field that never changes the label's text. In I2 Localization, Term
        /// is a property whose setter looks the term up and writes the translation into the target
        /// text component.
        /// </summary>
        public string Term;
    }
}

namespace COTL_API.CustomSettings.Elements
{
    public abstract class SettingsElement
    {
        public string Category { get; set; }
        public string Text { get; set; }
        /// <summary>The text the element was added with; its settings-menu GameObject is named so.</summary>
        internal string AddedText;
    }

    public class HorizontalSelector : SettingsElement
    {
        public string Value { get; set; }
        public string[] Options { get; set; }
        internal Action<int> OnValueChanged;
    }

    public class Toggle : SettingsElement
    {
        public bool Value { get; set; }
        internal Action<bool> OnValueChanged;
    }
}

namespace COTL_API.CustomSettings
{
    public static class CustomSettingsManager
    {
        internal static readonly List<SettingsElement> SettingsElements = new List<SettingsElement>();

        public static HorizontalSelector AddHorizontalSelector(string category, string text, string value, string[] options, Action<int> onChange)
        {
            var element = new HorizontalSelector { Category = category, Text = text, AddedText = text, Value = value, Options = options, OnValueChanged = onChange };
            SettingsElements.Add(element);
            return element;
        }

        public static Toggle AddToggle(string category, string text, bool value, Action<bool> onChange)
        {
            var element = new Toggle { Category = category, Text = text, AddedText = text, Value = value, OnValueChanged = onChange };
            SettingsElements.Add(element);
            return element;
        }
    }
}

namespace Lamb.UI
{
    public class MMHorizontalSelector : MonoBehaviour
    {
        internal string[] Options = new string[0];
        internal int ContentIndex;
        internal Action<int> OnSelectionChanged;

        internal void Select(int index)
        {
            ContentIndex = index;
            OnSelectionChanged?.Invoke(index);
        }
    }

    public class MMToggle : MonoBehaviour
    {
        internal bool Value;
        internal Action<bool> OnValueChanged;

        internal void Set(bool value)
        {
            Value = value;
            OnValueChanged?.Invoke(value);
        }
    }

    /// <summary>The game's settings menu: one GameObject per added element, named after the text it was
    /// added with, holding the control, a label and the label's Localize.</summary>
    public class UISettingsMenuController : UIMenuBase
    {
        internal override string Title => "Settings menu";
        internal readonly Dictionary<SettingsElement, GameObject> Entries = new Dictionary<SettingsElement, GameObject>();

        internal static UISettingsMenuController Create(IEnumerable<SettingsElement> elements)
        {
            GameObject root = Node("UISettingsMenu", null);
            root.SetActive(false);
            UISettingsMenuController menu = root.AddComponent<UISettingsMenuController>();
            Transform list = Node("Entries", root.transform).transform;
            foreach (SettingsElement element in elements)
            {
                GameObject entry = Node(element.AddedText, list);
                TextMeshProUGUI label = Text("Label", entry.transform, element.Text);
                label.gameObject.AddComponent<I2.Loc.Localize>().Term = element.AddedText;
                GameObject control = Node("Control", entry.transform);
                if (element is HorizontalSelector selector)
                {
                    MMHorizontalSelector mm = control.AddComponent<MMHorizontalSelector>();
                    mm.Options = selector.Options ?? new string[0];
                    mm.ContentIndex = Array.IndexOf(mm.Options, selector.Value);
                    mm.OnSelectionChanged = index =>
                    {
                        if (selector.Options != null && index >= 0 && index < selector.Options.Length) selector.Value = selector.Options[index];
                        selector.OnValueChanged?.Invoke(index);
                    };
                }
                else if (element is COTL_API.CustomSettings.Elements.Toggle toggle)
                {
                    MMToggle mm = control.AddComponent<MMToggle>();
                    mm.Value = toggle.Value;
                    mm.OnValueChanged = value =>
                    {
                        toggle.Value = value;
                        toggle.OnValueChanged?.Invoke(value);
                        mm.Value = toggle.Value;
                    };
                }
                menu.Entries[element] = entry;
            }
            return menu;
        }

        internal string Label(SettingsElement element)
        {
            if (Entries.TryGetValue(element, out GameObject entry) && entry != null)
            {
                TextMeshProUGUI label = entry.GetComponentInChildren<TextMeshProUGUI>(true);
                if (label != null) return label.text;
            }
            return element.Text;
        }
    }
}
