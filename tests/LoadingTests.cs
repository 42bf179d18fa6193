/*
 * Checks plugin start-up and the choice of interface language. Starting the plugin must replace an
 * unknown provider setting while keeping valid ones, patch each listed game method under the
 * plugin's Harmony owner, list the settings in the menu and put Talk first on a follower's wheel.
 * The interface language is taken from the chosen mode first, then the game language, then the
 * system language, falling back to English.
 */
using System.Linq;
using HarmonyLib;
using Lamb.UI;
using Lamb.UI.AltarMenu;
using Lamb.UI.PrisonerMenu;
using MMTools;
using StubHost;
using UnityEngine;
using Xunit;

namespace FollowerTalk.Tests
{
    public class LoadingTests : HostTest
    {
        [Fact]
        public void AwakeRestoresSettingsPatchesTheGameAndRegistersTalk()
        {
            Plugin.Provider.Value = "Retired API";
            Plugin.LanguageMode.Value = "ru";
            StartPlugin();

            // "Retired API" is not a known provider, so start-up resets it to the OpenAI value;
            // the valid "ru" reply language is kept.
            Assert.Equal(Plugin.OpenAi, Plugin.Provider.Value);
            Assert.Equal("ru", Plugin.LanguageMode.Value);
            var patched = new[]
            {
                AccessTools.Method(typeof(MMConversation), "HandleNextClicked"), AccessTools.Method(typeof(MMConversation), "UpdateText"),
                AccessTools.Method(typeof(UIManager), "ShowPauseMenu"), AccessTools.Method(typeof(Interaction_BackToWork), "OnInteract"),
                AccessTools.Method(typeof(interaction_FollowerInteraction), "GiveItemRoutine"), AccessTools.Method(typeof(NotificationFaith), "Configure"),
                AccessTools.Method(typeof(NotificationRelationship), "Configure"), AccessTools.Method(typeof(UIAltarMenuController), "Start"),
                AccessTools.Method(typeof(UIAltarMenuController), "OnEnable"), AccessTools.Method(typeof(UIPrisonerMenuController), "OnShowStarted"),
                AccessTools.Method(typeof(UIPrisonerMenuController), "OnHideCompleted")
            };
            // Each of these methods must carry at least one patch registered under the plugin's
            // Harmony id.
            Assert.All(patched, method => Assert.Contains("garbero.cotl.followertalk.dialogue", Harmony.GetPatchInfo(method).Owners));
            string settings = Menus.Settings();
            // The reply language "ru" is shown by its native name, Русский.
            Assert.All(new[] { "Provider = OpenAI API", "Model - OpenAI = ", "Model - Gemini = ", "Reply language = Русский", "Interface language = ", "Follower conflict = ", "Settings = off" },
                entry => Assert.Contains(entry, settings));
            Cult.Interact(Follower("Mirel"));
            Frames.Step();
            // Talk must be the first wheel option.
            Assert.Equal("Talk", Cult.WheelOptions()[0]);
        }

        [Fact]
        public void InterfaceFollowsTheGameLanguageOrTheChosenOne()
        {
            Menus.SetGameLanguage("ru");
            Assert.Equal("ru", Plugin.UiLanguage);
            Cult.Interact(Follower("Mirel"));
            Frames.Step();
            Assert.Contains("Поговорить", Cult.WheelOptions());
            Menus.SetGameLanguage("");
            Application.systemLanguage = SystemLanguage.Russian;
            Assert.Equal("ru", Plugin.UiLanguage);
            Application.systemLanguage = SystemLanguage.German;
            // With no game language, Russian system language gives "ru", while German, having no
            // interface strings, falls back to "en".
            Assert.Equal("en", Plugin.UiLanguage);
            Plugin.UiLanguageMode.Value = "ru";
            // An explicitly chosen interface language overrides the game and system languages.
            Assert.Equal("ru", Plugin.UiLanguage);
            Frames.Step();
            // The settings menu picks up the new language after one frame.
            Assert.Contains("Язык интерфейса", Menus.Settings());
        }
    }
}
