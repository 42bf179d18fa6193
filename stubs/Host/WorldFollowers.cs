// Stand-in for the game's follower simulation (followers, brains, infos, stats, thoughts, traits,
// tasks), written from what src/ calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public enum FollowerLocation { None, Base }

public enum FollowerRole { Worshipper, Worker }

public enum FollowerOutfitType { Follower, Worker }

public enum WorkerPriority { None, Absolute }

public enum FollowerTaskType
{
    None, Idle, Talking, Socialise, Sleep, SleepInHouse, SleepBedRest, Dissenter, Sit, MAGMA_FIGHTING, AI_Preach, FALL,
    Ship_Captain, HermitAsleep, GoToAndStop, DoGesture, FollowPlayer, Relax, SeekAndEatFood, EatMeal, Study, Chat,
    Build, FarmerPlow, Pray, ClearRubble, GrassArea, ResourceStation, DepositResources, Research, Forage, GrowAndChop,
    Fish, CleanWaste, Cook, Blacksmith, Refinery, Janitor, UndertakerDigTomb, BrewDrinkPub, Doctor, Rancher, Logistics,
    Handyman, MineBloodstone, MineRotstone, HelpTaskNearbyFollowers, OfferingShrine, CollectScarfResources,
    CollectDevotionResources, FeastTable, ManipulateTraits
}

public enum Thought { None, Dissenter, AteMeal, SleptWell, CultGrowing, Homesick }

public class ThoughtData
{
    public Thought ThoughtType;
    public float Modifier;
    public ThoughtData(Thought thoughtType, float modifier) { ThoughtType = thoughtType; Modifier = modifier; }
}

public static class FollowerThoughts
{
    private static readonly Dictionary<Thought, string> Names = new Dictionary<Thought, string>
    {
        { Thought.Dissenter, "Dissenting" },
        { Thought.AteMeal, "Ate a good meal" },
        { Thought.SleptWell, "Slept well" },
        { Thought.CultGrowing, "The cult is growing" },
        { Thought.Homesick, "Homesick" },
    };

    public static string GetLocalisedName(Thought thought, int followerID)
    {
        return Names.TryGetValue(thought, out string name) ? name : "";
    }
}

public class FollowerTrait
{
    public enum TraitType { None, Faithful, Industrious, Lazy, Sensitive, BadBacker }
}

public class FollowerInfo
{
    public int ID;
    public string Name;
    public float Faith = 50f;
    public float Dissent;
    public int XPLevel = 1;
    public List<FollowerTrait.TraitType> Traits = new List<FollowerTrait.TraitType>();
    public bool IsDrunk;
    public Thought CursedState = Thought.None;
    public FollowerRole FollowerRole = FollowerRole.Worshipper;
    public FollowerOutfitType Outfit = FollowerOutfitType.Follower;
    public WorkerPriority WorkerPriority = WorkerPriority.None;
    public string SkinName = "Deer";
    public int SkinVariation;
    public int SkinColour;

    public bool HasTrait(FollowerTrait.TraitType trait) => Traits != null && Traits.Contains(trait);

    /// <summary>
    /// includeDead is ignored in this stub, which only searches the living followers in
    /// DataManager.Instance.Followers; the game's method also searches dead followers when
    /// includeDead is true.
    /// </summary>
    public static FollowerInfo GetInfoByID(int ID, bool includeDead = false)
    {
        return DataManager.Instance?.Followers.FirstOrDefault(info => info.ID == ID);
    }
}

public class FollowerBrainStats
{
    public float Adoration;
    public float MAX_ADORATION = 100f;
    public bool HasLevelledUp;
    public float Happiness = 70f;
    public float Satiation = 80f;
    public float Rest = 90f;
    public float Illness;
    public float Reeducation;
    public List<ThoughtData> Thoughts = new List<ThoughtData>();
    public bool PaidTithes;
    public bool ReceivedBlessing;
    public bool Inspired;
    public bool Petted;
    public bool WorkerBeenGivenOrders;
}

public struct TaskAndTime
{
    public FollowerTaskType Task;
    public float Time;
    public TaskAndTime(FollowerTaskType task, float time) { Task = task; Time = time; }
}

