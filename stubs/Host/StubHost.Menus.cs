// Stand-in harness for the game's menus, settings menu, localization and notifications: what the host
// example and tests use to open menus, press their buttons and show notifications as the game would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using COTL_API.CustomSettings;
using COTL_API.CustomSettings.Elements;
using Lamb.UI;
using Lamb.UI.AltarMenu;
using Lamb.UI.PrisonerMenu;
using UnityEngine;

namespace StubHost
{
    public static class Menus
    {
        private static UISettingsMenuController settingsMenu;
        private static UIAltarMenuController altarMenu;

        /// <summary>The exception a notification's Configure ended with, when it was not shown.</summary>
        public static string LastNotificationError { get; private set; }

        /// <summary>Text of the notifications shown, newest last.</summary>
        public static IReadOnlyList<string> Notifications => NotificationCentre.Shown;

        /// <summary>Builds and shows the game's settings menu from the registered elements (again, if shown).</summary>
        public static void ShowSettingsMenu()
        {
            Scene();
            if (settingsMenu != null) UnityEngine.Object.Destroy(settingsMenu.gameObject);
            settingsMenu = UISettingsMenuController.Create(CustomSettingsManager.SettingsElements);
            settingsMenu.Show(false);
        }

        /// <summary>Picks option <paramref name="index"/> of a selector in the settings menu (shown first if needed).
        /// The entry is matched by the text it was added with, its current text or its label. False when not found.</summary>
        public static bool Select(string entryText, int index)
        {
            GameObject entry = Entry(entryText, out SettingsElement element);
            if (!(element is HorizontalSelector selector)) return false;
            MMHorizontalSelector control = entry.GetComponentInChildren<MMHorizontalSelector>(true);
            control.Options = selector.Options ?? new string[0];
            if (index < 0 || index >= control.Options.Length) return false;
            control.Select(index);
            return true;
        }

        /// <summary>Flips a toggle in the settings menu (shown first if needed). False when not found.</summary>
        public static bool Toggle(string entryText)
        {
            GameObject entry = Entry(entryText, out SettingsElement element);
            if (!(element is COTL_API.CustomSettings.Elements.Toggle toggle)) return false;
            entry.GetComponentInChildren<MMToggle>(true).Set(!toggle.Value);
            return true;
        }

        /// <summary>The registered settings entries by category: label (as the menu shows it), value and options.</summary>
        public static string Settings()
        {
            var text = new StringBuilder();
            foreach (IGrouping<string, SettingsElement> category in CustomSettingsManager.SettingsElements.GroupBy(e => e.Category))
            {
                text.AppendLine("[" + category.Key + "]");
                foreach (SettingsElement element in category)
                {
                    string label = settingsMenu != null ? settingsMenu.Label(element) : element.Text;
                    if (element is HorizontalSelector selector)
                        text.AppendLine("  " + label + " = " + selector.Value + "   (" + string.Join(" | ", (selector.Options ?? new string[0]).Select((o, i) => i + ": " + o)) + ")");
                    else if (element is COTL_API.CustomSettings.Elements.Toggle toggle)
                        text.AppendLine("  " + label + " = " + (toggle.Value ? "on" : "off"));
                }
            }
            return text.ToString();
        }

        /// <summary>Opens the altar menu as the game's altar does: shown, OnEnable run, and Start run the first time.</summary>
        public static UIAltarMenuController OpenAltar()
        {
            Scene();
            if (Interaction_TempleAltar.Instance == null) new GameObject("TempleAltar").AddComponent<Interaction_TempleAltar>();
            if (altarMenu == null) altarMenu = UIAltarMenuController.Create();
            altarMenu.Show(false);
            if (!altarMenu.started) { altarMenu.started = true; Lifecycle.Call(altarMenu, "Start"); }
            return altarMenu;
        }

        /// <summary>Opens the prisoner menu for this follower, put in prison first as the game's prison holds only
        /// prisoners (null when it has no info).</summary>
        public static UIPrisonerMenuController OpenPrison(Follower follower)
        {
            if (follower?.Brain?.Info != null && !DataManager.Instance.Followers_Imprisoned_IDs.Contains(follower.Brain.Info.ID)) Cult.Imprison(follower);
            return OpenPrison(follower?.Brain?.Info);
        }

        private static UIPrisonerMenuController OpenPrison(FollowerInfo followerInfo)
        {
            if (followerInfo == null) return null;
            Scene();
            UIPrisonerMenuController menu = UIPrisonerMenuController.Create(followerInfo);
            menu.Show(false);
            return menu;
        }

        /// <summary>Clicks the newest visible menu button whose label matches (case-insensitive). False when none
        /// matches or the game's menu navigation is locked.</summary>
        public static bool ClickButton(string text)
        {
            if (src.UINavigator.UINavigatorNew.Instance.LockInput) return false;
            MMButton button = UnityEngine.Object.FindObjectsOfType<MMButton>().LastOrDefault(b => Same(b.Label, text));
            if (button == null) return false;
            button.Click();
            return true;
        }

