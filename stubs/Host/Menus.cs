// Stand-in for the game's menus (UI manager, buttons, pause, altar and prisoner menus, menu navigation),
// written from what src/ calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Lamb.UI;
using Lamb.UI.FollowerInteractionWheel;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>A menu button: its label is the first TextMeshProUGUI below it.</summary>
public class MMButton : MonoBehaviour
{
    private UnityEvent click;
    // A box, not a reference the engine's Instantiate re-points: a copy finds another owner here and
    // starts with no listeners, as listeners added at run time are not copied by the engine.
    private StrongBox<MMButton> clickOwner;
    public Action OnSelected;

    public UnityEvent onClick
    {
        get
        {
            if (click == null || clickOwner == null || !ReferenceEquals(clickOwner.Value, this)) { click = new UnityEvent(); clickOwner = new StrongBox<MMButton>(this); }
            return click;
        }
    }

    internal string Label
    {
        get { TextMeshProUGUI text = GetComponentInChildren<TextMeshProUGUI>(true); return text != null ? text.text : name; }
    }

    internal void Click()
    {
        OnSelected?.Invoke();
        onClick.Invoke();
    }
}

/// <summary>Tells the game's altar is in the scene.</summary>
public class Interaction_TempleAltar : MonoBehaviour
{
    public static Interaction_TempleAltar Instance { get; private set; }

    private void Awake() { Instance = this; }
}

namespace src.UINavigator
{
    public class UINavigatorNew : MonoSingleton<UINavigatorNew>
    {
        public PlayerFarming AllowInputOnlyFromPlayer;
        /// <summary>While true the game's menus take no input (StubHost.Menus.ClickButton refuses).</summary>
        public bool LockInput;
    }
}

namespace Lamb.UI
{
    public class UIManager : MonoSingleton<UIManager>
    {
        /// <summary>What happened in the menus (buttons pressed, menus opened), newest last.</summary>
        internal static readonly List<string> Events = new List<string>();
        private UIFollowerInteractionWheelOverlayController wheelTemplate;

        /// <summary>An inactive wheel kept as the template that the game clones.</summary>
        public UIFollowerInteractionWheelOverlayController FollowerInteractionWheelTemplate
        {
            get
            {
                if (wheelTemplate == null)
                {
                    var template = new GameObject("FollowerInteractionWheelTemplate");
                    template.SetActive(false);
                    template.transform.SetParent(transform);
                    wheelTemplate = template.AddComponent<UIFollowerInteractionWheelOverlayController>();
                }
                return wheelTemplate;
            }
        }

        private bool navigationLockedLastFrame;

        /// <summary>Escape backs out of the newest open menu; with none open, no follower held, no wheel open
        /// and menu navigation not locked (now or at the end of the last frame), it shows the pause menu.</summary>
        private void Update()
        {
            if (!Input.GetKeyDown(KeyCode.Escape) || navigationLockedLastFrame || src.UINavigator.UINavigatorNew.Instance.LockInput) return;
            UIMenuBase open = GetActiveMenu<UIMenuBase>();
            if (open != null) { open.Hide(false); return; }
            if (FindObjectsOfType<interaction_FollowerInteraction>().Any(interaction => interaction.Held)) return;
            if (GetActiveMenu<UIFollowerInteractionWheelOverlayController>() != null) return;
            ShowPauseMenu();
        }

        private void LateUpdate() { navigationLockedLastFrame = src.UINavigator.UINavigatorNew.Instance.LockInput; }

        /// <summary>The newest live, active object of type T, or null.</summary>
        public static T GetActiveMenu<T>() where T : UnityEngine.Object
        {
            T found = null;
            foreach (T item in UnityEngine.Object.FindObjectsOfType<T>())
            {
                if (item == null) continue;
                if (item is Component component && !component.gameObject.activeInHierarchy) continue;
                found = item;
            }
            return found;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ShowPauseMenu()
        {
            UIPauseMenuController menu = GetActiveMenu<UIPauseMenuController>();
            if (menu == null) menu = UIPauseMenuController.Create();
            menu.Show(false);
        }

        internal static void Log(string line)
        {
            Events.Add(line);
            if (Events.Count > 20) Events.RemoveAt(0);
        }
    }

    /// <summary>Shared show/hide for the stand-in menus: hiding takes a short animation unless immediate.</summary>
    public abstract class UIMenuBase : MonoBehaviour
    {
        internal abstract string Title { get; }
        private bool hiding;

        public void Show(bool immediate = false)
        {
            hiding = false;
            gameObject.SetActive(true);
            OnShowStarted();
        }

        public void Hide(bool immediate = false)
        {
            if (hiding || !gameObject.activeInHierarchy) return;
            hiding = true;
            if (immediate) FinishHide();
            else StartCoroutine(HideAnimation());
        }

        private IEnumerator HideAnimation()
        {
            yield return new WaitForSecondsRealtime(0.2f);
            FinishHide();
        }

