/*
 * Adds a conversation button to the prisoner menu by cloning the menu's read-mind button, so the
 * new button inherits that button's look and placement. Install reads the menu's private button
 * and follower fields through reflection. It wires the clone to hide the menu and open a prison
 * talk for that follower. When no layout group governs the buttons, it also re-spaces the three
 * stock buttons to free the bottom slot for the clone. Each menu's clone is kept in a dictionary
 * so RefreshActive can relabel it when the UI language changes and Remove can forget it.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using I2.Loc;
using Lamb.UI;
using Lamb.UI.PrisonerMenu;
using UnityEngine;
using UnityEngine.UI;

namespace FollowerTalk
{
    internal static class PrisonTalkMenu
    {
        /// <summary>
        /// Holds one clone per menu instance; an entry stays until Remove is called for that menu.
        /// </summary>
        private static readonly Dictionary<UIPrisonerMenuController, MMButton> Buttons =
            new Dictionary<UIPrisonerMenuController, MMButton>();

        public static void Install(UIPrisonerMenuController __instance)
        {
            // A menu that already has an entry is skipped, so repeated calls never add a second
            // clone.
            if (__instance == null || Buttons.ContainsKey(__instance))
            {
                return;
            }

            MMButton original = AccessTools.Field(typeof(UIPrisonerMenuController), "_readMindButton")
                ?.GetValue(__instance) as MMButton;
            FollowerInfo followerInfo = AccessTools.Field(typeof(UIPrisonerMenuController), "_followerInfo")
                ?.GetValue(__instance) as FollowerInfo;
            // If either private field is missing or empty, nothing is cloned and the menu is not
            // recorded.
            if (original == null || followerInfo == null)
            {
                return;
            }

            // Reuse the menu's own button instead of creating an asymmetric free
            // floater. The clone keeps the original placement, font and shape.
            GameObject clone = Object.Instantiate(original.gameObject, original.transform.parent);
            clone.name = "FollowerTalk_PrisonConversation";
            clone.transform.SetAsLastSibling();

            MMButton button = clone.GetComponent<MMButton>();
            // The clone carries over the read-mind click handlers, which are cleared before the
            // talk handler is attached.
            button.onClick.RemoveAllListeners();
            // The ID is copied at install time, so a click opens the talk for the follower the
            // menu showed when the button was made.
            int followerId = followerInfo.ID;
            button.onClick.AddListener(delegate ()
            {
                __instance.Hide(false);
                Plugin.Instance.OpenPrisonTalk(followerId, __instance);
            });

            Localize[] localized = clone.GetComponentsInChildren<Localize>(true);
            foreach (Localize component in localized)
            {
                // These are disabled so the copied localization components do not overwrite the
                // label that SetLabel writes.
                component.enabled = false;
            }

            // If the parent has a layout, it owns placement. Otherwise spread the
            // three original buttons over the upper slots and put the clone in the
            // lowest one.
            bool hasLayout = original.transform.parent.GetComponent<LayoutGroup>() != null;
            RectTransform slotAnchor = clone.transform as RectTransform;
            if (!hasLayout && slotAnchor != null)
            {
                RectTransform[] menuButtons = new[] { "_readMindButton", "_releaseButton", "_reeducateButton" }
                    .Select(name => AccessTools.Field(typeof(UIPrisonerMenuController), name)
                        ?.GetValue(__instance) as MMButton)
                    .Where(item => item != null && item.transform is RectTransform)
                    .Select(item => (RectTransform)item.transform)
                    .ToArray();
                if (menuButtons.Length == 3)
                {
                    float top = menuButtons.Max(item => item.anchoredPosition.y);
                    float bottom = menuButtons.Min(item => item.anchoredPosition.y);
                    RectTransform[] sorted = menuButtons.OrderByDescending(item => item.anchoredPosition.y).ToArray();
                    for (int index = 0; index < sorted.Length; index++)
                    {
                        // Sorted from the top, the buttons take evenly spaced quarter steps of the
                        // old span. With top 100 and bottom -50 they move to 100, 50 and 0, and
                        // the clone takes -50.
                        sorted[index].anchoredPosition = new Vector2(sorted[index].anchoredPosition.x,
                            Mathf.Lerp(top, bottom, index / 3f));
                    }

                    slotAnchor.anchoredPosition = new Vector2(slotAnchor.anchoredPosition.x, bottom);
                }
            }

            Buttons[__instance] = button;
            SetLabel(button, Plugin.Instance.UiLanguage);
        }

        public static void RefreshActive(string language)
        {
            // Only the prisoner menu that is currently active gets relabelled; other recorded
            // clones keep their text.
            UIPrisonerMenuController menu = UIManager.GetActiveMenu<UIPrisonerMenuController>();
            if (menu != null && Buttons.TryGetValue(menu, out MMButton button))
            {
                SetLabel(button, language);
            }
        }

        public static void Remove(UIPrisonerMenuController __instance)
        {
            Buttons.Remove(__instance);
        }

        private static void SetLabel(MMButton button, string language)
        {
            if (button == null)
            {
                return;
            }

            // Writes the same title into every text component under the button, including inactive
            // ones.
            foreach (TMPro.TextMeshProUGUI label in button.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true))
            {
                label.text = UiText.Get(language, "talk.title");
            }
        }
    }
}
