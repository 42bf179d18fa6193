/*
 * Adds a follower conversation feature to the game as a BepInEx plugin. Awake binds and checks the
 * configuration entries, creates the shared services and the talk window, and installs Harmony
 * patches on native dialogue, pause, gift, notification, altar and prisoner code. It also builds
 * localized settings selectors through COTL_API and registers the talk command. Each frame, Update
 * and LateUpdate keep labels, the window, moods and requests current. Coroutines hold the talk
 * window back until native menus, the interaction wheel or a gift routine have finished. Static
 * patch methods reach plugin state through Instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using COTL_API.CustomFollowerCommand;
using COTL_API.CustomSettings;
using COTL_API.CustomSettings.Elements;
using HarmonyLib;
using Lamb.UI;
using Lamb.UI.AltarMenu;
using Lamb.UI.FollowerInteractionWheel;
using Lamb.UI.PrisonerMenu;
using MMTools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace FollowerTalk
{
    /// <summary>
    /// The hard dependency makes BepInEx load this plugin only when COTL_API is present, because
    /// Awake calls its settings and follower command managers directly.
    /// </summary>
    [BepInPlugin("garbero.cotl.followertalk", "Follower Talk", "0.5.5")]
    [BepInDependency("io.github.xhayper.COTL_API", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set first in Awake; the static Harmony patch methods below have no instance of their own
        /// and reach the logger, services and window through it.
        /// </summary>
        internal static Plugin Instance { get; private set; }
        /// <summary>
        /// The order of this array is the order of the provider selector, whose callback maps a
        /// selected index back into it. A saved Provider value that is not in this array is reset
        /// to OpenAi in Awake.
        /// </summary>
        internal static readonly string[] Providers = { OpenAi, Gemini, Claude, Grok, OpenCode, OpenClaw, Hermes, DeepSeek, Compatible };
        /// <summary>
        /// These display strings are also the values stored in the Provider config entry. Changing
        /// one makes any previously saved value fail the check in Awake and fall back to OpenAi.
        /// </summary>
        internal const string OpenAi = "OpenAI API", Gemini = "Gemini API", OpenCode = "OpenCode API", Compatible = "OpenAI-compatible", Claude = "Claude API", Grok = "Grok API", OpenClaw = "OpenClaw Gateway", Hermes = "Hermes Agent", DeepSeek = "DeepSeek API";
        /// <summary>
        /// Positions match ReplyLanguageNames: index 0 is auto, 1 is ru and 2 is en, so a selector
        /// index and a mode index are interchangeable.
        /// </summary>
        private static readonly string[] ReplyLanguageModes = { "auto", "ru", "en" };
        internal ConfigEntry<string> Provider { get; private set; }
        internal ConfigEntry<string> OpenAiModel { get; private set; }
        internal ConfigEntry<string> GeminiModel { get; private set; }
        internal ConfigEntry<string> OpenCodeModel { get; private set; }
        internal ConfigEntry<string> CompatibleModel { get; private set; }
        internal ConfigEntry<string> CompatibleEndpoint { get; private set; }
        internal ConfigEntry<string> ClaudeModel { get; private set; }
        internal ConfigEntry<string> GrokModel { get; private set; }
        internal ConfigEntry<string> OpenClawModel { get; private set; }
        internal ConfigEntry<string> HermesModel { get; private set; }
        internal ConfigEntry<string> DeepSeekModel { get; private set; }
        internal ConfigEntry<string> OpenClawEndpoint { get; private set; }
        internal ConfigEntry<string> HermesEndpoint { get; private set; }
        internal ConfigEntry<string> LanguageMode { get; private set; }
        internal ConfigEntry<string> UiLanguageMode { get; private set; }
        internal ConfigEntry<string> CustomPrompt { get; private set; }
        internal ConfigEntry<string> ConflictMode { get; private set; }
        /// <summary>
        /// Asks the localization manager for its current code and swallows any exception it throws.
        /// If there is no code, it falls back to the name of Unity's SystemLanguage value, such as
        /// "English", rather than a short code.
        /// </summary>
        internal string GameLanguageCode
        {
            get
            {
                try
                {
                    string code = I2.Loc.LocalizationManager.CurrentLanguageCode;
                    if (!string.IsNullOrEmpty(code)) return code;
                }
                catch (Exception) { }
                return Application.systemLanguage.ToString();
            }
        }
        /// <summary>
        /// Resolved on every read, so a change to the game language or to the interface setting
        /// takes effect at once without caching.
        /// </summary>
        internal string UiLanguage { get { return UiText.Resolve(UiLanguageMode.Value, GameLanguageCode); } }
        /// <summary>
        /// The fallback passed to TalkLanguage.Context is "ru" only when the interface resolves to
        /// "ru"; any other interface language falls back to "en".
        /// </summary>
        internal string ContextLanguage(string playerMessage) { return TalkLanguage.Context(LanguageMode.Value, playerMessage, UiLanguage == "ru" ? "ru" : "en"); }
        internal KeyStore Keys { get; private set; }
        internal FollowerRequests Requests { get; private set; }
        internal FollowerFaith Faith { get; private set; }
        internal FollowerMemory Memory { get; private set; }
        private COTL_API.CustomSettings.Elements.Toggle settingsToggle;
        private COTL_API.CustomSettings.Elements.HorizontalSelector providerSelector;
        private COTL_API.CustomSettings.Elements.HorizontalSelector openAiModelSelector, geminiModelSelector;
        private COTL_API.CustomSettings.Elements.HorizontalSelector replyLanguageSelector;
        private COTL_API.CustomSettings.Elements.HorizontalSelector uiLanguageSelector;
        private COTL_API.CustomSettings.Elements.HorizontalSelector conflictSelector;
        private TalkWindow window;
        private Harmony harmony;
        /// <summary>
        /// Holds the locale last applied to the settings labels, so RefreshSettingsLanguage
        /// rewrites them only when UiLanguage resolves to something different.
        /// </summary>
        private string settingsLocale = "";
        /// <summary>
        /// -1 means no gift is being watched. TrackGift sets it, and ClearGift resets it only when
        /// the id still belongs to the same follower.
        /// </summary>
        private int pendingGiftFollowerId = -1;

        /// <summary>
        /// Order matters here: config entries are bound and checked before the selectors are built,
        /// because the selectors use these values as array positions.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Provider = Config.Bind("Conversation", "Provider", OpenAi, "Selected conversation API.");
            OpenAiModel = Config.Bind("Conversation", "OpenAIModel", "gpt-5.6-luna", "OpenAI model ID.");
            GeminiModel = Config.Bind("Conversation", "GeminiModel", "gemini-3.8-flash", "Gemini model ID.");
            OpenCodeModel = Config.Bind("Conversation", "OpenCodeModel", "kimi-k3", "OpenCode Console model ID.");
            CompatibleModel = Config.Bind("Conversation", "CompatibleModel", "", "OpenAI-compatible model ID.");
            CompatibleEndpoint = Config.Bind("Conversation", "CompatibleEndpoint", "http://127.0.0.1:11434/v1", "OpenAI-compatible API base URL.");
            ClaudeModel = Config.Bind("Conversation", "ClaudeModel", "claude-sonnet-5-5", "Claude model ID.");
            GrokModel = Config.Bind("Conversation", "GrokModel", "grok-4.7", "Grok model ID.");
            OpenClawModel = Config.Bind("Conversation", "OpenClawModel", "openclaw/default", "OpenClaw agent ID.");
            HermesModel = Config.Bind("Conversation", "HermesModel", "hermes-agent", "Hermes model ID.");
            DeepSeekModel = Config.Bind("Conversation", "DeepSeekModel", "deepseek-flash", "DeepSeek model ID.");
            OpenClawEndpoint = Config.Bind("Conversation", "OpenClawEndpoint", "http://127.0.0.1:18789/v1", "OpenClaw Gateway API base URL.");
            HermesEndpoint = Config.Bind("Conversation", "HermesEndpoint", "http://127.0.0.1:8642/v1", "Hermes Agent API base URL.");
            LanguageMode = Config.Bind("Conversation", "Language", "auto", "Reply language: auto, ru, or en.");
            UiLanguageMode = Config.Bind("Conversation", "InterfaceLanguage", "game", "Interface language: game or a supported language code.");
            CustomPrompt = Config.Bind("Conversation", "CustomPrompt", "", "Optional custom follower instructions. Empty uses the built-in prompt.");
            ConflictMode = Config.Bind("Conversation", "ConflictMode", "off", "Off, feelings only, or allow seriously hurt followers to become dissenters and leave.");
            // Saved values that fail these checks are reset before anything reads them, and the
            // reset value is written back to the config entry.
            if (Array.IndexOf(Providers, Provider.Value) < 0) Provider.Value = OpenAi;
            if (!TalkLanguage.IsValid(LanguageMode.Value)) LanguageMode.Value = "auto";
            if (!UiText.IsValidMode(UiLanguageMode.Value)) UiLanguageMode.Value = "game";
            if (!FollowerConflictRules.IsValidMode(ConflictMode.Value)) ConflictMode.Value = "off";
            // The services are created before the window and before any patch or Update can run,
            // so later code can read them without null checks.
            Keys = new KeyStore();
            Requests = new FollowerRequests();
            Faith = new FollowerFaith();
            Memory = new FollowerMemory();
            window = new TalkWindow(this);
            // A dedicated Harmony id lets OnDestroy remove exactly these patches with
            // UnpatchAll(harmony.Id) and leave other mods' patches alone.
            harmony = new Harmony("garbero.cotl.followertalk.dialogue");
            // Harmony prefixes can skip the original method by returning false, and postfixes run
            // after it. These two hooks route the native conversation box's advance and text
            // updates through NativeDialogue.
            harmony.Patch(AccessTools.Method(typeof(MMConversation), "HandleNextClicked"), prefix: new HarmonyMethod(typeof(NativeDialogue), "AllowAdvance"));
            harmony.Patch(AccessTools.Method(typeof(MMConversation), "UpdateText"), postfix: new HarmonyMethod(typeof(NativeDialogue), "RestoreText"));
            harmony.Patch(AccessTools.Method(typeof(Lamb.UI.UIManager), "ShowPauseMenu"), prefix: new HarmonyMethod(typeof(NativeDialogue), "AllowPauseMenu"));
            harmony.Patch(AccessTools.Method(typeof(Interaction_BackToWork), "OnInteract"), prefix: new HarmonyMethod(typeof(NativeDialogue), "AllowBackToWork"));
            // The postfix receives the iterator that GiveItemRoutine returned and may replace it
            // through ref __result (see WrapGiftRoutine).
            harmony.Patch(AccessTools.Method(typeof(interaction_FollowerInteraction), "GiveItemRoutine"), postfix: new HarmonyMethod(typeof(Plugin), "WrapGiftRoutine"));
            // DeclaredMethod matches the exact parameter list and returns null on a mismatch,
            // which gives a warning instead of a crash. The catch keeps loading when patching
            // itself throws.
            try
            {
                MethodInfo faithNotification = AccessTools.DeclaredMethod(typeof(NotificationFaith), "Configure", new[] { typeof(string), typeof(float), typeof(FollowerInfo), typeof(bool), typeof(NotificationBase.Flair), typeof(bool), typeof(string[]) });
                // A finalizer runs even when Configure throws, and returning null from it
                // suppresses the exception.
                if (faithNotification != null) harmony.Patch(faithNotification, finalizer: new HarmonyMethod(typeof(Plugin), "RecoverFaithNotification"));
                else Logger.LogWarning("Faith notification patch unavailable; continuing without it.");
            }
            catch (Exception ex) { Logger.LogWarning("Faith notification patch failed; continuing without it: " + ex); }
            try
            {
                MethodInfo relationshipNotification = AccessTools.DeclaredMethod(typeof(NotificationRelationship), "Configure", new[] { typeof(NotificationCentre.NotificationType), typeof(FollowerInfo), typeof(FollowerInfo), typeof(NotificationFollower.Animation), typeof(NotificationFollower.Animation), typeof(NotificationBase.Flair) });
                // The prefix receives both follower infos by ref, so it can swap in copies with
                // usable portraits or cancel the notification.
                if (relationshipNotification != null) harmony.Patch(relationshipNotification, prefix: new HarmonyMethod(typeof(Plugin), "GuardRelationshipNotification"));
                else Logger.LogWarning("Relationship notification patch unavailable; continuing without it.");
            }
            catch (Exception ex) { Logger.LogWarning("Relationship notification patch failed; continuing without it: " + ex); }
            // The altar and prisoner menus get postfix hooks when they start, enable, show or
            // hide; LateUpdate later relabels whichever of them is active.
            harmony.Patch(AccessTools.Method(typeof(UIAltarMenuController), "Start"), postfix: new HarmonyMethod(typeof(AltarAnnouncementMenu), "Install"));
            harmony.Patch(AccessTools.Method(typeof(UIAltarMenuController), "OnEnable"), postfix: new HarmonyMethod(typeof(AltarAnnouncementMenu), "Refresh"));
            harmony.Patch(AccessTools.Method(typeof(UIPrisonerMenuController), "OnShowStarted"), postfix: new HarmonyMethod(typeof(PrisonTalkMenu), "Install"));
            harmony.Patch(AccessTools.Method(typeof(UIPrisonerMenuController), "OnHideCompleted"), postfix: new HarmonyMethod(typeof(PrisonTalkMenu), "Remove"));
            // Each callback checks the index before writing to config, so an out-of-range selector
            // index leaves the saved value unchanged.
            providerSelector = CustomSettingsManager.AddHorizontalSelector(
                "Conversations", "Provider", Provider.Value, Providers,
                (int index) => { if (index >= 0 && index < Providers.Length) Provider.Value = Providers[index]; }
            );
            // Options are computed again inside the callback, so the index maps onto the same list
            // the selector shows as long as RefreshModelSelector has kept both in step.
            openAiModelSelector = CustomSettingsManager.AddHorizontalSelector(
                "Conversations", "OpenAI model", OpenAiModel.Value, ModelChoices(OpenAi),
                (int index) => { string[] options = ModelChoices(OpenAi); if (index >= 0 && index < options.Length) OpenAiModel.Value = options[index]; }
            );
            geminiModelSelector = CustomSettingsManager.AddHorizontalSelector(
                "Conversations", "Gemini model", GeminiModel.Value, ModelChoices(Gemini),
                (int index) => { string[] options = ModelChoices(Gemini); if (index >= 0 && index < options.Length) GeminiModel.Value = options[index]; }
            );
            // Array.IndexOf is used directly as an index here. A config value missing from
            // ReplyLanguageModes would give -1 and throw IndexOutOfRangeException during Awake;
            // the same holds for the two selectors below.
            replyLanguageSelector = CustomSettingsManager.AddHorizontalSelector(
                "Conversations", "Reply language", ReplyLanguageNames()[Array.IndexOf(ReplyLanguageModes, LanguageMode.Value)],
                ReplyLanguageNames(), (index) => { if (index >= 0 && index < ReplyLanguageModes.Length) LanguageMode.Value = ReplyLanguageModes[index]; }
            );
            uiLanguageSelector = CustomSettingsManager.AddHorizontalSelector(
                "Conversations", "Interface language", UiLanguageNames()[Array.IndexOf(UiText.Languages, UiLanguageMode.Value)],
                UiLanguageNames(), (index) => { if (index >= 0 && index < UiText.Languages.Length) { UiLanguageMode.Value = UiText.Languages[index]; RefreshSettingsLanguage(); } }
            );
            conflictSelector = CustomSettingsManager.AddHorizontalSelector(
                "Conversations", "Follower conflict", ConflictModeNames()[Array.IndexOf(FollowerConflictRules.Modes, ConflictMode.Value)], ConflictModeNames(),
                (index) => { if (index >= 0 && index < FollowerConflictRules.Modes.Length) ConflictMode.Value = FollowerConflictRules.Modes[index]; }
            );
            // The toggle works like a button: switching it on sets it back to false and opens the
            // settings window, and the early return ignores the off state.
            settingsToggle = CustomSettingsManager.AddToggle("Conversations", "Settings", false, (bool enabled) => { if (!enabled) return; if (settingsToggle != null) settingsToggle.Value = false; window.OpenSettings(); });
            // Applies labels in the resolved locale at startup, before the first Update.
            RefreshSettingsLanguage();
            CustomFollowerCommandManager.Add(new TalkCommand());
            Logger.LogInfo("Follower conversation command registered.");
        }

        /// <summary>
        /// RefreshSettingsLanguage returns at once while the locale is unchanged, so calling it
        /// every frame costs a string comparison.
        /// </summary>
        private void Update()
        {
            RefreshSettingsLanguage();
            window.HandleUpdate();
            FollowerEmotion.UpdateDayMoods(Memory);
            Requests.Update();
        }

        /// <summary>
        /// LateUpdate runs after every Update call in the frame, and these calls relabel native
        /// settings and the active altar or prisoner menu in the interface language.
        /// </summary>
        private void LateUpdate()
        {
            NativeSettingsLabels.Refresh(UiLanguage);
            AltarAnnouncementMenu.RefreshActive(UiLanguage);
            PrisonTalkMenu.RefreshActive(UiLanguage);
        }
        internal void OpenAnnouncement(UIAltarMenuController menu) { window.OpenAnnouncement(menu); }
        /// <summary>
        /// Passing the routine through RunConversation lets it outlive the prisoner menu, which is
        /// still open when this is called.
        /// </summary>
        internal void OpenPrisonTalk(int followerId, UIPrisonerMenuController menu) { RunConversation(OpenPrisonTalkAfterMenu(followerId, menu)); }
        /// <summary>
        /// Waits up to 4 seconds of real time for the menu object to be destroyed; Unity's
        /// overloaded null check turns true once it is. For example, a menu closed after 1.2
        /// seconds proceeds, and one still open at 4 seconds ends the routine without opening
        /// anything.
        /// </summary>
        private IEnumerator OpenPrisonTalkAfterMenu(int followerId, UIPrisonerMenuController menu)
        {
            float deadline = Time.unscaledTime + 4f;
            while (menu != null && Time.unscaledTime < deadline) yield return null;
            if (menu != null) yield break;
            // The native conversation state is ended first; the talk window then opens with no
            // held interaction and no activity.
            GameManager.GetInstance().OnConversationEnd(true, true);
            Follower follower = FollowerManager.FindFollowerByID(followerId);
            if (follower != null && follower.Brain != null) window.OpenTalk(follower, null, null);
        }

        /// <summary>
        /// Options are rebuilt in the new locale and the current choice is found again by its
        /// position in the mode arrays. That keeps the same setting selected even though its label
        /// text changes.
        /// </summary>
        internal void RefreshSettingsLanguage()
        {
            string locale = UiLanguage;
            if (settingsLocale == locale) return;
            settingsLocale = locale;
            string category = UiText.Get(locale, "settings.category");
            if (providerSelector != null) { providerSelector.Category = category; providerSelector.Text = UiText.Get(locale, "provider"); }
            if (openAiModelSelector != null) { openAiModelSelector.Category = category; openAiModelSelector.Text = UiText.Get(locale, "model") + " - OpenAI"; }
            if (geminiModelSelector != null) { geminiModelSelector.Category = category; geminiModelSelector.Text = UiText.Get(locale, "model") + " - Gemini"; }
            // Example: LanguageMode "en" is at index 2 in ReplyLanguageModes, so the selector
            // shows Options[2], "English".
            if (replyLanguageSelector != null) { replyLanguageSelector.Category = category; replyLanguageSelector.Text = UiText.Get(locale, "reply.language"); replyLanguageSelector.Options = ReplyLanguageNames(); replyLanguageSelector.Value = replyLanguageSelector.Options[Array.IndexOf(ReplyLanguageModes, LanguageMode.Value)]; }
            if (uiLanguageSelector != null) { uiLanguageSelector.Category = category; uiLanguageSelector.Text = UiText.Get(locale, "ui.language"); uiLanguageSelector.Options = UiLanguageNames(); uiLanguageSelector.Value = uiLanguageSelector.Options[Array.IndexOf(UiText.Languages, UiLanguageMode.Value)]; }
            if (conflictSelector != null) { conflictSelector.Category = category; conflictSelector.Text = UiText.Get(locale, "conflict.mode"); conflictSelector.Options = ConflictModeNames(); conflictSelector.Value = conflictSelector.Options[Array.IndexOf(FollowerConflictRules.Modes, ConflictMode.Value)]; }
            if (settingsToggle != null) { settingsToggle.Category = category; settingsToggle.Text = UiText.Get(locale, "settings.open"); }
        }

        /// <summary>
        /// Only the auto entry is localized; the two language names are always shown in their own
        /// language.
        /// </summary>
        private string[] ReplyLanguageNames() { return new[] { UiText.Get(UiLanguage, "auto"), "Русский", "English" }; }
        private string[] ConflictModeNames() { return new[] { UiText.Get(UiLanguage, "conflict.off"), UiText.Get(UiLanguage, "conflict.feelings"), UiText.Get(UiLanguage, "conflict.leave") }; }
        /// <summary>
        /// The shared UiText.LanguageNames array is cloned so that relabelling slot 0 with the
        /// localized game-language text does not change it for other readers.
        /// </summary>
        private string[] UiLanguageNames() { string[] names = (string[])UiText.LanguageNames.Clone(); names[0] = UiText.Get(UiLanguage, "game.language"); return names; }

        /// <summary>
        /// Providers with a fixed model get a one-element list holding the configured model. OpenAI
        /// and every other unmatched name, including Gemini, get two presets. A custom current
        /// model is appended, so "my-model" for OpenAI gives {"gpt-5.6-luna", "gpt-6-luna",
        /// "my-model"}.
        /// </summary>
        private string[] ModelChoices(string provider)
        {
            if (provider == Claude) return new[] { ClaudeModel.Value };
            if (provider == Grok) return new[] { GrokModel.Value };
            if (provider == OpenClaw) return new[] { OpenClawModel.Value };
            if (provider == Hermes) return new[] { HermesModel.Value };
            if (provider == DeepSeek) return new[] { DeepSeekModel.Value };
            if (provider == OpenCode) return new[] { OpenCodeModel.Value };
            if (provider == Compatible) return new[] { CompatibleModel.Value };
            string[] choices = provider == OpenAi ? new[] { "gpt-5.6-luna", "gpt-6-luna" } : new[] { "gemini-3.8-flash", "gemini-3.6-flash" };
            string current = provider == OpenAi ? OpenAiModel.Value : GeminiModel.Value;
            return Array.IndexOf(choices, current) < 0 ? new[] { choices[0], choices[1], current } : choices;
        }

        /// <summary>
        /// Rebuilds both option lists before setting Value, so a newly configured custom model is
        /// already among the options when it is selected.
        /// </summary>
        internal void RefreshModelSelector()
        {
            if (openAiModelSelector != null) { openAiModelSelector.Options = ModelChoices(OpenAi); openAiModelSelector.Value = OpenAiModel.Value; }
            if (geminiModelSelector != null) { geminiModelSelector.Options = ModelChoices(Gemini); geminiModelSelector.Value = GeminiModel.Value; }
        }
        private void OnGUI() { window.Draw(); }
        /// <summary>
        /// The null-conditional calls cover a destroy that happens before Awake created the window
        /// or the Harmony instance.
        /// </summary>
        private void OnDestroy() { window?.Shutdown(); harmony?.UnpatchAll(harmony.Id); }
        internal void OpenTalk(Follower follower, interaction_FollowerInteraction heldInteraction, FollowerActivity activity) { StartCoroutine(OpenTalkAfterWheel(follower, heldInteraction, activity)); }
        /// <summary>
        /// Waiting one frame lets the interaction wheel finish closing first. If the follower is
        /// gone, the held interaction is released and the simulation is unpaused rather than left
        /// as it was.
        /// </summary>
        private IEnumerator OpenTalkAfterWheel(Follower follower, interaction_FollowerInteraction heldInteraction, FollowerActivity activity)
        {
            yield return null;
            if (follower != null && follower.Brain != null) window.OpenTalk(follower, heldInteraction, activity);
            else if (heldInteraction != null) { try { TalkCommand.ReleaseFollower(heldInteraction); } catch (Exception ex) { Logger.LogWarning("Follower release failed: " + ex); } SimulationManager.UnPause(); }
        }
        /// <summary>
        /// Lets classes that are not MonoBehaviours run coroutines on this plugin's lifetime.
        /// </summary>
        internal void RunConversation(IEnumerator routine) { StartCoroutine(routine); }
        internal void ResumeAfterTithe(Follower follower) { StartCoroutine(AfterNativeAction(() => window.ResumeAfterTithe(follower))); }

        /// <summary>
        /// Real-time waits keep counting while the game's time scale is zero. After 0.25 seconds it
        /// polls up to 40 times at 0.1 seconds (about 4 more seconds), hiding the wheel whenever it
        /// is open. It resumes one frame after both the wheel and the current conversation are
        /// gone; otherwise it only logs a warning and resume never runs.
        /// </summary>
        private IEnumerator AfterNativeAction(Action resume)
        {
            yield return new WaitForSecondsRealtime(0.25f);
            for (int attempt = 0; attempt < 40; attempt++)
            {
                UIFollowerInteractionWheelOverlayController wheel = Lamb.UI.UIManager.GetActiveMenu<UIFollowerInteractionWheelOverlayController>();
                if (wheel != null) wheel.Hide(false);
                if (wheel == null && MMConversation.CURRENT_CONVERSATION == null) { yield return null; resume(); yield break; }
                yield return new WaitForSecondsRealtime(0.1f);
            }
            Logger.LogWarning("Native interaction remained open; conversation was not overlaid.");
        }
        internal void SaveConfiguration() { Config.Save(); }
        /// <summary>
        /// These logging helpers let other classes write through this plugin's BepInEx logger with
        /// a consistent message format.
        /// </summary>
        internal void LogAction(string action, bool available, bool queued) { Logger.LogInfo("Conversation action: " + action + "; available=" + available + "; queued=" + queued); }
        internal void LogReleaseError(Exception error) { Logger.LogWarning("Follower release failed: " + error); }
        internal void LogRequestError(Exception error) { Logger.LogWarning("Follower request state failed: " + error); }
        internal void LogRequestReward(string follower, string request) { Logger.LogInfo("Follower gained loyalty for verified request: " + follower + " " + request); }
        internal void LogActionError(string action, Exception error) { Logger.LogWarning("Conversation action failed: " + action + " " + error); }
        internal void LogMouthSync(int visibleLetters, int starts, bool typewriter) { Logger.LogInfo("Mouth sync: visible_letters=" + visibleLetters + "; animation_starts=" + starts + "; typewriter=" + typewriter); }
        internal void LogMouthSetup(int allTimelines, int selectedTimelines) { Logger.LogInfo("Mouth timeline selection: total=" + allTimelines + "; selected=" + selectedTimelines); }
        internal void LogMouthClosed(int slotCount) { Logger.LogInfo("Mouth closed hold: slots=" + slotCount); }
        internal void LogEmotion(string emotion, string face) { Logger.LogInfo("Conversation emotion: " + emotion + " -> " + face); }
        internal void LogFaith(string follower, float before, float after) { Logger.LogInfo("Personal faith: " + follower + " " + before + " -> " + after); }

        /// <summary>
        /// Handles only a NullReferenceException thrown from ConfigureFollowerSkin for a non-null
        /// follower. It retries Configure with no follower, so the notification appears without a
        /// portrait. If the retry throws too, this finalizer sees a null follower and passes that
        /// exception on, and the original exception is returned.
        /// </summary>
        private static Exception RecoverFaithNotification(Exception __exception, NotificationFaith __instance, string locKey, float faithDelta, FollowerInfo followerInfo, bool includeName, NotificationBase.Flair flair, bool showAdditionSubtractionSymbols, string[] args)
        {
            if (!(__exception is NullReferenceException) || __exception.StackTrace?.Contains("SpineExtensions.ConfigureFollowerSkin") != true || followerInfo == null) return __exception;
            try { __instance.Configure(locKey, faithDelta, null, includeName, flair, showAdditionSubtractionSymbols, args); Instance.Logger.LogWarning("Faith notification portrait unavailable; displayed without portrait."); return null; }
            catch (Exception ex) { Instance.Logger.LogWarning("Faith notification fallback failed: " + ex); return __exception; }
        }

        /// <summary>
        /// Returning true lets the original notification run; false skips it. Without worshipper
        /// data, the arguments pass through unchanged. When a usable portrait exists for both
        /// followers, the ref arguments are replaced with it, and any exception cancels the
        /// notification.
        /// </summary>
        private static bool GuardRelationshipNotification(ref FollowerInfo followerInfoA, ref FollowerInfo followerInfoB)
        {
            try
            {
                WorshipperData worshippers = WorshipperData.Instance;
                if (worshippers == null) return true;
                FollowerInfo safeA = NotificationSkinCopy(followerInfoA, worshippers);
                FollowerInfo safeB = NotificationSkinCopy(followerInfoB, worshippers);
                if (safeA == null || safeB == null) { Instance.Logger.LogWarning("Relationship notification skipped: no valid portrait available."); return false; }
                followerInfoA = safeA; followerInfoB = safeB;
            }
            catch (Exception ex) { Instance.Logger.LogWarning("Relationship notification portrait check failed: " + ex); return false; }
            return true;
        }

        /// <summary>
        /// Returns the info itself when its skin resolves, otherwise a copy with the first usable
        /// character skin, or null when no character qualifies.
        /// </summary>
        private static FollowerInfo NotificationSkinCopy(FollowerInfo info, WorshipperData data)
        {
            if (info == null) return null;
            WorshipperData.SkinAndData current = string.IsNullOrEmpty(info.SkinName) ? null : data.GetColourData(info.SkinName);
            // Variation and colour are clamped to the last entry before the check, so a
            // SkinVariation of 5 with three skins checks Skin[2].
            if (current != null && info.Traits != null && info.SkinVariation >= 0 && info.SkinColour >= 0 && current.Skin != null && current.Skin.Count > 0 && current.SlotAndColours != null && current.SlotAndColours.Count > 0 && !string.IsNullOrEmpty(current.Skin[Math.Min(info.SkinVariation, current.Skin.Count - 1)]?.Skin) && current.SlotAndColours[Math.Min(info.SkinColour, current.SlotAndColours.Count - 1)] != null) return info;
            foreach (WorshipperData.SkinAndData candidate in data.Characters)
            {
                if (candidate?.Skin == null || candidate.Skin.Count == 0 || string.IsNullOrEmpty(candidate.Skin[0]?.Skin)) continue;
                if (candidate.SlotAndColours == null || candidate.SlotAndColours.Count == 0 || candidate.SlotAndColours[0] == null) continue;
                // MemberwiseClone is protected, so it is called through reflection. The shallow
                // copy leaves the game's own FollowerInfo untouched, though reference fields such
                // as Traits stay shared with it.
                FollowerInfo fallback = (FollowerInfo)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(info, null);
                // The copy uses the first variation and colour, which the loop has just checked,
                // and gets an empty trait list when it had none.
                fallback.SkinName = candidate.Skin[0].Skin; fallback.SkinVariation = 0; fallback.SkinColour = 0; if (fallback.Traits == null) fallback.Traits = new List<FollowerTrait.TraitType>();
                Instance.Logger.LogWarning("Relationship notification used a fallback portrait for follower " + info.ID + ".");
                return fallback;
            }
            Instance.Logger.LogWarning("Relationship notification has no valid fallback portrait for follower " + info.ID + ".");
            return null;
        }

        internal void LogGiftSelection(string selection) { Logger.LogInfo("Gift menu selection: " + selection); }
        internal void LogMemoryError(Exception error) { Logger.LogWarning("Follower memory failed: " + error); }
        internal void LogApiFailure(string provider, string model, long status, string detail, string transportError)
        {
            Logger.LogWarning("Conversation API failed: provider=" + provider + "; model=" + model + "; status=" + status + "; detail=" + detail + "; transport=" + transportError);
        }
        internal void LogResponseParseFailure(string provider, string model, string reason, string finishReason, int envelopeLength, int textLength)
        {
            Logger.LogWarning("Conversation response unreadable: provider=" + provider + "; model=" + model + "; reason=" + reason + "; finish=" + finishReason + "; envelope_chars=" + envelopeLength + "; text_chars=" + textLength);
        }
        internal void LogAnnouncement(string message) { Logger.LogInfo("Cult announcement saved (" + message.Length + " characters)."); }
        /// <summary>
        /// Must run before the game calls GiveItemRoutine, because the postfix wraps the routine
        /// only when this id matches.
        /// </summary>
        internal void TrackGift(Follower follower) { pendingGiftFollowerId = follower.Brain.Info.ID; }
        internal void ClearGift(Follower follower) { if (pendingGiftFollowerId == follower.Brain.Info.ID) pendingGiftFollowerId = -1; }
        /// <summary>
        /// Quantity is read when the routine is created; a C# iterator's body does not start until
        /// it is first advanced, so this is the count before the gift.
        /// </summary>
        private static void WrapGiftRoutine(interaction_FollowerInteraction __instance, InventoryItem.ITEM_TYPE itemToGive, ref IEnumerator __result)
        {
            Follower follower = __instance.follower;
            if (follower == null || Instance.pendingGiftFollowerId != follower.Brain.Info.ID) return;
            int before = Inventory.GetItemQuantity(itemToGive);
            __result = Instance.FinishGift(__result, follower, itemToGive, before);
        }
        /// <summary>
        /// Yielding the inner routine makes Unity run it to completion first. If the item count did
        /// not drop, no gift was given and no faith changes. Example: 5 before and 4 after passes 3
        /// to Faith.Change, then the window reacts once native UI has closed.
        /// </summary>
        private IEnumerator FinishGift(IEnumerator routine, Follower follower, InventoryItem.ITEM_TYPE item, int before)
        {
            yield return routine;
            ClearGift(follower);
            if (follower == null || follower.Brain == null || Inventory.GetItemQuantity(item) >= before) yield break;
            Faith.Change(follower, 3);
            string giftName = InventoryItem.LocalizedName(item);
            yield return AfterNativeAction(() => window.ReactToGift(follower, giftName));
        }
        /// <summary>
        /// Writes the config value and moves the selector to the same value, so the settings
        /// display matches changes made elsewhere.
        /// </summary>
        internal void SetProvider(string value) { Provider.Value = value; if (providerSelector != null) providerSelector.Value = value; }
    }
}
