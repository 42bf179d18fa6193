// Stand-in harness for the game's follower simulation: builds the example's small cult and drives it
// (interact, wheel choices, building, days, saves, status) for the host example and tests.
using System;
using System.Collections.Generic;
using System.Linq;
using Lamb.UI.FollowerInteractionWheel;
using UnityEngine;

namespace StubHost
{
    public static class Cult
    {
        public static PlayerFarming Player { get; private set; }
        public static readonly List<Follower> Followers = new List<Follower>();

        /// <summary>
        /// The player, the scene's event system, three followers (the third with a skin the skin data lacks), a save, a farm
        /// station, a shrine, a tree and a meal, some items and the tithe and inspire doctrines.
        /// </summary>
        public static void CreateDefault()
        {
            DataManager.Instance = new DataManager { SaveUniqueID = "cult-save-1", CurrentDayIndex = 1 };
            Player = new GameObject("Player").AddComponent<PlayerFarming>();
            PlayerFarming.Instance = Player;
            PlayerFarming.Location = FollowerLocation.Base;
            // The scene's event system with its input module, which the game's UI takes input through.
            new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.StandaloneInputModule>().gameObject.AddComponent<UnityEngine.EventSystems.EventSystem>();

            AddFollower(1, "Mirel", "Deer", 62f, FollowerRole.Worshipper, FollowerTaskType.Pray,
                new[] { FollowerTrait.TraitType.Faithful, FollowerTrait.TraitType.Industrious },
                new ThoughtData(Thought.SleptWell, 2f), new ThoughtData(Thought.CultGrowing, 3f));
            AddFollower(2, "Tobbin", "Deer", 41f, FollowerRole.Worker, FollowerTaskType.FarmerPlow,
                new[] { FollowerTrait.TraitType.Lazy },
                new ThoughtData(Thought.AteMeal, 1.5f));
            AddFollower(3, "Quill", "ModdedSkin", 27f, FollowerRole.Worshipper, FollowerTaskType.Idle,
                new[] { FollowerTrait.TraitType.Sensitive },
                new ThoughtData(Thought.Homesick, -4f));

            foreach (StructureBrain.TYPES type in new[] { StructureBrain.TYPES.FARMER_STATION, StructureBrain.TYPES.SHRINE, StructureBrain.TYPES.TREE, StructureBrain.TYPES.MEAL })
                StructureManager.Add(type, FollowerLocation.Base);

            Inventory.AddItem(InventoryItem.ITEM_TYPE.BLACK_GOLD, 10);
            Inventory.AddItem(InventoryItem.ITEM_TYPE.LOG, 12);
            Inventory.AddItem(InventoryItem.ITEM_TYPE.STONE, 6);
            Inventory.AddItem(InventoryItem.ITEM_TYPE.BERRY, 5);
            Inventory.AddItem(InventoryItem.ITEM_TYPE.FLOWER_RED, 2);
            Inventory.AddItem(InventoryItem.ITEM_TYPE.GIFT_SMALL, 1);
            Inventory.AddItem(InventoryItem.ITEM_TYPE.DRINK_BEER, 2);

            DoctrineUpgradeSystem.Unlocked.Add(DoctrineUpgradeSystem.DoctrineType.TITHE);
            DoctrineUpgradeSystem.Unlocked.Add(DoctrineUpgradeSystem.DoctrineType.Tithing);
            DoctrineUpgradeSystem.Unlocked.Add(DoctrineUpgradeSystem.DoctrineType.Inspire);
        }

        /// <summary>Adds a follower at the base with a brain, info, stats, a face skeleton and the interaction components.</summary>
        public static Follower AddFollower(int id, string name, string skinName, float faith, FollowerRole role, FollowerTaskType task,
            FollowerTrait.TraitType[] traits, params ThoughtData[] thoughts)
        {
            if (DataManager.Instance == null) DataManager.Instance = new DataManager();
            FollowerInfo info = new FollowerInfo
            {
                ID = id, Name = name, SkinName = skinName, Faith = faith, FollowerRole = role,
                Outfit = role == FollowerRole.Worker ? FollowerOutfitType.Worker : FollowerOutfitType.Follower,
                Traits = traits.ToList(),
            };
            DataManager.Instance.Followers.Add(info);
            FollowerBrain brain = new FollowerBrain(info);
            brain.Stats.Thoughts.AddRange(thoughts);
            List<FollowerTask> offered = FollowerBrain.GetDesiredTask_Work(brain.Location);
            brain.HardSwapToTask(offered.FirstOrDefault(candidate => candidate.Type == task) ?? new FollowerTask(task));

            GameObject go = new GameObject(name);
            Follower follower = go.AddComponent<Follower>();
            follower.Brain = brain;
            follower.SetOutfit(info.Outfit, false);
            follower.Spine = FollowerSkeleton.Create(go);
            go.AddComponent<interaction_FollowerInteraction>().follower = follower;
            go.AddComponent<Interaction_BackToWork>();
            follower.SetEmotionAnimation();
            Followers.Add(follower);
            return follower;
        }