        private void FinishHide()
        {
            if (!hiding) return;
            hiding = false;
            gameObject.SetActive(false);
            OnHideCompleted();
            if (DestroyWhenHidden) Destroy(gameObject);
        }

        protected virtual bool DestroyWhenHidden => false;

        protected virtual void OnShowStarted() { UIManager.Log(Title + " shown."); }
        protected virtual void OnHideCompleted() { UIManager.Log(Title + " hidden."); }

        internal static GameObject Node(string name, Transform parent)
        {
            var node = new GameObject(name, typeof(RectTransform));
            if (parent != null) node.transform.SetParent(parent);
            return node;
        }

        internal static TextMeshProUGUI Text(string name, Transform parent, string text)
        {
            TextMeshProUGUI label = Node(name, parent).AddComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }

        /// <summary>A button laid out like the game's: icon, localized label, placed by hand.</summary>
        internal static MMButton Button(Transform parent, string label, Vector2 position, UnityAction click)
        {
            GameObject node = Node("Button " + label, parent);
            ((RectTransform)node.transform).anchoredPosition = position;
            Node("Icon", node.transform).AddComponent<Image>();
            TextMeshProUGUI text = Text("Text", node.transform, label);
            text.gameObject.AddComponent<I2.Loc.Localize>().Term = label;
            MMButton button = node.AddComponent<MMButton>();
            button.onClick.AddListener(click);
            return button;
        }
    }

    public class UIPauseMenuController : UIMenuBase
    {
        internal override string Title => "Pause menu";

        internal static UIPauseMenuController Create()
        {
            GameObject root = Node("UIPauseMenu", null);
            UIPauseMenuController menu = root.AddComponent<UIPauseMenuController>();
            Button(root.transform, "Resume", Vector2.zero, () => menu.Hide(true));
            return menu;
        }
    }
}

namespace Lamb.UI.AltarMenu
{
    public class UIAltarMenuController : UIMenuBase
    {
        private TextMeshProUGUI _description;
        private MMButton _sermonButton;
        private MMButton _playerUpgradesButton;
        private MMButton _ritualsButton;
        private MMButton _doctrineButton;
        private MMButton _cultUpgradeButton;

        internal override string Title => "Altar menu";
        internal string Description => _description != null ? _description.text : "";

        /// <summary>Builds the menu inactive; Show activates it (the engine runs OnEnable, and Start before the next Update).</summary>
        internal static UIAltarMenuController Create()
        {
            GameObject root = Node("UIAltarMenu", null);
            root.SetActive(false);
            UIAltarMenuController menu = root.AddComponent<UIAltarMenuController>();
            menu._description = Text("Description", root.transform, "");
            Transform buttons = Node("Buttons", root.transform).transform;
            MMButton Add(string label, float x)
            {
                MMButton button = Button(buttons, label, new Vector2(x, -200f), () => { UIManager.Log("Altar: " + label + " chosen."); menu.Hide(false); });
                button.OnSelected = () => menu._description.text = label;
                return button;
            }
            menu._sermonButton = Add("Sermon", -400f);
            menu._playerUpgradesButton = Add("Player upgrades", -200f);
            menu._ritualsButton = Add("Rituals", 0f);
            menu._doctrineButton = Add("Doctrine", 200f);
            menu._cultUpgradeButton = Add("Cult upgrades", 400f);
            return menu;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            _description.text = "Altar";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable()
        {
            if (_description != null && string.IsNullOrEmpty(_description.text)) _description.text = "Altar";
        }
    }
}

namespace Lamb.UI.PrisonerMenu
{
    /// <summary>Destroyed once hidden, after OnHideCompleted.</summary>
    public class UIPrisonerMenuController : UIMenuBase
    {
        private MMButton _readMindButton;
        private MMButton _releaseButton;
        private MMButton _reeducateButton;
        private FollowerInfo _followerInfo;

        internal override string Title => "Prisoner menu (" + (_followerInfo != null ? _followerInfo.Name : "?") + ")";

        internal static UIPrisonerMenuController Create(FollowerInfo followerInfo)
        {
            GameObject root = Node("UIPrisonerMenu", null);
            root.SetActive(false);
            UIPrisonerMenuController menu = root.AddComponent<UIPrisonerMenuController>();
            menu._followerInfo = followerInfo;
            Transform buttons = Node("Buttons", root.transform).transform;
            MMButton Add(string label, float y) =>
                Button(buttons, label, new Vector2(0f, y), () => { UIManager.Log("Prison: " + label + " chosen for " + followerInfo.Name + "."); menu.Hide(false); });
            menu._readMindButton = Add("Read mind", 100f);
            menu._releaseButton = Add("Release", 25f);
            menu._reeducateButton = Add("Reeducate", -50f);
            return menu;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnShowStarted()
        {
            base.OnShowStarted();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnHideCompleted()
        {
            base.OnHideCompleted();
        }

        protected override bool DestroyWhenHidden => true;
    }
}
