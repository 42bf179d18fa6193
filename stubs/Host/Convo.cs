// Stand-in for the game's conversation box (MMTools.MMConversation with its ConversationObject and
// ConversationEntry), its text mesh (TMPro) and its typewriter (Febucci.UI). Written from what src/
// calls (NativeDialogue, TalkWindow), directly and by reflection. There is no camera, letterbox or
// localisation: a line's text is shown as given.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Febucci.UI;
using Febucci.UI.Core;
using TMPro;
using UnityEngine;

namespace TMPro
{
    /// <summary>A text label. Setting the same text again changes nothing; new text shows whole
    /// unless a typewriter then limits maxVisibleCharacters.</summary>
    public class TextMeshProUGUI : MonoBehaviour
    {
        private string m_text = "";
        public int maxVisibleCharacters = int.MaxValue;

        public string text
        {
            get => m_text;
            set
            {
                value ??= "";
                if (value == m_text) return;
                m_text = value;
                maxVisibleCharacters = int.MaxValue;
            }
        }

        /// <summary>The characters the text shows, rich-text tags left out and &amp;lt; &amp;gt; &amp;amp; read as one character.</summary>
        internal static List<char> Letters(string richText)
        {
            var letters = new List<char>();
            for (int i = 0; i < richText.Length; i++)
            {
                char c = richText[i];
                if (c == '<')
                {
                    int close = richText.IndexOf('>', i + 1);
                    int open = richText.IndexOf('<', i + 1);
                    int start = i + 1 < richText.Length && richText[i + 1] == '/' ? i + 2 : i + 1;
                    if (close > start && (open < 0 || open > close) && start < richText.Length && (char.IsLetter(richText[start]) || richText[start] == '#'))
                    {
                        i = close;
                        continue;
                    }
                }
                if (c == '&')
                {
                    if (string.CompareOrdinal(richText, i, "&lt;", 0, 4) == 0) { letters.Add('<'); i += 3; continue; }
                    if (string.CompareOrdinal(richText, i, "&gt;", 0, 4) == 0) { letters.Add('>'); i += 3; continue; }
                    if (string.CompareOrdinal(richText, i, "&amp;", 0, 5) == 0) { letters.Add('&'); i += 4; continue; }
                }
                letters.Add(c);
            }
            return letters;
        }

        /// <summary>The characters shown now (at most maxVisibleCharacters of them).</summary>
        internal string VisibleText
        {
            get
            {
                List<char> letters = Letters(m_text);
                int count = Math.Min(letters.Count, Math.Max(0, maxVisibleCharacters));
                return new string(letters.GetRange(0, count).ToArray());
            }
        }
    }
}

namespace Febucci.UI.Core
{
    /// <summary>Raised with each character as the typewriter shows it.</summary>
    [Serializable]
    public class CharEvent : UnityEngine.Events.UnityEvent<char> { }
}

namespace Febucci.UI
{
    /// <summary>Animates the text of the text mesh on its object.</summary>
    public class TextAnimator : MonoBehaviour
    {
        /// <summary>True once every character of the current text is visible (also for no text).</summary>
        public bool allLettersShown
        {
            get
            {
                TextMeshProUGUI tmp = GetComponent<TextMeshProUGUI>();
                return tmp == null || tmp.maxVisibleCharacters >= TextMeshProUGUI.Letters(tmp.text).Count;
            }
        }
    }

    /// <summary>The typewriter: ShowText reveals the text one character a frame at most (0.03 s apart,
    /// longer after punctuation), in real time, firing onCharacterVisible for each.</summary>
    public class TextAnimatorPlayer : MonoBehaviour
    {
        public bool useTypeWriter = true;
        public CharEvent onCharacterVisible = new CharEvent();
        public UnityEngine.Events.UnityEvent onTextShowed = new UnityEngine.Events.UnityEvent();

        private bool typing;
        private string typed = "";
        private float waited, wait;

        public TextAnimator textAnimator => GetComponent<TextAnimator>();
        internal bool IsTyping => typing;

