/*
 * Builds a plain-text description of a follower's state to use in a conversation, in Russian or
 * English as chosen through TalkLanguage.Pick. Snapshot records the task and structure a follower
 * was on when an interaction began, preferring a task read by reflection from the interaction's
 * private field. Capture then joins faith, dissent, stats, strongest thoughts, traits, the current
 * task and recent tasks into one string of sentences, using that snapshot when one is passed.
 * MeaningfulTask filters out idle-like tasks in both methods, so passive states such as Talking or
 * Sleep are never reported as the follower's activity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace FollowerTalk
{
    internal static class FollowerContext
    {
        /// <summary>
        /// Resolved once by reflection. If the field is not found this is null, and Snapshot keeps
        /// the brain's own task.
        /// </summary>
        private static readonly FieldInfo PreviousTask = typeof(interaction_FollowerInteraction).GetField("previousTaskType", BindingFlags.Instance | BindingFlags.NonPublic);

        public static FollowerActivity Snapshot(Follower follower, interaction_FollowerInteraction interaction)
        {
            // Returns a None/0 activity instead of failing, so callers always receive a value.
            if (follower == null || follower.Brain == null) return new FollowerActivity(FollowerTaskType.None, 0);
            FollowerTaskType task = follower.Brain.CurrentTaskType;
            int structure = follower.Brain.CurrentTaskUsingStructureID;
            if (interaction != null)
            {
                // The interaction's stored task replaces the brain's current one only when it is
                // meaningful, because the current task at this point may be one MeaningfulTask
                // rejects, such as Talking. Reflection errors are swallowed and the brain's task
                // is kept.
                try
                {
                    object previous = PreviousTask?.GetValue(interaction);
                    if (previous is FollowerTaskType previousTask && MeaningfulTask(previousTask)) task = previousTask;
                }
                catch(Exception) { }
            }
            return new FollowerActivity(task, structure);
        }

        public static string Capture(Follower follower, string language, FollowerActivity? observed = null)
        {
            if (follower == null || follower.Brain == null) return TalkLanguage.Pick(language, "Состояние недоступно.", "State unavailable.");
            FollowerBrain brain = follower.Brain;
            List<string> parts = new List<string>();
            FollowerInfo info = FollowerInfo.GetInfoByID(brain.Info.ID, false);
            if (info != null)
            {
                // Checks run in order, so high dissent overrides faith. For example, Faith 4 with
                // Dissent 90 gives "dissenter", Faith 20 with Dissent 10 gives "doubtful", and
                // Faith 31 gives "faith not low".
                string relation = info.Dissent >= 80f ? TalkLanguage.Pick(language, "отступник", "dissenter") :
                    info.Faith <= 5f ? TalkLanguage.Pick(language, "вера почти исчезла", "faith nearly gone") :
                    info.Faith <= 30f ? TalkLanguage.Pick(language, "сомневается", "doubtful") :
                    TalkLanguage.Pick(language, "вера не низкая", "faith not low");
                parts.Add(TalkLanguage.Pick(language, "личная вера ", "personal faith ") + Math.Round(info.Faith) + "/100 (" + relation + ")");
                parts.Add(TalkLanguage.Pick(language, "недовольство ", "dissent ") + Math.Round(info.Dissent) + "/100");
            }
            else
            {
                parts.Add(TalkLanguage.Pick(language, "данные о вере и недовольстве недоступны", "faith and dissent data unavailable"));
            }

            // Loyalty, mood and thought lines are added only when Stats exists. Traits and tasks
            // below do not depend on it.
            if (brain.Stats != null)
            {
                parts.Add(TalkLanguage.Pick(language, "уровень игровой верности ", "game loyalty level ") + brain.Info.XPLevel +
                    TalkLanguage.Pick(language, ", прогресс верности ", ", loyalty progress ") +
                    Math.Round(brain.Stats.Adoration) + "/" + Math.Round(brain.Stats.MAX_ADORATION));
                parts.Add(TalkLanguage.Pick(language, "настроение ", "mood ") + Math.Round(brain.Stats.Happiness) +
                    TalkLanguage.Pick(language, ", сытость ", ", satiety ") + Math.Round(brain.Stats.Satiation) +
                    TalkLanguage.Pick(language, ", отдых ", ", rest ") + Math.Round(brain.Stats.Rest) +
                    TalkLanguage.Pick(language, ", болезнь ", ", illness ") + Math.Round(brain.Stats.Illness));

                List<string> thoughts = new List<string>();
                if (brain.Stats.Thoughts != null)
                {
                    // Keeps up to six thoughts ranked by absolute modifier, so a -8 thought ranks
                    // above a +5 one. Thoughts whose localised name is blank are dropped, so fewer
                    // than six may appear.
                    foreach (ThoughtData item in brain.Stats.Thoughts.Where(item => item != null).OrderByDescending(item => Math.Abs(item.Modifier)).Take(6))
                    {
                        string name = FollowerThoughts.GetLocalisedName(item.ThoughtType, brain.Info.ID);
                        // The format prints an explicit sign: 2.5 becomes "+2.5", -3 becomes "-3"
                        // and 0 becomes "0".
                        if (!string.IsNullOrWhiteSpace(name))
                            thoughts.Add(item.ThoughtType + ": " + name + " (" + TalkLanguage.Pick(language, "влияние ", "effect ") + item.Modifier.ToString("+0.##;-0.##;0") + ")");
                    }
                }
                parts.Add(TalkLanguage.Pick(language, "активные мысли: ", "active thoughts: ") + (thoughts.Count > 0 ? string.Join("; ", thoughts) : TalkLanguage.Pick(language, "не обнаружены", "none observed")));
            }
            // At most the first eight traits are listed.
            if (brain.Info.Traits != null && brain.Info.Traits.Count > 0) parts.Add(TalkLanguage.Pick(language, "черты: ", "traits: ") + string.Join(", ", brain.Info.Traits.Take(8)));
            if (brain.Info.IsDrunk) parts.Add(TalkLanguage.Pick(language, "сейчас пьян", "currently drunk"));
            if (brain.FollowingPlayer) parts.Add(TalkLanguage.Pick(language, "сейчас следуешь за Ягнёнком по его просьбе", "currently following the Lamb at their request"));


            // Fallback chain: the observed snapshot task, then the brain's current task, then its
            // saved task. If none of them is meaningful, the text says the activity could not be
            // determined. A structure ID is passed only when a snapshot was given.
            FollowerTaskType current = observed.HasValue ? observed.Value.Task : brain.CurrentTaskType;
            if (!MeaningfulTask(current)) current = brain.CurrentTaskType;
            if (!MeaningfulTask(current)) current = brain.SavedFollowerTaskType;
            parts.Add(TalkLanguage.Pick(language, "чем ты занимался непосредственно перед разговором: ",
                "what you were doing immediately before the conversation: ") +
                (MeaningfulTask(current) ? FollowerActions.TaskName(current, language, observed.HasValue ? observed.Value.StructureId : 0) :
                 TalkLanguage.Pick(language, "точно не удалось установить", "could not be determined reliably")));
            // A null task memory counts as empty. Tasks are taken newest first, with the current
            // task and duplicates excluded, and at most three are kept.
            List<FollowerTaskType> previousTasks = (brain._taskMemory ?? new List<TaskAndTime>()).OrderByDescending(item => item.Time)
                .Select(item => item.Task).Where(MeaningfulTask).Where(task => task != current).Distinct().Take(3).ToList();
            if (previousTasks.Count > 0)
                parts.Add(TalkLanguage.Pick(language, "раньше тебе поручали: ", "earlier tasks you were assigned: ") +
                    string.Join(", ", previousTasks.Select(task => FollowerActions.TaskName(task, language, 0))));
            // Parts are joined with ". " and the result ends with a period.
            return string.Join(". ", parts) + ".";
        }

        /// <summary>
        /// Lists the task types that are not treated as real activity. Both Snapshot and Capture
        /// use it to decide which task to report.
        /// </summary>
        private static bool MeaningfulTask(FollowerTaskType task)
        {
            return task != FollowerTaskType.None && task != FollowerTaskType.Idle && task != FollowerTaskType.Talking &&
                task != FollowerTaskType.Socialise && task != FollowerTaskType.Sleep && task != FollowerTaskType.Dissenter &&
                task != FollowerTaskType.Sit && task != FollowerTaskType.MAGMA_FIGHTING;
        }
    }
}
