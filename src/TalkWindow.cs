/*
 * Runs the in-game follower conversation, the altar announcement flow and an IMGUI settings panel,
 * and makes them mutually exclusive through the talkOpen, settingsOpen and announcementOpen flags.
 * A player message goes from the native dialogue into SendMessage, which builds context and calls
 * ConversationApi.Generate. The reply flows through AddReply and ApplyConflict into memory, faith,
 * requests and the dialogue box, and CloseTalk later carries out any chosen action or departure.
 * The session counter is bumped whenever talk or an announcement opens or closes, so callbacks
 * captured earlier ignore late results. Settings edits stay in staged dictionaries until
 * SaveSettings validates them and writes them to the plugin configuration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Febucci.UI.Core;
using Lamb.UI.AltarMenu;
using MMTools;
using UnityEngine;
using UnityEngine.EventSystems;
using src.UINavigator;
using I2.Loc;
using TMPro;

namespace FollowerTalk
{
    /// <summary>
    /// Owned by the plugin, which is expected to call HandleUpdate every frame and Draw from its
    /// GUI pass. Only one of talk, settings or announcement can be opened at a time, because each
    /// open method returns early, or the F8 handler refuses, while another is active.
    /// </summary>
    internal sealed class TalkWindow
    {
        private readonly Plugin plugin;
        private readonly NativeDialogue native;
        private Follower selectedFollower;
        /// <summary>
        /// Activity snapshot taken when talk opens and reused for every context capture in this
        /// conversation, so later messages describe the state at opening time.
        /// </summary>
        private FollowerActivity observedActivity;
        /// <summary>
        /// Interaction handed to OpenTalk; CloseTalk releases it and passes it to the action
        /// executor. It is null when talk was opened by ResumeAfterTithe or ReactToGift.
        /// </summary>
        private interaction_FollowerInteraction heldInteraction;
        /// <summary>
        /// Action chosen by the model for the latest reply. It is only executed in CloseTalk, after
        /// the follower has been released.
        /// </summary>
        private string pendingAction;
        /// <summary>
        /// Set by ApplyConflict when the follower is allowed to leave; CloseTalk then turns the
        /// follower into a dissenter unless they are imprisoned.
        /// </summary>
        private bool pendingDeparture;
        private bool talkOpen;
        private bool settingsOpen;
        private bool announcementOpen;
        private bool announcementInputStarted;
        private float announcementInputTime;
        private UIAltarMenuController announcementMenu;
        private Coroutine announcementRoutine;
        private bool revealKey;
        /// <summary>
        /// True while a generation request is in flight. SendMessage ignores new input until a
        /// callback from the same session clears it.
        /// </summary>
        private bool waiting;
        /// <summary>
        /// Time scale captured when settings open and restored by CloseSettings, because opening
        /// settings sets it to 0.
        /// </summary>
        private float previousTimeScale;
        private BaseInputModule gameInputModule;
        private bool previousGameInputEnabled;
        private UINavigatorNew gameNavigator;
        private bool previousNavigationLock;
        /// <summary>
        /// Asks DrawConnection to focus the API key field on the next repaint after settings open.
        /// </summary>
        private bool pendingFocus;
        private string status = "";
        /// <summary>
        /// Per-provider drafts of keys, models and endpoints, keyed by provider name. They are
        /// filled for every provider on open and cleared on close, so switching providers keeps
        /// unsaved edits.
        /// </summary>
        private readonly Dictionary<string, string> stagedKeys = new Dictionary<string, string>();
        private readonly Dictionary<string, string> stagedModels = new Dictionary<string, string>();
        private readonly Dictionary<string, string> stagedEndpoints = new Dictionary<string, string>();
        private string editedKey = "";
        private string editedModel = "";
        private string editedEndpoint = "";
        private string editedPrompt = "";
        private string selectedProvider = "OpenAI API";
        /// <summary>
        /// Personal prompt drafts keyed by follower ID; each entry is written to memory by
        /// SaveSettings.
        /// </summary>
        private readonly Dictionary<int, string> stagedPersonalPrompts = new Dictionary<int, string>();
        /// <summary>
        /// Generation counter for talk and announcement sessions. An async callback compares the
        /// value it captured with the current one and does nothing once they differ.
        /// </summary>
        private int session;
        /// <summary>
        /// Separate counter for the settings panel, so the delayed input block can tell whether the
        /// panel it was started for is still open.
        /// </summary>
        private int settingsSession;
        private int settingsTab;
        private Vector2 promptScroll;
        private Vector2 followerScroll;
        private int selectedPromptFollowerId;
        private Texture2D dimTexture;
        private Texture2D panelTexture;
        private GUIStyle panelStyle;
        private GUIStyle fieldStyle;
        private GUIStyle editorStyle;
        private GUIStyle buttonStyle;
        private GUIStyle tabStyle;
        private GUIStyle selectedStyle;
        private GUIStyle titleStyle;
        private GUIStyle labelStyle;
        private GUIStyle hintStyle;
        /// <summary>
        /// Language used by every settings panel string, read live from the plugin so a language
        /// change shows up on the next draw.
        /// </summary>
        private string SettingsLanguage { get { return plugin.UiLanguage; } }

        public TalkWindow(Plugin plugin)
        {
            this.plugin = plugin;
            this.native = new NativeDialogue(plugin);
        }

        /// <summary>
        /// Only these three providers take a user-editable URL; every other provider has no
        /// endpoint draft at all.
        /// </summary>
        private static bool NeedsEndpoint(string provider)
        {
            return provider == "OpenAI-compatible" || provider == "OpenClaw Gateway" || provider == "Hermes Agent";
        }

        /// <summary>
        /// Falls back to the OpenAI-compatible endpoint for any provider that is not one of the two
        /// gateways, including providers that need no endpoint.
        /// </summary>
        private string EndpointFor(string provider)
        {
            if (provider == "OpenClaw Gateway") return plugin.OpenClawEndpoint.Value;
            if (provider == "Hermes Agent") return plugin.HermesEndpoint.Value;
            return plugin.CompatibleEndpoint.Value;
        }

        /// <summary>
        /// Maps a provider name to its configured model value; an unrecognised name, like "OpenAI
        /// API", falls through to the OpenAI model.
        /// </summary>
        private string ModelFor(string provider)
        {
            if (provider == "Gemini API") return plugin.GeminiModel.Value;
            if (provider == "Claude API") return plugin.ClaudeModel.Value;
            if (provider == "Grok API") return plugin.GrokModel.Value;
            if (provider == "OpenCode API") return plugin.OpenCodeModel.Value;
            if (provider == "OpenClaw Gateway") return plugin.OpenClawModel.Value;
            if (provider == "Hermes Agent") return plugin.HermesModel.Value;
            if (provider == "DeepSeek API") return plugin.DeepSeekModel.Value;
            if (provider == "OpenAI-compatible") return plugin.CompatibleModel.Value;
            return plugin.OpenAiModel.Value;
        }

        /// <summary>
        /// Saves the current field values into the drafts for the outgoing provider before loading
        /// the drafts of the incoming one. Skipping that first step would lose edits when cycling
        /// providers. Keys and models are read by indexer, so the incoming provider must already be
        /// staged, which OpenSettings does for all of Plugin.Providers.
        /// </summary>
        private void SelectProvider(string provider)
        {
            stagedKeys[selectedProvider] = editedKey.Trim();
            stagedModels[selectedProvider] = editedModel.Trim();
            if (NeedsEndpoint(selectedProvider)) stagedEndpoints[selectedProvider] = editedEndpoint;
            selectedProvider = provider;
            editedKey = stagedKeys[provider];
            editedModel = stagedModels[provider];
            string staged;
            // Endpoint drafts exist only for the three endpoint providers; any other provider
            // shows the configured compatible endpoint, which is not drawn because NeedsEndpoint
            // is false.
            editedEndpoint = stagedEndpoints.TryGetValue(provider, out staged) ? staged : EndpointFor(provider);
            revealKey = false;
            // Clearing focus drops the text field's internal edit buffer so the new provider's
            // values show up at once.
            GUI.FocusControl("");
        }

        /// <summary>
        /// Reopening while talk is already open first closes the old conversation fully, including
        /// release, pending action and unpause, before the new follower is taken.
        /// </summary>
        public void OpenTalk(Follower follower, interaction_FollowerInteraction interaction, FollowerActivity? activity = null)
        {
            if (talkOpen) CloseTalk();
            selectedFollower = follower;
            // A caller-supplied activity wins; otherwise the current activity is snapshotted from
            // the follower and interaction.
            observedActivity = activity ?? FollowerContext.Snapshot(follower, interaction);
            heldInteraction = interaction;
            pendingAction = null;
            pendingDeparture = false;
            talkOpen = true;
            session++;
            status = "";
            // If the native dialogue cannot open, CloseTalk rolls the state back and releases the
            // interaction before the exception is rethrown.
            try { native.Open(follower, SendMessage, OnNativeClosed); }
            catch { CloseTalk(); throw; }
        }

        /// <summary>
        /// Refused while talk or an announcement is open. Every provider's key and model is copied
        /// into drafts so the panel can switch providers without touching configuration.
        /// </summary>
        public void OpenSettings()
        {
            if (settingsOpen || talkOpen || announcementOpen) return;
            previousTimeScale = Time.timeScale;
            settingsOpen = true;
            // The incremented session is handed to the coroutine so a close or reopen before it
            // runs cancels the input block.
            int openSession = ++settingsSession;
            native.SetSettingsVisible(true);
            selectedProvider = plugin.Provider.Value;
            foreach (string provider in Plugin.Providers)
            {
                stagedKeys[provider] = plugin.Keys.Get(provider);
                stagedModels[provider] = ModelFor(provider);
            }
            stagedEndpoints.Clear();
            string[] endpointProviders = { "OpenAI-compatible", "OpenClaw Gateway", "Hermes Agent" };
            foreach (string provider in endpointProviders) stagedEndpoints[provider] = EndpointFor(provider);
            editedKey = stagedKeys[selectedProvider];
            editedModel = stagedModels[selectedProvider];
            editedEndpoint = EndpointFor(selectedProvider);
            // An empty custom prompt means the default instructions, which are shown filled in so
            // the user edits real text. SaveSettings turns an unchanged default back into an empty
            // value.
            editedPrompt = string.IsNullOrWhiteSpace(plugin.CustomPrompt.Value) ? ConversationApi.DefaultInstructions(plugin.ContextLanguage("")) : plugin.CustomPrompt.Value;
            // Falls back to 0 when no follower is selected; the followers tab then shows a hint
            // until one is picked.
            selectedPromptFollowerId = selectedFollower?.Brain.Info.ID ?? 0;
            stagedPersonalPrompts.Clear();
            settingsTab = 0;
            promptScroll = Vector2.zero;
            followerScroll = Vector2.zero;
            revealKey = false;
            status = "";
            pendingFocus = true;
            if (!talkOpen) Time.timeScale = 0f;
            // The game's input module and navigator are disabled from a coroutine rather than
            // here; see BlockGameMenuInputAfterFrame.
            plugin.RunConversation(BlockGameMenuInputAfterFrame(openSession));
        }

        /// <summary>
        /// Waits one frame, then disables the event system's input module and locks the UI
        /// navigator so game menus do not react while the panel is up. The previous states are
        /// stored for CloseSettings to restore. If the panel closed or reopened during that frame,
        /// the session check makes it do nothing.
        /// </summary>
        private IEnumerator BlockGameMenuInputAfterFrame(int openSession)
        {
            yield return null;
            if (!settingsOpen || settingsSession != openSession) yield break;
            gameInputModule = EventSystem.current?.currentInputModule;
            if (gameInputModule != null)
            {
                previousGameInputEnabled = gameInputModule.enabled;
                gameInputModule.enabled = false;
            }
            gameNavigator = UINavigatorNew.Instance;
            if (gameNavigator != null)
            {
                previousNavigationLock = gameNavigator.LockInput;
                gameNavigator.LockInput = true;
            }
        }

        /// <summary>
        /// Per-frame input routing. F9 and Escape close only the topmost open window, in the order
        /// announcement, settings, talk, and native dialogue updates run last.
        /// </summary>
        public void HandleUpdate()
        {
            // After announcement input has been live for more than one second, the native box
            // disappearing is treated as a close, without restoring the altar menu.
            if (announcementOpen && announcementInputStarted && Time.unscaledTime - announcementInputTime > 1f && !native.IsVisible) CloseAnnouncement(false);
            if (Input.GetKeyDown(KeyCode.F9) && announcementOpen) { CloseAnnouncement(false); return; }
            // F8 toggles settings but only opens them when neither talk nor an announcement is
            // active.
            if (Input.GetKeyDown(KeyCode.F8)) { if (settingsOpen) CloseSettings(); else if (!talkOpen && !announcementOpen) OpenSettings(); }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape suppresses the game's pause reaction for the announcement and talk cases;
                // closing settings with Escape does not call it.
                if (announcementOpen) { NativeDialogue.SuppressPauseForEscape(); CloseAnnouncement(); }
                else if (settingsOpen) CloseSettings();
                else if (talkOpen) { NativeDialogue.SuppressPauseForEscape(); CloseTalk(); }
            }
            native.HandleUpdate();
        }

        /// <summary>
        /// Clears every talk field and bumps the session before any teardown, so in-flight
        /// generation callbacks are dropped and a reentrant close sees talkOpen already false. The
        /// local copies keep the follower, action and departure for the steps after teardown.
        /// </summary>
        private void CloseTalk()
        {
            talkOpen = false;
            Follower follower = selectedFollower;
            interaction_FollowerInteraction interaction = heldInteraction;
            string action = pendingAction;
            bool departure = pendingDeparture;
            selectedFollower = null;
            heldInteraction = null;
            pendingAction = null;
            pendingDeparture = false;
            waiting = false;
            session++;
            // The nested finally blocks make sure release, task completion and unpause each run
            // even if an earlier step throws; a release failure is logged, not rethrown.
            try { native.Close(); }
            finally
            {
                if (interaction != null)
                {
                    try
                    {
                        TalkCommand.ReleaseFollower(interaction);
                    }
                    catch (Exception exception) { plugin.LogReleaseError(exception); }
                    finally
                    {
                        try
                        {
                            if (follower != null && follower.Brain != null)
                            {
                                FollowerTaskType task = follower.Brain.CurrentTaskType;
                                // Tasks of these two types are ended so the follower does not stay
                                // standing still or gesturing after the talk ends.
                                if (task == FollowerTaskType.GoToAndStop || task == FollowerTaskType.DoGesture) follower.Brain.CompleteCurrentTask();
                            }
                        }
                        finally
                        {
                            // Only this paused dialogue locked the game; performing a command must not leak that lock.
                            SimulationManager.UnPause();
                        }
                    }
                }
            }

            // The pending action runs only after the follower has been released and the simulation
            // unpaused; its result is logged with the action name.
            if (follower != null && action != null) plugin.LogAction(action, true, FollowerActions.TryExecute(follower, action, interaction));
            // Departure turns the follower into a dissenter, unless their ID is in the imprisoned
            // list. The conflict flag is set only if the curse actually took hold.
            if (departure && follower != null && follower.Brain != null && !DataManager.Instance.Followers_Imprisoned_IDs.Contains(follower.Brain.Info.ID))
            {
                follower.Brain.MakeDissenter(false);
                if (follower.Brain.Info.CursedState == Thought.Dissenter) plugin.Memory.SetConflictDissenter(follower, true);
            }
        }

        /// <summary>
        /// Restores the input module, navigator lock and time scale saved on open, and discards
        /// every draft, including the plain-text key buffer.
        /// </summary>
        private void CloseSettings()
        {
            settingsOpen = false;
            settingsSession++;
            // Each restore is skipped when the delayed block never ran, for example when the panel
            // closed within its first frame.
            if (gameInputModule != null) { gameInputModule.enabled = previousGameInputEnabled; gameInputModule = null; }
            if (gameNavigator != null) { gameNavigator.LockInput = previousNavigationLock; gameNavigator = null; }
            revealKey = false;
            editedKey = "";
            stagedKeys.Clear();
            stagedEndpoints.Clear();
            stagedPersonalPrompts.Clear();
            selectedPromptFollowerId = 0;
            native.SetSettingsVisible(false);
            native.RefreshInputLanguage();
            if (!talkOpen) Time.timeScale = previousTimeScale;
        }

        /// <summary>
        /// Closes whatever is open. For talk, pendingAction is cleared first so shutting down never
        /// executes a follower action.
        /// </summary>
        public void Shutdown()
        {
            if (settingsOpen) CloseSettings();
            if (announcementOpen) CloseAnnouncement(false);
            if (talkOpen) { pendingAction = null; CloseTalk(); }
        }

        /// <summary>
        /// Hides the altar menu and starts the announcement after a short delay; refused while talk
        /// or settings are open.
        /// </summary>
        public void OpenAnnouncement(UIAltarMenuController menu)
        {
            if (announcementOpen || talkOpen || settingsOpen) return;
            announcementMenu = menu;
            announcementOpen = true;
            announcementInputStarted = false;
            session++;
            menu.Hide(false);
            announcementRoutine = plugin.StartCoroutine(BeginAnnouncementAfterMenu());
        }

        private IEnumerator BeginAnnouncementAfterMenu()
        {
            // Realtime wait, so the delay still elapses if the game's time scale is 0.
            yield return new WaitForSecondsRealtime(0.3f);
            if (!announcementOpen) yield break;
            // Submit goes to SubmitAnnouncement, the second callback closes and restores the altar
            // menu, and the third closes without restoring it.
            native.OpenAnnouncement(SubmitAnnouncement, CloseAnnouncement, delegate { CloseAnnouncement(false); });
            announcementInputStarted = true;
            announcementInputTime = Time.unscaledTime;
        }

        /// <summary>
        /// Empty or whitespace-only messages are ignored. If memory rejects the announcement, an
        /// error is shown and the window stays open for another try.
        /// </summary>
        private void SubmitAnnouncement(string message)
        {
            if (!announcementOpen) return;
            message = message.Trim();
            if (message.Length == 0) return;
            if (!plugin.Memory.Announce(message))
            {
                native.ShowError(UiText.Get(plugin.UiLanguage, "broadcast.error"));
                return;
            }

            plugin.LogAnnouncement(message);
            native.ShowAnnouncement(message);
            int requestSession = session;
            announcementRoutine = plugin.StartCoroutine(GatherForAnnouncement(requestSession));
        }

        /// <summary>
        /// Polls each frame until the announcement text has fully appeared, the dialogue object is
        /// gone, or 15 real seconds pass. It then tells the native dialogue it is ready, but only
        /// if the same announcement session is still open.
        /// </summary>
        private IEnumerator GatherForAnnouncement(int requestSession)
        {
            float deadline = Time.realtimeSinceStartup + 15f;
            while (announcementOpen && Time.realtimeSinceStartup < deadline &&
                MMConversation.mmConversation != null && !MMConversation.mmConversation.TextPlayer.textAnimator.allLettersShown) yield return null;
            if (!announcementOpen || requestSession != session) yield break;
            if (announcementOpen && requestSession == session) native.AnnouncementReady();
        }

        private void CloseAnnouncement() { CloseAnnouncement(true); }

        /// <summary>
        /// Safe to call repeatedly; only the first call after opening does anything. The altar menu
        /// is shown again only when requested and the altar still exists; otherwise the simulation
        /// is unpaused instead.
        /// </summary>
        private void CloseAnnouncement(bool restoreMenu)
        {
            if (!announcementOpen) return;
            announcementOpen = false;
            announcementInputStarted = false;
            session++;
            if (announcementRoutine != null) plugin.StopCoroutine(announcementRoutine);
            announcementRoutine = null;
            native.Close();
            UIAltarMenuController menu = announcementMenu;
            announcementMenu = null;
            if (restoreMenu && menu != null && Interaction_TempleAltar.Instance != null) menu.Show(false);
            else SimulationManager.UnPause();
        }

        /// <summary>
        /// Validation runs before any configuration changes. The order is model for the selected
        /// provider, the visible endpoint, then all three endpoint drafts, since an invalid URL on
        /// a provider not shown would otherwise be saved.
        /// </summary>
        private void SaveSettings()
        {
            stagedKeys[selectedProvider] = editedKey.Trim();
            stagedModels[selectedProvider] = editedModel.Trim();
            if (NeedsEndpoint(selectedProvider)) stagedEndpoints[selectedProvider] = editedEndpoint.Trim();
            // Only the selected provider's model must be non-empty; other providers may keep an
            // empty model draft.
            if (string.IsNullOrEmpty(stagedModels[selectedProvider])) { status = UiText.Get(SettingsLanguage, "models.error"); return; }
            if (NeedsEndpoint(selectedProvider) && !ConversationApi.ValidEndpoint(editedEndpoint)) { status = PromptText("Нужен HTTPS URL или локальный HTTP URL.", "Use an HTTPS URL or a local HTTP URL."); return; }
            foreach (string provider in new[] { "OpenAI-compatible", "OpenClaw Gateway", "Hermes Agent" })
                if (!ConversationApi.ValidEndpoint(stagedEndpoints[provider])) { status = PromptText("Нужен HTTPS URL или локальный HTTP URL.", "Use an HTTPS URL or a local HTTP URL."); return; }
            foreach (string provider in Plugin.Providers)
            {
                string reason;
                // Keys are saved provider by provider, so a rejection stops at that provider and
                // shows its reason; keys saved before it stay saved.
                if (!plugin.Keys.Save(provider, stagedKeys[provider], SettingsLanguage, out reason)) { status = reason; return; }
            }
            plugin.SetProvider(selectedProvider);
            plugin.OpenAiModel.Value = stagedModels["OpenAI API"];
            plugin.GeminiModel.Value = stagedModels["Gemini API"];
            plugin.OpenCodeModel.Value = stagedModels["OpenCode API"];
            plugin.CompatibleModel.Value = stagedModels["OpenAI-compatible"];
            plugin.ClaudeModel.Value = stagedModels["Claude API"];
            plugin.GrokModel.Value = stagedModels["Grok API"];
            plugin.OpenClawModel.Value = stagedModels["OpenClaw Gateway"];
            plugin.HermesModel.Value = stagedModels["Hermes Agent"];
            plugin.DeepSeekModel.Value = stagedModels["DeepSeek API"];
            plugin.CompatibleEndpoint.Value = stagedEndpoints["OpenAI-compatible"].TrimEnd('/');
            plugin.OpenClawEndpoint.Value = stagedEndpoints["OpenClaw Gateway"].TrimEnd('/');
            plugin.HermesEndpoint.Value = stagedEndpoints["Hermes Agent"].TrimEnd('/');
            string defaultPrompt = ConversationApi.DefaultInstructions(plugin.ContextLanguage(""));
            // A prompt identical to the current default is stored as empty, so it keeps following
            // the default text.
            plugin.CustomPrompt.Value = editedPrompt == defaultPrompt ? "" : editedPrompt.Trim();
            foreach (KeyValuePair<int, string> prompt in stagedPersonalPrompts)
                if (!plugin.Memory.SetPersonalPrompt(prompt.Key, prompt.Value)) { status = UiText.Get(SettingsLanguage, "broadcast.error"); return; }
            plugin.RefreshModelSelector();
            plugin.SaveConfiguration();
            status = UiText.Get(plugin.UiLanguage, "saved");
            native.RefreshInputLanguage();
        }

        /// <summary>
        /// Ignores empty input, input without a follower, and input while a request is pending. Any
        /// action from the previous reply is discarded before the new request.
        /// </summary>
        private void SendMessage(string message)
        {
            if (message.Length == 0 || selectedFollower == null || waiting) return;
            status = "";
            pendingAction = null;
            Follower follower = selectedFollower;
            string key = plugin.Keys.Get(plugin.Provider.Value);
            // Every provider needs a key, except OpenAI-compatible pointed at a local endpoint.
            // Without a key the message is echoed and an error is shown, but nothing is recorded
            // in memory.
            if (string.IsNullOrEmpty(key) && (plugin.Provider.Value != "OpenAI-compatible" || !ConversationApi.LocalEndpoint(plugin.CompatibleEndpoint.Value)))
            {
                native.BeginThinking(message);
                native.ShowError(UiText.Get(plugin.UiLanguage, "key.required"));
                return;
            }
            // The player's turn is stored before the history is read, so the request includes the
            // new message. The history is copied into a new list for each Generate call.
            plugin.Memory.AddTurn(follower, true, message);
            List<ConversationTurn> history = plugin.Memory.History(follower);
            int requestSession = session;
            waiting = true;
            native.BeginThinking(message);
            string model = ModelFor(plugin.Provider.Value);
            string language = plugin.ContextLanguage(message);
            ActionCatalog actions = FollowerActions.Inspect(follower, heldInteraction, language);
            // The model context is the activity snapshot, open requests and memory summary, joined
            // with single spaces.
            string conversationState = FollowerContext.Capture(follower, language, observedActivity) + " " + plugin.Requests.Context(follower, language) + " " + plugin.Memory.Context(follower, language);
            bool imprisoned = DataManager.Instance.Followers_Imprisoned_IDs.Contains(follower.Brain.Info.ID);
            // Grievance is forced to 0 when conflict mode is "off", so the request carries no
            // grievance.
            int grievance = plugin.ConflictMode.Value == "off" ? 0 : plugin.Memory.Grievance(follower);

            plugin.RunConversation(ConversationApi.Generate(plugin.Provider.Value, model, key, language,
                follower.Brain.Info.Name, conversationState, actions, new List<ConversationTurn>(history), null,
                delegate(ConversationDecision decision)
                {
                    // The session and talkOpen checks drop replies that arrive after the talk
                    // closed or was reopened.
                    if (requestSession != session || !talkOpen) return;
                    if (decision.Action == "cancel")
                    {
                        waiting = false;
                        // A cancel reply stops following if the follower is following the player;
                        // otherwise no action is queued.
                        pendingAction = follower.Brain.FollowingPlayer ? "stop_follow" : null;
                        plugin.LogAction("cancel", true, false);
                        AddReply(follower, decision);
                        return;
                    }
                    bool available = actions.Contains(decision.Action);
                    // For an action the catalog does not offer, one retry is made with the reason
                    // it is unavailable plus the rejected draft. The revised reply is shown as
                    // returned, with pendingAction left null so no action runs from it.
                    if (decision.Action != "none" && !available)
                    {
                        pendingAction = null;
                        plugin.LogAction(decision.Action, false, false);
                        string retryReason = FollowerActions.UnavailableReason(follower, decision.Action, language) + TalkLanguage.Pick(language,
                            " Предыдущий вариант ответа: ", " Previous draft: ") + decision.Reply;
                        plugin.RunConversation(ConversationApi.Generate(plugin.Provider.Value, model, key, language,
                            follower.Brain.Info.Name, conversationState, actions, new List<ConversationTurn>(history), retryReason,
                            delegate(ConversationDecision revised)
                            {
                                if (requestSession != session || !talkOpen) return;
                                waiting = false;
                                AddReply(follower, revised);
                            },
                            delegate(string retryError)
                            {
                                if (requestSession != session || !talkOpen) return;
                                waiting = false;
                                native.ShowError(retryError);
                            }, false, plugin.Memory.PersonalPrompt(follower), plugin.ConflictMode.Value, grievance, imprisoned));
                        return;
                    }
                    waiting = false;
                    // "none" means no action; any other available action is queued for CloseTalk.
                    pendingAction = decision.Action != "none" ? decision.Action : null;
                    plugin.LogAction(decision.Action, available, decision.Action != "none");
                    AddReply(follower, decision);
                },
                delegate(string error) { if (requestSession == session && talkOpen) { waiting = false; native.ShowError(error); } },
                false, plugin.Memory.PersonalPrompt(follower), plugin.ConflictMode.Value, grievance, imprisoned));
        }

        /// <summary>
        /// Order matters. ApplyConflict may set pendingDeparture and clear pendingAction, and both
        /// are read when the reply is shown. The memory note pairs the reply with the most recent
        /// player turn, in that turn's language.
        /// </summary>
        private void AddReply(Follower follower, ConversationDecision decision)
        {
            if (follower == null || follower.Brain == null) return;
            plugin.Faith.FromConversation(follower, decision.FaithEffect);
            ApplyConflict(follower, decision);
            plugin.Requests.ObserveReply(follower, decision);
            string playerText = plugin.Memory.History(follower).FindLast(delegate(ConversationTurn turn) { return turn.Player; }).Text ?? "";
            string memoryLanguage = plugin.ContextLanguage(playerText);
            plugin.Memory.Remember(follower, decision.MemoryNote,
                TalkLanguage.Pick(memoryLanguage, "Игрок: ", "Player: ") + playerText +
                TalkLanguage.Pick(memoryLanguage, " | Последователь: ", " | Follower: ") + decision.Reply);
            plugin.Memory.AddTurn(follower, false, decision.Reply);
            FollowerEmotion.RememberDayMood(follower, decision.Emotion, plugin.Memory);
            // The second argument is true when the queued action is one of the listed ones, when
            // the follower is departing, or when the model ended the conversation with an action
            // queued.
            native.ShowReply(decision.Reply, pendingAction == "gift" || pendingAction == "pet" || pendingAction == "follow"
                || pendingAction == "stop_follow" || pendingAction == "bless" || pendingAction == "tithe" || pendingAction == "inspire"
                || pendingAction == "drink" || pendingDeparture || (decision.EndConversation && pendingAction != null), decision.Emotion);
        }

        /// <summary>
        /// Does nothing when conflict mode is "off". It first clears a stale conflict-dissenter
        /// flag if the follower is no longer a dissenter, then applies the reply's grievance
        /// change.
        /// </summary>
        private void ApplyConflict(Follower follower, ConversationDecision decision)
        {
            if (plugin.ConflictMode.Value == "off") return;
            if (plugin.Memory.IsConflictDissenter(follower) && follower.Brain.Info.CursedState != Thought.Dissenter)
                plugin.Memory.SetConflictDissenter(follower, false);
            int before = plugin.Memory.Grievance(follower);
            int after = plugin.Memory.ApplyGrievance(follower, decision.GrievanceEffect);
            bool imprisoned = DataManager.Instance.Followers_Imprisoned_IDs.Contains(follower.Brain.Info.ID);
            if (imprisoned && after < before && plugin.Memory.IsConflictDissenter(follower) && follower.Brain.Info.CursedState == Thought.Dissenter)
            {
                // An imprisoned conflict dissenter whose grievance drops loses the same amount of
                // reeducation, clamped at 0. For example, grievance 5 to 3 with reeducation 10
                // gives 8.
                follower.Brain.Stats.Reeducation = Math.Max(0f, follower.Brain.Stats.Reeducation - (before - after));
                // Grievance reaching 0 removes the dissenter curse and clears the conflict flag.
                if (after == 0) { follower.Brain.RemoveCurseState(Thought.Dissenter); plugin.Memory.SetConflictDissenter(follower, false); }
            }
            // Departure also requires the follower to have no cursed state, and a departure
            // cancels any queued action.
            pendingDeparture = FollowerConflictRules.AllowDeparture(plugin.ConflictMode.Value, after, decision.LeaveIntent, imprisoned)
                && follower.Brain.Info.CursedState == Thought.None;
            if (pendingDeparture) pendingAction = null;
        }

        /// <summary>
        /// Reopens talk without an interaction, so CloseTalk will neither release nor unpause for
        /// it.
        /// </summary>
        public void ResumeAfterTithe(Follower follower)
        {
            if (follower != null && follower.Brain != null && !talkOpen) OpenTalk(follower, null);
        }

        /// <summary>
        /// Opens talk and immediately sends a player turn describing the gift. The reply goes to
        /// memory and the dialogue, but its action, faith, conflict and request fields are not
        /// applied.
        /// </summary>
        public void ReactToGift(Follower follower, string giftName)
        {
            if (follower == null || follower.Brain == null) return;
            OpenTalk(follower, null);
            string language = plugin.UiLanguage;
            string eventText = TalkLanguage.Pick(language, "Я подарил тебе: ", "I gave you: ") + giftName;
            plugin.Memory.AddTurn(follower, true, eventText);
            List<ConversationTurn> history = plugin.Memory.History(follower);
            // The session is captured after OpenTalk has bumped it, so this request belongs to the
            // new conversation.
            int requestSession = session;
            waiting = true;
            native.BeginThinking(eventText);
            string model = ModelFor(plugin.Provider.Value);
            // Unlike SendMessage there is no key check, and the UI language is used instead of a
            // language detected from the message.
            plugin.RunConversation(ConversationApi.Generate(plugin.Provider.Value, model, plugin.Keys.Get(plugin.Provider.Value),
                language, follower.Brain.Info.Name,
                FollowerContext.Capture(follower, language, observedActivity) + " " + plugin.Requests.Context(follower, language) + " " + plugin.Memory.Context(follower, language),
                FollowerActions.Inspect(follower, null, language), new List<ConversationTurn>(history), null,
                delegate(ConversationDecision decision)
                {
                    if (requestSession != session || !talkOpen) return;
                    waiting = false;
                    plugin.Memory.Remember(follower, decision.MemoryNote,
                        TalkLanguage.Pick(language, "Игрок: ", "Player: ") + eventText +
                        TalkLanguage.Pick(language, " | Последователь: ", " | Follower: ") + decision.Reply);
                    plugin.Memory.AddTurn(follower, false, decision.Reply);
                    FollowerEmotion.RememberDayMood(follower, decision.Emotion, plugin.Memory);
                    native.ShowReply(decision.Reply, false, decision.Emotion);
                },
                delegate(string error) { if (requestSession == session && talkOpen) { waiting = false; native.ShowError(error); } },
                true, plugin.Memory.PersonalPrompt(follower), plugin.ConflictMode.Value, plugin.Memory.Grievance(follower),
                DataManager.Instance.Followers_Imprisoned_IDs.Contains(follower.Brain.Info.ID)));
        }

        /// <summary>
        /// Called by the native dialogue when the player closes it; the talkOpen check avoids a
        /// second close when CloseTalk itself closed the dialogue.
        /// </summary>
        private void OnNativeClosed() { if (talkOpen) CloseTalk(); }

        private string Ui(string key)
        {
            return UiText.Get(SettingsLanguage, key);
        }

        /// <summary>
        /// Any language other than "ru" gets the English text.
        /// </summary>
        private string PromptText(string ru, string en)
        {
            return SettingsLanguage == "ru" ? ru : en;
        }

        /// <summary>
        /// Draws nothing unless settings are open. Drawing is scaled from a 1600×900 reference: at
        /// 1920×1080 the scale is 1.2 and the logical area is 1600×900, while at 2560×1080 the
        /// scale is min(1.6, 1.2) = 1.2 and the area is about 2133×900.
        /// </summary>
        public void Draw()
        {
            if (!settingsOpen) return;
            EnsureStyles();
            int previousDepth = GUI.depth;
            // A depth of -1000 draws this GUI in front of other IMGUI output; both the depth and
            // the matrix are restored afterwards.
            GUI.depth = -1000;
            float scale = Mathf.Min(Screen.width / 1600f, Screen.height / 900f);
            Matrix4x4 previousMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
            float width = Screen.width / scale;
            float height = Screen.height / scale;
            GUI.DrawTexture(new Rect(0, 0, width, height), dimTexture);
            DrawSettings(width, height);
            GUI.matrix = previousMatrix;
            GUI.depth = previousDepth;
        }

        private void DrawSettings(float width, float height)
        {
            // A fixed 900×680 panel centred in the logical area; every later rect is relative to
            // it through BeginGroup.
            Rect panel = new Rect((width - 900f) / 2f, (height - 680f) / 2f, 900f, 680f);
            GUI.DrawTexture(panel, panelTexture);
            GUI.Box(panel, "", panelStyle);
            GUI.BeginGroup(panel);
            GUI.Label(new Rect(32, 20, 720, 42), Ui("settings.title"), titleStyle);
            if (GUI.Button(new Rect(832, 20, 38, 38), "×", buttonStyle)) CloseSettings();
            string[] tabs = { PromptText("Подключение", "Connection"), PromptText("Общий промпт", "Shared prompt"), PromptText("Последователи", "Followers") };
            // Three tab buttons, 270 wide and spaced 280 apart. Switching tabs resets the shared
            // editor scroll and clears focus.
            for (int i = 0; i < tabs.Length; i++)
                if (GUI.Button(new Rect(32 + i * 280, 80, 270, 42), tabs[i], i == settingsTab ? selectedStyle : tabStyle))
                {
                    settingsTab = i;
                    promptScroll = Vector2.zero;
                    GUI.FocusControl("");
                }

            if (settingsTab == 0) DrawConnection();
            else if (settingsTab == 1) DrawSharedPrompt();
            else DrawFollowerPrompt();

            if (GUI.Button(new Rect(32, 612, 160, 42), Ui("save"), buttonStyle)) SaveSettings();
            GUI.Label(new Rect(210, 614, 660, 38), status, hintStyle);
            GUI.EndGroup();
        }

        /// <summary>
        /// The arrows cycle providers with wraparound. With n providers, "&lt;" from index 0 gives
        /// (0 + n − 1) % n = n − 1, and "&gt;" from n − 1 gives 0. If the selected name is not in
        /// the list, IndexOf returns −1, so "&lt;" lands on n − 2 and "&gt;" on 0.
        /// </summary>
        private void DrawConnection()
        {
            GUI.Label(new Rect(32, 146, 240, 30), Ui("provider"), labelStyle);
            int providerIndex = Array.IndexOf(Plugin.Providers, selectedProvider);
            if (GUI.Button(new Rect(390, 140, 48, 42), "<", buttonStyle))
                SelectProvider(Plugin.Providers[(providerIndex + Plugin.Providers.Length - 1) % Plugin.Providers.Length]);
            GUI.Label(new Rect(452, 146, 340, 30), selectedProvider, labelStyle);
            if (GUI.Button(new Rect(820, 140, 48, 42), ">", buttonStyle)) SelectProvider(Plugin.Providers[(providerIndex + 1) % Plugin.Providers.Length]);

            GUI.Label(new Rect(32, 205, 830, 28), Ui("api.key"), labelStyle);
            GUI.SetNextControlName("api-key");
            // The key is masked unless the toggle is on; both fields cap input at 512 characters.
            editedKey = revealKey ? GUI.TextField(new Rect(32, 242, 744, 44), editedKey, 512, fieldStyle)
                : GUI.PasswordField(new Rect(32, 242, 744, 44), editedKey, '•', 512, fieldStyle);
            // Focus is requested on a repaint event, after the named field exists, and only once
            // per opening.
            if (pendingFocus && Event.current.type == EventType.Repaint) { GUI.FocusControl("api-key"); pendingFocus = false; }
            if (GUI.Button(new Rect(788, 242, 80, 44), revealKey ? Ui("key.hide") : Ui("key.show"), buttonStyle)) revealKey = !revealKey;
            GUI.Label(new Rect(32, 318, 830, 28), Ui("model"), labelStyle);
            editedModel = GUI.TextField(new Rect(32, 354, 836, 44), editedModel, 100, fieldStyle);
            if (NeedsEndpoint(selectedProvider))
            {
                GUI.Label(new Rect(32, 415, 830, 28), "API URL", labelStyle);
                editedEndpoint = GUI.TextField(new Rect(32, 450, 836, 44), editedEndpoint, 512, fieldStyle);
            }
            GUI.Label(new Rect(32, 515, 830, 54), Ui("model.hint"), hintStyle);
        }

        private void DrawSharedPrompt()
        {
            GUI.Label(new Rect(32, 142, 830, 28), PromptText("Инструкции для всех последователей", "Instructions for all followers"), labelStyle);
            GUI.Label(new Rect(32, 174, 830, 38), PromptText("Изменение заменит стандартный текст. Игровые действия проверяются отдельно.", "Changes replace the default text. Game actions are checked separately."), hintStyle);
            // The shared prompt edits editedPrompt directly; it reaches configuration only on
            // save.
            DrawEditor(new Rect(32, 220, 836, 340), ref editedPrompt);
            if (GUI.Button(new Rect(32, 568, 200, 34), PromptText("Вернуть стандартный", "Restore default"), buttonStyle))
            {
                editedPrompt = ConversationApi.DefaultInstructions(plugin.ContextLanguage(""));
                promptScroll = Vector2.zero;
                GUI.FocusControl("");
            }
        }

        /// <summary>
        /// The list is the followers known to memory, with the currently talked-to follower put
        /// first if missing. Names come from live brains and fall back to "#" plus the ID for
        /// followers that are not found.
        /// </summary>
        private void DrawFollowerPrompt()
        {
            GUI.Label(new Rect(32, 142, 830, 28), PromptText("Личное дополнение", "Personal instructions"), labelStyle);
            GUI.Label(new Rect(32, 172, 830, 40), PromptText("Выбери последователя. Переименование не сотрёт его настройки.", "Select a follower. Renaming will not erase their settings."), hintStyle);
            List<int> ids = new List<int>(plugin.Memory.KnownFollowerIds());
            if (selectedFollower != null && !ids.Contains(selectedFollower.Brain.Info.ID)) ids.Insert(0, selectedFollower.Brain.Info.ID);
            // Each row is 44 units tall, and the scroll content is at least the 340-unit view
            // height.
            followerScroll = GUI.BeginScrollView(new Rect(32, 220, 222, 340), followerScroll, new Rect(0, 0, 200, Mathf.Max(340, ids.Count * 44)));
            for (int i = 0; i < ids.Count; i++)
            {
                int id = ids[i];
                FollowerBrain brain = FollowerBrain.FindBrainByID(id);
                string name = brain?.Info.Name ?? "#" + id;
                if (GUI.Button(new Rect(0, i * 44, 194, 40), name, selectedPromptFollowerId == id ? selectedStyle : tabStyle))
                {
                    selectedPromptFollowerId = id;
                    promptScroll = Vector2.zero;
                    GUI.FocusControl("");
                }
            }
            GUI.EndScrollView();
            if (selectedPromptFollowerId == 0)
            {
                GUI.Label(new Rect(276, 238, 580, 90), PromptText("Сначала поговори с последователем, затем открой настройки.", "Talk to a follower first, then open settings."), hintStyle);
                return;
            }

            FollowerBrain selectedBrain = FollowerBrain.FindBrainByID(selectedPromptFollowerId);
            string selectedName = selectedBrain?.Info.Name ?? "#" + selectedPromptFollowerId;
            GUI.Label(new Rect(276, 220, 580, 28), selectedName, labelStyle);
            string draft;
            // A draft wins over the stored prompt, so edits survive switching between followers.
            string value = stagedPersonalPrompts.TryGetValue(selectedPromptFollowerId, out draft)
                ? draft : plugin.Memory.PersonalPrompt(selectedPromptFollowerId);
            DrawEditor(new Rect(276, 254, 592, 306), ref value);
            // The value is written back on every draw, so simply viewing a follower stages their
            // current prompt, and SaveSettings will write it.
            stagedPersonalPrompts[selectedPromptFollowerId] = value;
            // Clear runs after the editor has drawn, so the empty value appears on the next frame.
            if (GUI.Button(new Rect(276, 568, 160, 34), PromptText("Очистить", "Clear"), buttonStyle)) stagedPersonalPrompts[selectedPromptFollowerId] = "";
        }

        /// <summary>
        /// Both prompt editors share promptScroll, which is why switching tabs or followers resets
        /// it. The content height measures the text plus one extra line, with room for padding, and
        /// never goes below the visible area. Text is capped at 12000 characters.
        /// </summary>
        private void DrawEditor(Rect rect, ref string value)
        {
            float viewHeight = Mathf.Max(rect.height - 8f, editorStyle.CalcHeight(new GUIContent(value + "\n"), rect.width - 44f) + 22f);
            promptScroll = GUI.BeginScrollView(rect, promptScroll, new Rect(0, 0, rect.width - 18f, viewHeight));
            value = GUI.TextArea(new Rect(0, 0, rect.width - 28f, viewHeight), value, 12000, editorStyle);
            GUI.EndScrollView();
        }

        /// <summary>
        /// Built once on first draw, with panelStyle as the marker; it has to run inside a GUI pass
        /// because it reads GUI.skin.
        /// </summary>
        private void EnsureStyles()
        {
            if (panelStyle != null) return;
            dimTexture = SolidTexture(new Color(0f, 0f, 0f, .82f));
            panelTexture = SolidTexture(new Color(.065f, .067f, .070f));
            Texture2D field = SolidTexture(new Color(.12f, .125f, .13f));
            Texture2D button = SolidTexture(new Color(.17f, .175f, .18f));
            Texture2D hover = SolidTexture(new Color(.24f, .245f, .25f));
            Texture2D selected = SolidTexture(new Color(.31f, .12f, .11f));
            Color text = new Color(.94f, .92f, .85f);
            panelStyle = new GUIStyle(GUI.skin.box) { normal = { background = panelTexture } };
            fieldStyle = new GUIStyle(GUI.skin.textField) { fontSize = 21, padding = new RectOffset(12, 12, 8, 8), normal = { background = field, textColor = text }, focused = { background = field, textColor = Color.white } };
            editorStyle = new GUIStyle(GUI.skin.textArea) { fontSize = 18, wordWrap = true, padding = new RectOffset(14, 14, 12, 12), normal = { background = field, textColor = text }, focused = { background = field, textColor = Color.white } };
            buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 19, alignment = TextAnchor.MiddleCenter, normal = { background = button, textColor = text }, hover = { background = hover, textColor = Color.white }, active = { background = hover, textColor = Color.white } };
            tabStyle = new GUIStyle(buttonStyle) { fontSize = 20 };
            selectedStyle = new GUIStyle(tabStyle) { normal = { background = selected, textColor = Color.white }, hover = { background = selected, textColor = Color.white } };
            titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 29, fontStyle = FontStyle.Bold, normal = { textColor = text } };
            labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 20, normal = { textColor = text } };
            hintStyle = new GUIStyle(GUI.skin.label) { fontSize = 17, wordWrap = true, normal = { textColor = new Color(.67f, .68f, .68f) } };
        }

        /// <summary>
        /// A 1×1 texture filled with one colour and uploaded with Apply, used as a flat background.
        /// </summary>
        private static Texture2D SolidTexture(Color color)
        {
            Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            texture.SetPixel(0, 0, color); texture.Apply(); return texture;
        }
    }
}