        public void ShowText(string text)
        {
            TextMeshProUGUI tmp = GetComponent<TextMeshProUGUI>();
            tmp.text = text ?? "";
            typed = tmp.text;
            if (!useTypeWriter || TextMeshProUGUI.Letters(typed).Count == 0)
            {
                typing = false;
                tmp.maxVisibleCharacters = int.MaxValue;
                onTextShowed.Invoke();
                return;
            }
            tmp.maxVisibleCharacters = 0;
            typing = true;
            waited = 0f;
            wait = 0f;
        }

        /// <summary>Shows the rest of the text at once, without character events.</summary>
        public void SkipTypewriter()
        {
            if (!typing) return;
            typing = false;
            GetComponent<TextMeshProUGUI>().maxVisibleCharacters = int.MaxValue;
            onTextShowed.Invoke();
        }

        /// <summary>Stops the typewriter where it is.</summary>
        public void StopShowingText() { typing = false; }

        private void Update()
        {
            if (!typing) return;
            TextMeshProUGUI tmp = GetComponent<TextMeshProUGUI>();
            // Text set on the mesh directly replaces what was being typed, and shows whole.
            if (tmp.text != typed) { typing = false; return; }
            waited += Time.unscaledDeltaTime;
            if (waited + 1e-4f < wait) return;
            List<char> letters = TextMeshProUGUI.Letters(typed);
            char shown = letters[tmp.maxVisibleCharacters];
            tmp.maxVisibleCharacters++;
            waited = 0f;
            wait = shown == '.' || shown == '!' || shown == '?' ? 0.35f : shown == ',' || shown == ';' || shown == ':' ? 0.15f : 0.03f;
            bool done = tmp.maxVisibleCharacters >= letters.Count;
            if (done) typing = false;
            onCharacterVisible.Invoke(shown);
            if (done) onTextShowed.Invoke();
        }
    }
}

namespace MMTools
{
    /// <summary>The conversation box: shows a conversation's entries one at a time, the speaker's name as
    /// the title and the line through the typewriter. Return or KeypadEnter advances, and after the last
    /// entry closes.</summary>
    public class MMConversation : MonoBehaviour
    {
        public static MMConversation mmConversation;
        public static ConversationObject CURRENT_CONVERSATION;
        /// <summary>Index of the entry shown.</summary>
        public static int Position;

        public TextAnimatorPlayer TextPlayer;
        public TextMeshProUGUI TitleText;
        public GameObject NextArrowContainer;
        private FMOD.Studio.EventInstance talkSoundInstance;

        /// <summary>Makes the conversation current and shows its first entry. The options are kept for the
        /// callers; the stand-in has no camera, letterbox or player lock to apply them to.</summary>
        public static void Play(ConversationObject conversation, bool lockPlayer = true, bool zoomCamera = true, bool showLetterbox = true,
            bool showControls = true, bool playVoices = true, bool skippable = false, bool showResponses = false)
        {
            if (conversation == null) throw new ArgumentNullException(nameof(conversation));
            if (mmConversation == null) mmConversation = Create();
            MMConversation box = mmConversation;
            box.StopTalkSound();
            box.TextPlayer.StopShowingText();
            CURRENT_CONVERSATION = conversation;
            Position = -1;
            box.gameObject.SetActive(true);
            box.ShowNextLine(playVoices);
        }

        private static MMConversation Create()
        {
            var root = new GameObject("Conversation");
            MMConversation box = root.AddComponent<MMConversation>();
            var title = new GameObject("Title");
            title.transform.SetParent(root.transform);
            box.TitleText = title.AddComponent<TextMeshProUGUI>();
            var text = new GameObject("Text");
            text.transform.SetParent(root.transform);
            text.AddComponent<TextMeshProUGUI>();
            text.AddComponent<TextAnimator>();
            box.TextPlayer = text.AddComponent<TextAnimatorPlayer>();
            box.NextArrowContainer = new GameObject("NextArrow");
            box.NextArrowContainer.transform.SetParent(root.transform);
            return box;
        }

        private void Update()
        {
            if (CURRENT_CONVERSATION == null) return;
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) HandleNextClicked();
        }

