/*
 * Tracks structure requests that followers make in conversation and rewards them once a matching
 * structure appears at the base. ObserveReply records the current lumberyard or farm-station count
 * as a baseline for each follower and save. Update, polled at most once per second while the
 * player is at base, compares live counts with the baselines. When a count exceeds its baseline,
 * it grants adoration, marks the request fulfilled and drops it. All saves share one JSON file
 * whose keys are "save:<hash>:<followerId>", and Context reports pending and fulfilled requests
 * until the next observed reply clears the fulfilled marker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace FollowerTalk
{
    // Records a near-term request. A request completes only if its
    // corresponding structure count later rises after this record exists.
    internal sealed class FollowerRequests
    {
        /// <summary>
        /// Holds the states of all saves in one object; CurrentPrefix scopes the keys to one save.
        /// </summary>
        private readonly JObject entries;
        private readonly string path = Path.Combine(Paths.ConfigPath, "FollowerTalk.requests.json");
        /// <summary>
        /// False when the file could not be read at startup; Save then never writes, which leaves
        /// that file untouched.
        /// </summary>
        private readonly bool fileReadable = true;
        private string saveId = "";
        private string savePrefix = "";
        /// <summary>
        /// Measured in unscaled time, so the one-second polling interval does not depend on the
        /// game's time scale.
        /// </summary>
        private float nextCheck;

        public FollowerRequests()
        {
            try
            {
                entries = File.Exists(path) ? JObject.Parse(File.ReadAllText(path, Encoding.UTF8)) : new JObject();
            }
            catch (Exception ex)
            {
                Plugin.Instance.LogRequestError(ex);
                entries = new JObject();
                fileReadable = false;
            }
        }

        public static bool IsKnownRequest(string request)
        {
            // "none" is accepted as a valid request, but ObserveReply records only the two build
            // requests.
            return request == "none" || request == "build_lumberyard" || request == "build_farm_station";
        }

        public string Context(Follower follower, string language)
        {
            // Without an active save, State returns a detached empty object, so the result is the
            // "no pending requests" text.
            JObject state = State(follower);
            List<string> parts = new List<string>();
            JObject requests = state["requests"] as JObject;
            if (requests != null && requests.Count > 0)
            {
                var names = requests.Properties().Select(item => RequestName(item.Name, language));
                parts.Add(TalkLanguage.Pick(language, "ожидает: ", "awaiting: ") + string.Join(", ", names));
            }
            JToken fulfilled = state["fulfilled"];
            string fulfilledRequest = fulfilled == null ? null : fulfilled.Value<string>();
            if (!string.IsNullOrEmpty(fulfilledRequest))
            {
                string name = RequestName(fulfilledRequest, language);
                parts.Add(TalkLanguage.Pick(language, "после его просьбы появилась ", "after their request, a ") + name + TalkLanguage.Pick(language, "; игра уже учла выполненную просьбу", " was built; the game has already credited this request"));
            }
            return parts.Count == 0
                ? TalkLanguage.Pick(language, "Нет ожидающих личных просьб.", "No pending personal requests.")
                : string.Join("; ", parts);
        }

        public void ObserveReply(Follower follower, ConversationDecision decision)
        {
            // Nothing is recorded while no save is active.
            if (CurrentPrefix().Length == 0) return;
            JObject state = State(follower);
            bool changed = false;
            if (decision.Request == "build_lumberyard" || decision.Request == "build_farm_station")
            {
                JObject requests = state["requests"] as JObject ?? new JObject();
                // An existing baseline is kept, so repeating a request does not move it.
                if (requests[decision.Request] == null)
                {
                    // The baseline is the structure count at request time. With 2 lumberyards, the
                    // request completes only when Update counts 3; demolishing one and rebuilding
                    // back to 2 does not complete it.
                    requests[decision.Request] = CountStructures(decision.Request);
                    state["requests"] = requests;
                    changed = true;
                }
            }
            // The fulfilled marker shows up in Context only until the follower's next observed
            // reply removes it.
            if (state["fulfilled"] != null)
            {
                state.Remove("fulfilled");
                changed = true;
            }
            if (changed) Save();
        }

        public void Update()
        {
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 1f;
            // Counts are taken at the Base location, so checks run only while the player is there.
            if (PlayerFarming.Instance == null || PlayerFarming.Location != FollowerLocation.Base) return;
            string prefix = CurrentPrefix();
            if (prefix.Length == 0) return;
            bool changed = false;
            // The request lists are copied with ToList, so requests can be removed inside the
            // loop.
            foreach (JProperty entry in entries.Properties().ToList())
            {
                if (!entry.Name.StartsWith(prefix, StringComparison.Ordinal)) continue;
                JObject state = entry.Value as JObject;
                JObject requests = state == null ? null : state["requests"] as JObject;
                if (requests == null) continue;
                foreach (JProperty request in requests.Properties().ToList())
                {
                    if (CountStructures(request.Name) <= request.Value.Value<int>()) continue;
                    // The follower ID is whatever follows the prefix in the key.
                    if (!int.TryParse(entry.Name.Substring(prefix.Length), out int followerId)) continue;
                    FollowerBrain brain = FollowerBrain.FindBrainByID(followerId);
                    // If the follower cannot be found or fails these checks, the request stays
                    // pending and is retried on the next poll.
                    if (brain == null || brain.Stats == null || brain.Stats.HasLevelledUp ||
                        DataManager.Instance == null || !DataManager.Instance.ShowLoyaltyBars) continue;
                    brain.AddAdoration(FollowerBrain.AdorationActions.GiveGift, null);
                    // Only one fulfilled name is kept, so when two requests complete in the same
                    // pass, the later one is reported.
                    state["fulfilled"] = request.Name;
                    requests.Remove(request.Name);
                    changed = true;
                    Plugin.Instance.LogRequestReward(entry.Name, request.Name);
                }
            }
            // All changes from one pass are written with a single save.
            if (changed) Save();
        }

        private JObject State(Follower follower)
        {
            string prefix = CurrentPrefix();
            if (prefix.Length == 0)
                return new JObject { ["requests"] = new JObject() };
            // The key is the save prefix followed by the follower's decimal ID.
            string key = prefix + follower.Brain.Info.ID;
            if (entries[key] is JObject state) return state;
            state = new JObject { ["requests"] = new JObject() };
            entries[key] = state;
            return state;
        }

        /// <summary>
        /// The prefix is cached per save ID and uses the same first 20 hex digits of the SHA-256 as
        /// the memory file name. It returns "" when no save is active.
        /// </summary>
        private string CurrentPrefix()
        {
            string id = DataManager.Instance?.SaveUniqueID ?? "";
            if (id == saveId) return savePrefix;
            saveId = id;
            savePrefix = "";
            if (string.IsNullOrWhiteSpace(id)) return savePrefix;
            using (SHA256 sha = SHA256.Create())
            {
                string hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(id))).Replace("-", "").Substring(0, 20);
                savePrefix = "save:" + hash + ":";
                return savePrefix;
            }
        }

        private static string RequestName(string request, string language)
        {
            switch (request)
            {
                case "build_lumberyard":
                    return TalkLanguage.Pick(language, "лесопилка", "lumberyard");
                case "build_farm_station":
                    return TalkLanguage.Pick(language, "фермерская станция", "farm station");
                default:
                    // Unknown request names are shown as they are.
                    return request;
            }
        }

        /// <summary>
        /// Returns 0 for request names other than the two build requests, or when the lookup
        /// throws. A baseline recorded in that case would be 0.
        /// </summary>
        private static int CountStructures(string request)
        {
            try
            {
                if (request == "build_lumberyard")
                {
                    List<Structures_LumberjackStation> stations = new List<Structures_LumberjackStation>();
                    StructureManager.TryGetAllStructuresOfType<Structures_LumberjackStation>(ref stations, FollowerLocation.Base);
                    return stations.Count(station => station != null && station.Data != null);
                }
                if (request == "build_farm_station")
                {
                    List<Structures_FarmerStation> stations = new List<Structures_FarmerStation>();
                    StructureManager.TryGetAllStructuresOfType<Structures_FarmerStation>(ref stations, FollowerLocation.Base);
                    return stations.Count(station => station != null && station.Data != null);
                }
            }
            catch (Exception ex)
            {
                Plugin.Instance.LogRequestError(ex);
            }
            return 0;
        }

        private void Save()
        {
            // Nothing is written when the file could not be read at startup.
            if (!fileReadable) return;
            try
            {
                string temp = path + ".tmp";
                File.WriteAllText(temp, entries.ToString(), Encoding.UTF8);
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            catch (Exception ex)
            {
                Plugin.Instance.LogRequestError(ex);
            }
        }
    }
}
