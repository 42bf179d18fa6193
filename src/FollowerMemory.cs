/*
 * Keeps a JSON memory document for each game save and holds follower state under "followers"
 * (turns, personal prompt, day mood, grievance, dissenter flag, notes) beside cult-wide
 * announcements and a preferred address. Public methods reach the data through FollowerState or
 * EnsureSave, which reloads the document whenever the active save ID changes. Each read or write
 * therefore sees the current save's data. Mutators edit the in-memory JObject and then call Save,
 * which writes nothing while no file path is set. Context flattens the stored pieces into one
 * prompt sentence in the requested language.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using Newtonsoft.Json.Linq;

namespace FollowerTalk
{
    // Persists small, save-scoped memories in config.
    // Each follower's turn history is separate; announcements are shared by the whole cult.
    internal sealed class FollowerMemory
    {
        /// <summary>
        /// The whole document for the current save only; EnsureSave replaces it when the save
        /// changes.
        /// </summary>
        private JObject data = new JObject();
        /// <summary>
        /// The last save ID seen; comparing against it is how EnsureSave detects a save switch.
        /// </summary>
        private string saveId = "";
        /// <summary>
        /// Empty means nothing is persisted, either because no save is active or because reading
        /// the file failed; Save and Announce check it.
        /// </summary>
        private string path = "";

        public List<ConversationTurn> History(Follower follower)
        {
            // Entries with blank text are skipped, and a turn without a "player" flag counts as a
            // follower turn.
            JArray turns = FollowerState(follower)["turns"] as JArray;
            List<ConversationTurn> history = new List<ConversationTurn>();
            if (turns == null) return history;
            foreach (JToken item in turns)
            {
                string text = (item["text"] == null ? null : item["text"].Value<string>()) ?? "";
                bool player = item["player"] != null && item["player"].Value<bool>();
                if (!string.IsNullOrWhiteSpace(text)) history.Add(new ConversationTurn(player, text));
            }
            return history;
        }

        public string PersonalPrompt(Follower follower)
        {
            JToken token = FollowerState(follower)["personal_prompt"];
            // Returns "" when no prompt has been stored.
            return (token == null ? null : token.Value<string>()) ?? "";
        }

        public string PersonalPrompt(int followerId)
        {
            JToken token = FollowerState(followerId)["personal_prompt"];
            return (token == null ? null : token.Value<string>()) ?? "";
        }

        public bool SetPersonalPrompt(Follower follower, string prompt)
        {
            return SetPersonalPrompt(follower.Brain.Info.ID, prompt);
        }

        public bool SetPersonalPrompt(int followerId, string prompt)
        {
            // The prompt is stored trimmed; the result only reports whether the file write
            // succeeded.
            FollowerState(followerId)["personal_prompt"] = prompt.Trim();
            return Save();
        }

        public IEnumerable<int> KnownFollowerIds()
        {
            // Because this is an iterator, EnsureSave runs when enumeration starts, not when the
            // method is called. Keys that do not parse as integers are skipped.
            EnsureSave();
            JObject followers = data["followers"] as JObject;
            if (followers == null) yield break;
            foreach (JProperty property in followers.Properties())
                if (int.TryParse(property.Name, out int id)) yield return id;
        }

        public void AddTurn(Follower follower, bool player, string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            JObject state = FollowerState(follower);
            JArray turns = state["turns"] as JArray ?? new JArray();
            // A player turn replaces a trailing player turn, so consecutive player messages
            // collapse to the newest one. For example, [follower, player "hi"] plus player "hello"
            // becomes [follower, player "hello"].
            if (player && turns.Count > 0 && turns.Last["player"] != null && turns.Last["player"].Value<bool>())
                turns.RemoveAt(turns.Count - 1);
            turns.Add(new JObject { ["player"] = player, ["text"] = text.Trim() });
            // Ten turns are kept, or eleven when the newest is a player turn. With 10 stored
            // turns, a player turn makes 11 and nothing is dropped; the follower's reply then
            // makes 12, which is trimmed to the newest 10.
            int limit = player ? 11 : 10;
            while (turns.Count > limit) turns.RemoveAt(0);
            // The assignment attaches the array when it was newly created; an existing array is
            // already attached.
            state["turns"] = turns;
            Save();
        }

        public void SetDayMood(Follower follower, string emotion)
        {
            // Only these four moods are stored; any other value is ignored and leaves the current
            // mood in place.
            if (emotion != "angry" && emotion != "sad" && emotion != "worried" && emotion != "amused") return;
            JObject state = FollowerState(follower);
            state["day_mood"] = emotion;
            // The mood expires on the next day: set on day 5, it is stored until 6, so DayMood
            // returns it on day 5 and "" from day 6.
            state["day_mood_until"] = DataManager.Instance.CurrentDayIndex + 1;
            Save();
        }

        public string DayMood(Follower follower)
        {
            JObject state = FollowerState(follower);
            JToken until = state["day_mood_until"];
            // A missing expiry reads as 0, which is never later than the current day, so no mood
            // is returned.
            if ((until == null ? 0 : until.Value<int>()) <= DataManager.Instance.CurrentDayIndex) return "";
            JToken mood = state["day_mood"];
            return (mood == null ? null : mood.Value<string>()) ?? "";
        }

        public int Grievance(Follower follower)
        {
            const int minimum = 0;
            const int maximum = 100;
            JToken token = FollowerState(follower)["grievance"];
            int value = token == null ? 0 : token.Value<int>();
            // The stored value is clamped to 0–100 on read, whatever was written to the file.
            return Math.Max(minimum, Math.Min(maximum, value));
        }

        // Applies the conflict rules and stores the result only when it changes.
        public int ApplyGrievance(Follower follower, string effect)
        {
            JObject state = FollowerState(follower);
            // The conflict rule is applied to the clamped value, not to the raw stored one.
            int current = Grievance(follower);
            int updated = FollowerConflictRules.Apply(current, effect);
            if (updated != current)
            {
                state["grievance"] = updated;
                Save();
            }
            return updated;
        }

        public bool IsConflictDissenter(Follower follower)
        {
            JToken token = FollowerState(follower)["conflict_dissenter"];
            return token != null && token.Value<bool>();
        }

        public void SetConflictDissenter(Follower follower, bool value)
        {
            FollowerState(follower)["conflict_dissenter"] = value;
            Save();
        }

        public void Remember(Follower follower, string note, string source)
        {
            // Notes are trimmed and cut to 240 characters. A note that matches an existing one,
            // ignoring case, is dropped without refreshing its day.
            note = note.Trim();
            if (note.Length == 0) return;
            if (note.Length > 240) note = note.Substring(0, 240);
            JObject state = FollowerState(follower);
            JArray notes = state["notes"] as JArray ?? new JArray();
            if (notes.Any(item => string.Equals((item["text"] == null ? null : item["text"].Value<string>()), note, StringComparison.OrdinalIgnoreCase))) return;
            // The source is cut to 320 characters, and only the newest 8 notes are kept.
            notes.Add(new JObject { ["text"] = note, ["source"] = source.Length <= 320 ? source : source.Substring(0, 320), ["day"] = DataManager.Instance.CurrentDayIndex });
            while (notes.Count > 8) notes.RemoveAt(0);
            state["notes"] = notes;
            Save();
        }

        public bool Announce(string text)
        {
            EnsureSave();
            // Without a file path the announcement is rejected before anything is stored, so
            // announcements are never kept in memory only.
            if (path.Length == 0) return false;
            text = text.Trim();
            if (text.Length == 0) return false;
            // Text is capped at 320 characters, and only the 5 most recent announcements are kept.
            if (text.Length > 320) text = text.Substring(0, 320);
            JArray announcements = data["announcements"] as JArray ?? new JArray();
            announcements.Add(new JObject { ["text"] = text, ["day"] = DataManager.Instance.CurrentDayIndex });
            while (announcements.Count > 5) announcements.RemoveAt(0);
            data["announcements"] = announcements;
            // The regex captures the words after "call me", "address me" or their Russian
            // equivalents, up to the first sentence-ending mark or the end of the text. For
            // example, "Please call me Master!" yields "Master", which overwrites any earlier
            // address.
            Match addressedAs = Regex.Match(
                text,
                @"(?:(?:называйте|зовите)\s+меня|(?:please\s+)?(?:call|address)\s+me(?:\s+as)?)\s+(.+?)(?:[.!?]|$)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (addressedAs.Success)
                data["preferred_address"] = addressedAs.Groups[1].Value.Trim(' ', '"', '\'');
            // The result only reports whether the file write succeeded.
            return Save();
        }

        /// <summary>
        /// The parts are added in a fixed order: day mood, notes (each source cut to 120
        /// characters), announcements, then the preferred address. They are joined with ". " and
        /// end with a period. When there are no parts, a fixed "no notes" sentence is returned.
        /// </summary>
        public string Context(Follower follower, string language)
        {
            JObject state = FollowerState(follower);
            List<string> parts = new List<string>();
            string mood = DayMood(follower);
            if (mood.Length > 0) parts.Add(TalkLanguage.Pick(language, "Настроение после недавнего разговора: ", "Mood after a recent conversation: ") + mood);
            JArray notes = state["notes"] as JArray;
            if (notes != null && notes.Count > 0)
            {
                IEnumerable<string> rememberedLines = notes
                    .Select(item =>
                    {
                        string note = item["text"] == null ? null : item["text"].Value<string>();
                        string source = item["source"] == null ? null : item["source"].Value<string>();
                        if (string.IsNullOrEmpty(note)) return null;
                        if (string.IsNullOrEmpty(source)) return note;
                        return note + TalkLanguage.Pick(language, " (свидетельство: ", " (source: ") + source.Substring(0, Math.Min(120, source.Length)) + ")";
                    })
                    .Where(item => !string.IsNullOrEmpty(item));
                parts.Add(TalkLanguage.Pick(language, "Личные важные наблюдения: ", "Important personal notes: ") + string.Join("; ", rememberedLines));
            }
            JArray announcements = data["announcements"] as JArray;
            if (announcements != null && announcements.Count > 0)
            {
                IEnumerable<string> announcementLines = announcements
                    .Select(item => item["text"] == null ? null : item["text"].Value<string>())
                    .Where(item => !string.IsNullOrEmpty(item));
                parts.Add(TalkLanguage.Pick(language, "Слова игрока, сказанные всему культу у алтаря: ", "Player's words addressed to the whole cult at the altar: ") + string.Join("; ", announcementLines));
            }
            string preferredAddress = data["preferred_address"] == null ? null : data["preferred_address"].Value<string>();
            if (!string.IsNullOrWhiteSpace(preferredAddress))
                parts.Add(TalkLanguage.Pick(
                    language,
                    "Игрок попросил обращаться к нему как «" + preferredAddress + "». Если обращаешься к игроку по имени или титулу, используй это обращение в подходящей грамматической форме; не повторяй его в каждой реплике",
                    "The player asked to be addressed as '" + preferredAddress + "'. Use this name or title naturally when addressing them, not in every reply"));
            return parts.Count == 0
                ? TalkLanguage.Pick(language, "Личных и общих долговременных заметок пока нет.", "No long-term personal or shared notes yet.")
                : string.Join(". ", parts) + ".";
        }

        private JObject FollowerState(Follower follower)
        {
            return FollowerState(follower.Brain.Info.ID);
        }

        /// <summary>
        /// A missing "followers" object or follower entry is created and attached, so callers can
        /// write into the returned object directly. Creating it does not save; it is written only
        /// by the next Save.
        /// </summary>
        private JObject FollowerState(int followerId)
        {
            EnsureSave();
            JObject followers = data["followers"] as JObject;
            if (followers == null)
            {
                followers = new JObject();
                data["followers"] = followers;
            }
            string key = followerId.ToString();
            JObject state = followers[key] as JObject;
            if (state == null)
            {
                state = new JObject();
                followers[key] = state;
            }
            return state;
        }

        private void EnsureSave()
        {
            // A missing DataManager yields "", which is treated as no active save.
            string id = DataManager.Instance?.SaveUniqueID ?? "";
            // The early return limits disk reads to one per save switch.
            if (id == saveId) return;
            saveId = id;
            // The document is reset first, so the previous save's data can never appear under the
            // new save.
            data = new JObject { ["version"] = 1 };
            path = "";
            if (string.IsNullOrWhiteSpace(id)) return;
            using (SHA256 sha = SHA256.Create())
            {
                // The file name uses the first 20 hex digits of the SHA-256 of the save ID, so
                // each save gets its own file without the raw ID in the name.
                string hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(id))).Replace("-", "").Substring(0, 20);
                path = Path.Combine(Paths.ConfigPath, "FollowerTalk.memory." + hash + ".json");
                try
                {
                    if (File.Exists(path)) data = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
                }
                catch (Exception ex)
                {
                    // Clearing the path after a read failure makes Save a no-op, so the unreadable
                    // file is not overwritten. The file is not read again until the save ID
                    // changes.
                    path = "";
                    Plugin.Instance.LogMemoryError(ex);
                }
            }
        }

        private bool Save()
        {
            if (path.Length == 0) return false;
            try
            {
                // The data is written to a temporary file first and then swapped in with Replace
                // or Move. The target is therefore replaced whole rather than written in place.
                string temp = path + ".tmp";
                File.WriteAllText(temp, data.ToString(), Encoding.UTF8);
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Instance.LogMemoryError(ex);
                return false;
            }
        }
    }
}
