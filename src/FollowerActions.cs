/*
 * Maps action ids to game behaviour for a single follower. Inspect builds the list of ids that can
 * run now plus a readable summary, TryExecute carries one id out, and UnavailableReason explains
 * why an id cannot run. Work actions come from the WorkActions table, which ties each id to a
 * FollowerTaskType; TaskName also uses this table to turn a task type back into text. Availability
 * is judged from structures at the follower's location and from the task lists gathered by
 * FindAvailableTasks, and TryExecute repeats the build and farm checks that Inspect uses. The
 * structure and task lookup helpers catch any exception and answer false, null or whatever was
 * gathered so far.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace FollowerTalk;

internal static class FollowerActions
{
    /// <summary>
    /// One work entry: a stable id, its Russian and English labels, and the game task type. A task
    /// of that type makes the action available, and that task is started when the action runs.
    /// </summary>
    private readonly struct WorkAction
    {
        public WorkAction(string id, string labelRu, string labelEn, FollowerTaskType type)
        {
            Id = id;
            LabelRu = labelRu;
            LabelEn = labelEn;
            Type = type;
        }

        public string Id { get; }
        public string LabelRu { get; }
        public string LabelEn { get; }
        /// <summary>
        /// The label is resolved on each call from the two stored labels through TalkLanguage.Pick,
        /// so one table serves both languages.
        /// </summary>
        public string Label(string language) => TalkLanguage.Pick(language, LabelRu, LabelEn);
        public FollowerTaskType Type { get; }
    }

    /// <summary>
    /// Inspect lists available work actions in this order, and TaskName uses the first entry whose
    /// type matches. "lumberjack" and "resource_station" share FollowerTaskType.ResourceStation, so
    /// one ResourceStation task can make both available; "lumberjack" also needs a lumberyard.
    /// </summary>
    private static readonly WorkAction[] WorkActions =
    {
        new("build", "строить", "build", FollowerTaskType.Build),
        new("farm", "работать на ферме", "work on the farm", FollowerTaskType.FarmerPlow),
        new("pray", "молиться у святилища", "pray at the shrine", FollowerTaskType.Pray),
        new("clear_rubble", "расчищать завалы", "clear rubble", FollowerTaskType.ClearRubble),
        new("clear_weeds", "убирать сорняки", "clear weeds", FollowerTaskType.GrassArea),
        new("lumberjack", "работать на лесопилке", "work at the lumberyard", FollowerTaskType.ResourceStation),
        new("deposit_wood", "нести древесину", "carry wood", FollowerTaskType.DepositResources),
        new("research", "заниматься исследованиями", "research", FollowerTaskType.Research),
        new("forage", "собирать ресурсы", "forage", FollowerTaskType.Forage),
        new("chop_wood", "рубить деревья", "chop trees", FollowerTaskType.GrowAndChop),
        new("fish", "ловить рыбу", "fish", FollowerTaskType.Fish),
        new("clean_waste", "убирать отходы", "clean waste", FollowerTaskType.CleanWaste),
        new("cook", "готовить еду", "cook food", FollowerTaskType.Cook),
        new("blacksmith", "работать в кузнице", "work at the forge", FollowerTaskType.Blacksmith),
        new("refine", "освящать материалы в переработчике", "consecrate materials at the refinery", FollowerTaskType.Refinery),
        new("resource_station", "работать на станции ресурсов", "work at a resource station", FollowerTaskType.ResourceStation),
        new("janitor", "убираться", "clean the grounds", FollowerTaskType.Janitor),
        new("undertaker", "заниматься погребением", "tend to burials", FollowerTaskType.UndertakerDigTomb),
        new("brew", "варить напитки", "brew drinks", FollowerTaskType.BrewDrinkPub),
        new("medic", "лечить", "heal followers", FollowerTaskType.Doctor),
        new("rancher", "ухаживать за животными", "tend animals", FollowerTaskType.Rancher),
        new("logistics", "разносить ресурсы", "deliver resources", FollowerTaskType.Logistics),
        new("handyman", "чинить постройки", "repair structures", FollowerTaskType.Handyman),
        new("mine_bloodstone", "добывать кровавый камень", "mine bloodstone", FollowerTaskType.MineBloodstone),
        new("mine_rotstone", "добывать гниющий камень", "mine rotstone", FollowerTaskType.MineRotstone),
        new("dance_firepit", "помогать у танцевального костра", "help at the dancing fire pit", FollowerTaskType.HelpTaskNearbyFollowers),
        new("offering_shrine", "работать у алтаря подношений", "tend the offering shrine", FollowerTaskType.OfferingShrine),
        new("collect_scarf", "собирать ткань", "collect cloth", FollowerTaskType.CollectScarfResources),
        new("collect_devotion", "собирать преданность", "collect devotion", FollowerTaskType.CollectDevotionResources),
        new("feast_table", "работать у пиршественного стола", "tend the feast table", FollowerTaskType.FeastTable),
        new("trait_manipulator", "работать с изменением черт", "work with the trait manipulator", FollowerTaskType.ManipulateTraits)
    };

    /// <summary>
    /// Yields the eleven fixed non-work ids, then every WorkAction id. This is a fresh iterator, so
    /// each enumeration rebuilds the sequence.
    /// </summary>
    public static IEnumerable<string> KnownIds
    {
        get
        {
            yield return "cancel";
            yield return "follow";
            yield return "stop_follow";
            yield return "sleep";
            yield return "eat";
            yield return "tithe";
            yield return "gift";
            yield return "pet";
            yield return "bless";
            yield return "inspire";
            yield return "drink";
            foreach (WorkAction action in WorkActions)
            {
                yield return action.Id;
            }
        }
    }

    public static bool IsKnown(string id)
    {
        // "none" counts as known even though KnownIds never yields it; every other id is found by
        // a linear scan of KnownIds.
        return id == "none" || KnownIds.Contains(id);
    }

    /// <summary>
    /// Gives the text shown when an id cannot run. Ids with their own wording are checked first,
    /// and some of them branch on whether the needed structure exists or the follower can work. Any
    /// other WorkAction id gets a generic no-task message naming its label, and anything else gets
    /// the plain unavailable message.
    /// </summary>
    public static string UnavailableReason(Follower follower, string id, string language)
    {
        if (id == "farm")
        {
            return HasFarmerStation(follower)
                ? TalkLanguage.Pick(language, "Фермерская станция есть, но доступных заданий на ферме сейчас нет.", "There is a farm station, but no farm task is available now.")
                : TalkLanguage.Pick(language, "Фермерская станция не построена, работать на ферме сейчас невозможно.", "There is no farm station, so farm work is unavailable.");
        }

        if (id == "eat")
        {
            return TalkLanguage.Pick(language, "Готовой еды сейчас нет.", "No prepared meal is available.");
        }

        if (id == "tithe")
        {
            return TalkLanguage.Pick(language, "Сбор податей сейчас недоступен: доктрина не открыта или подати за сегодня уже собраны.", "Tithes are unavailable: the doctrine is locked or today's tithe was already collected.");
        }

        if (id == "gift")
        {
            return TalkLanguage.Pick(language, "Сейчас нет подарков, которые можно вручить этому последователю.", "No gift can be given to this follower right now.");
        }

        if (id == "pet")
        {
            return TalkLanguage.Pick(language, "Сейчас этого последователя нельзя погладить через игровое действие.", "This follower cannot be petted through the game action right now.");
        }

        if (id == "follow")
        {
            return TalkLanguage.Pick(language, "Сейчас последователь не может идти за Ягнёнком.", "This follower cannot follow the Lamb right now.");
        }

        if (id == "stop_follow")
        {
            return TalkLanguage.Pick(language, "Последователь сейчас не следует за Ягнёнком.", "This follower is not following the Lamb.");
        }

        if (id == "bless")
        {
            return TalkLanguage.Pick(language, "Сегодня этот последователь уже получил благословение.", "This follower has already been blessed today.");
        }

        if (id == "inspire")
        {
            return TalkLanguage.Pick(language, "Воодушевление ещё не открыто или этот последователь уже воодушевлён.", "Inspiration is not unlocked or this follower is already inspired.");
        }

        if (id == "drink")
        {
            return TalkLanguage.Pick(language, "В трактире сейчас нет доступного напитка для этого последователя.", "No drink is currently available for this follower at the pub.");
        }

        if (id == "cook")
        {
            return HasKitchen(follower)
                ? TalkLanguage.Pick(language, "Кухня есть, но сейчас нет доступного задания на готовку.", "The kitchen exists, but no cooking task is available now.")
                : TalkLanguage.Pick(language, "Кухня ещё не построена, готовить сейчас негде.", "No kitchen has been built, so there is nowhere to cook.");
        }

        if (id == "build")
        {
            return follower.Brain.CanWork
                ? TalkLanguage.Pick(language, "Сейчас нет доступной строительной площадки.", "No construction task is available right now.")
                : TalkLanguage.Pick(language, "Этот последователь сейчас не может работать.", "This follower cannot work right now.");
        }

        // "lumberjack" gets its own text only when no lumberyard exists; with a lumberyard it
        // falls through to the generic WorkAction message below.
        if (id == "lumberjack" && !HasLumberyard(follower))
        {
            return TalkLanguage.Pick(language, "Лесопилка пока не построена, работать на ней невозможно.", "No lumberyard has been built, so that work is unavailable.");
        }

        if (id == "refine")
        {
            // Three cases, checked in order: a follower that cannot work, then a refinery that
            // exists but has no task, then no refinery at all.
            return !follower.Brain.CanWork ? TalkLanguage.Pick(language, "Этот последователь сейчас не может работать.", "This follower cannot work right now.") : HasRefinery(follower) ? TalkLanguage.Pick(language, "Переработчик есть, но сейчас нет задания на освящение материалов.", "There is a refinery, but no consecration task is available now.") : TalkLanguage.Pick(language, "Переработчик ещё не построен, освящать материалы сейчас негде.", "No refinery has been built, so materials cannot be consecrated yet.");
        }

        foreach (WorkAction action in WorkActions)
        {
            if (action.Id == id)
            {
                // Example: for "fish", when Pick takes the English text, this gives "No game task
                // is available to fish right now."
                return TalkLanguage.Pick(language, "Для действия «" + action.Label(language) + "» сейчас нет доступного игрового задания.", "No game task is available to " + action.Label(language) + " right now.");
            }
        }

        return TalkLanguage.Pick(language, "Это действие сейчас недоступно.", "This action is currently unavailable.");
    }

    /// <summary>
    /// Builds the catalog of ids that can run now, plus a summary text. ids and descriptions grow
    /// side by side, one description per id. A null follower or brain gives an empty id list with a
    /// no-actions message.
    /// </summary>
    public static ActionCatalog Inspect(Follower follower, interaction_FollowerInteraction interaction, string language)
    {
        List<string> ids = new();
        List<string> descriptions = new();
        if (follower == null || follower.Brain == null)
        {
            return new ActionCatalog(TalkLanguage.Pick(language, "Нет доступных действий.", "No actions available."), ids);
        }

        // Sleep is offered whenever the follower has a brain, with no further checks.
        ids.Add("sleep");
        descriptions.Add("sleep: " + TalkLanguage.Pick(language, "пойти спать", "go to sleep"));
        // follow and stop_follow exclude each other. A follower that is already following gets
        // only stop_follow; otherwise follow needs a player instance and a follower able to work,
        // the same checks StartFollowing makes.
        if (follower.Brain.FollowingPlayer)
        {
            ids.Add("stop_follow");
            descriptions.Add("stop_follow: " + TalkLanguage.Pick(language, "перестать идти за Ягнёнком", "stop following the Lamb"));
        }
        else if (PlayerFarming.Instance != null && follower.Brain.CanWork)
        {
            ids.Add("follow");
            descriptions.Add("follow: " + TalkLanguage.Pick(language, "идти за Ягнёнком", "follow the Lamb"));
        }
        if (FindMeal(follower) != null)
        {
            ids.Add("eat");
            descriptions.Add("eat: " + TalkLanguage.Pick(language, "поесть готовую еду", "eat a prepared meal"));
        }
        // Each player-driven action below requires an interaction, because TryHandleNativeAction
        // reports failure for these ids when the interaction is null.
        if (interaction != null && DoctrineUpgradeSystem.GetUnlocked(DoctrineUpgradeSystem.DoctrineType.TITHE) && !follower.Brain.Stats.PaidTithes)
        {
            ids.Add("tithe");
            descriptions.Add("tithe: " + TalkLanguage.Pick(language, "собрать игровые подати с этого последователя", "collect this follower's game tithe"));
        }
        if (interaction != null && FollowerCommandGroups.GiftCommands(follower).Count > 0)
        {
            ids.Add("gift");
            descriptions.Add("gift: " + TalkLanguage.Pick(language, "открыть игровое меню выбора подарка", "open the in-game gift selection"));
        }
        if (interaction != null && NativeFollowerActions.CanPet(follower))
        {
            ids.Add("pet");
            descriptions.Add("pet: " + TalkLanguage.Pick(language, "получить ласку от игрока", "be petted by the player"));
        }
        if (interaction != null && !follower.Brain.Stats.ReceivedBlessing)
        {
            ids.Add("bless");
            descriptions.Add("bless: " + TalkLanguage.Pick(language, "получить благословение игрока", "receive the player's blessing"));
        }
        if (interaction != null && NativeFollowerActions.CanInspire(follower))
        {
            ids.Add("inspire");
            descriptions.Add("inspire: " + TalkLanguage.Pick(language, "получить воодушевление от игрока", "receive inspiration from the player"));
        }
        if (interaction != null && NativeFollowerActions.CanDrink(follower))
        {
            ids.Add("drink");
            descriptions.Add("drink: " + TalkLanguage.Pick(language, "открыть игровое меню выбора напитка и уйти пить", "open the in-game drink selection, then leave to drink"));
        }

        // The task list is gathered once and reused for every work action in the loop below.
        List<FollowerTask> availableTasks = FindAvailableTasks(follower);
        foreach (WorkAction action in WorkActions)
        {
            if (action.Id == "farm" && !HasFarmerStation(follower))
            {
                continue;
            }

            // Build needs a follower that can work, a build site or project, and an actual Build
            // task. StartBuilding applies the same three checks.
            if (action.Id == "build" && (!follower.Brain.CanWork || !HasBuildSite(follower) || !availableTasks.Any(task => task != null && task.Type == FollowerTaskType.Build)))
            {
                continue;
            }

            if (action.Id == "lumberjack" && !HasLumberyard(follower))
            {
                continue;
            }

            // chop_wood is also offered when a free grown tree exists and there is no GrowAndChop
            // task, because TryHandleTaskAction can then create the chopping task itself. A build
            // entry that reaches this point has already passed its gate above.
            bool available = availableTasks.Any(task => task != null && task.Type == action.Type)
                || (action.Id == "chop_wood" && FindTree(follower) != null)
                || action.Id == "build";
            if (available)
            {
                ids.Add(action.Id);
                descriptions.Add(action.Id + ": " + action.Label(language));
            }
        }

        // Farm status has three outcomes: no station, a station with farm listed, or a station
        // without a task. Refine status reuses UnavailableReason when refine is not listed.
        string farmStatus = !HasFarmerStation(follower) ? TalkLanguage.Pick(language, "фермерская станция не построена", "farm station not built") : ids.Contains("farm") ? TalkLanguage.Pick(language, "на ферме есть работа", "farm work available") : TalkLanguage.Pick(language, "на ферме сейчас нет заданий", "no farm task right now");
        string refineStatus = ids.Contains("refine") ? TalkLanguage.Pick(language, "есть работа по освящению материалов", "consecration work is available") : UnavailableReason(follower, "refine", language);
        // Example in English with only sleep offered and no farm station: "Available: sleep: go to
        // sleep. Farm status: farm station not built. Consecration: " followed by the refine
        // reason and a closing period.
        return new ActionCatalog(TalkLanguage.Pick(language, "Доступно: ", "Available: ") + string.Join("; ", descriptions) + TalkLanguage.Pick(language, ". Состояние фермы: ", ". Farm status: ") + farmStatus + TalkLanguage.Pick(language, ". Освящение материалов: ", ". Consecration: ") + refineStatus + ".", ids);
    }

    /// <summary>
    /// Turns a task type into display text. ResourceStation is resolved through the structure id
    /// when one is given, and a few non-work tasks have fixed words. Other types take the first
    /// matching WorkAction label, and anything left falls back to the enum name.
    /// </summary>
    public static string TaskName(FollowerTaskType task, string language, int structureId = 0)
    {
        if (task == FollowerTaskType.ResourceStation)
        {
            // A structureId of 0, the default, skips the lookup. A failed lookup or a null result
            // falls back to the generic station text below.
            if (structureId != 0)
            {
                try
                {
                    Structures_LumberjackStation structure = StructureManager.GetStructureByID<Structures_LumberjackStation>(structureId);
                    // The miner check comes first; any other non-null station is worded as the
                    // lumberyard.
                    if (structure is Structures_MinerStation)
                    {
                        return TalkLanguage.Pick(language, "добывал камень на шахте", "mining stone");
                    }

                    if (structure != null)
                    {
                        return TalkLanguage.Pick(language, "добывал древесину на лесопилке", "gathering wood at the lumberyard");
                    }
                }
                catch (System.Exception)
                {
                }
            }

            return TalkLanguage.Pick(language, "добывал ресурсы на станции", "gathering resources at a station");
        }

        if (task == FollowerTaskType.Relax)
        {
            return TalkLanguage.Pick(language, "пьёт", "drinking");
        }

        if (task == FollowerTaskType.Sleep || task == FollowerTaskType.SleepInHouse)
        {
            return TalkLanguage.Pick(language, "спит", "sleeping");
        }

        if (task == FollowerTaskType.SeekAndEatFood || task == FollowerTaskType.EatMeal)
        {
            return TalkLanguage.Pick(language, "ест", "eating");
        }

        if (task == FollowerTaskType.Study)
        {
            return TalkLanguage.Pick(language, "учится", "studying");
        }

        if (task == FollowerTaskType.Chat)
        {
            return TalkLanguage.Pick(language, "общается", "chatting");
        }

        foreach (WorkAction action in WorkActions)
        {
            if (action.Type == task)
            {
                // Example: FollowerTaskType.FarmerPlow gives the farm label, "work on the farm" in
                // English.
                return action.Label(language);
            }
        }

        return task.ToString();
    }

    /// <summary>
    /// Runs one action id for the follower and reports success. Native actions are tried first, and
    /// ids they do not claim go to the task path. Any exception is logged through
    /// Plugin.Instance.LogActionError and becomes false.
    /// </summary>
    public static bool TryExecute(Follower follower, string action, interaction_FollowerInteraction interaction)
    {
        if (follower == null || follower.Brain == null)
        {
            return false;
        }

        // farm is refused up front when there is no farmer station, so no farm task is looked up
        // at all.
        if (action == "farm" && !HasFarmerStation(follower))
        {
            return false;
        }

        try
        {
            if (TryHandleNativeAction(follower, action, interaction, out bool nativeResult))
            {
                return nativeResult;
            }

            return TryHandleTaskAction(follower, action);
        }
        catch (System.Exception exception)
        {
            Plugin.Instance.LogActionError(action, exception);
            return false;
        }
    }

    /// <summary>
    /// Returns true when action is one of the native ids, with result holding whether it worked.
    /// False means the id is not native, and result stays false. build is handled here, so it never
    /// reaches the WorkAction lookup in TryHandleTaskAction.
    /// </summary>
    private static bool TryHandleNativeAction(Follower follower, string action, interaction_FollowerInteraction interaction, out bool result)
    {
        result = false;
        if (action == "follow")
        {
            result = StartFollowing(follower);
        }
        else if (action == "stop_follow")
        {
            result = StopFollowing(follower);
        }
        else if (action == "build")
        {
            result = StartBuilding(follower);
        }
        else if (action == "gift")
        {
            result = interaction != null && NativeFollowerActions.ShowGiftMenu(follower, interaction);
        }
        else if (action == "pet")
        {
            result = interaction != null && NativeFollowerActions.Pet(follower, interaction);
        }
        else if (action == "drink")
        {
            result = interaction != null && NativeFollowerActions.ShowDrinkMenu(follower, interaction);
        }
        else if (action == "inspire")
        {
            result = interaction != null && NativeFollowerActions.Inspire(follower, interaction);
        }
        else if (action == "bless")
        {
            result = interaction != null && NativeFollowerActions.Bless(follower, interaction);
        }
        else if (action == "tithe")
        {
            result = interaction != null && NativeFollowerActions.CollectTithe(follower, interaction);
        }
        else
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Uses the same conditions Inspect uses to offer follow. The flag is set before
    /// CompleteCurrentTask and read back afterwards, so the result is the flag as it stands after
    /// that call.
    /// </summary>
    private static bool StartFollowing(Follower follower)
    {
        if (PlayerFarming.Instance == null || !follower.Brain.CanWork)
        {
            return false;
        }

        follower.Brain.FollowingPlayer = true;
        follower.Brain.CompleteCurrentTask();
        return follower.Brain.FollowingPlayer;
    }

    /// <summary>
    /// Refuses when the follower is not following. Otherwise it clears the flag, calls
    /// CompleteCurrentTask, and reports whether the flag is still clear.
    /// </summary>
    private static bool StopFollowing(Follower follower)
    {
        if (!follower.Brain.FollowingPlayer)
        {
            return false;
        }

        follower.Brain.FollowingPlayer = false;
        follower.Brain.CompleteCurrentTask();
        return !follower.Brain.FollowingPlayer;
    }

    /// <summary>
    /// Builds a task for sleep, eat or a work id and hard-swaps the brain to it. Sleep always
    /// yields a task, and eat needs a free meal. A work id takes the first available task of its
    /// entry's type, and chop_wood falls back to a new task on the first free tree. With no task,
    /// HardSwapToTask is not called and the result is false.
    /// </summary>
    private static bool TryHandleTaskAction(Follower follower, string action)
    {
        FollowerTask? task = null;
        if (action == "sleep")
        {
            task = new FollowerTask_Sleep(false, true);
        }
        else if (action == "eat")
        {
            Structures_Meal? meal = FindMeal(follower);
            if (meal != null)
            {
                task = new FollowerTask_EatMeal(meal.Data.ID);
            }
        }
        else
        {
            List<FollowerTask> availableTasks = FindAvailableTasks(follower);
            foreach (WorkAction spec in WorkActions)
            {
                if (spec.Id == action)
                {
                    // FindAvailableTasks puts work tasks before study, pray and leisure ones, so a
                    // work task of the right type is picked before any later one of the same type.
                    task = availableTasks.FirstOrDefault(candidate => candidate != null && candidate.Type == spec.Type);
                    break;
                }
            }

            if (task == null && action == "chop_wood")
            {
                Structures_Tree? tree = FindTree(follower);
                if (tree != null)
                {
                    task = new FollowerTask_ChopTrees(tree.Data.ID);
                }
            }
        }

        if (task == null)
        {
            return false;
        }

        follower.Brain.HardSwapToTask(task);
        return true;
    }

    /// <summary>
    /// Does not pick a Build task itself. It makes the follower a Worker, gives it absolute worker
    /// priority, marks it as given orders and completes the current task. The stored and shown
    /// outfits change only when the role actually changes.
    /// </summary>
    private static bool StartBuilding(Follower follower)
    {
        FollowerBrain brain = follower.Brain;
        if (!brain.CanWork || !HasBuildSite(follower) || !FindAvailableTasks(follower).Any(task => task != null && task.Type == FollowerTaskType.Build))
        {
            return false;
        }

        if (brain.Info.FollowerRole != FollowerRole.Worker)
        {
            brain.Info.FollowerRole = FollowerRole.Worker;
            brain.Info.Outfit = FollowerOutfitType.Worker;
            follower.SetOutfit(FollowerOutfitType.Worker, false);
        }

        brain.Info.WorkerPriority = WorkerPriority.Absolute;
        brain.Stats.WorkerBeenGivenOrders = true;
        brain.CompleteCurrentTask();
        return true;
    }

    /// <summary>
    /// True when the follower's location holds any build site or build site project with data; any
    /// exception means false.
    /// </summary>
    private static bool HasBuildSite(Follower follower)
    {
        try
        {
            List<Structures_BuildSite> sites = new();
            List<Structures_BuildSiteProject> projects = new();
            StructureManager.TryGetAllStructuresOfType(ref sites, follower.Brain.Location);
            StructureManager.TryGetAllStructuresOfType(ref projects, follower.Brain.Location);
            return sites.Any(site => site != null && site.Data != null)
                || projects.Any(site => site != null && site.Data != null);
        }
        catch (System.Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The structure checks below share one pattern: collect structures of one type at the
    /// follower's location, require a non-null entry with data, and treat any exception as absent.
    /// </summary>
    private static bool HasLumberyard(Follower follower)
    {
        try
        {
            List<Structures_LumberjackStation> stations = new();
            StructureManager.TryGetAllStructuresOfType(ref stations, follower.Brain.Location);
            return stations.Any(station => station != null && station.Data != null);
        }
        catch (System.Exception)
        {
            return false;
        }
    }

    private static bool HasRefinery(Follower follower)
    {
        try
        {
            List<Structures_Refinery> refineries = new();
            StructureManager.TryGetAllStructuresOfType(ref refineries, follower.Brain.Location);
            return refineries.Any(station => station != null && station.Data != null);
        }
        catch (System.Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Private static brain methods looked up by name through reflection. When a lookup returns
    /// null, FindAvailableTasks skips that method.
    /// </summary>
    private static readonly MethodInfo StudyTasks = typeof(FollowerBrain).GetMethod("GetDesiredTask_Study", BindingFlags.NonPublic | BindingFlags.Static);
    private static readonly MethodInfo PrayTasks = typeof(FollowerBrain).GetMethod("GetDesiredTask_Pray", BindingFlags.NonPublic | BindingFlags.Static);
    private static readonly MethodInfo LeisureTasks = typeof(FollowerBrain).GetMethod("GetDesiredTask_Leisure", BindingFlags.NonPublic | BindingFlags.Static);

    /// <summary>
    /// Collects candidate tasks for the follower's location: work tasks first, then whatever the
    /// study, pray and leisure methods return. Each source is tried on its own and failures are
    /// skipped, so a partial list comes back rather than none.
    /// </summary>
    private static List<FollowerTask> FindAvailableTasks(Follower follower)
    {
        List<FollowerTask> tasks = new();
        try
        {
            tasks.AddRange(FollowerBrain.GetDesiredTask_Work(follower.Brain.Location));
        }
        catch (System.Exception)
        {
        }

        foreach (MethodInfo method in new[] { StudyTasks, PrayTasks, LeisureTasks })
        {
            if (method == null)
            {
                continue;
            }

            try
            {
                // The method is called with no arguments or with the location, depending on its
                // parameter count. A result that is not a List<FollowerTask> is ignored.
                object? raw = method.GetParameters().Length == 0
                    ? method.Invoke(null, System.Array.Empty<object>())
                    : method.Invoke(null, new object[] { follower.Brain.Location });
                if (raw is List<FollowerTask> extraTasks)
                {
                    tasks.AddRange(extraTasks);
                }
            }
            catch (System.Exception)
            {
            }
        }

        return tasks;
    }

    private static bool HasKitchen(Follower follower)
    {
        try
        {
            List<Structures_Kitchen> kitchens = new();
            StructureManager.TryGetAllStructuresOfType(ref kitchens, follower.Brain.Location);
            return kitchens.Any(kitchen => kitchen != null && kitchen.Data != null);
        }
        catch (System.Exception)
        {
            return false;
        }
    }

    private static bool HasFarmerStation(Follower follower)
    {
        try
        {
            List<Structures_FarmerStation> stations = new();
            StructureManager.TryGetAllStructuresOfType(ref stations, follower.Brain.Location);
            return stations.Any(station => station != null && station.Data != null);
        }
        catch (System.Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the first meal that is edible, not reserved, not rotten and not burned. Returns null
    /// when none qualifies or the lookup throws.
    /// </summary>
    private static Structures_Meal? FindMeal(Follower follower)
    {
        try
        {
            List<Structures_Meal> meals = new();
            StructureManager.TryGetAllStructuresOfType(ref meals, follower.Brain.Location);
            foreach (Structures_Meal meal in meals)
            {
                if (meal != null && meal.Data != null && meal.CanEat() && !meal.ReservedForTask && !meal.Data.Rotten && !meal.Data.Burned)
                {
                    return meal;
                }
            }
        }
        catch (System.Exception)
        {
        }

        return null;
    }

    /// <summary>
    /// Returns the first tree that is not reserved, not already chopped and not a sapling. Returns
    /// null when none qualifies or the lookup throws.
    /// </summary>
    private static Structures_Tree? FindTree(Follower follower)
    {
        try
        {
            List<Structures_Tree> trees = new();
            StructureManager.TryGetAllStructuresOfType(ref trees, follower.Brain.Location);
            foreach (Structures_Tree tree in trees)
            {
                if (tree != null && tree.Data != null && !tree.ReservedForTask && !tree.TreeChopped && !tree.Data.IsSapling)
                {
                    return tree;
                }
            }
        }
        catch (System.Exception)
        {
        }

        return null;
    }
}