        /// <summary>The live follower with this name (case ignored), or null.</summary>
        public static Follower Find(string name) =>
            Followers.FirstOrDefault(follower => follower != null && string.Equals(follower.Brain.Info.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>The player presses interact on the follower: it is held, the simulation pauses and the command wheel opens.</summary>
        public static interaction_FollowerInteraction Interact(Follower follower)
        {
            interaction_FollowerInteraction interaction = follower.GetComponent<interaction_FollowerInteraction>()
                ?? follower.gameObject.AddComponent<interaction_FollowerInteraction>();
            interaction.follower = follower;
            interaction.OnInteract();
            return interaction;
        }

        /// <summary>The open command wheel, or null.</summary>
        public static UIFollowerInteractionWheelOverlayController Wheel() =>
            Lamb.UI.UIManager.GetActiveMenu<UIFollowerInteractionWheelOverlayController>();

        /// <summary>The titles the open wheel shows, or null when no wheel is open.</summary>
        public static string[] WheelOptions() => Wheel()?.Titles();

        /// <summary>Picks the item with this title in the open wheel ("cancel" cancels it); false when nothing matched.</summary>
        public static bool Choose(string title)
        {
            UIFollowerInteractionWheelOverlayController wheel = Wheel();
            if (wheel == null) return false;
            if (wheel.Choose(title)) return true;
            if (!string.Equals(title, "cancel", StringComparison.OrdinalIgnoreCase)) return false;
            wheel.Cancel();
            return true;
        }

        /// <summary>Builds a structure of this type at the base.</summary>
        public static StructureBrain Build(StructureBrain.TYPES type) => StructureManager.Add(type, FollowerLocation.Base);

        /// <summary>
        /// Builds by a plain name: "farm station", "lumberyard", "mine", "refinery", "kitchen", "meal", "tree",
        /// "build site", "project", "shrine", "temple", "pub", or a type name. Null when the name is unknown.
        /// </summary>
        public static StructureBrain Build(string name)
        {
            string key = name.Trim().ToLowerInvariant().Replace("_", " ");
            StructureBrain.TYPES? type = key switch
            {
                "farm" or "farm station" or "farmer station" => StructureBrain.TYPES.FARMER_STATION,
                "lumberyard" or "lumberjack" or "lumberjack station" => StructureBrain.TYPES.LUMBERJACK_STATION,
                "mine" or "miner station" => StructureBrain.TYPES.MINER_STATION,
                "build site" => StructureBrain.TYPES.BUILD_SITE,
                "project" or "build site project" => StructureBrain.TYPES.BUILD_SITE_PROJECT,
                _ => Enum.TryParse(key.Replace(" ", "_"), true, out StructureBrain.TYPES parsed) ? parsed : (StructureBrain.TYPES?)null,
            };
            return type.HasValue ? Build(type.Value) : null;
        }

        /// <summary>A new day: the day index rises and the daily flags (tithe, blessing, inspiration, petting, drunk) reset.</summary>
        public static void NextDay()
        {
            DataManager.Instance.CurrentDayIndex++;
            foreach (FollowerBrain brain in FollowerBrain.AllBrains)
            {
                brain.Stats.PaidTithes = false;
                brain.Stats.ReceivedBlessing = false;
                brain.Stats.Inspired = false;
                brain.Stats.Petted = false;
                brain.Info.IsDrunk = false;
            }
        }

        /// <summary>Switches the loaded save's ID.</summary>
        public static void LoadSave(string id) { DataManager.Instance.SaveUniqueID = id; }

        /// <summary>Puts the follower in prison.</summary>
        public static void Imprison(Follower follower)
        {
            if (!DataManager.Instance.Followers_Imprisoned_IDs.Contains(follower.Brain.Info.ID))
                DataManager.Instance.Followers_Imprisoned_IDs.Add(follower.Brain.Info.ID);
            follower.Brain.FollowingPlayer = false;
            follower.Brain.HardSwapToTask(new FollowerTask(FollowerTaskType.Idle));
        }

        /// <summary>One line: faith, dissent, adoration, task, following, cursed state, role, held, drunk, imprisoned, paused, then the face, mouth track and mouth slot.</summary>
        public static string Status(Follower follower)
        {
            FollowerBrain brain = follower.Brain;
            FollowerInfo info = brain.Info;
            interaction_FollowerInteraction interaction = follower.GetComponent<interaction_FollowerInteraction>();
            return info.Name + ": faith " + Math.Round(info.Faith) + ", dissent " + Math.Round(info.Dissent)
                + ", adoration " + Math.Round(brain.Stats.Adoration) + "/" + Math.Round(brain.Stats.MAX_ADORATION) + (brain.Stats.HasLevelledUp ? " (levelled up)" : "")
                + ", task " + brain.CurrentTaskType + ", following " + YesNo(brain.FollowingPlayer)
                + ", cursed " + info.CursedState + ", role " + info.FollowerRole + (info.WorkerPriority == WorkerPriority.Absolute ? " (absolute priority)" : "")
                + ", held " + YesNo(interaction != null && interaction.Held) + ", drunk " + YesNo(info.IsDrunk)
                + ", imprisoned " + YesNo(DataManager.Instance.Followers_Imprisoned_IDs.Contains(info.ID))
                + ", simulation " + (SimulationManager.IsPaused ? "paused" : "running")
                + ", " + FollowerSkeleton.Describe(follower.Spine);
        }

        private static string YesNo(bool value) => value ? "yes" : "no";

        /// <summary>The player's items, e.g. "Gold Coins x10, Lumber x12".</summary>
        public static string InventoryText() => string.Join(", ", Inventory.items.Where(item => item.quantity > 0)
            .Select(item => InventoryItem.LocalizedName(item.type) + " x" + item.quantity));

        /// <summary>Clears the cult, structures, items, doctrines, registered follower commands, save data and pause.</summary>
        public static void Reset()
        {
            Followers.Clear();
            Player = null;
            PlayerFarming.Instance = null;
            PlayerFarming.Location = FollowerLocation.Base;
            DataManager.Instance = null;
            FollowerBrain.AllBrains.Clear();
            StructureManager.Reset();
            Inventory.items.Clear();
            DoctrineUpgradeSystem.Unlocked.Clear();
            COTL_API.CustomFollowerCommand.CustomFollowerCommandManager.Commands.Clear();
            SimulationManager.Reset();
        }
    }
}