        /// <summary>Completes a line still being typed; otherwise shows the next entry, or closes after the
        /// last one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleNextClicked()
        {
            ConversationObject conversation = CURRENT_CONVERSATION;
            if (conversation == null) return;
            if (!TextPlayer.textAnimator.allLettersShown) { TextPlayer.SkipTypewriter(); return; }
            if (Position + 1 < conversation.Entries.Count) ShowNextLine(true);
            else Close(null);
        }

        /// <summary>Shows the entry after Position: its speaker's name as the title and its text. A line
        /// that is not the player's starts the speaker's talk sound when playVoice is set.</summary>
        private void ShowNextLine(bool playVoice)
        {
            ConversationObject conversation = CURRENT_CONVERSATION;
            if (conversation == null) return;
            if (Position + 1 >= conversation.Entries.Count) { Close(null); return; }
            Position++;
            StopTalkSound();
            ConversationEntry entry = conversation.Entries[Position];
            TitleText.text = entry.CharacterName ?? "";
            NextArrowContainer.SetActive(true);
            UpdateText();
            if (playVoice && !entry.SpeakerIsPlayer)
            {
                string sound = string.IsNullOrEmpty(entry.soundPath) ? "event:/dialogue/talk" : entry.soundPath;
                talkSoundInstance = AudioManager.Instance.CreateLoop(sound, entry.Speaker, true);
            }
            entry.Callback?.Invoke();
        }

        /// <summary>Puts the current entry's text in the box through the typewriter.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateText()
        {
            ConversationObject conversation = CURRENT_CONVERSATION;
            if (conversation == null || Position < 0 || Position >= conversation.Entries.Count) return;
            TextPlayer.ShowText(conversation.Entries[Position].TermToSpeak ?? "");
        }

        /// <summary>Closes at once: the conversation is no longer current, its close callback runs, then andThen.</summary>
        public void CloseImmediately(bool resetCamera = true, Action andThen = null, bool restorePlayer = true)
        {
            Close(andThen);
        }

        private void Close(Action andThen)
        {
            ConversationObject conversation = CURRENT_CONVERSATION;
            CURRENT_CONVERSATION = null;
            StopTalkSound();
            TextPlayer.StopShowingText();
            gameObject.SetActive(false);
            conversation?.CallBack?.Invoke();
            andThen?.Invoke();
        }

        private void StopTalkSound()
        {
            if (talkSoundInstance.isValid()) AudioManager.Instance.StopLoop(talkSoundInstance, FMOD.Studio.STOP_MODE.IMMEDIATE);
            talkSoundInstance = default(FMOD.Studio.EventInstance);
        }

        internal FMOD.Studio.EventInstance TalkSound => talkSoundInstance;
    }
}

/// <summary>A conversation: its entries in order, and the callback run when the box closes it.</summary>
public class ConversationObject
{
    public List<ConversationEntry> Entries;
    public List<string> Responses;
    public Action CallBack;
    public Action<int> ResponseCallBack;

    public ConversationObject(List<ConversationEntry> Entries, List<string> Responses, Action CallBack, Action<int> ResponseCallBack)
    {
        this.Entries = Entries ?? new List<ConversationEntry>();
        this.Responses = Responses;
        this.CallBack = CallBack;
        this.ResponseCallBack = ResponseCallBack;
    }
}

/// <summary>One line of a conversation: who says it and what.</summary>
public class ConversationEntry
{
    public GameObject Speaker;
    public string TermToSpeak;
    public string Animation;
    public string soundPath;
    /// <summary>Run when the box shows this line.</summary>
    public Action Callback;
    public string CharacterName;
    public bool SpeakerIsPlayer;
    public bool SetZoom;
    public float Zoom;
    public Spine.Unity.SkeletonAnimation SkeletonData;
    public int followerID = -1;

    public ConversationEntry(GameObject Speaker, string TermToSpeak, string Animation = "", string soundPath = "", Action Callback = null, string CharacterName = "")
    {
        this.Speaker = Speaker;
        this.TermToSpeak = TermToSpeak;
        this.Animation = Animation;
        this.soundPath = soundPath;
        this.Callback = Callback;
        this.CharacterName = CharacterName;
    }
}
