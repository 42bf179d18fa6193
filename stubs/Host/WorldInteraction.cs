// Stand-in for the game's follower interaction (interaction_FollowerInteraction, Interaction_BackToWork),
// its follower commands and command items, written from what src/ calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Lamb.UI.FollowerInteractionWheel;
using UnityEngine;

public enum FollowerCommands
{
    None, Pet, SpookyPet, Inspire, Bless, Extort, Gift, Gift_Flower, Gift_Small, Gift_Medium, Gift_Necklace,
    Drink, Drink_Beer, Drink_Wine
}

public class CommandItem
{
    public FollowerCommands Command;
    public List<CommandItem> SubCommands;

    public virtual string GetTitle(Follower follower) => FollowerCommandItems.Title(Command);
    public virtual string GetDescription(Follower follower) => "";
    public virtual bool IsAvailable(Follower follower) => true;
}

public static class FollowerCommandItems
{
    /// <summary>The item that each gift or drink command hands over.</summary>
    internal static readonly Dictionary<FollowerCommands, InventoryItem.ITEM_TYPE> Items = new Dictionary<FollowerCommands, InventoryItem.ITEM_TYPE>
    {
        { FollowerCommands.Gift_Flower, InventoryItem.ITEM_TYPE.FLOWER_RED },
        { FollowerCommands.Gift_Small, InventoryItem.ITEM_TYPE.GIFT_SMALL },
        { FollowerCommands.Gift_Medium, InventoryItem.ITEM_TYPE.GIFT_MEDIUM },
        { FollowerCommands.Gift_Necklace, InventoryItem.ITEM_TYPE.NECKLACE_GOLD },
        { FollowerCommands.Drink_Beer, InventoryItem.ITEM_TYPE.DRINK_BEER },
        { FollowerCommands.Drink_Wine, InventoryItem.ITEM_TYPE.DRINK_WINE },
    };

    internal static string Title(FollowerCommands command)
    {
        if (Items.TryGetValue(command, out InventoryItem.ITEM_TYPE item))
            return InventoryItem.LocalizedName(item) + " x" + Inventory.GetItemQuantity(item);
        return command switch
        {
            FollowerCommands.Extort => "Collect Tithe",
            FollowerCommands.Gift => "Give Gift",
            FollowerCommands.SpookyPet => "Pet",
            _ => command.ToString(),
        };
    }

    internal static List<CommandItem> ItemCommands(string prefix) => Items
        .Where(entry => entry.Key.ToString().StartsWith(prefix) && Inventory.GetItemQuantity(entry.Value) > 0)
        .Select(entry => new CommandItem { Command = entry.Key }).ToList();

    /// <summary>The drink submenu: one entry per drink the player holds.</summary>
    public static CommandItem DrinkSomething(Follower follower) =>
        new CommandItem { Command = FollowerCommands.Drink, SubCommands = ItemCommands("Drink_") };
}

public static class FollowerCommandGroups
{
    private sealed class PetCommand : CommandItem
    {
        public override bool IsAvailable(Follower follower) => !follower.Brain.Stats.Petted;
    }

    public static List<CommandItem> MakeDemandCommands(Follower follower) =>
        new List<CommandItem> { new PetCommand { Command = FollowerCommands.Pet } };

    public static List<CommandItem> OldAgeCommands(Follower follower) => new List<CommandItem>();

    public static List<CommandItem> DrunkCommands(Follower follower) => new List<CommandItem>();

    /// <summary>One entry per giftable item the player holds.</summary>
    public static List<CommandItem> GiftCommands(Follower follower) => FollowerCommandItems.ItemCommands("Gift_");
}

public class interaction_FollowerInteraction : MonoBehaviour
{
    public Follower follower;
    public PlayerFarming playerFarming;
    private FollowerTaskType previousTaskType;
    private UIFollowerInteractionWheelOverlayController followerInteractionWheelInstance;
    private FollowerTask previousTask;
    internal bool Held;