public class FollowerTask
{
    public FollowerTask(FollowerTaskType type, int usingStructureID = 0) { Type = type; UsingStructureID = usingStructureID; }
    public FollowerTaskType Type { get; }
    public int UsingStructureID { get; }
    public override string ToString() => Type.ToString();
}

public class FollowerTask_Sleep : FollowerTask
{
    public FollowerTask_Sleep(bool inHouse = false, bool forced = false) : base(inHouse ? FollowerTaskType.SleepInHouse : FollowerTaskType.Sleep) { }
}

public class FollowerTask_EatMeal : FollowerTask
{
    public FollowerTask_EatMeal(int mealID) : base(FollowerTaskType.EatMeal, mealID)
    {
        StructureBrain meal = StructureManager.GetStructureByID<StructureBrain>(mealID);
        if (meal != null) meal.ReservedForTask = true;
    }
}

public class FollowerTask_ChopTrees : FollowerTask
{
    public FollowerTask_ChopTrees(int treeID) : base(FollowerTaskType.GrowAndChop, treeID)
    {
        StructureBrain tree = StructureManager.GetStructureByID<StructureBrain>(treeID);
        if (tree != null) tree.ReservedForTask = true;
    }
}

public class FollowerBrain
{
    public enum AdorationActions { GiveGift, Pet, Inspire, Bless }

    internal static readonly List<FollowerBrain> AllBrains = new List<FollowerBrain>();
    private static float taskClock;

    public FollowerInfo Info;
    public FollowerBrainStats Stats = new FollowerBrainStats();
    public FollowerLocation Location = FollowerLocation.Base;
    public bool FollowingPlayer;
    public FollowerTask CurrentTask { get; private set; }
    public FollowerTaskType SavedFollowerTaskType = FollowerTaskType.None;
    public List<TaskAndTime> _taskMemory = new List<TaskAndTime>();

    public FollowerBrain(FollowerInfo info)
    {
        Info = info;
        AllBrains.Add(this);
    }

    public FollowerTaskType CurrentTaskType => CurrentTask?.Type ?? FollowerTaskType.None;
    public int CurrentTaskUsingStructureID => CurrentTask?.UsingStructureID ?? 0;

    public bool CanWork => Info.CursedState == Thought.None
        && (DataManager.Instance == null || !DataManager.Instance.Followers_Imprisoned_IDs.Contains(Info.ID));

    public static FollowerBrain FindBrainByID(int ID) => AllBrains.FirstOrDefault(brain => brain.Info.ID == ID);

    public void HardSwapToTask(FollowerTask task)
    {
        CurrentTask = task;
        _taskMemory.Add(new TaskAndTime(task.Type, ++taskClock));
    }

    /// <summary>Ends the current task; the next one follows the following flag, the curse and the worker role.</summary>
    public void CompleteCurrentTask()
    {
        HardSwapToTask(ChooseNextTask());
    }

    private FollowerTask ChooseNextTask()
    {
        if (Info.CursedState == Thought.Dissenter) return new FollowerTask(FollowerTaskType.Dissenter);
        if (FollowingPlayer) return new FollowerTask(FollowerTaskType.FollowPlayer);
        if (Info.FollowerRole == FollowerRole.Worker && CanWork)
        {
            List<FollowerTask> work = GetDesiredTask_Work(Location);
            FollowerTask chosen = Info.WorkerPriority == WorkerPriority.Absolute
                ? work.FirstOrDefault(task => task.Type == FollowerTaskType.Build) ?? work.FirstOrDefault()
                : work.FirstOrDefault();
            if (chosen != null) return chosen;
        }
        return new FollowerTask(FollowerTaskType.Idle);
    }

    /// <summary>The work tasks offered by the structures that stand at a location.</summary>
    public static List<FollowerTask> GetDesiredTask_Work(FollowerLocation location)
    {
        List<FollowerTask> tasks = new List<FollowerTask>();
        foreach (StructureBrain structure in StructureManager.StructuresAt(location))
        {
            FollowerTaskType type = structure.Data.Type switch
            {
                StructureBrain.TYPES.FARMER_STATION => FollowerTaskType.FarmerPlow,
                StructureBrain.TYPES.LUMBERJACK_STATION => FollowerTaskType.ResourceStation,
                StructureBrain.TYPES.MINER_STATION => FollowerTaskType.ResourceStation,
                StructureBrain.TYPES.REFINERY => FollowerTaskType.Refinery,
                StructureBrain.TYPES.KITCHEN => FollowerTaskType.Cook,
                StructureBrain.TYPES.BUILD_SITE => FollowerTaskType.Build,
                StructureBrain.TYPES.BUILD_SITE_PROJECT => FollowerTaskType.Build,
                _ => FollowerTaskType.None,
            };
            if (type != FollowerTaskType.None) tasks.Add(new FollowerTask(type, structure.Data.ID));
        }
        return tasks;
    }