        /// <summary>The open menus with their buttons, the latest menu events and notifications.</summary>
        public static string Describe()
        {
            var text = new StringBuilder();
            UIMenuBase[] menus = UnityEngine.Object.FindObjectsOfType<UIMenuBase>();
            text.AppendLine(menus.Length == 0 ? "Menus: none open" : "Menus:");
            foreach (UIMenuBase menu in menus)
            {
                string line = "  " + menu.Title;
                if (menu is UIAltarMenuController altar && altar.Description.Length > 0) line += " \"" + altar.Description + "\"";
                if (menu is UISettingsMenuController settings)
                    line += ": " + string.Join(" | ", CustomSettingsManager.SettingsElements.Select(settings.Label));
                else
                    line += ": " + string.Join(" | ", menu.GetComponentsInChildren<MMButton>().Select(b => "[" + b.Label + "]"));
                text.AppendLine(line);
            }
            foreach (string item in UIManager.Events.Skip(Math.Max(0, UIManager.Events.Count - 5))) text.AppendLine("  > " + item);
            if (NotificationCentre.Shown.Count > 0 || LastNotificationError != null) text.AppendLine("Notifications:");
            foreach (string item in NotificationCentre.Shown.Skip(Math.Max(0, NotificationCentre.Shown.Count - 3))) text.AppendLine("  " + item);
            if (LastNotificationError != null) text.AppendLine("  last failure: " + LastNotificationError);
            return text.ToString();
        }

        /// <summary>Shows a faith notification for this follower as the game does (Configure with the follower
        /// and its name). Returns what it shows, or null when it failed (see LastNotificationError).</summary>
        public static string ShowFaithNotification(FollowerInfo followerInfo)
        {
            NotificationFaith notification = new GameObject("NotificationFaith").AddComponent<NotificationFaith>();
            return Shown(notification, () => notification.Configure("Notifications/FaithUp", 5f, followerInfo, true, NotificationBase.Flair.Positive, true, new string[0]));
        }

        /// <summary>Shows a relationship notification for two followers as the game does. Returns what it shows,
        /// or null when it was skipped or failed (see LastNotificationError).</summary>
        public static string ShowRelationshipNotification(FollowerInfo a, FollowerInfo b)
        {
            NotificationRelationship notification = new GameObject("NotificationRelationship").AddComponent<NotificationRelationship>();
            return Shown(notification, () => notification.Configure(NotificationCentre.NotificationType.BecameFriends, a, b,
                NotificationFollower.Animation.Happy, NotificationFollower.Animation.Happy, NotificationBase.Flair.Positive));
        }

        private static string Shown(NotificationBase notification, Action configure)
        {
            LastNotificationError = null;
            try { configure(); }
            catch (Exception ex) { LastNotificationError = ex.GetType().Name + ": " + ex.Message; }
            string shown = notification.Description;
            if (shown == null) UnityEngine.Object.Destroy(notification.gameObject);
            return shown;
        }

        /// <summary>The game's language code as its localization reports it.</summary>
        public static void SetGameLanguage(string code) { I2.Loc.LocalizationManager.CurrentLanguageCode = code; }

        /// <summary>Clears the settings elements, menus, events, notifications, language ("en") and skin data.</summary>
        public static void Reset()
        {
            CustomSettingsManager.SettingsElements.Clear();
            if (settingsMenu != null) UnityEngine.Object.Destroy(settingsMenu.gameObject);
            if (altarMenu != null) UnityEngine.Object.Destroy(altarMenu.gameObject);
            settingsMenu = null;
            altarMenu = null;
            UIManager.Events.Clear();
            NotificationCentre.Shown.Clear();
            LastNotificationError = null;
            I2.Loc.LocalizationManager.CurrentLanguageCode = "en";
            WorshipperData.Instance = WorshipperData.CreateDefault();
            Scene();
        }

        /// <summary>Makes sure the scene has its UI manager, which handles Escape (menus, pause menu).</summary>
        private static void Scene() { _ = MonoSingleton<UIManager>.Instance; }

        private static GameObject Entry(string entryText, out SettingsElement element)
        {
            if (settingsMenu == null || !settingsMenu.gameObject.activeInHierarchy) ShowSettingsMenu();
            element = CustomSettingsManager.SettingsElements.FirstOrDefault(e => Same(e.AddedText, entryText))
                ?? CustomSettingsManager.SettingsElements.FirstOrDefault(e => Same(e.Text, entryText) || Same(settingsMenu.Label(e), entryText));
            if (element == null) return null;
            // An element added after the menu was built is there once the menu is built again.
            if (!settingsMenu.Entries.ContainsKey(element)) ShowSettingsMenu();
            return settingsMenu.Entries[element];
        }

        private static bool Same(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
