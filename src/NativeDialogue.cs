/*
 * Runs a typed chat with a follower inside the game's MMConversation box. HandleUpdate polls the
 * keyboard into a DialogueDraft, and Enter hands the trimmed text to the submit callback; the
 * caller then moves the dialogue on through BeginThinking, ShowReply or ShowError, or through
 * ShowAnnouncement and AnnouncementReady. Every turn appends a ConversationEntry to one
 * ConversationObject and jumps the box to it through the private ShowNextLine method, found by
 * reflection. A static active instance lets the static entry points (AllowAdvance, AllowPauseMenu,
 * RestoreText) act on the current dialogue. While a reply types out, revealed letters move the
 * follower's mouth and unmute the native talk sound, which is later faded and stopped; Close and
 * the native close callback undo all of this.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using HarmonyLib;
using Febucci.UI;
using Febucci.UI.Core;
using MMTools;

namespace FollowerTalk
{
    // One-to-one native follower dialogue. MMConversation owns the cute
    // framed-box presentation. Spine runs independently of its typewriter
    // events. The preserved no-prefix follower call drives the mouth while the
    // follower narrates.
    internal sealed class NativeDialogue
    {
        /// <summary>
        /// Camera zoom set on every entry this class creates, for the player's turns and the
        /// follower's alike.
        /// </summary>
        private const float ConversationZoom = 8f;
        private readonly Plugin plugin;
        /// <summary>
        /// Holds the typed text with its caret and selection; only HandleUpdate edits it, and it is
        /// cleared at the start of each player turn.
        /// </summary>
        private readonly DialogueDraft draft = new DialogueDraft();
        private Follower follower;
        private ConversationObject conversation;
        private Action<string> submitted;
        private Action closed;
        private Action interrupted;
        /// <summary>
        /// True from BeginThinking until a reply arrives, and during an announcement until
        /// AnnouncementReady; while it is set, typing and Enter do nothing.
        /// </summary>
        private bool waiting;
        private bool replyVisible;
        private bool replyEmotionShown;
        private bool replyFinished;
        private bool closeAfterReply;
        private bool settingsVisible;
        /// <summary>
        /// Last text this class pushed into the text player; HandleUpdate and RestoreText put it
        /// back when the native reveal replaces it.
        /// </summary>
        private string visibleLine = "";
        private string replyEmotion = "neutral";
        private bool closing;
        /// <summary>
        /// Index in conversation.Entries of the page shown now; SetVisibleLine keeps that entry's
        /// TermToSpeak equal to the visible text.
        /// </summary>
        private int currentEntryIndex;
        private float nextThinkingFrame;
        private int thinkingDots;
        /// <summary>
        /// Kept so the listener is removed from the same player it was added to, even if
        /// mmConversation.TextPlayer later points elsewhere.
        /// </summary>
        private TextAnimatorPlayer subscribedTextPlayer;
        /// <summary>
        /// Unscaled timestamps, so mouth timing keeps running while game time is paused.
        /// </summary>
        private float lastVisibleCharacter;
        private float lastMouthAdvance;
        private bool mouthSpeaking;
        /// <summary>
        /// Per-reply counters, reset in ShowReply and logged once when the reply finishes typing.
        /// </summary>
        private int visibleLetterEvents;
        private int mouthStarts;
        private bool followerVoiceStarted;
        private float followerVoiceStartedAt;
        /// <summary>
        /// Talk sound instances that FadeFollowerVoice is still ramping down, so StopPendingFades
        /// can cut them off at once.
        /// </summary>
        private readonly List<FMOD.Studio.EventInstance> fadingVoices = new List<FMOD.Studio.EventInstance>();

        /// <summary>
        /// Looked up once by reflection; the ?.Invoke at each call site turns a missing method into
        /// a silent no-op.
        /// </summary>
        private static readonly System.Reflection.MethodInfo ShowNextLine =
            typeof(MMConversation).GetMethod("ShowNextLine", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        /// <summary>
        /// Private field holding the box's current talk sound; it is read and cleared by reflection
        /// to mute, unmute and stop the follower's voice.
        /// </summary>
        private static readonly System.Reflection.FieldInfo TalkSoundInstance =
            typeof(MMConversation).GetField("talkSoundInstance", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        /// <summary>
        /// Pause and back-to-work stay refused up to and including this frame; -1 lets them through
        /// from the first frame.
        /// </summary>
        private static int suppressPauseThroughFrame = -1;
        /// <summary>
        /// The single dialogue that the static entry points consult; it is set in OpenInput and
        /// cleared on close.
        /// </summary>
        private static NativeDialogue active;

        public NativeDialogue(Plugin plugin) { this.plugin = plugin; }

        private string InputHint => UiText.Get(plugin.UiLanguage, "input.hint");
        private string PlayerName => UiText.Get(plugin.UiLanguage, "speaker.you");
        public static bool IsTalkingTo(Follower follower)
        {
            // IsCurrent is checked as well, so an instance whose conversation the game has
            // replaced no longer counts as talking.
            return active != null && active.follower == follower && active.IsCurrent();
        }

        public bool IsVisible => IsCurrent() && MMConversation.mmConversation.gameObject.activeInHierarchy;
        public void RefreshInputLanguage()
        {
            // Only repaints an empty input page, whose display comes from the hint in the new
            // language; typed text and replies are left alone.
            if (IsCurrent() && !waiting && !replyVisible && draft.Text.Length == 0) RenderDraft();
        }

        // The dialogue owns Enter while active.
        public static bool AllowAdvance()
        {
            // Returns true only when none of this class's conversations is current, letting the
            // native advance run; otherwise the dialogue handles Enter itself and always returns
            // false. On the input page, replyVisible is false, so Enter goes to HandleUpdate's
            // submit.
            NativeDialogue active = NativeDialogue.active;
            if (active == null || MMConversation.CURRENT_CONVERSATION != active.conversation) return true;
            if (active.waiting || active.settingsVisible || !active.replyVisible) return false;
            // The first press while letters are still typing completes the text, and a second
            // press moves on.
            if (!MMConversation.mmConversation.TextPlayer.textAnimator.allLettersShown)
            {
                MMConversation.mmConversation.TextPlayer.SkipTypewriter();
                active.StopSpeaking();
                return false;
            }
            // After a final reply or an announcement the caller closes; otherwise a fresh player
            // input page follows.
            if (active.closeAfterReply) active.closed?.Invoke();
            else active.StartNextTurn();
            return false;
        }

        public static bool AllowPauseMenu()
        {
            // Drops a stale reference once its box is hidden, so the pause menu works again
            // without an explicit close.
            if (active != null && !active.IsVisible) active = null;
            // Example: SuppressPauseForEscape on frame 100 stores 101, so the pause menu is
            // refused on frames 100 and 101 and allowed from 102.
            return active == null && Time.frameCount > suppressPauseThroughFrame;
        }
        public static void SuppressPauseForEscape() { suppressPauseThroughFrame = Time.frameCount + 1; }
        /// <summary>
        /// Same frame window as the pause menu, without the active check.
        /// </summary>
        public static bool AllowBackToWork() { return Time.frameCount > suppressPauseThroughFrame; }
        public static void RestoreText(MMConversation __instance)
        {
            if (active != null && MMConversation.CURRENT_CONVERSATION == active.conversation)
            {
                // Overwrites whatever text the native code set with this dialogue's own line, and
                // only for this dialogue's conversation.
                __instance.TextPlayer.GetComponent<TextMeshProUGUI>().text = active.visibleLine;
            }
        }

        public void SetSettingsVisible(bool visible) { settingsVisible = visible; }

        public void HandleUpdate()
        {
            // An open settings panel freezes the dots, the mouth timing and typing.
            if (!IsCurrent() || settingsVisible) return;
            if (waiting && Time.unscaledTime >= nextThinkingFrame && !replyVisible)
            {
                // Cycles 1, 2, 3, 1: from 3, (3 % 3) + 1 gives 1.
                thinkingDots = (thinkingDots % 3) + 1;
                SetVisibleLine(new string('.', thinkingDots), true);
                // Next dot frame 0.45 s later in unscaled time, so the animation runs during a
                // pause.
                nextThinkingFrame = Time.unscaledTime + 0.45f;
            }
            if (replyVisible)
            {
                // Closes the mouth when no new letter has appeared for 75 ms, for example while
                // the typewriter pauses.
                if (mouthSpeaking && Time.unscaledTime - lastVisibleCharacter > 0.075f) StopSpeaking();
                // The voice is faded 1.8 s after it started, even if letters are still appearing.
                if (followerVoiceStarted && Time.unscaledTime - followerVoiceStartedAt > 1.8f) StopFollowerVoice(true);
                // Finishing runs once per reply: replyFinished blocks repeats until the next
                // ShowReply resets it.
                if (!waiting && !replyFinished && MMConversation.mmConversation.TextPlayer.textAnimator.allLettersShown)
                {
                    replyFinished = true; StopSpeaking(); StopFollowerVoice(true);
                    plugin.LogMouthSync(visibleLetterEvents, mouthStarts, MMConversation.mmConversation.TextPlayer.useTypeWriter);
                    // A non-neutral emotion was already applied in ShowReply, so only a neutral
                    // one is applied here, after the text is complete.
                    if (!replyEmotionShown) FollowerEmotion.Apply(follower, replyEmotion);
                }
                // Reply pages take no typing.
                return;
            }
            if (waiting) return;

            // MMConversation's generic reveal can overwrite the prompt with its
            // typewriter empty state when the follower talks. The prompt must be
            // the exact same visible state before the player takes any action.
            if (MMConversation.mmConversation.TextPlayer.GetComponent<TextMeshProUGUI>().text != visibleLine)
                SetVisibleLine(visibleLine, true);

            // Enter is global and cannot be stopped by Unity/TMP. Poll first.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                // Blank or whitespace-only drafts are ignored; the draft is not cleared here but
                // stays until StartNextTurn or OpenInput clears it.
                string message = draft.Text.Trim();
                if (message.Length > 0) submitted?.Invoke(message);
                return;
            }

            bool control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            // One else-if chain, so at most one edit key acts per frame, with earlier branches
            // winning.
            if (control && Input.GetKeyDown(KeyCode.A)) draft.SelectAll();
            else if (control && Input.GetKeyDown(KeyCode.C)) GUIUtility.systemCopyBuffer = draft.SelectedText();
            else if (control && Input.GetKeyDown(KeyCode.X))
            {
                // Cut copies and then deletes, and does nothing without a selection.
                if (draft.HasSelection) { GUIUtility.systemCopyBuffer = draft.SelectedText(); draft.DeleteForward(); }
            }
            else if (control && Input.GetKeyDown(KeyCode.V)) draft.Insert(GUIUtility.systemCopyBuffer);
            else if (Input.GetKeyDown(KeyCode.LeftArrow)) draft.MoveLeft(shift);
            else if (Input.GetKeyDown(KeyCode.RightArrow)) draft.MoveRight(shift);
            else if (Input.GetKeyDown(KeyCode.Home)) draft.Move(0, shift);
            else if (Input.GetKeyDown(KeyCode.End)) draft.Move(draft.Text.Length, shift);
            else if (Input.GetKeyDown(KeyCode.Backspace)) draft.DeleteBack();
            else if (Input.GetKeyDown(KeyCode.Delete)) draft.DeleteForward();
            else if (!control)
            {
                // ASCII arrives on every layout through inputString. Numbers are
                // characters and therefore survive while COTL actions are suppressed.
                // Unity does not report Space as a text character on all
                // platforms, and Input.Generic suppresses KeyDown(Space) inside
                // dialogue. Consume the key directly; never enumerate/poll keys.
                string partial = Input.inputString; bool spaceTyped = partial.Contains(" ");
                // inputString also carries control characters such as backspace and return; those
                // are skipped here because the KeyDown branches handle them.
                foreach (char character in partial)
                    if (!char.IsControl(character)) draft.Insert(character.ToString());
                // Adds a space only when inputString did not already contain one, so a single
                // press never inserts two.
                if (Input.GetKeyDown(KeyCode.Space) && !spaceTyped) draft.Insert(" ");
            }
            // Called every frame, but RenderDraft only touches the text when the display string
            // changed.
            RenderDraft();
        }

        private void RenderDraft()
        {
            string display = draft.Display(InputHint);
            // Instant set, so the input page never runs the typewriter or its letter events.
            if (display != visibleLine) SetVisibleLine(display, true);
        }

        public void Open(Follower target, Action<string> onSubmit, Action onClose)
        {
            // Starts on the player's input page; the follower appears with the first ShowReply.
            OpenInput(target, onSubmit, onClose, null);
        }

        // Still game-owned and game-voiced: only the follower's direct reply is
        // spoken later, while this clear is never drawn as a thought.
        public void OpenAnnouncement(Action<string> onSubmit, Action onClose, Action onInterrupted)
        {
            // With no follower, SwitchToFollower refuses to run, so this path shows text through
            // ShowAnnouncement instead of a follower page.
            OpenInput(null, onSubmit, onClose, onInterrupted);
        }

        private void OpenInput(Follower target, Action<string> onSubmit, Action onClose, Action onInterrupted = null)
        {
            // Resets every piece of turn state, so one instance can be reused across
            // conversations.
            follower = target; submitted = onSubmit; closed = onClose;
            interrupted = onInterrupted;
            waiting = false; replyVisible = false; replyEmotionShown = false; replyFinished = false;
            replyEmotion = "neutral"; closeAfterReply = false; closing = false;
            thinkingDots = 0; currentEntryIndex = 0;
            draft.Clear(); visibleLine = draft.Display(InputHint);
            // Set before Play, so the static entry points already see this dialogue while the box
            // opens.
            active = this;

            // Player page showing the hint text, with zoom on the player.
            ConversationEntry entry = new ConversationEntry(
                PlayerFarming.Instance.gameObject, InputHint, string.Empty, string.Empty, null, PlayerName)
            {
                SpeakerIsPlayer = true,
                SetZoom = true,
                Zoom = ConversationZoom,
            };
            // OnConversationClosed is passed as the close callback; later turns append to this
            // same entry list.
            conversation = new ConversationObject(
                new List<ConversationEntry> { entry },
                null,
                OnConversationClosed,
                null);
            MMConversation.Play(conversation, true, true, true, true, true, false, false);
            // The player is stored so UnsubscribeTextPlayer can remove the listener from this
            // exact object.
            subscribedTextPlayer = MMConversation.mmConversation.TextPlayer;
            subscribedTextPlayer.onCharacterVisible.AddListener(OnCharacterVisible);
            RenderDraft();
            // Repaints once more a frame later through the plugin's coroutine runner.
            plugin.RunConversation(RenderDraftAfterOpen());

            // NextArrowContainer is TMProSpinePortraits.SkeletonHandler child 0,
            // and that component owns the TMP mesh generated from TitleText.
            // Its native Active(false) Reset draws a permanent empty dot at the
            // dialogue origin. Keep it hidden while unused and let MMConversation
            // recreate it on page 1.
            MMConversation.mmConversation.NextArrowContainer.SetActive(false);
        }

        private System.Collections.IEnumerator RenderDraftAfterOpen()
        {
            // MMConversation's textbox.position is read one frame later than its
            // static text box. Without this async repaint, the first character
            // is correct but its TMP mesh has no visible glyphs, and the existing
            // textAnimator-done handler never runs.
            yield return null;
            // Rechecked after the frame, because a submit or close may have happened meanwhile.
            if (IsCurrent() && !waiting && !replyVisible) RenderDraft();
        }

        public void BeginThinking(string playerMessage)
        {
            if (!IsCurrent()) return;
            // Cuts off the previous reply's mouth, fades and voice before the wait starts.
            StopSpeaking(); StopPendingFades(); StopFollowerVoice();
            // nextThinkingFrame is set to now, so the first dot appears on the next HandleUpdate.
            waiting = true; thinkingDots = 0; nextThinkingFrame = Time.unscaledTime;
            SetVisibleLine(playerMessage, true);
            MMConversation.mmConversation.NextArrowContainer.SetActive(false);
        }

        public void ShowAnnouncement(string message)
        {
            if (!IsCurrent()) return;
            // replyVisible with waiting keeps Enter blocked in AllowAdvance, stops typing, and
            // suppresses the thinking dots until AnnouncementReady.
            replyVisible = true;
            waiting = true;
            closeAfterReply = true;
            // Typed out on the current page; no follower entry is added.
            SetVisibleLine(message, false);
            MMConversation.mmConversation.NextArrowContainer.SetActive(false);
        }

        public void AnnouncementReady()
        {
            if (!IsCurrent()) return;
            waiting = false;
            // closeAfterReply is set, so the next Enter after all letters show invokes closed.
            MMConversation.mmConversation.NextArrowContainer.SetActive(true);
        }

        public void ShowReply(string text, bool endConversation = false, string emotion = "neutral")
        {
            if (!IsCurrent()) return;
            // Only the first reply after a player turn adds a follower page; later replies reuse
            // it and just retype the text.
            bool firstReply = !replyVisible;
            waiting = false; closeAfterReply = endConversation;
            replyEmotion = emotion; replyEmotionShown = false; replyFinished = false;
            visibleLetterEvents = 0; mouthStarts = 0; followerVoiceStarted = false;
            StopSpeaking();
            // A non-neutral emotion is shown at once; neutral waits until the text finishes in
            // HandleUpdate.
            if (emotion != "neutral")
            {
                FollowerEmotion.Apply(follower, emotion);
                replyEmotionShown = true;
            }
            if (firstReply) SwitchToFollower(text);
            else SetVisibleLine(text, false);
            // Mutes whatever talk sound the box holds now; the first letter or digit revealed
            // unmutes it through StartFollowerVoice.
            MuteFollowerVoice();
            MMConversation.mmConversation.NextArrowContainer.SetActive(true);
        }
        public void ShowError(string text)
        {
            ShowReply(text, false, "neutral");
            if (!IsCurrent() || conversation == null) return;
            string connection = UiText.Get(plugin.UiLanguage, "connection");
            // Relabels the current page's speaker and the title with the connection label, so the
            // error does not read as the follower speaking.
            conversation.Entries[currentEntryIndex].CharacterName = connection;
            MMConversation.mmConversation.TitleText.text = connection;
        }

        public void Close()
        {
            // Set before closing the box, so OnConversationClosed fires neither interrupted nor
            // closed for a deliberate close.
            closing = true;
            UnsubscribeTextPlayer();
            // The mouth is released and emotion restored even when the box is no longer current.
            StopSpeaking(); FollowerEmotion.ReleaseSpeakingMouth(follower); StopPendingFades();
            FollowerEmotion.Restore(follower);
            if (IsCurrent()) MMConversation.mmConversation.CloseImmediately(true, null, true);
            if (active == this) active = null;
            conversation = null; follower = null;
        }

        private void SwitchToFollower(string text)
        {
            if (!IsCurrent() || follower == null || conversation == null) return;
            // Count is the index the new entry will take.
            replyVisible = true; visibleLine = text; currentEntryIndex = conversation.Entries.Count;
            conversation.Entries.Add(new ConversationEntry(
                follower.gameObject, text, "idle", string.Empty, null, follower.Brain.Info.Name)
            {
                SetZoom = true,
                Zoom = ConversationZoom,
                SkeletonData = follower.Spine,
                followerID = follower.Brain.Info.ID,
            });
            // Position is one below the new entry, for ShowNextLine's step forward; for example,
            // with only the player page at 0, the follower entry is 1 and Position 0.
            MMConversation.Position = currentEntryIndex - 1;
            ShowNextLine?.Invoke(MMConversation.mmConversation, new object[] { true });
        }

        private void StartNextTurn()
        {
            if (!IsCurrent() || conversation == null) return;
            // Clears everything the last reply left on the follower before the player types again.
            StopSpeaking(); FollowerEmotion.ReleaseSpeakingMouth(follower); StopPendingFades(); StopFollowerVoice();
            FollowerEmotion.Restore(follower); draft.Clear();
            waiting = false; replyVisible = false; replyEmotionShown = false; replyFinished = false;
            replyEmotion = "neutral"; closeAfterReply = false; visibleLine = draft.Display(InputHint);
            // Example: after one player and one follower page, Count is 2, so the new page is 2
            // and Position becomes 1.
            currentEntryIndex = conversation.Entries.Count;
            ConversationEntry entry = new ConversationEntry(
                PlayerFarming.Instance.gameObject, InputHint, string.Empty, string.Empty, null, PlayerName)
            {
                SpeakerIsPlayer = true,
                SetZoom = true,
                Zoom = ConversationZoom,
            };
            conversation.Entries.Add(entry);
            MMConversation.Position = currentEntryIndex - 1;
            ShowNextLine?.Invoke(MMConversation.mmConversation, new object[] { true });
            RenderDraft();
            // The advance arrow stays hidden on input pages, where Enter submits instead.
            MMConversation.mmConversation.NextArrowContainer.SetActive(false);
        }

        private void SetVisibleLine(string text, bool instant)
        {
            visibleLine = text;
            // Updated even when the dialogue is not current; the bounds check skips the write if
            // the index has no entry yet.
            if (conversation != null && conversation.Entries.Count > currentEntryIndex) conversation.Entries[currentEntryIndex].TermToSpeak = text;
            if (!IsCurrent()) return;
            if (instant)
            {
                // Instant text stops the typewriter and sets the text directly, so no letter
                // events fire and the mouth does not move; ShowText animates and fires them.
                MMConversation.mmConversation.TextPlayer.StopShowingText();
                MMConversation.mmConversation.TextPlayer.GetComponent<TextMeshProUGUI>().text = text;
            }
            else MMConversation.mmConversation.TextPlayer.ShowText(text);
        }

        private void OnCharacterVisible(char character)
        {
            // Mouth and voice react only while a reply is typing out.
            if (!IsCurrent() || !replyVisible || waiting || replyFinished) return;
            // Spaces and punctuation close the mouth right away.
            if (!char.IsLetterOrDigit(character)) { StopSpeaking(); return; }
            lastVisibleCharacter = Time.unscaledTime; visibleLetterEvents++;
            if (!followerVoiceStarted) StartFollowerVoice();
            // The generic humanoid mouth is driven frame-by-frame. Native SetOut
            // is one-shot and is visually replaced by animation/Body/Mouth draws.
            if (mouthSpeaking && Time.unscaledTime - lastMouthAdvance >= 0.12f)
            {
                FollowerEmotion.AdvanceSpeakingMouth(follower);
                lastMouthAdvance = Time.unscaledTime;
                return;
            }
            if (!mouthSpeaking)
            {
                // StartSpeakingMouth reports whether it took hold; on failure the next letter
                // tries again.
                mouthSpeaking = FollowerEmotion.StartSpeakingMouth(follower);
                if (mouthSpeaking) { mouthStarts++; lastMouthAdvance = Time.unscaledTime; }
            }
        }
        private void StopSpeaking()
        {
            // Repeated calls are harmless.
            if (!mouthSpeaking) return;
            FollowerEmotion.StopSpeakingMouth(follower);
            mouthSpeaking = false;
        }

        private void StopFollowerVoice(bool fade = false)
        {
            // Cleared first, so the next reply starts muted even if no sound instance exists.
            followerVoiceStarted = false;
            if (!IsCurrent() || TalkSoundInstance == null) return;
            try
            {
                MMConversation dialogue = MMConversation.mmConversation;
                object value = TalkSoundInstance.GetValue(dialogue);
                if (value is FMOD.Studio.EventInstance sound && sound.isValid())
                {
                    // The instance is detached from the box before it is faded or stopped, so
                    // later reads of the field no longer find it.
                    TalkSoundInstance.SetValue(dialogue, default(FMOD.Studio.EventInstance));
                    if (fade) plugin.RunConversation(FadeFollowerVoice(sound));
                    else AudioManager.Instance.StopLoop(sound, FMOD.Studio.STOP_MODE.IMMEDIATE);
                }
            }
            catch (Exception ex) { plugin.LogActionError("dialogue voice", ex); }
        }

        // Keep the clip audibly silent until the first typed letter, then
        // unmute that same instance without waiting for its tail.
        private void MuteFollowerVoice()
        {
            // Skips once the voice has started, so a retyped reply does not silence a running
            // voice.
            if (!IsCurrent() || TalkSoundInstance == null || followerVoiceStarted) return;
            object value = TalkSoundInstance.GetValue(MMConversation.mmConversation);
            if (value is FMOD.Studio.EventInstance sound && sound.isValid()) sound.setVolume(0f);
        }

        private void StartFollowerVoice()
        {
            if (!IsCurrent() || TalkSoundInstance == null) return;
            object value = TalkSoundInstance.GetValue(MMConversation.mmConversation);
            if (value is FMOD.Studio.EventInstance sound && sound.isValid())
            {
                sound.setVolume(1f);
                followerVoiceStarted = true;
                followerVoiceStartedAt = Time.unscaledTime;
            }
        }

        private IEnumerator FadeFollowerVoice(FMOD.Studio.EventInstance sound)
        {
            float volume = 1f;
            // The ramp starts from the current volume, or 1 if it cannot be read.
            if (sound.getVolume(out float start) == FMOD.RESULT.OK) volume = start;
            fadingVoices.Add(sound);
            float elapsed = 0f;
            try
            {
                // Linear 0.4 s ramp: starting at 0.8, after 0.1 s the volume is 0.8 × (1 − 0.25) =
                // 0.6.
                while (sound.isValid() && elapsed < 0.4f)
                {
                    elapsed += Time.unscaledDeltaTime;
                    sound.setVolume(volume * (1f - Mathf.Clamp01(elapsed / 0.4f)));
                    yield return null;
                }
            }
            finally
            {
                // Hard-stops the instance once the ramp ends or it becomes invalid, and drops it
                // from the list.
                if (sound.isValid()) AudioManager.Instance.StopLoop(sound, FMOD.Studio.STOP_MODE.IMMEDIATE);
                fadingVoices.Remove(sound);
            }
        }

        private void StopPendingFades()
        {
            // Cuts every fade in progress at once, used when a new turn or a close must not
            // overlap an old voice.
            foreach (FMOD.Studio.EventInstance sound in fadingVoices.ToArray())
                if (sound.isValid()) AudioManager.Instance.StopLoop(sound, FMOD.Studio.STOP_MODE.IMMEDIATE);
            fadingVoices.Clear();
        }

        private void UnsubscribeTextPlayer()
        {
            // The null check makes repeated calls from Close and OnConversationClosed harmless.
            if (subscribedTextPlayer == null) return;
            subscribedTextPlayer.onCharacterVisible.RemoveListener(OnCharacterVisible);
            subscribedTextPlayer = null;
        }

        /// <summary>
        /// All three must hold: this dialogue has a conversation, the box is showing that same
        /// object, and the box exists.
        /// </summary>
        private bool IsCurrent() { return conversation != null && MMConversation.CURRENT_CONVERSATION == conversation && MMConversation.mmConversation != null; }

        private void OnConversationClosed()
        {
            // Runs for any native close, including one caused by Close.
            UnsubscribeTextPlayer();
            StopSpeaking(); FollowerEmotion.ReleaseSpeakingMouth(follower); StopPendingFades();
            conversation = null;
            // Free the static active reference the moment the conversation is
            // genuinely over so subsequent dialogues don't observe a stale one.
            if (active == this) active = null;
            // SkipAfterCutscene and any forced native close are interruptions,
            // not completed turns. Preserve their unsaved text in Settings.
            if (!closing) (interrupted ?? closed)?.Invoke();
        }
    }
}