    /// <summary>Opens the interaction: holds the follower, pauses the simulation and shows the command wheel.</summary>
    internal void OnInteract()
    {
        playerFarming = PlayerFarming.Instance;
        if (!Held)
        {
            previousTaskType = follower.Brain.CurrentTaskType;
            previousTask = follower.Brain.CurrentTask;
            if (previousTaskType != FollowerTaskType.None) follower.Brain.SavedFollowerTaskType = previousTaskType;
            follower.Brain.HardSwapToTask(new FollowerTask(FollowerTaskType.Talking));
            Held = true;
        }
        SimulationManager.Pause();
        GameManager.GetInstance().OnConversationNew(true, true);
        GameManager.GetInstance().OnConversationNext(gameObject, 4f);
        ShowWheel(MainCommands());
    }

    private List<CommandItem> MainCommands()
    {
        List<CommandItem> commands = COTL_API.CustomFollowerCommand.CustomFollowerCommandManager.Commands
            .Where(command => command.IsAvailable(follower)).Cast<CommandItem>().ToList();
        commands.AddRange(FollowerCommandGroups.MakeDemandCommands(follower).Where(command => command.IsAvailable(follower)));
        if (DoctrineUpgradeSystem.GetUnlocked(DoctrineUpgradeSystem.DoctrineType.Inspire) && !follower.Brain.Stats.Inspired)
            commands.Add(new CommandItem { Command = FollowerCommands.Inspire });
        if (FollowerCommandGroups.GiftCommands(follower).Count > 0) commands.Add(new CommandItem { Command = FollowerCommands.Gift });
        if (FollowerCommandItems.DrinkSomething(follower).SubCommands.Count > 0) commands.Add(new CommandItem { Command = FollowerCommands.Drink });
        if (!follower.Brain.Stats.ReceivedBlessing) commands.Add(new CommandItem { Command = FollowerCommands.Bless });
        if (DoctrineUpgradeSystem.GetUnlocked(DoctrineUpgradeSystem.DoctrineType.Tithing) && !follower.Brain.Stats.PaidTithes)
            commands.Add(new CommandItem { Command = FollowerCommands.Extort });
        return commands;
    }

    private void ShowWheel(List<CommandItem> commands)
    {
        UIFollowerInteractionWheelOverlayController wheel = Instantiate(
            MonoSingleton<Lamb.UI.UIManager>.Instance.FollowerInteractionWheelTemplate.gameObject)
            .GetComponent<UIFollowerInteractionWheelOverlayController>();
        followerInteractionWheelInstance = wheel;
        wheel.Show(follower, commands, false, true);
        wheel.OnItemChosen += OnFollowerCommandFinalized;
        wheel.OnCancel += () => Close();
    }

    private void HideWheel()
    {
        if (followerInteractionWheelInstance != null) followerInteractionWheelInstance.Hide(true);
        followerInteractionWheelInstance = null;
    }

    /// <summary>Carries out the chosen command path (the first entry is the top-level command).</summary>
    private void OnFollowerCommandFinalized(FollowerCommands[] followerCommands)
    {
        HideWheel();
        if (followerCommands == null || followerCommands.Length == 0) { Close(); return; }
        FollowerCommands command = followerCommands[0];
        FollowerCommands finalCommand = followerCommands[followerCommands.Length - 1];
        COTL_API.CustomFollowerCommand.CustomFollowerCommand custom = COTL_API.CustomFollowerCommand.CustomFollowerCommandManager.Commands
            .FirstOrDefault(entry => entry.Command == command);
        if (custom != null) { custom.Execute(this, finalCommand); return; }
        if (FollowerCommandItems.Items.TryGetValue(finalCommand, out InventoryItem.ITEM_TYPE item))
        {
            if (finalCommand.ToString().StartsWith("Gift_")) StartCoroutine(GiveAndClose(item));
            else Drink(item);
            return;
        }
        switch (command)
        {
            case FollowerCommands.Pet:
            case FollowerCommands.SpookyPet:
                follower.Brain.Stats.Petted = true;
                follower.Brain.AddAdoration(FollowerBrain.AdorationActions.Pet, null);
                Close();
                break;
            case FollowerCommands.Inspire:
                follower.Brain.Stats.Inspired = true;
                follower.Brain.AddAdoration(FollowerBrain.AdorationActions.Inspire, null);
                Close();
                break;
            case FollowerCommands.Gift:
                ShowWheel(FollowerCommandGroups.GiftCommands(follower));
                break;
            case FollowerCommands.Drink:
                ShowWheel(FollowerCommandItems.DrinkSomething(follower).SubCommands);
                break;
            case FollowerCommands.Bless:
                follower.Brain.Stats.ReceivedBlessing = true;
                StartCoroutine(BlessRoutine(true, playerFarming));
                break;
            case FollowerCommands.Extort:
                follower.Brain.Stats.PaidTithes = true;
                StartCoroutine(ExtortMoneyRoutine());
                break;
            default:
                Close();
                break;
        }
    }

