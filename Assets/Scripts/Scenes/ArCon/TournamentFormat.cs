using System;
using System.Collections.Generic;
using Assets.Scripts.App;
using Assets.Scripts.Auth;
using static Assets.Scripts.Auth.TournamentApi;
using Assets.Scripts.Conf;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Чистое форматирование турниров: подписи, сводки и ключ ссылки-приглашения.
    /// Без состояния, без вёрстки — чтобы правила показа жили в одном файле и проверялись.
    /// </summary>
    public static class TournamentFormat
    {
        /// <summary>Имя параметра в ссылке-приглашении.</summary>
        public const string InviteQueryParam = "t";

        /// <summary>Автоинтервалы в порядке выпадающего списка формы турнира.</summary>
        public static readonly string[] AutoPeriods = { "daily", "weekly", "monthly", "quarterly", "yearly" };

        /// <summary>Длительности ручного интервала, часов: сутки, двое суток, три дня, неделя, две, месяц.</summary>
        public static readonly int[] ManualDurationHours = { 24, 48, 72, 168, 336, 720 };

        /// <summary>Подпись автоинтервала.</summary>
        public static string PeriodLabel(string periodKind)
        {
            // An empty kind yields "" instead of looking up a key with an empty suffix.
            if (string.IsNullOrEmpty(periodKind)) return "";
            return HexLocalization.Get("competition.period." + periodKind);
        }

        /// <summary>«Открытый» / «частный» — состояние доступа к турниру.</summary>
        public static string VisibilityLabel(Tournament t)
        {
            if (t == null) return "";
            return HexLocalization.Get(t.IsPrivate ? "tournament.visibility.private" : "tournament.visibility.open");
        }

        /// <summary>Кто владелец турнира.</summary>
        public static string OwnerLabel(Tournament t)
        {
            if (t == null) return "";
            if (t.is_owner) return HexLocalization.Get("tournament.owner.me");
            if (string.IsNullOrEmpty(t.owner_name)) return HexLocalization.Get("tournament.owner.system");
            return HexLocalization.Format("tournament.owner.user", "name", t.owner_name);
        }

        /// <summary>
        /// Строка-сводка для списка: владелец, расписание, доступ и состояние.
        /// </summary>
        public static string SummaryLine(Tournament t)
        {
            if (t == null) return "";
            List<string> parts = new List<string> { OwnerLabel(t) };
            parts.Add(t.IsManual
                ? HexLocalization.Get("tournament.mode.manual")
                : PeriodLabel(t.period_kind));
            if (t.IsPrivate) parts.Add(HexLocalization.Get("tournament.visibility.private"));
            // Inactive wins over hidden, so at most one state word is added.
            if (!t.active) parts.Add(HexLocalization.Get("tournament.state.inactive"));
            else if (t.IsHidden) parts.Add(HexLocalization.Get("tournament.state.hidden"));
            return string.Join(" · ", parts.ToArray());
        }

        /// <summary>
        /// Подпись режима генерации одной строкой для карточки турнира: набор,
        /// представление, уровень и число задач. Границы источника и цели в неё не входят.
        /// </summary>
        public static string GenerationSummary(Tournament t)
        {
            // A null tournament gets the manual label, not an empty string.
            if (t == null || t.IsManual) return HexLocalization.Get("tournament.mode.manual");
            // A missing level is shown as "-". An empty set or representation falls back to "Z"
            // and "10", and the task count is shown as at least 1.
            string level = t.gen_level.HasValue ? t.gen_level.Value.ToString() : "-";
            return HexLocalization.Format("tournament.generation_summary",
                "set", string.IsNullOrEmpty(t.gen_number_set) ? "Z" : t.gen_number_set,
                "rep", string.IsNullOrEmpty(t.gen_representation) ? "10" : t.gen_representation,
                "level", level,
                "tasks", Math.Max(1, t.gen_task_count).ToString());
        }

        /// <summary>Подпись исхода строки истории.</summary>
        public static string HistoryStatusLabel(string status)
        {
            if (string.IsNullOrEmpty(status)) return "";
            return HexLocalization.Get("tournament.status." + status);
        }

        /// <summary>Строка истории: отрезок времени, исход и доля решённых от числа задач.</summary>
        public static string HistoryLine(HistoryItem item)
        {
            if (item == null) return "";
            // The title falls back to period_key. If both are null the name is "".
            string title = string.IsNullOrEmpty(item.title) ? item.period_key : item.title;
            return HexLocalization.Format("tournament.history_line",
                "name", title ?? "",
                "status", HistoryStatusLabel(item.status),
                "solved", item.solved.ToString(),
                "total", Math.Max(1, item.games_total).ToString());
        }

        /// <summary>Строка участника: сколько задач отрезка он закрыл.</summary>
        public static string MemberLine(Member member, int competitionCount)
        {
            if (member == null) return "";
            return HexLocalization.Format("tournament.member_line",
                "name", member.name ?? "",
                "done", member.completed_competition_ids.Count.ToString(),
                "total", Math.Max(0, competitionCount).ToString());
        }

        /// <summary>До какого дня турнир скрыт. Время без указания зоны считается UTC.</summary>
        public static string HiddenUntilLabel(DateTime? hiddenUntil)
        {
            if (!hiddenUntil.HasValue) return "";
            // Times of Unspecified kind are read as UTC. Utc and Local values go straight to
            // ToLocalTime, which leaves Local ones as they are.
            DateTime local = hiddenUntil.Value.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(hiddenUntil.Value, DateTimeKind.Utc).ToLocalTime()
                : hiddenUntil.Value.ToLocalTime();
            return HexLocalization.Format("tournament.hidden_until", "date", local.ToString("yyyy-MM-dd"));
        }

        /// <summary>Ссылка-приглашение: <c>{базовый URL}?t={invite}</c>.</summary>
        public static string BuildInviteUrl(string baseUrl, string inviteCode)
        {
            // Without a code the base is returned unchanged, and a null base becomes "".
            if (string.IsNullOrEmpty(inviteCode)) return baseUrl ?? "";
            string b = string.IsNullOrEmpty(baseUrl) ? "" : baseUrl;
            // A base that already has a query gets '&': "join?lang=ru" with code "abc" becomes
            // "join?lang=ru&t=abc".
            string separator = b.Contains("?") ? "&" : "?";
            return b + separator + InviteQueryParam + "=" + Uri.EscapeDataString(inviteCode);
        }

        /// <summary>
        /// Достаёт ключ приглашения из показанного пользователем текста: полного адреса
        /// или строки запроса. Строка без параметра ключом не считается.
        /// </summary>
        public static bool TryParseInviteCode(string urlOrQuery, out string code)
        {
            code = null;
            if (string.IsNullOrEmpty(urlOrQuery)) return false;
            int q = urlOrQuery.IndexOf('?');
            // Without '?' the whole text is taken as the query, so both "join?t=abc" and "t=abc"
            // yield "abc".
            string query = q >= 0 ? urlOrQuery.Substring(q + 1) : urlOrQuery;
            // The fragment is cut after the query is split off, so "?t=abc#top" gives "abc".
            int fragment = query.IndexOf('#');
            if (fragment >= 0) query = query.Substring(0, fragment);
            string[] pairs = query.Split('&');
            for (int i = 0; i < pairs.Length; i++)
            {
                int eq = pairs[i].IndexOf('=');
                // Pairs without '=' or with an empty name (eq == 0) are skipped, so a bare key
                // like "abc" pasted alone is not accepted.
                if (eq <= 0) continue;
                if (!string.Equals(pairs[i].Substring(0, eq), InviteQueryParam, StringComparison.Ordinal)) continue;
                // Uri.UnescapeDataString leaves '+' as is, so form-style spaces are turned into '
                // ' first; NormalizeInviteCode then drops them along with any other separators.
                string value = Uri.UnescapeDataString(pairs[i].Substring(eq + 1).Replace('+', ' ')).Trim();
                // Only the first "t" pair is looked at: an empty value ends the search with false
                // even if a later "t" pair has a value.
                if (value.Length == 0) return false;
                code = NormalizeInviteCode(value);
                // A value made only of punctuation normalizes to an empty string and counts as no
                // key.
                return code.Length > 0;
            }
            return false;
        }

        /// <summary>Убирает в ключе приглашения всё, кроме букв и цифр: пробелы, дефисы, скобки при наборе руками.</summary>
        public static string NormalizeInviteCode(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            List<char> kept = new List<char>(raw.Length);
            string trimmed = raw.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                // char.IsLetterOrDigit is Unicode-aware, so non-Latin letters and digits are kept
                // too.
                if (char.IsLetterOrDigit(c)) kept.Add(c);
            }
            return new string(kept.ToArray());
        }

        /// <summary>
        /// Какие представления предлагать для набора. Конечный набор — только «10»;
        /// для остальных берутся представления по знаковому режиму набора.
        /// </summary>
        public static IReadOnlyList<string> RepresentationCodesFor(string numberSetCode)
        {
            NumberSetSpec spec;
            // A finite set gets only "10" whatever its sign mode. Other codes, and ones that fail
            // to parse, go by sign mode, with an empty code read as "Z".
            if (NumberSet.TryParse(numberSetCode, out spec) && spec.IsFinite)
                return new[] { "10" };
            NumberSignMode mode = AllowedNumbers.ToNumberSignMode(
                string.IsNullOrEmpty(numberSetCode) ? "Z" : numberSetCode);
            List<string> codes = new List<string>();
            foreach (NumberRepresentationPreference preference
                     in GameSettings.PreferencesForSignMode(mode))
                codes.Add(GameSettings.NumberRepresentationCodeOf(preference));
            return codes;
        }

        /// <summary>Подпись представления по ключу локализации.</summary>
        public static string RepresentationLabel(string code) =>
            HexLocalization.Get("settings.number_representation." + (code ?? "10").ToLowerInvariant());

        /// <summary>Подпись режима выбора цели; номер приводится к 0..2.</summary>
        public static string TargetingModeLabel(int mode) =>
            HexLocalization.Get("tournament.targeting." + Math.Max(0, Math.Min(2, mode)).ToString());

        /// <summary>Подпись длительности турнира: сутки, часы.</summary>
        public static string DurationLabel(int hours)
        {
            // Whole days are shown as days: 72 gives 3 days, 36 stays 36 hours, and 0 gives 0
            // days.
            if (hours % 24 == 0)
                return HexLocalization.Format("tournament.duration.days", "days", (hours / 24).ToString());
            return HexLocalization.Format("tournament.duration.hours", "hours", hours.ToString());
        }

        /// <summary>Понятное человеку описание ответа.</summary>
        public static string ApiErrorText(ApiResult result)
        {
            // A missing result is shown the same way as a network failure.
            if (result == null) return HexLocalization.Get("tournament.error.network");
            if (result.IsNetworkError) return HexLocalization.Get("tournament.error.network");
            if (result.StatusCode == 401) return HexLocalization.Get("tournament.error.login_required");
            if (result.StatusCode == 403) return HexLocalization.Get("tournament.error.forbidden");
            if (result.StatusCode == 404) return HexLocalization.Get("tournament.error.not_found");
            // Server details are compared exactly and case-sensitively. The status codes above are
            // checked first, so a 404 with one of these details still shows not_found.
            if (result.ErrorDetail == "prize name already used")
                return HexLocalization.Get("tournament.error.prize_name_taken");
            if (result.ErrorDetail == "prize name is required")
                return HexLocalization.Get("tournament.editor.prize_name_required");
            // Остальные ответы показываются текстом сервера.
            if (!string.IsNullOrEmpty(result.ErrorDetail)) return result.ErrorDetail;
            return HexLocalization.Get("tournament.error.generic");
        }

        /// <summary>
        /// Вход и лицензия на СОЗДАНИЕ турниров.
        /// </summary>
        public static bool CanCreateTournaments() =>
            AuthSession.Instance != null && AuthSession.Instance.IsLoggedIn &&
            LicenseService.IsEnabled(Feature.TournamentCreate);

        /// <summary>
        /// Загрузка картинки приза: поддержка платформы, вход и лицензия.
        /// </summary>
        public static bool CanUploadPrizeImages() =>
            PlatformImagePicker.IsSupported && AuthSession.Instance != null &&
            AuthSession.Instance.IsLoggedIn && LicenseService.IsEnabled(Feature.PrizeImageUpload);
    }
}
