// Stand-in for the game's follower command wheel (Lamb.UI.FollowerInteractionWheel) and the modding
// API's custom follower commands (COTL_API.CustomFollowerCommand), written from what src/ calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Lamb.UI.FollowerInteractionWheel
{
    /// <summary>
    /// The wheel offers command items by title. Choosing an item with sub-commands opens them;
    /// choosing a leaf reports the path of commands from the top through OnItemChosen. Escape cancels.
    /// </summary>
    public class UIFollowerInteractionWheelOverlayController : MonoBehaviour
    {
        public Action<FollowerCommands[]> OnItemChosen;
        public Action OnCancel;
        private Follower follower;
        private bool cancellable = true;
        private readonly List<CommandItem> path = new List<CommandItem>();
        private List<CommandItem> items = new List<CommandItem>();
        private bool hidden;

        public void Show(Follower follower, List<CommandItem> commandItems, bool instant = false, bool cancellable = true)
        {
            this.follower = follower;
            this.cancellable = cancellable;
            items = commandItems ?? new List<CommandItem>();
            path.Clear();
            hidden = false;
            gameObject.SetActive(true);
        }

        public void Hide(bool immediate = false)
        {
            if (hidden) return;
            hidden = true;
            gameObject.SetActive(false);
            Destroy(gameObject);
        }

        /// <summary>The titles of the items shown now.</summary>
        internal string[] Titles() => Shown().Select(item => item.GetTitle(follower)).ToArray();

        private List<CommandItem> Shown() => path.Count == 0 ? items : path[path.Count - 1].SubCommands ?? new List<CommandItem>();

        /// <summary>Picks the shown item with this title (case ignored); false when none has it.</summary>
        internal bool Choose(string title)
        {
            if (hidden) return false;
            CommandItem item = Shown().FirstOrDefault(entry => string.Equals(entry.GetTitle(follower), title, StringComparison.OrdinalIgnoreCase))
                ?? Shown().FirstOrDefault(entry => entry.GetTitle(follower).StartsWith(title, StringComparison.OrdinalIgnoreCase));
            if (item == null) return false;
            path.Add(item);
            if (item.SubCommands != null && item.SubCommands.Count > 0) return true;
            FollowerCommands[] chosen = path.Select(entry => entry.Command).ToArray();
            OnItemChosen?.Invoke(chosen);
            return true;
        }

        internal void Cancel()
        {
            if (hidden || !cancellable) return;
            Hide(true);
            OnCancel?.Invoke();
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape)) Cancel();
        }
    }
}

namespace COTL_API.CustomFollowerCommand
{
    public abstract class CustomFollowerCommand : CommandItem
    {
        public abstract string InternalName { get; }
        public virtual Sprite CommandIcon { get; protected set; }

        public override string GetTitle(Follower follower) => InternalName;

        /// <summary>The default ends the interaction.</summary>
        public virtual void Execute(interaction_FollowerInteraction interaction, FollowerCommands finalCommand = FollowerCommands.None)
        {
            interaction.CloseFromCommand();
        }
    }

    public static class CustomFollowerCommandManager
    {
        internal static readonly List<CustomFollowerCommand> Commands = new List<CustomFollowerCommand>();

        /// <summary>Registers a command for the follower command wheel under a command value of its own.</summary>
        public static void Add(CustomFollowerCommand command)
        {
            command.Command = (FollowerCommands)(1000 + Commands.Count);
            Commands.Add(command);
        }
    }
}
