/*
 * Tests the conversation settings window opened with F8 and the entries the plug-in adds to the
 * game's settings menu. While the window is open the game is paused, the UI input module is
 * disabled and the navigator's input is locked; Escape undoes all three. Gui.Records lists the
 * controls drawn in the last frame. Field sets an input by its index, Click presses a button by
 * its label, and both then step frames so the window can process the change. Saved values are
 * checked by starting the plug-in again and reading them back.
 */
using System.IO;
using System.Linq;
using StubHost;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace FollowerTalk.Tests
{
    public class SettingsTests : HostTest
    {
        [Fact]
        public void KeyModelAndUrlSavedInTheWindowAreReadBackByANewPlugin()
        {
            Press(KeyCode.F8);
            Assert.Contains(Gui.Records, r => r.Text == "Conversation settings");
            Assert.Equal(0f, Time.timeScale);
            Assert.False(EventSystem.current.currentInputModule.enabled);
            Assert.True(src.UINavigator.UINavigatorNew.Instance.LockInput);

            // On the compatible-provider page, field 0 is the key, field 1 the model and field 2
            // the URL.
            Field(0, "sk-test-4711");
            Field(1, "local-model");
            Field(2, "http://localhost:8080/v1/");
            Click("Save");
            Assert.Contains(Gui.Records, r => r.Text == "Saved.");
            // After saving, the key is shown only as a masked password field.
            Assert.Contains(Gui.Records, r => r.Kind == "PasswordField" && r.Text == "••••••••••••");
            Press(KeyCode.Escape);
            Assert.Empty(Gui.Records);
            Assert.Equal(1f, Time.timeScale);
            Assert.True(EventSystem.current.currentInputModule.enabled);
            Assert.False(src.UINavigator.UINavigatorNew.Instance.LockInput);

            // The key must not appear in any config file; it is kept in the separate keys file
            // checked next.
            Assert.All(Directory.GetFiles(ConfigFolder), file => Assert.DoesNotContain("sk-test-4711", File.ReadAllText(file)));
            Assert.True(File.Exists(Path.Combine(ConfigFolder, "FollowerTalk.keys.json")));
            StartPlugin();
            Assert.Equal(Plugin.Compatible, Plugin.Provider.Value);
            Assert.Equal("sk-test-4711", Plugin.Keys.Get(Plugin.Compatible));
            Assert.Equal("local-model", Plugin.CompatibleModel.Value);
            Assert.Equal("http://localhost:8080/v1", Plugin.CompatibleEndpoint.Value);
        }

        [Fact]
        public void GameMenuEntriesShowAndChangeTheSettingsInTheInterfaceLanguage()
        {
            Plugin.OpenAiModel.Value = "gpt-6-luna";
            Plugin.ConflictMode.Value = "feelings";
            // A restart makes the menu entries be registered again with the values just set.
            RestartGame();
            Assert.All(new[] { "Provider = OpenAI-compatible", "Model - OpenAI = gpt-6-luna", "Follower conflict = Feelings only" },
                entry => Assert.Contains(entry, Menus.Settings()));
            // Entry index 1 of Provider selects Gemini, and index 2 of Follower conflict selects
            // may_leave.
            Assert.True(Menus.Select("Provider", 1));
            Assert.True(Menus.Select("Follower conflict", 2));
            Assert.Equal(Plugin.Gemini, Plugin.Provider.Value);
            Assert.Equal("may_leave", Plugin.ConflictMode.Value);
            Assert.Contains("Follower conflict = May leave", Menus.Settings());

            Assert.True(Menus.Select("Interface language", 1));
            // Enough frames pass for the change of interface language to take effect before the
            // labels are checked.
            Frames.Run(1.2f);
            Assert.Equal("ru", Plugin.UiLanguageMode.Value);
            // After the switch, every entry label and value is shown in the chosen interface
            // language.
            Assert.Contains("Settings menu: Провайдер | Модель - OpenAI | Модель - Gemini | Язык ответов | Язык интерфейса | Конфликты последователей | Настройки", Menus.Describe());
            Assert.Contains("Конфликты последователей = Могут уйти", Menus.Settings());

            // Toggling Settings opens the window in the interface language, with input locked as
            // with F8.
            Assert.True(Menus.Toggle("Settings"));
            Frames.Run(0.2f);
            Assert.Contains("Настройки = off", Menus.Settings());
            Assert.Contains(Gui.Records, r => r.Text == "Настройки бесед");
            Assert.True(src.UINavigator.UINavigatorNew.Instance.LockInput);
            // The choices made through the menu survive a restart.
            RestartGame();
            Assert.Equal(Plugin.Gemini, Plugin.Provider.Value);
            Assert.Equal("may_leave", Plugin.ConflictMode.Value);
        }

        [Fact]
        public void SaveRefusesAnEmptyModelOrANonLocalHttpUrl()
        {
            Press(KeyCode.F8);
            // A model made only of whitespace counts as empty.
            Field(1, " ");
            Click("Save");
            Assert.Contains(Gui.Records, r => r.Text == "Enter a model.");
            Field(1, "local-model");
            Field(2, "http://example.com/v1");
            Click("Save");
            Assert.Contains(Gui.Records, r => r.Text == "Use an HTTPS URL or a local HTTP URL.");
            // Neither refused save changed anything: the model is still empty and the endpoint
            // keeps its default.
            Assert.Equal("", Plugin.CompatibleModel.Value);
            Assert.Equal(Endpoint, Plugin.CompatibleEndpoint.Value);

            // ">" moves to the next provider's page; saving there is still refused with the URL
            // message, and the active provider stays Compatible.
            Click(">");
            Assert.Contains(Gui.Records, r => r.Text == Plugin.OpenAi);
            Click("Save");
            Assert.Contains(Gui.Records, r => r.Text == "Use an HTTPS URL or a local HTTP URL.");
            Assert.Equal(Plugin.Compatible, Plugin.Provider.Value);
        }

        [Fact]
        public void PersonalPromptsAreKeptPerFollowerAndAnUnchangedDefaultIsStoredEmpty()
        {
            // Talks with both followers first; afterwards the Followers page offers a button for
            // each of them.
            foreach (string name in new[] { "Mirel", "Tobbin" })
            {
                OpenTalk(Follower(name));
                Say("hello");
                Press(KeyCode.Escape);
            }
            Press(KeyCode.F8);
            // A model is entered so that Save gets past the model check.
            Field(1, "local-model");
            Click("Followers");
            Click("Mirel");
            Field(0, "Mirel speaks in riddles.");
            // Moving to another follower keeps Mirel's unsaved edit and shows Tobbin's own prompt,
            // which is empty.
            Click("Tobbin");
            Assert.Contains(Gui.Records, r => r.Kind == "TextArea" && r.Text == "");
            Click("Mirel");
            Assert.Contains(Gui.Records, r => r.Kind == "TextArea" && r.Text == "Mirel speaks in riddles.");

            Click("Shared prompt");
            string shown = Gui.Records.Single(r => r.Kind == "TextArea").Text;
            // The shared prompt shows the default instructions; saving it unchanged stores an
            // empty value, not a copy of them.
            Assert.Equal(ConversationApi.DefaultInstructions("en"), shown);
            Click("Save");
            Assert.Contains(Gui.Records, r => r.Text == "Saved.");
            Assert.Equal("", Plugin.CustomPrompt.Value);
            Assert.Equal("Mirel speaks in riddles.", Plugin.Memory.PersonalPrompt(Follower("Mirel")));
            Assert.Equal("", Plugin.Memory.PersonalPrompt(Follower("Tobbin")));

            Field(0, "Answer in rhyme.");
            Click("Save");
            Assert.Equal("Answer in rhyme.", Plugin.CustomPrompt.Value);
            // Restore default followed by Save empties the stored value again.
            Click("Restore default");
            Click("Save");
            Assert.Equal("", Plugin.CustomPrompt.Value);

            Field(0, "Answer in rhyme.");
            Click("Save");
            Press(KeyCode.Escape);
            OpenTalk(Follower("Mirel"));
            Say("hello");
            Assert.Contains("Answer in rhyme.", LastRequest.Body);
            Assert.Contains("Personal instructions for this follower: Mirel speaks in riddles.", LastRequest.Body);
            // A custom shared prompt replaces the default instructions in the request; the first
            // 40 characters serve as a sample of that text.
            Assert.DoesNotContain(ConversationApi.DefaultInstructions("en").Substring(0, 40), LastRequest.Body);
        }

        /// <summary>Starts the plug-in as a new game start does, with no settings entries registered yet.</summary>
        private void RestartGame()
        {
            // Clears the registered menu entries first, so the new start registers them from
            // scratch.
            Menus.Reset();
            StartPlugin();
        }

        private static void Click(string text)
        {
            // The message names the missing label; two frames then let the window react to the
            // press.
            Assert.True(Gui.Click(text), "no button " + text);
            Frames.Step();
            Frames.Step();
        }

        private static void Field(int n, string text)
        {
            Gui.SetField(n, text);
            Frames.Step();
        }
    }
}