    private IEnumerator GiveAndClose(InventoryItem.ITEM_TYPE item)
    {
        yield return GiveItemRoutine(item);
        Close();
    }

    private void Drink(InventoryItem.ITEM_TYPE item)
    {
        Inventory.AddItem(item, -1);
        follower.Brain.Info.IsDrunk = true;
        Close();
        follower.Brain.HardSwapToTask(new FollowerTask(FollowerTaskType.Relax));
    }

    /// <summary>Hands the item over: it leaves the player's inventory and the follower's loyalty grows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator GiveItemRoutine(InventoryItem.ITEM_TYPE itemToGive)
    {
        yield return new WaitForSecondsRealtime(0.2f);
        Inventory.AddItem(itemToGive, -1);
        follower.Brain.AddAdoration(FollowerBrain.AdorationActions.GiveGift, null);
        yield return new WaitForSecondsRealtime(0.2f);
    }

    /// <summary>
    /// The playerFarming argument is ignored and nothing is animated; the game's bless routine
    /// plays the player's blessing and the follower's reaction before the adoration is added.
    /// </summary>
    public IEnumerator BlessRoutine(bool closeAfter, PlayerFarming playerFarming)
    {
        yield return new WaitForSecondsRealtime(0.3f);
        follower.Brain.AddAdoration(FollowerBrain.AdorationActions.Bless, null);
        if (closeAfter) Close();
    }

    /// <summary>The tithe: the player gets coins from the follower.</summary>
    private IEnumerator ExtortMoneyRoutine()
    {
        yield return new WaitForSecondsRealtime(0.3f);
        Inventory.AddItem(InventoryItem.ITEM_TYPE.BLACK_GOLD, 5);
        Close();
    }

    private void Close()
    {
        Close(true, true, true);
    }

    private void Close(bool DoResetFollower, bool unpause, bool endConversation)
    {
        HideWheel();
        if (DoResetFollower) ResetFollower();
        if (unpause) SimulationManager.UnPause();
        if (endConversation) GameManager.GetInstance().OnConversationEnd(true, true);
    }

    /// <summary>
    /// Releases the held follower and unpauses. A follower still standing in the talk goes back to the
    /// task from before it, or to what the brain chooses when following or cursed.
    /// </summary>
    private void ResetFollower()
    {
        if (!Held) return;
        Held = false;
        FollowerBrain brain = follower != null ? follower.Brain : null;
        if (brain != null && brain.CurrentTaskType == FollowerTaskType.Talking)
        {
            if (previousTask != null && previousTask.Type != FollowerTaskType.Talking && !brain.FollowingPlayer && brain.Info.CursedState == Thought.None)
                brain.HardSwapToTask(previousTask);
            else brain.CompleteCurrentTask();
        }
        previousTask = null;
        SimulationManager.UnPause();
    }

    internal void CloseFromCommand() => Close();

    /// <summary>Escape while the follower is held and no wheel is open sends them back to work.</summary>
    private void LateUpdate()
    {
        if (Held && followerInteractionWheelInstance == null && Input.GetKeyDown(KeyCode.Escape))
            GetComponent<Interaction_BackToWork>()?.OnInteract();
    }
}

public class Interaction_BackToWork : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnInteract()
    {
        interaction_FollowerInteraction interaction = GetComponent<interaction_FollowerInteraction>();
        if (interaction != null) interaction.CloseFromCommand();
    }
}
