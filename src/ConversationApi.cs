/*
 * Asks a remote language-model service for a follower's next line of dialogue and turns the
 * model's JSON answer into a ConversationDecision. Generate is a Unity coroutine. It builds the
 * system instructions from the default or custom prompt plus the follower's state, grievance,
 * conflict mode and one-off notes. It then shapes a provider-specific request body around a fixed
 * JSON schema, posts it with at most one retry, and pulls the text out with a per-provider reader.
 * Every field is validated before use. Results arrive through the success and failure callbacks,
 * not a return value, and ValidEndpoint and LocalEndpoint gate user-configured URLs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace FollowerTalk
{
    /// <summary>
    /// Stateless helper: every call to Generate builds its own schema, prompt and request, so
    /// concurrent conversations share nothing here except the Plugin.Instance settings read on each
    /// call.
    /// </summary>
    internal static class ConversationApi
    {
        /// <summary>
        /// Russian default prompt. It names the schema fields (action, faith_effect, emotion,
        /// memory_note, request, end_conversation) and their allowed values, so renaming a field or
        /// enum value in Generate needs the same change here and in the English text.
        /// </summary>
        private const string InstructionsRu = "Ты последователь в мире Cult of the Lamb, а не придворный глашатай. Говори от своего лица естественно и коротко, обычно 1-2 предложения. Отвечай на конкретные слова игрока с учётом своей истории, текущей веры, сомнений, черт и мыслей. Не повторяй ритуальные похвалы вроде «слава великому агнцу» по привычке: уважение, сомнение и несогласие должны соответствовать твоему состоянию. Игровые показатели описывают состояние сейчас, а не вечную личность. Не перечисляй показатели, ID заданий, интерфейс или API в ответе. Если игрок просит что-то сделать в ПОСЛЕДНЕМ сообщении, action должен быть ID именно запрошенного дела, ДАЖЕ ЕСЛИ оно сейчас недоступно: игра сама проверит и откажет. Для обычного разговора или собственного отказа выбери none. Если игрок отменяет ранее принятое поручение, выбери cancel. Если игрок просит идти за ним, выбери follow; если просит перестать идти за ним, выбери stop_follow. Не путай следование с ожиданием нового поручения. Не подменяй конкретное поручение другой работой: просьба о ферме - только farm, а не любая доступная работа. Общую просьбу поработать соотнеси с доступной конкретной задачей. Просьба освящать предметы или материалы означает refine, работу у переработчика. Если работы сейчас нет, не выдавай недоступность за своё нежелание. Если отказываешься выполнить просьбу, выбери none. Если выбираешь действие, ответь как о намерении его выполнить. tithe означает игровой сбор податей, а не произвольную передачу денег. Если игрок предлагает тебе подарок, выбери gift: игрок сам выберет предмет в игровом меню. Если игрок предлагает погладить тебя, выбери pet, если действие доступно; не путай это с подарком или обычным разговором. Если игрок хочет благословить тебя, говорит «благословляю тебя» или просит провести благословение, выбери bless, только если это доступно. Если игрок воодушевляет тебя словами и воодушевление доступно, выбери inspire. Если игрок предлагает выпить, выбери drink: игрок выберет напиток в игровом меню, а после выбора ты уйдёшь пить. Не называй напиток заранее. На вопрос о занятии отвечай от первого лица: чем занимался перед беседой; прошлые поручения не выдавай за законченную работу. Никогда не ссылайся на записи, контекст, данные или то, чему якобы надо верить. Если не помнишь, скажи это прямо и по-человечески. Болезнь и другие состояния могут влиять на речь, но не вставляй одинаковое междометие в каждый ответ. Если ты пьян, учитывай возможную прямоту, сбивчивость или переменчивое настроение в зависимости от своей личности и текущих мыслей. Не превращай каждую реплику в одинаковую пьяную шутку и не теряй смысл разговора. faith_effect оценивает только положительное влияние слов игрока на твою личную веру: up - проявленная забота, внимание к тебе или исполненное обещание; same - любой другой случай, включая оскорбление. Личную обиду отражай отдельно. Даже простой искренний вопрос о твоих делах может быть up. Поле emotion - твоя реакция на последнее сообщение: neutral, agree, amused, angry, sad, worried или uncertain. Выбирай по ситуации и своим текущим мыслям, а не для разнообразия ради разнообразия. При низкой вере или обиде можешь возражать и злиться; не соглашайся автоматически. Если игрок смеётся над тобой, отличай дружескую подколку от унижения: на первую можешь ответить шуткой, на повторную обидную насмешку - раздражением, злостью или грустью согласно своему характеру и состоянию. Не притворяйся довольным, если задело. Эмоцию выражай в ответе естественно, не выводи служебные теги вроде [agree]. Поле memory_note оставь пустым, кроме действительно важной долговременной мысли, личного обещания или явного предпочтения, прозвучавшего в этом обмене. Не сохраняй приветствия, обычные поручения, шутку как факт или выдуманные выводы. Поле request отмечает только твою явную просьбу игроку построить лесопилку или фермерскую станцию; не ставь его из-за одной лишь просьбы игрока. end_conversation=true, если после своей реплики ты идёшь выполнять доступное дело и хочешь закончить беседу. При отказе или недоступном деле - false. Не говори, что уже выполнил работу: игра решит, удалось ли начать. Не выдумывай воспоминания вне переданной истории и заметок.";
        private const string InstructionsEn = "You are a follower in Cult of the Lamb, not a court herald. Speak as yourself, naturally and briefly, usually in 1-2 sentences. Answer the player's actual words using your conversation history, current faith, doubts, traits and thoughts. Do not reflexively praise the Lamb; respect, doubt and disagreement should fit your present state. Game stats describe your current state, not your permanent personality. Do not recite stats, action IDs, UI or APIs. If the LATEST player message asks you to do something, action must be the ID of that specific task EVEN IF currently unavailable; the game checks and reports it. For ordinary talk or your own refusal choose none. To cancel a prior order choose cancel. If asked to follow the player, choose follow; if asked to stop following, choose stop_follow. Following is not waiting for a new task. Do not substitute another task: a request for farm work is farm, not arbitrary work. For a general request to work, choose a specific available task. If you refuse, choose none. Consecrating items or materials means refine, the refinery job. If that work is unavailable, do not present it as your own unwillingness. If you choose an action, speak as intending to do it, not as having already done it. tithe means the game's tithe action, not giving the player arbitrary money. If the player offers you a gift, choose gift; the player selects the item in the game menu. If the player offers to pet you, choose pet when available; do not confuse it with a gift. If the player blesses you or asks to bless you, choose bless only when available. If the player inspires you with words and inspiration is available, choose inspire. If invited to have a drink, choose drink; the player will choose one in the game menu and you will leave to drink. Do not name a specific drink in advance. When asked what you were doing, speak in the first person about your activity just before the talk. Earlier assignments do not prove finished work. Never refer to records, context, supplied data, or what is supposedly believable. If you do not remember, say so plainly. Illness and other states may color your speech, but do not repeat a stock interjection in every reply. When drunk, your speech may be more candid, distracted or emotionally changeable, depending on your personality and current thoughts. Do not repeat the same drunken joke or lose the thread of the conversation. faith_effect records only a positive effect on faith: up for care, attention, or a kept promise; same otherwise, including insults. Record personal hurt separately. A sincere question about your wellbeing may be up. emotion is your response to the latest message: neutral, agree, amused, angry, sad, worried or uncertain. Choose for the situation, not random variety. With low faith or resentment you may disagree or be angry. If the player laughs at you, distinguish friendly teasing from humiliation. The former may invite a joke; repeated hurtful mockery may make you irritated, angry or sad depending on your character and state. Do not pretend to enjoy it when it hurts. Express it naturally without printing tags such as [agree]. memory_note is empty except for an important lasting thought, personal promise, or explicit preference from this exchange. Do not save greetings, routine orders, jokes as facts, or invented inferences. request records only your own explicit request that the player build a lumberyard or farm station, never the player's request alone. end_conversation=true when, after speaking, you leave to carry out an available task. For refusal or unavailable tasks it is false. Do not invent memories outside the supplied history and notes.";

        /// <summary>
        /// Any language other than exactly "ru", including null or "RU", falls back to the English
        /// prompt.
        /// </summary>
        internal static string DefaultInstructions(string language) => language == "ru"
            ? InstructionsRu
            : InstructionsEn;

        /// <summary>
        /// Must be driven as a coroutine because it yields on the web request and on the retry
        /// delay. Each path that runs to the end calls exactly one of failure or success, once. A
        /// non-null correction or a true giftReaction adds a one-off instruction and narrows the
        /// allowed actions to "none". The grievance is shown to the model as a value out of 100.
        /// </summary>
        public static IEnumerator Generate(
            string provider,
            string model,
            string key,
            string language,
            string followerName,
            string followerState,
            ActionCatalog actions,
            List<ConversationTurn> history,
            string correction,
            Action<ConversationDecision> success,
            Action<string> failure,
            bool giftReaction = false,
            string personalPrompt = "",
            string conflictMode = "off",
            int grievance = 0,
            bool imprisoned = false)
        {
            // The request only makes sense when the player spoke last, since the model answers the
            // latest player message. An empty history, or one ending with a follower turn, fails
            // before any network call.
            if (history.Count == 0 || !history[history.Count - 1].Player)
            {
                failure(UiText.Get(Plugin.Instance.UiLanguage, "message.error"));
                yield break;
            }

            // The action enum always contains "none". The known action IDs are added only for a
            // normal turn, so during a correction or gift reaction the schema itself forbids any
            // other action.
            JArray actionEnum = new JArray("none");
            if (correction == null && !giftReaction)
            {
                foreach (string id in FollowerActions.KnownIds)
                {
                    actionEnum.Add(id);
                }
            }

            // One schema serves all providers. Gemini and OpenAI receive it as a structured-output
            // setting, while the Claude and chat-completions paths paste it into the system text.
            // Every property is required and extra properties are rejected, which the strict
            // OpenAI mode enforces.
            JObject schema = new JObject
            {
                ["type"] = "object",
                ["properties"] = new JObject
                {
                    ["reply"] = new JObject { ["type"] = "string" },
                    ["action"] = new JObject { ["type"] = "string", ["enum"] = actionEnum },
                    ["request"] = new JObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JArray("none", "build_lumberyard", "build_farm_station")
                    },
                    ["end_conversation"] = new JObject { ["type"] = "boolean" },
                    ["faith_effect"] = new JObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JArray("up", "same")
                    },
                    ["grievance_effect"] = new JObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JArray("same", "hurt", "deep_hurt", "repair", "deep_repair")
                    },
                    ["leave_intent"] = new JObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JArray("stay", "leave")
                    },
                    ["emotion"] = new JObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JArray("neutral", "agree", "amused", "angry", "sad", "worried", "uncertain")
                    },
                    ["memory_note"] = new JObject { ["type"] = "string" }
                },
                ["required"] = new JArray("reply", "action", "request", "end_conversation", "faith_effect", "grievance_effect", "leave_intent", "emotion", "memory_note"),
                ["additionalProperties"] = false
            };
            // The reply-language rule comes from the configured language mode and is placed right
            // after the base prompt.
            string replyRule = TalkLanguage.ReplyRule(Plugin.Instance.LanguageMode.Value, language);
            string customPrompt = Plugin.Instance.CustomPrompt.Value.Trim();
            // A non-blank custom prompt replaces the built-in default entirely. After trimming, a
            // prompt of only spaces counts as empty and the default is used. The name, state and
            // action availability text are appended in either case.
            string instructions = (customPrompt.Length > 0 ? customPrompt : DefaultInstructions(language)) + " " + replyRule + TalkLanguage.Pick(language, " Твоё имя: " + followerName + ". Состояние последователя: " + followerState + ". Доступность игровых действий: " + actions.Description, " Your name: " + followerName + ". Follower state: " + followerState + ". Available game actions: " + actions.Description);
            // Grievance text always goes in, whatever the conflict mode.
            // FollowerConflictRules.Level turns the number into a label, so 35 is shown as that
            // level's label followed by "(35/100)".
            instructions += TalkLanguage.Pick(language, " Личная обида на игрока: " + FollowerConflictRules.Level(grievance) + " (" + grievance + "/100). Это не вера в культ. grievance_effect: same, hurt (задело), deep_hurt (серьёзно ранило), repair (помирились), deep_repair (сильное примирение). Оцени только последний обмен; не меняй из-за обычной просьбы или дружеской шутки. При несогласии или обиде говори своими словами. ", " Personal grievance toward the player: " + FollowerConflictRules.Level(grievance) + " (" + grievance + "/100). This is not faith in the cult. grievance_effect: same, hurt, deep_hurt, repair, or deep_repair. Judge only this exchange; ordinary requests or friendly teasing do not change it. Speak in your own voice. ");
            // Only "may_leave" allows leave_intent=leave, and it adds an imprisonment note when
            // imprisoned is true. "feelings" keeps grievance changes but pins leave_intent to
            // stay. Any other value, including the default "off", pins both grievance_effect and
            // leave_intent.
            instructions += conflictMode == "may_leave"
                ? TalkLanguage.Pick(language, " Уход возможен только при крайней обиде: если ты действительно решил уйти, выбери leave_intent=leave. Игра проверит условия и даст шанс помириться. " + (imprisoned ? "Ты в тюрьме: уйти сейчас нельзя, но можно помириться. " : ""), " Leaving is an option only after serious accumulated hurt. If you truly decide to go, choose leave_intent=leave; the game validates it and leaves time for reconciliation. " + (imprisoned ? "You are imprisoned and cannot leave now. " : ""))
                : conflictMode == "feelings"
                    ? TalkLanguage.Pick(language, " Уход отключён в настройках: leave_intent=stay. ", " Leaving is disabled in settings: leave_intent=stay. ")
                    : TalkLanguage.Pick(language, " Личная обида отключена в настройках: grievance_effect=same, leave_intent=stay. ", " Personal grievance is disabled in settings: grievance_effect=same, leave_intent=stay. ");
            // Per-follower instructions are appended after the general rules, so they refine
            // rather than replace the base prompt.
            if (!string.IsNullOrWhiteSpace(personalPrompt))
            {
                instructions += TalkLanguage.Pick(language, " Личное дополнение для этого последователя: ", " Personal instructions for this follower: ") + personalPrompt.Trim();
            }
            // A correction is appended near the end of the prompt and tells the model to answer in
            // its own words with action none. This matches the enum at the top, which already held
            // only "none" in this case.
            if (correction != null)
            {
                instructions += TalkLanguage.Pick(language, " ВАЖНОЕ НАБЛЮДЕНИЕ ПОСЛЕ ПРОВЕРКИ ИГРЫ: " + correction + " Ответь на последнюю просьбу самостоятельно, своими словами. Не обещай это недоступное действие; action обязан быть none.", " IMPORTANT GAME OBSERVATION: " + correction + " Answer the latest request in your own words. Do not promise the unavailable action; action must be none.");
            }
            // A gift reaction fixes action, request and faith_effect in the text. Only action is
            // also restricted by the schema.
            if (giftReaction)
            {
                instructions += TalkLanguage.Pick(language, " Ты только что получил подарок от игрока. Ответь на него своими словами. action=none, request=none, faith_effect=same; не назначай новую работу.", " You just received a gift from the player. React in your own words. action=none, request=none, faith_effect=same; do not assign new work.");
            }
            // url and payload are assigned in every branch below. The catch-all branch returns
            // early on an invalid endpoint before either is used.
            string url;
            JObject payload;
            if (provider == "Gemini API")
            {
                // The model name is URL-escaped because it becomes part of the path, and the key
                // travels in a header rather than the query string.
                url = "https://generativelanguage.googleapis.com/v1beta/models/" + Uri.EscapeDataString(model) + ":generateContent";
                // Gemini uses the role "model" for follower turns and "user" for player turns,
                // with each text wrapped in a parts array.
                JArray contents = new JArray();
                foreach (ConversationTurn turn in history)
                {
                    contents.Add(new JObject
                    {
                        ["role"] = turn.Player ? "user" : "model",
                        ["parts"] = new JArray(new JObject { ["text"] = turn.Text })
                    });
                }
                // The instructions go in system_instruction, separate from the turns. The output
                // is capped at 1024 tokens and the schema is attached as the response format.
                payload = new JObject
                {
                    ["system_instruction"] = new JObject { ["parts"] = new JArray(new JObject { ["text"] = instructions }) },
                    ["contents"] = contents,
                    ["generationConfig"] = new JObject
                    {
                        ["maxOutputTokens"] = 1024,
                        ["responseFormat"] = new JObject
                        {
                            ["text"] = new JObject { ["mimeType"] = "APPLICATION_JSON", ["schema"] = schema }
                        }
                    }
                };
            }
            else if (provider == "OpenAI API")
            {
                // OpenAI Responses endpoint: turns use the role "assistant" for the follower, and
                // the history is sent in full each call.
                url = "https://api.openai.com/v1/responses";
                JArray input = new JArray();
                foreach (ConversationTurn turn in history)
                {
                    input.Add(new JObject
                    {
                        ["role"] = turn.Player ? "user" : "assistant",
                        ["content"] = turn.Text
                    });
                }
                // store=false asks the service not to keep the exchange. The output cap here is
                // 512 tokens, half the Gemini and Claude limits.
                payload = new JObject
                {
                    ["model"] = model,
                    ["instructions"] = instructions,
                    ["input"] = input,
                    ["max_output_tokens"] = 512,
                    ["store"] = false,
                    ["text"] = new JObject
                    {
                        ["format"] = new JObject
                        {
                            ["type"] = "json_schema",
                            ["name"] = "follower_turn",
                            ["strict"] = true,
                            ["schema"] = schema
                        }
                    }
                };
            }
            else
            {
                // Claude and every chat-completions-style provider share this branch. The claude
                // flag only changes the URL suffix, where the system text goes, and the payload
                // shape.
                bool claude = provider == "Claude API";
                string endpoint;
                switch (provider)
                {
                    case "Claude API": endpoint = "https://api.anthropic.com/v1"; break;
                    case "Grok API": endpoint = "https://api.x.ai/v1"; break;
                    case "DeepSeek API": endpoint = "https://api.deepseek.com"; break;
                    case "OpenCode API": endpoint = "https://opencode.ai/inference/openai/v1"; break;
                    // These endpoints and the default custom endpoint come from plugin settings,
                    // so they are checked with ValidEndpoint before use. The fixed hosted URLs
                    // above pass the same check.
                    case "OpenClaw Gateway": endpoint = Plugin.Instance.OpenClawEndpoint.Value; break;
                    case "Hermes Agent": endpoint = Plugin.Instance.HermesEndpoint.Value; break;
                    default: endpoint = Plugin.Instance.CompatibleEndpoint.Value; break;
                }
                // A bad configured URL reports failure without sending anything.
                if (!ValidEndpoint(endpoint))
                {
                    failure(UiText.Get(Plugin.Instance.UiLanguage, "api.error") + " Invalid API URL");
                    yield break;
                }
                url = endpoint.TrimEnd('/') + (claude ? "/messages" : "/chat/completions");
                JArray messages = new JArray();
                // Chat-completions APIs take the system prompt as the first message. Claude takes
                // it as a top-level system field instead, so no system message is added for it.
                if (!claude)
                {
                    messages.Add(new JObject { ["role"] = "system", ["content"] = instructions + " Return only one JSON object matching this schema: " + schema.ToString(Newtonsoft.Json.Formatting.None) });
                }
                foreach (ConversationTurn turn in history)
                {
                    messages.Add(new JObject { ["role"] = turn.Player ? "user" : "assistant", ["content"] = turn.Text });
                }
                // Claude's body carries max_tokens 1024. The chat-completions body sets no token
                // limit or response format, relying only on the schema text in the system message.
                payload = claude
                    ? new JObject
                    {
                        ["model"] = model,
                        ["system"] = instructions + " Return only one JSON object matching this schema: " + schema.ToString(Newtonsoft.Json.Formatting.None),
                        ["messages"] = messages,
                        ["max_tokens"] = 1024
                    }
                    : new JObject
                    {
                        ["model"] = model,
                        ["messages"] = messages,
                        ["stream"] = false
                    };
            }

            // responseText is set only on a successful response. The loop either breaks with it
            // filled or ends the coroutine through failure, so the parsing below never runs on an
            // empty or failed response.
            string responseText = "";
            // Two attempts at most, meaning one retry.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                // A fresh request is built each attempt because a UnityWebRequest cannot be sent
                // twice. The payload is serialized again from the same JObject each time.
                UnityWebRequest request = new UnityWebRequest(url, "POST")
                {
                    uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(payload.ToString())),
                    downloadHandler = new DownloadHandlerBuffer()
                };
                // Timeout is in seconds: 90 for the two gateway-style providers and 40 for all
                // others.
                request.timeout = (provider == "OpenClaw Gateway" || provider == "Hermes Agent") ? 90 : 40;
                using (request)
                {
                    request.SetRequestHeader("Content-Type", "application/json");
                    // Each provider expects its own auth header. For the remaining providers, the
                    // Bearer header is added only when a key exists, so keyless local endpoints
                    // send none.
                    if (provider == "Gemini API")
                    {
                        request.SetRequestHeader("x-goog-api-key", key);
                    }
                    else if (provider == "Claude API")
                    {
                        request.SetRequestHeader("x-api-key", key);
                        request.SetRequestHeader("anthropic-version", "2023-06-01");
                    }
                    else if (!string.IsNullOrEmpty(key)) request.SetRequestHeader("Authorization", "Bearer " + key);
                    // Yields until the request completes or times out.
                    yield return request.SendWebRequest();
                    if (request.result == UnityWebRequest.Result.Success)
                    {
                        responseText = request.downloadHandler.text;
                        break;
                    }
                    // Error bodies are parsed only to read error.message. Non-JSON or differently
                    // shaped bodies leave the message empty instead of throwing.
                    string providerMessage = "";
                    try { providerMessage = (JObject.Parse(request.downloadHandler.text)["error"]?["message"]?.Value<string>() ?? ""); } catch { }
                    // Removes any echo of the API key from the error text before it is logged or
                    // shown to the player.
                    if (!string.IsNullOrEmpty(key)) providerMessage = providerMessage.Replace(key, "[redacted]");
                    // Line breaks are flattened and the text is cut to 240 characters plus "...",
                    // keeping the log and UI message to one bounded line.
                    providerMessage = providerMessage.Replace('\r', ' ').Replace('\n', ' ').Trim();
                    if (providerMessage.Length > 240) providerMessage = providerMessage.Substring(0, 240) + "...";
                    // Every failed attempt is logged, including one that will be retried.
                    Plugin.Instance.LogApiFailure(provider, model, request.responseCode, providerMessage, request.error ?? "");
                    // Only transport failures (response code 0) and 408, 500, 502, 503 and 504 are
                    // retried. Any other status, or any failure on the second attempt, reports the
                    // error right away. The message prefers the provider text, then the transport
                    // error, then a localized "no details" string.
                    if (!(request.responseCode == 0L || request.responseCode == 408 || request.responseCode == 500 || request.responseCode == 502 || request.responseCode == 503 || request.responseCode == 504) || attempt == 1)
                    {
                        failure(UiText.Get(Plugin.Instance.UiLanguage, "api.error") + request.responseCode + "). " + (providerMessage.Length > 0 ? providerMessage : request.error ?? UiText.Get(Plugin.Instance.UiLanguage, "api.details.empty")));
                        yield break;
                    }
                }
                // Real-time wait, so the 2-second pause before the retry still passes when game
                // time is scaled or paused.
                yield return new WaitForSecondsRealtime(2f);
            }

            ConversationDecision result;
            // envelope stays null if the response body itself is not JSON. FinishReason handles
            // that case when logging.
            JObject envelope = null;
            string extractedOutput = "";
            try
            {
                envelope = JObject.Parse(responseText);
                // The provider decides which reader pulls the model's text out of the response
                // envelope. Every provider not named here is read as chat-completions.
                extractedOutput = provider == "Gemini API"
                    ? ReadGemini(envelope)
                    : provider == "OpenAI API"
                        ? ReadOpenAi(envelope)
                        : provider == "Claude API"
                            ? ReadClaude(envelope)
                            : ReadChat(envelope);
                // Empty model text usually means a blocked or truncated answer, so the finish or
                // block reason is logged with the body length.
                if (string.IsNullOrWhiteSpace(extractedOutput))
                {
                    Plugin.Instance.LogResponseParseFailure(provider, model, "empty", FinishReason(envelope), responseText.Length, 0);
                    failure(UiText.Get(Plugin.Instance.UiLanguage, "response.empty"));
                    yield break;
                }
                // The extracted text must itself be a JSON object. Prose or markdown around it
                // throws and is reported by the catch below.
                JObject output = JObject.Parse(extractedOutput);
                string reply = output["reply"]?.Value<string>()?.Trim() ?? "";
                string action = output["action"]?.Value<string>() ?? "";
                string request = output["request"]?.Value<string>() ?? "";
                string faith = output["faith_effect"]?.Value<string>() ?? "";
                string grievanceEffect = output["grievance_effect"]?.Value<string>() ?? "";
                string leaveIntent = output["leave_intent"]?.Value<string>() ?? "";
                string emotion = output["emotion"]?.Value<string>() ?? "";
                string memoryNote = output["memory_note"]?.Value<string>()?.Trim() ?? "";
                // end_conversation is nullable so that a missing field can be told apart from
                // false.
                bool? end = output["end_conversation"]?.Value<bool>();
                // The provider's schema enforcement is not relied on. The reply must be non-blank
                // after trimming, and every field must be present with a recognized value.
                // memory_note is the only field allowed to be empty.
                if (reply.Length == 0 || !FollowerActions.IsKnown(action) || !FollowerRequests.IsKnownRequest(request) || !end.HasValue || (faith != "up" && faith != "same") || !FollowerConflictRules.IsValidEffect(grievanceEffect) || (leaveIntent != "stay" && leaveIntent != "leave") || (emotion != "neutral" && emotion != "agree" && emotion != "amused" && emotion != "angry" && emotion != "sad" && emotion != "worried" && emotion != "uncertain"))
                {
                    failure(UiText.Get(Plugin.Instance.UiLanguage, "response.invalid"));
                    yield break;
                }
                // Only fully validated values reach ConversationDecision, and end is known to have
                // a value here.
                result = new ConversationDecision(reply, action, request, end.Value, faith, emotion, memoryNote, grievanceEffect, leaveIntent);
            }
            catch (Exception exception)
            {
                // Any parse or conversion exception is logged by its type name together with the
                // raw and extracted lengths, not the content, and then reported as a read failure.
                Plugin.Instance.LogResponseParseFailure(provider, model, exception.GetType().Name, FinishReason(envelope), responseText.Length, extractedOutput.Length);
                failure(UiText.Get(Plugin.Instance.UiLanguage, "response.read"));
                yield break;
            }
            // Reached only after validation passed, so success is never called alongside failure.
            success(result);
        }

        /// <summary>
        /// Reads only the first candidate and joins the text of all its parts. Parts marked as
        /// thoughts are skipped so that reasoning text never mixes into the JSON answer.
        /// </summary>
        private static string ReadGemini(JObject json)
        {
            JArray candidates = json["candidates"] as JArray;
            if (candidates == null || candidates.Count == 0) return "";
            JArray parts = candidates[0]?["content"]?["parts"] as JArray;
            if (parts == null) return "";
            StringBuilder sb = new StringBuilder();
            foreach (JToken part in parts)
            {
                if (part["thought"]?.Value<bool>() == true) continue;
                string text = part["text"]?.Value<string>();
                if (text != null) sb.Append(text);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Diagnostic only: gives the first candidate's finishReason, or the prompt block reason
        /// when there are no candidates, else "none". It accepts a null envelope.
        /// </summary>
        private static string FinishReason(JObject envelope)
        {
            JArray candidates = envelope?["candidates"] as JArray;
            if (candidates == null || candidates.Count == 0) return envelope?["promptFeedback"]?["blockReason"]?.Value<string>() ?? "none";
            return candidates[0]?["finishReason"]?.Value<string>() ?? "none";
        }

        /// <summary>
        /// Responses output can hold non-message items, such as reasoning. Only "message" items are
        /// read, and from those only "output_text" pieces, joined in order.
        /// </summary>
        private static string ReadOpenAi(JObject json)
        {
            JArray output = json["output"] as JArray;
            if (output == null) return "";
            StringBuilder sb = new StringBuilder();
            foreach (JToken item in output)
            {
                if (item["type"]?.Value<string>() != "message") continue;
                JArray content = item["content"] as JArray;
                if (content == null) continue;
                foreach (JToken piece in content)
                {
                    if (piece["type"]?.Value<string>() == "output_text")
                    {
                        string text = piece["text"]?.Value<string>();
                        if (text != null) sb.Append(text);
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// True only for an absolute URI whose host is a loopback name or address. Both bracketed
        /// and bare IPv6 loopback forms are accepted.
        /// </summary>
        internal static bool LocalEndpoint(string value)
        {
            return Uri.TryCreate(value, UriKind.Absolute, out Uri uri) && (uri.Host == "127.0.0.1" || uri.Host == "localhost" || uri.Host == "::1" || uri.Host == "[::1]");
        }

        internal static bool ValidEndpoint(string value)
        {
            if (!Uri.TryCreate(value, UriKind.Absolute, out Uri uri) || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) return false;
            return uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && LocalEndpoint(value));
        }

        /// <summary>
        /// Joins the "text" content blocks in order and ignores every other block type.
        /// </summary>
        private static string ReadClaude(JObject json)
        {
            JArray content = json["content"] as JArray;
            if (content == null) return "";
            StringBuilder sb = new StringBuilder();
            foreach (JToken piece in content)
            {
                if (piece["type"]?.Value<string>() == "text") sb.Append(piece["text"]?.Value<string>());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Chat-completions content may be a plain string or an array of typed pieces. Both are
        /// handled, and only the first choice is read.
        /// </summary>
        private static string ReadChat(JObject json)
        {
            JToken content = json["choices"]?[0]?["message"]?["content"];
            // The common case is a plain string content, which is returned as is.
            if (content != null && content.Type == JTokenType.String) return content.Value<string>() ?? "";
            // Any other content shape, such as null or an object, yields empty text, which
            // Generate reports as an empty response.
            JArray pieces = content as JArray;
            if (pieces == null) return "";
            StringBuilder sb = new StringBuilder();
            foreach (JToken piece in pieces)
            {
                if (piece["type"]?.Value<string>() == "text") sb.Append(piece["text"]?.Value<string>());
            }
            return sb.ToString();
        }
    }
}
