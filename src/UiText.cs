/*
 * Supplies the plug-in's interface texts in Russian or English. An interface-language mode is
 * either "game" or a fixed locale from Languages. Resolve combines that mode with the language the
 * game reports and passes both to TalkLanguage.Ui, which picks the locale. Get then reads the
 * matching column of the two-column text table. Languages and LanguageNames are parallel arrays,
 * so the name at an index describes the mode at the same index.
 */
using System;
using System.Collections.Generic;

namespace FollowerTalk
{
    internal static class UiText
    {
        /// <summary>
        /// Interface-language modes: "game" follows the game, the rest are fixed locales. The
        /// order must match LanguageNames.
        /// </summary>
        public static readonly string[] Languages = { "game", TalkLanguage.Russian, TalkLanguage.English };
        public static readonly string[] LanguageNames = { "Game language", "Русский", "English" };

        /// <summary>
        /// Each key holds its Russian and English text.
        /// </summary>
        private static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>
        {
            ["settings.category"] = new[] { "Беседы", "Conversations" },
            ["provider"] = new[] { "Провайдер", "Provider" },
            ["model"] = new[] { "Модель", "Model" },
            ["model.openai"] = new[] { "Модель - OpenAI", "Model - OpenAI" },
            ["model.gemini"] = new[] { "Модель - Gemini", "Model - Gemini" },
            ["reply.language"] = new[] { "Язык ответов", "Reply language" },
            ["ui.language"] = new[] { "Язык интерфейса", "Interface language" },
            ["conflict.mode"] = new[] { "Конфликты последователей", "Follower conflict" },
            ["conflict.off"] = new[] { "Выключены", "Off" },
            ["conflict.feelings"] = new[] { "Только чувства", "Feelings only" },
            ["conflict.leave"] = new[] { "Могут уйти", "May leave" },
            ["settings.open"] = new[] { "Настройки", "Settings" },
            ["settings.title"] = new[] { "Настройки бесед", "Conversation settings" },
            ["auto"] = new[] { "Авто", "Auto" },
            ["game.language"] = new[] { "Язык игры", "Game language" },
            ["talk.title"] = new[] { "Поговорить", "Talk" },
            ["talk.description"] = new[] { "Поговорить с последователем своими словами.", "Talk with the follower in your own words." },
            ["input.hint"] = new[] { "Напиши сообщение и нажми Enter", "Type a message and press Enter" },
            ["speaker.you"] = new[] { "Ты", "You" },
            ["connection"] = new[] { "Соединение", "Connection" },
            ["api.key"] = new[] { "API-ключ", "API key" },
            ["key.show"] = new[] { "Показать", "Show" },
            ["key.hide"] = new[] { "Скрыть", "Hide" },
            ["model.hint"] = new[] { "Ключ хранится в зашифрованном виде. Модель указывается так, как её называет провайдер.", "The key is stored encrypted. Enter the model ID as the provider names it." },
            ["save"] = new[] { "Сохранить", "Save" },
            ["saved"] = new[] { "Сохранено.", "Saved." },
            ["models.error"] = new[] { "Укажи модель.", "Enter a model." },
            ["key.required"] = new[] { "Нет API-ключа: открой настройки (F8) и введи ключ.", "No API key: open the settings (F8) and enter one." },
            ["key.error"] = new[] { "Не удалось сохранить ключ.", "The key could not be saved." },
            ["broadcast.error"] = new[] { "Не удалось сохранить.", "Could not be saved." },
            ["message.error"] = new[] { "Нет сообщения для ответа.", "There is no message to answer." },
            ["api.error"] = new[] { "Ошибка API (", "API error (" },
            ["api.details.empty"] = new[] { "Подробностей нет.", "No details." },
            ["response.empty"] = new[] { "Пустой ответ.", "The reply was empty." },
            ["response.invalid"] = new[] { "Ответ не в нужном формате.", "The reply was not in the expected format." },
            ["response.read"] = new[] { "Не удалось прочитать ответ.", "The reply could not be read." },
            ["altar.button"] = new[] { "Объявление", "Announcement" },
            ["altar.title"] = new[] { "Обратиться ко всему культу", "Speak to the whole cult" }
        };

        /// <summary>
        /// Only an exact, case-sensitive match counts, so "Game" is rejected while "game" is
        /// accepted.
        /// </summary>
        public static bool IsValidMode(string mode)
        {
            return Array.IndexOf(Languages, mode) >= 0;
        }

        /// <summary>
        /// The game's language arrives as a code ("ru") or, when localization fails, as a
        /// system-language name ("Russian"). Languages without texts give English.
        /// </summary>
        public static string Resolve(string mode, string gameLanguageCode)
        {
            // A missing game language becomes an empty string, which passes neither test below and
            // so counts as not Russian.
            string game = gameLanguageCode ?? "";
            // A code that begins with TalkLanguage.Russian, regional variants included, or the
            // exact name "Russian" counts as Russian. The ordinal comparison is case-sensitive.
            // The mode and this flag go to TalkLanguage.Ui, which returns the locale.
            return TalkLanguage.Ui(mode, game.StartsWith(TalkLanguage.Russian, StringComparison.Ordinal) || game == "Russian");
        }

        public static string Get(string locale, string key)
        {
            // Column 0 is taken only for TalkLanguage.Russian; any other locale, null included,
            // gets column 1. For example, "save" gives "Сохранить" for Russian and "Save"
            // otherwise. A key missing from Texts throws KeyNotFoundException.
            return Texts[key][locale == TalkLanguage.Russian ? 0 : 1];
        }
    }
}