    private static List<FollowerTask> GetDesiredTask_Pray(FollowerLocation location)
    {
        return StructureManager.StructuresAt(location).Where(structure => structure.Data.Type == StructureBrain.TYPES.SHRINE)
            .Select(shrine => new FollowerTask(FollowerTaskType.Pray, shrine.Data.ID)).ToList();
    }

    private static List<FollowerTask> GetDesiredTask_Study(FollowerLocation location)
    {
        return StructureManager.StructuresAt(location).Where(structure => structure.Data.Type == StructureBrain.TYPES.TEMPLE)
            .Select(temple => new FollowerTask(FollowerTaskType.Study, temple.Data.ID)).ToList();
    }

    private static List<FollowerTask> GetDesiredTask_Leisure(FollowerLocation location)
    {
        return StructureManager.StructuresAt(location).Where(structure => structure.Data.Type == StructureBrain.TYPES.PUB)
            .Select(pub => new FollowerTask(FollowerTaskType.Relax, pub.Data.ID)).ToList();
    }

    public void MakeDissenter(bool showNotification = true)
    {
        if (Info.CursedState != Thought.None) return;
        Info.CursedState = Thought.Dissenter;
        Info.Dissent = 100f;
        FollowingPlayer = false;
        CompleteCurrentTask();
    }

    public void RemoveCurseState(Thought thought)
    {
        if (Info.CursedState != thought) return;
        Info.CursedState = Thought.None;
        if (thought == Thought.Dissenter) Info.Dissent = 0f;
        Stats.Reeducation = 0f;
        CompleteCurrentTask();
    }

    private static float AdorationFor(AdorationActions action) => action switch
    {
        AdorationActions.GiveGift => 30f,
        AdorationActions.Inspire => 20f,
        _ => 10f,
    };

    public void AddAdoration(AdorationActions action, Action callback)
    {
        if (!Stats.HasLevelledUp)
        {
            Stats.Adoration = Math.Min(Stats.MAX_ADORATION, Stats.Adoration + AdorationFor(action));
            if (Stats.Adoration >= Stats.MAX_ADORATION) Stats.HasLevelledUp = true;
        }
        callback?.Invoke();
    }
}

public class Follower : MonoBehaviour
{
    public FollowerBrain Brain;
    public global::Spine.Unity.SkeletonAnimation Spine;
    public bool OverridingEmotions;
    internal FollowerOutfitType ShownOutfit = FollowerOutfitType.Follower;

    /// <summary>
    /// The hooded flag is ignored and no skin changes, since the stub only records which outfit is
    /// shown; the game's SetOutfit dresses the follower's Spine skeleton in the outfit, hooded or
    /// not.
    /// </summary>
    public void SetOutfit(FollowerOutfitType outfitType, bool hooded)
    {
        ShownOutfit = outfitType;
    }

    public void SetFaceAnimation(string animName, bool loop)
    {
        Spine?.AnimationState?.SetAnimation(0, animName, loop);
    }

    /// <summary>Shows the game's own face for the follower's state.</summary>
    public void SetEmotionAnimation()
    {
        if (Brain == null) return;
        string face = Brain.Info.CursedState == Thought.Dissenter ? "Emotions/emotion-dissenter"
            : Brain.Info.Faith <= 30f ? "Emotions/emotion-unhappy"
            : Brain.Info.Faith >= 75f ? "Emotions/emotion-happy"
            : "Emotions/emotion-normal";
        SetFaceAnimation(face, true);
    }
}

public static class FollowerManager
{
    public static Follower FindFollowerByID(int ID)
    {
        return UnityEngine.Object.FindObjectsOfType<Follower>().FirstOrDefault(follower => follower.Brain != null && follower.Brain.Info.ID == ID);
    }
}
