/*
 * Resolves language codes for the talk UI and the conversation context from a mode setting of
 * auto, ru or en. In both Ui and Context an explicit mode wins. In auto mode, Ui follows the game
 * language and Context counts script runs in the player's message. ReplyRule and Pick then choose
 * Russian or English text by code.
 */
namespace FollowerTalk
{
    internal static class TalkLanguage
    {
        public const string Auto = "auto";
        public const string Russian = "ru";
        public const string English = "en";

        public static bool IsValid(string mode)
        {
            return mode == Auto || mode == Russian || mode == English;
        }

        /// <summary>
        /// Any mode other than ru or en, including an invalid string, follows the game language.
        /// </summary>
        public static string Ui(string mode, bool gameIsRussian)
        {
            if (mode == Russian)
            {
                return Russian;
            }

            if (mode == English)
            {
                return English;
            }

            return gameIsRussian ? Russian : English;
        }

        public static string Context(string mode, string playerMessage, string fallback)
        {
            if (mode != Auto)
            {
                // An explicit mode other than ru yields English.
                return mode == Russian ? Russian : English;
            }

            int cyrillic = 0;
            int latin = 0;
            int letters = 0;
            int previousRun = 0;
            // Counts runs of same-script characters rather than single characters, so each word
            // counts once. For example, "Привет hi there" gives one Cyrillic run and two Latin
            // runs and returns English.
            foreach (char value in playerMessage)
            {
                // 1 is Cyrillic (U+0400–U+052F), 2 is a Basic Latin letter,
                // 0 is anything else.
                int run = value >= 0x0400 && value <= 0x052F ? 1 :
                    (value >= 'a' && value <= 'z' || value >= 'A' && value <= 'Z' ? 2 : 0);
                if (run == 1 && previousRun != 1)
                {
                    cyrillic++;
                }

                if (run == 2 && previousRun != 2)
                {
                    latin++;
                }

                if (run == 0 && previousRun != 3 && char.IsLetter(value))
                {
                    letters++;
                }

                // Letters of other scripts form a run of their own.
                if (run == 0 && char.IsLetter(value))
                {
                    run = 3;
                }

                previousRun = run;
            }

            // Ties go to Russian, for example one Cyrillic word and one Latin word.
            if (cyrillic >= latin && cyrillic > 0)
            {
                return Russian;
            }

            if (latin > 0)
            {
                return English;
            }

            // Letters from other scripts alone still give English. A message with no letters, such
            // as digits only or an empty string, returns the fallback.
            return letters > 0 ? English : fallback;
        }

        public static string ReplyRule(string mode, string language)
        {
            if (mode == Auto)
            {
                return Pick(language,
                    "Отвечай на языке ПОСЛЕДНЕГО сообщения игрока, даже если он отличается от языка этого контекста.",
                    "Reply in the language of the LATEST player message, even if it differs from this context language.");
            }

            return Pick(language, "Отвечай по-русски.", "Reply in English.");
        }

        public static string Pick(string language, string russian, string english)
        {
            // Any code other than ru, including null, selects the English text.
            return language == Russian ? russian : english;
        }
    }
}
