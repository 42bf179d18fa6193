/*
 * Runs follower actions (pet, gift, drink, inspire, tithe, bless) against an
 * interaction_FollowerInteraction, reaching its non-public members through reflection and passing
 * each chosen command to its finalize method. Each action returns true once it has started, and
 * false when a precondition fails or an exception is caught, with the error logged through Plugin.
 * Gift and drink build a new interaction wheel from the UI manager's template, store it in the
 * interaction's wheel field, and send a choice or a cancel back to the finalizer or to Close.
 * Tithe and bless set the follower's stat flag before starting a coroutine through
 * Plugin.RunConversation, reset it if starting throws, and call back into Plugin once the routine
 * ends.
 */
using Lamb.UI.FollowerInteractionWheel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;

namespace FollowerTalk {
internal static class NativeFollowerActions {
    /// <summary>
    /// These lookups run once, when the type is initialised; GetMethod returns null when no member
    /// matches, which is why each action checks the field before invoking it.
    /// </summary>
    static readonly MethodInfo FinishCommand =
        typeof(interaction_FollowerInteraction).GetMethod("OnFollowerCommandFinalized", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Type.EmptyTypes selects the parameterless overload of Close, so invoking it with null
    /// arguments matches its signature.
    /// </summary>
    static readonly MethodInfo CloseInteraction =
        typeof(interaction_FollowerInteraction).GetMethod("Close", BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null);

    static readonly MethodInfo ExtortRoutine =
        typeof(interaction_FollowerInteraction).GetMethod("ExtortMoneyRoutine", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Storing the created wheel here lets the interaction treat it as its own wheel; the field is
    /// set back to null if building the menu fails.
    /// </summary>
    static readonly FieldInfo InteractionWheel = typeof(interaction_FollowerInteraction).GetField("followerInteractionWheelInstance", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Searches the demand, old-age and drunk groups in that order and returns the first Pet or
    /// SpookyPet item that is available; a group that throws is skipped so the others are still
    /// searched, and null means none qualified.
    /// </summary>
    static CommandItem PetCommand(Follower follower) {
        foreach (var groups in new Func<Follower, List<CommandItem>>[] {
            FollowerCommandGroups.MakeDemandCommands,
            FollowerCommandGroups.OldAgeCommands,
            FollowerCommandGroups.DrunkCommands
        }) {
            try {
                foreach (var command in groups(follower)) {
                    if ((command.Command == FollowerCommands.Pet ||
                            command.Command == FollowerCommands.SpookyPet)
                        && command.IsAvailable(follower))
                        return command;
                }
            } catch (Exception) {}
        }
        return null;
    }
    public static bool CanPet(Follower follower) => PetCommand(follower) != null;
    public static bool Pet(Follower follower, interaction_FollowerInteraction interaction) {
        if (FinishCommand == null) return false;
        try {
            var command = PetCommand(follower);
            if (command == null) return false;
            // The finalizer takes an array of commands, the same shape the wheel hands to
            // OnItemChosen, so a single command is wrapped in a one-element array.
            FinishCommand.Invoke(interaction,
                new object[] { new FollowerCommands[] { command.Command } });
            return true;
        } catch (Exception ex) {
            Plugin.Instance.LogActionError("pet", ex);
            return false;
        }
    }

    public static bool ShowGiftMenu(Follower follower, interaction_FollowerInteraction interaction) {
        var gifts = FollowerCommandGroups.GiftCommands(follower);
        // An empty gift list returns false before any UI object is created.
        if (gifts.Count == 0 || FinishCommand == null) return false;

        UIFollowerInteractionWheelOverlayController wheel = null;
        try {
            wheel = UnityEngine.Object.Instantiate(
                MonoSingleton<Lamb.UI.UIManager>.Instance.FollowerInteractionWheelTemplate.gameObject)
                .GetComponent<UIFollowerInteractionWheelOverlayController>();
            // With ?. the wheel is still shown when the field lookup failed; only the
            // interaction's reference to it is lost.
            InteractionWheel?.SetValue(interaction, wheel);
            // Restricts menu navigation input to the player who opened this interaction.
            src.UINavigator.UINavigatorNew.Instance.AllowInputOnlyFromPlayer = interaction.playerFarming;
            wheel.Show(follower, gifts, false, true);
            // A null or empty choice is ignored; otherwise the gift is tracked before finalizing,
            // and ClearGift in the catch undoes that tracking before the interaction is closed.
            wheel.OnItemChosen += (commands) => {
                if (commands == null || commands.Length == 0) return;
                Plugin.Instance.LogGiftSelection(commands[0].ToString());
                Plugin.Instance.TrackGift(follower);
                try { FinishCommand.Invoke(interaction, new object[] { commands }); }
                catch (Exception ex) {
                    Plugin.Instance.ClearGift(follower);
                    Plugin.Instance.LogActionError("gift", ex);
                    CloseInteraction?.Invoke(interaction, null);
                }
            };
            wheel.OnCancel += () => {
                Plugin.Instance.LogGiftSelection("cancel");
                Plugin.Instance.ClearGift(follower);
                CloseInteraction?.Invoke(interaction, null);
            };
            // Starts the conversation state focused on the interaction's object, as the native
            // wheel does while it is open.
            GameManager.GetInstance().OnConversationNew(true, true);
            GameManager.GetInstance().OnConversationNext(interaction.gameObject, 4f);
            return true;
        } catch (Exception ex) {
            // Undoes the field assignment and destroys a partly built wheel so that no stray wheel
            // object remains after a failure.
            InteractionWheel?.SetValue(interaction, null);
            if (wheel != null) UnityEngine.Object.Destroy(wheel.gameObject);
            Plugin.Instance.LogActionError("gift", ex);
            return false;
        }
    }

    public static bool CanDrink(Follower follower) {
        try {
            var root = FollowerCommandItems.DrinkSomething(follower);
            return root?.SubCommands != null && root.SubCommands.Count > 0;
        } catch (Exception) { return false; }
    }
    /// <summary>
    /// Follows the same flow as ShowGiftMenu, using the drink root's sub-commands as the wheel
    /// items and with no gift tracking.
    /// </summary>
    public static bool ShowDrinkMenu(Follower follower, interaction_FollowerInteraction interaction) {
        var root = FollowerCommandItems.DrinkSomething(follower);
        if (root?.SubCommands == null || root.SubCommands.Count == 0 || FinishCommand == null) return false;
        UIFollowerInteractionWheelOverlayController wheel = null;
        try {
            wheel = UnityEngine.Object.Instantiate(
                MonoSingleton<Lamb.UI.UIManager>.Instance.FollowerInteractionWheelTemplate.gameObject)
                .GetComponent<UIFollowerInteractionWheelOverlayController>();
            InteractionWheel?.SetValue(interaction, wheel);
            src.UINavigator.UINavigatorNew.Instance.AllowInputOnlyFromPlayer = interaction.playerFarming;
            wheel.Show(follower, root.SubCommands, false, true);
            wheel.OnItemChosen += (commands) => {
                if (commands == null || commands.Length == 0) return;
                try { FinishCommand.Invoke(interaction, new object[] { commands }); }
                catch (Exception ex) {
                    Plugin.Instance.LogActionError("drink", ex);
                    CloseInteraction?.Invoke(interaction, null);
                }
            };
            wheel.OnCancel += () => CloseInteraction?.Invoke(interaction, null);
            GameManager.GetInstance().OnConversationNew(true, true);
            GameManager.GetInstance().OnConversationNext(interaction.gameObject, 4f);
            return true;
        } catch (Exception ex) {
            InteractionWheel?.SetValue(interaction, null);
            if (wheel != null) UnityEngine.Object.Destroy(wheel.gameObject);
            Plugin.Instance.LogActionError("drink", ex);
            return false;
        }
    }

    /// <summary>
    /// Available only when the Inspire doctrine is unlocked and the follower is not already
    /// inspired; Inspire checks this again before invoking.
    /// </summary>
    public static bool CanInspire(Follower follower) =>
        DoctrineUpgradeSystem.GetUnlocked(DoctrineUpgradeSystem.DoctrineType.Inspire)
        && !follower.Brain.Stats.Inspired;
    public static bool Inspire(Follower follower, interaction_FollowerInteraction interaction) {
        if (!CanInspire(follower) || FinishCommand == null) return false;
        try {
            FinishCommand.Invoke(interaction,
                new object[] { new FollowerCommands[] { FollowerCommands.Inspire } });
            return true;
        } catch (Exception ex) { Plugin.Instance.LogActionError("inspire", ex); return false; }
    }

    public static bool CollectTithe(Follower follower, interaction_FollowerInteraction interaction) {
        // Refuses when the routine was not found, the follower has already paid, or tithing is not
        // unlocked.
        if (ExtortRoutine == null || follower.Brain.Stats.PaidTithes
            || !DoctrineUpgradeSystem.GetUnlocked(DoctrineUpgradeSystem.DoctrineType.Tithing)) return false;
        try {
            var routine = ExtortRoutine.Invoke(interaction, null) as IEnumerator;
            // A null or non-IEnumerator result returns false before the flag is set.
            if (routine == null) return false;
            // The flag is set before the routine runs, so a second call made while it is still
            // running is refused by the guard above; the catch resets it.
            follower.Brain.Stats.PaidTithes = true;
            Plugin.Instance.RunConversation(FinishTithe(routine, follower));
            return true;
        } catch (Exception ex) {
            follower.Brain.Stats.PaidTithes = false;
            Plugin.Instance.LogActionError("tithe", ex);
            return false;
        }
    }
    /// <summary>
    /// Wraps the native routine so that ResumeAfterTithe is reached only after the inner routine
    /// has been yielded.
    /// </summary>
    static IEnumerator FinishTithe(IEnumerator routine, Follower follower) {
        yield return routine;
        Plugin.Instance.ResumeAfterTithe(follower);
    }

    public static bool Bless(Follower follower, interaction_FollowerInteraction interaction) {
        // PlayerFarming.Instance is checked here because FinishBlessing passes it to BlessRoutine;
        // it is read again when the coroutine runs.
        if (follower.Brain.Stats.ReceivedBlessing || PlayerFarming.Instance == null) return false;
        try {
            follower.Brain.Stats.ReceivedBlessing = true;
            Plugin.Instance.RunConversation(FinishBlessing(interaction, follower));
            return true;
        } catch (Exception ex) {
            follower.Brain.Stats.ReceivedBlessing = false;
            Plugin.Instance.LogActionError("bless", ex);
            return false;
        }
    }
    static IEnumerator FinishBlessing(interaction_FollowerInteraction interaction, Follower follower) {
        yield return interaction.BlessRoutine(false, PlayerFarming.Instance);
        // Adds 2 faith for this follower once the blessing routine has been yielded.
        Plugin.Instance.Faith.Change(follower, 2);
    }
}
}
