// The game server stand-in: tournaments, their competitions (rounds of tasks), prize images and collectibles.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Assets.Scripts.Conf;
using Assets.Scripts.GameObjects;
using Assets.Scripts.Scenes.ArCon;
using Newtonsoft.Json.Linq;

namespace ArCoTet.GameServer
{
    public sealed partial class ServerHost
    {
        sealed class Tournament
        {
            public int Id;
            public string Code;
            public string InviteCode;
            public Player Owner;
            public bool Active = true;
            public JObject Fields = new JObject();
            public readonly Dictionary<Player, Membership> Members = new Dictionary<Player, Membership>();
        }

        sealed class Membership
        {
            public bool Subscribed;
            public DateTime? HiddenUntil;
        }

        sealed class Competition
        {
            public int Id;
            public Tournament Tournament;
            public string Title;
            public string PeriodKey;
            public DateTime Starts;
            public DateTime Ends;
            public List<JObject> Tasks;
        }

        sealed class Progress
        {
            public Competition Competition;
            public Player Player;
            public DateTime? StartedAt;
            public DateTime? CompletedAt;
            public int NextSeq = 1;
            public bool Cancelled;
        }

        sealed class Collectible
        {
            public int Id;
            public string Code;
            public string Name;
            public Player Owner;
            public byte[] Data;

            public string ImageUrl => ImagePrefix + Code + ".png";
        }

        sealed class Grant
        {
            public Player Player;
            public Collectible Collectible;
            public Tournament Tournament;
            public string PrizeName;
            public DateTime At;
        }

        readonly List<Tournament> tournaments = new List<Tournament>();
        readonly List<Competition> competitions = new List<Competition>();
        readonly List<Progress> progress = new List<Progress>();
        readonly List<Collectible> collectibles = new List<Collectible>();
        readonly List<Grant> grants = new List<Grant>();

        void MapTournaments()
        {
            Map("GET", "tournaments", ListTournaments);
            Map("POST", "tournaments", CreateTournament);
            Map("POST", "tournaments/join", JoinTournament);
            Map("GET", "tournaments/invite/{code}", r => TournamentJson(ByCode(r["code"]), PlayerOf(r)));
            Map("GET", "tournaments/{id}", GetTournament);
            Map("PATCH", "tournaments/{id}", r => EditTournament(r, t => ApplyDraft(t, r.Body)));
            Map("DELETE", "tournaments/{id}", r => EditTournament(r, t => t.Active = false));
            Map("POST", "tournaments/{id}/invite-code", r => EditTournament(r, t => t.InviteCode = NewCode(8)));
            Map("POST", "tournaments/{id}/subscribe", r => ChangeMembership(r, (t, m) => m.Subscribed = t.Active ? true : throw Fail(409, "Tournament is not active")));
            Map("POST", "tournaments/{id}/unsubscribe", r => ChangeMembership(r, (t, m) => m.Subscribed = false));
            Map("POST", "tournaments/{id}/hide", r => ChangeMembership(r, (t, m) => m.HiddenUntil = DateTime.UtcNow.AddDays((int)r.Body["days"])));
            Map("POST", "tournaments/{id}/unhide", r => ChangeMembership(r, (t, m) => m.HiddenUntil = null));
            Map("DELETE", "tournaments/{id}/members/{pid}", RemoveMember);
            Map("POST", "tournaments/{id}/competitions", AddCompetition);
            Map("GET", "competitions/active", ActiveCompetitions);
            Map("POST", "competitions/{id}/start", StartCompetition);
            Map("POST", "competitions/{id}/solve", SolveCompetition);
            Map("POST", "competitions/{id}/cancel", CancelCompetition);
            Map("GET", "prize-images", ListImages);
            Map("POST", "prize-images", UploadImage);
            Map("PATCH", "prize-images/{id}", RenameImage);
            Map("DELETE", "prize-images/{id}", DeleteImage);
            Map("GET", "collectibles/me", MyCollectibles);
        }

        // ---- tournaments ----

        static bool Visible(Tournament t, Player p) =>
            t.Owner == p || t.Members.ContainsKey(p) || (t.Active && (string)t.Fields["visibility"] == "open");

        static bool Subscribed(Tournament t, Player p) => t.Members.TryGetValue(p, out var m) && m.Subscribed;

        Tournament FindTournament(Req r, Player p)
        {
            int id = r.Id("id");
            var t = tournaments.FirstOrDefault(x => x.Id == id);
            if (t == null || !Visible(t, p)) throw Fail(404, "Tournament not found");
            return t;
        }

        Tournament Owned(Req r, out Player p)
        {
            p = PlayerOf(r);
            var t = FindTournament(r, p);
            if (t.Owner != p) throw Fail(403, "Only the owner can do this");
            return t;
        }

        Collectible Prize(JObject fields)
        {
            int? id = (int?)fields["prize_collectible_id"];
            return collectibles.FirstOrDefault(c => c.Id == id);
        }

        JObject TournamentJson(Tournament t, Player viewer)
        {
            var o = (JObject)t.Fields.DeepClone();
            t.Members.TryGetValue(viewer, out var m);
            var prize = Prize(t.Fields);
            var current = Current(t);
            o["id"] = t.Id;
            o["code"] = t.Code;
            o["active"] = t.Active;
            o["is_owner"] = t.Owner == viewer;
            o["owner_name"] = t.Owner.Name;
            o["subscribed"] = m != null && m.Subscribed;
            o["hidden_until"] = Iso(m?.HiddenUntil);
            o["invite_code"] = t.Owner == viewer ? t.InviteCode : null;
            o["prize_collectible_code"] = prize?.Code;
            o["prize_collectible_name"] = prize?.Name;
            o["prize_image_url"] = prize?.ImageUrl;
            o["current_competition_id"] = current?.Id ?? 0;
            o["current_competition_ends_at"] = Iso(current?.Ends);
            return o;
        }

        object ListTournaments(Req r)
        {
            var p = PlayerOf(r);
            Func<Tournament, bool> keep = r.Query["filter"] switch
            {
                "subscribed" => t => Subscribed(t, p),
                "unsubscribed" => t => Visible(t, p) && !Subscribed(t, p),
                "mine" => t => t.Owner == p,
                _ => t => Visible(t, p)
            };
            return new JObject { ["items"] = new JArray(tournaments.Where(keep).OrderByDescending(t => t.Id).Select(t => TournamentJson(t, p))) };
        }

        object CreateTournament(Req r)
        {
            var p = PlayerOf(r);
            if (p.User == null) throw Fail(401, "Login required");
            var t = new Tournament { Id = NextId(), Code = NewCode(6), Owner = p };
            ApplyDraft(t, r.Body);
            t.Members[p] = new Membership { Subscribed = true };
            tournaments.Add(t);
            return Created(TournamentJson(t, p));
        }

        /// <summary>Merges the draft's fields into the tournament, checking the result before anything changes.</summary>
        void ApplyDraft(Tournament t, JObject draft)
        {
            var f = (JObject)t.Fields.DeepClone();
            f.Merge(draft);
            f["name"] = ((string)f["name"])?.Trim();
            if ((string)f["generation_mode"] == "manual") f["period_kind"] = "once";
            string prizeName = ((string)f["prize_name"] ?? "").Trim();
            if (prizeName.Length == 0) throw Fail(400, "prize name is required");
            if (tournaments.Any(o => o != t && o.Owner == t.Owner && Same((string)o.Fields["prize_name"], prizeName))) throw Fail(409, "prize name already used");
            f["prize_name"] = prizeName;
            if (Prize(f) == null) throw Invalid("prize_collectible_id", "value_error", "prize image not found");
            foreach (var pair in new[] { "source", "target" })
            {
                if ((int?)f["gen_min_" + pair] > (int?)f["gen_max_" + pair])
                    throw Invalid("gen_min_" + pair, "value_error", "gen_min_" + pair + " is above gen_max_" + pair);
            }
            t.Fields = f;
            t.Active = (bool?)draft["active"] ?? t.Active;
            if ((string)f["visibility"] == "private" && t.InviteCode == null) t.InviteCode = NewCode(8);
        }

        object EditTournament(Req r, Action<Tournament> change)
        {
            var t = Owned(r, out var p);
            change(t);
            return TournamentJson(t, p);
        }

        object ChangeMembership(Req r, Action<Tournament, Membership> change)
        {
            var p = PlayerOf(r);
            var t = FindTournament(r, p);
            if (!t.Members.TryGetValue(p, out var m)) m = new Membership();
            change(t, m);
            if (m.Subscribed || m.HiddenUntil.HasValue || t.Members.ContainsKey(p)) t.Members[p] = m;
            return TournamentJson(t, p);
        }

        Tournament ByCode(string code)
        {
            var t = tournaments.FirstOrDefault(x => x.Active && Same((string)x.Fields["visibility"] == "private" ? x.InviteCode : x.Code, code));
            return t ?? throw Fail(404, "Tournament not found");
        }

        object JoinTournament(Req r)
        {
            var p = PlayerOf(r);
            var t = ByCode((string)r.Body["code"]);
            if (!t.Members.TryGetValue(p, out var m)) t.Members[p] = m = new Membership();
            m.Subscribed = true;
            return TournamentJson(t, p);
        }

        object GetTournament(Req r)
        {
            var p = PlayerOf(r);
            var t = FindTournament(r, p);
            var history = competitions.Where(c => c.Tournament == t).OrderByDescending(c => c.Starts).ThenByDescending(c => c.Id).Select(c =>
            {
                var g = Find(c, p);
                return new JObject
                {
                    ["competition_id"] = c.Id,
                    ["title"] = c.Title,
                    ["period_key"] = c.PeriodKey,
                    ["starts_at"] = Iso(c.Starts),
                    ["ends_at"] = Iso(c.Ends),
                    ["status"] = Status(c, g),
                    ["solved"] = g == null ? 0 : g.NextSeq - 1,
                    ["games_total"] = c.Tasks.Count
                };
            });
            var answer = new JObject { ["tournament"] = TournamentJson(t, p), ["history"] = new JArray(history) };
            if (t.Owner == p)
            {
                answer["members"] = new JArray(t.Members.Select(kv =>
                {
                    var mine = progress.Where(g => g.Player == kv.Key && g.Competition.Tournament == t).ToList();
                    return new JObject
                    {
                        ["app_player_id"] = kv.Key.Id,
                        ["name"] = kv.Key.Name,
                        ["subscribed"] = kv.Value.Subscribed,
                        ["completed_competition_ids"] = new JArray(mine.Where(g => g.CompletedAt.HasValue).Select(g => g.Competition.Id)),
                        ["started_competition_ids"] = new JArray(mine.Where(g => g.StartedAt.HasValue).Select(g => g.Competition.Id))
                    };
                }));
            }
            return answer;
        }

        object RemoveMember(Req r)
        {
            var t = Owned(r, out var p);
            int pid = r.Id("pid");
            var member = t.Members.Keys.FirstOrDefault(m => m.Id == pid) ?? throw Fail(404, "Member not found");
            if (member == p) throw Fail(400, "The owner cannot be removed");
            t.Members.Remove(member);
            return Message("Member removed");
        }

        // ---- competitions ----

        static bool Running(Competition c) => c.Starts <= DateTime.UtcNow && DateTime.UtcNow < c.Ends;

        Progress Find(Competition c, Player p) => progress.FirstOrDefault(g => g.Competition == c && g.Player == p);

        static string Status(Competition c, Progress g)
        {
            if (g?.CompletedAt != null) return "completed";
            if (g != null && g.Cancelled) return "cancelled";
            if (DateTime.UtcNow >= c.Ends) return "missed";
            return g?.StartedAt != null ? "in_progress" : "open";
        }

        /// <summary>The running round of a tournament; an active auto tournament gets its period's round made here.</summary>
        Competition Current(Tournament t)
        {
            if (t.Active && (string)t.Fields["generation_mode"] == "auto")
            {
                var (key, starts, ends) = Period((string)t.Fields["period_kind"], DateTime.UtcNow);
                if (!competitions.Any(c => c.Tournament == t && c.PeriodKey == key))
                {
                    competitions.Add(new Competition { Id = NextId(), Tournament = t, PeriodKey = key, Starts = starts, Ends = ends, Tasks = Round(t.Fields) });
                }
            }
            return competitions.Where(c => c.Tournament == t && Running(c)).OrderByDescending(c => c.Starts).ThenByDescending(c => c.Id).FirstOrDefault();
        }

        static (string key, DateTime starts, DateTime ends) Period(string kind, DateTime now)
        {
            var day = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0, DateTimeKind.Utc);
            var month = day.AddDays(1 - day.Day);
            switch (kind)
            {
                case "daily":
                    return (day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), day, day.AddDays(1));
                case "monthly":
                    return (month.ToString("yyyy-MM", CultureInfo.InvariantCulture), month, month.AddMonths(1));
                case "quarterly":
                    var quarter = month.AddMonths(-((month.Month - 1) % 3));
                    return (quarter.Year + "-Q" + ((quarter.Month + 2) / 3), quarter, quarter.AddMonths(3));
                case "yearly":
                    var year = month.AddMonths(1 - month.Month);
                    return (year.Year.ToString(CultureInfo.InvariantCulture), year, year.AddYears(1));
                default:
                    var monday = day.AddDays(-(((int)day.DayOfWeek + 6) % 7));
                    return (ISOWeek.GetYear(day) + "-W" + ISOWeek.GetWeekOfYear(day).ToString("D2"), monday, monday.AddDays(7));
            }
        }

        /// <summary>An auto round: gen_task_count games from the game's own generator (GameLogic.Generate, as the game
        /// generates its own play), so that the rule solves each; unset settings take the game's defaults. A task keeps
        /// its sol here; players get it without.</summary>
        List<JObject> Round(JObject f)
        {
            GameSettings defaults = new GameSettings();
            var tasks = new List<JObject>();
            for (int i = 0; i < ((int?)f["gen_task_count"] ?? 3); i++)
            {
                Game game = GameLogic.Generate((int?)f["gen_level"] ?? 3,
                    (int?)f["gen_min_source"] ?? defaults.MinSourceValue, (int?)f["gen_max_source"] ?? defaults.MaxSourceValue,
                    (int?)f["gen_min_target"] ?? defaults.MinTargetValue, (int?)f["gen_max_target"] ?? defaults.MaxTargetValue,
                    (string)f["gen_number_set"] ?? "Z", (string)f["gen_representation"] ?? "10",
                    (TargetingMode)((int?)f["gen_targeting_mode"] ?? 0), random);
                tasks.Add(JObject.Parse(game.ToJson()));
            }
            return tasks;
        }

        object AddCompetition(Req r)
        {
            var t = Owned(r, out _);
            if ((string)t.Fields["generation_mode"] != "manual" || !t.Active) throw Fail(409, "Rounds are added to active manual tournaments only");
            string title = ((string)r.Body["title"])?.Trim();
            var now = DateTime.UtcNow;
            var c = new Competition
            {
                Id = NextId(),
                Tournament = t,
                Title = string.IsNullOrEmpty(title) ? null : title,
                PeriodKey = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Starts = now,
                Ends = now.AddHours((int)r.Body["duration_hours"]),
                Tasks = r.Body["tasks"].Cast<JObject>().ToList()
            };
            competitions.Add(c);
            return Created(new JObject { ["id"] = c.Id });
        }

        object ActiveCompetitions(Req r)
        {
            var p = PlayerOf(r);
            var items = new JArray();
            foreach (var t in tournaments.Where(t => t.Active && Subscribed(t, p) && !(t.Members[p].HiddenUntil > DateTime.UtcNow)))
            {
                Current(t);
                var prize = Prize(t.Fields);
                foreach (var c in competitions.Where(c => c.Tournament == t && Running(c)))
                {
                    var g = Find(c, p);
                    if (g != null && g.Cancelled) continue;
                    items.Add(new JObject
                    {
                        ["id"] = c.Id,
                        ["tournament_id"] = t.Id,
                        ["next_seq"] = g?.NextSeq ?? 1,
                        ["games_total"] = c.Tasks.Count,
                        ["tournament_name"] = (string)t.Fields["name"],
                        ["title"] = c.Title,
                        ["period_kind"] = (string)t.Fields["period_kind"],
                        ["period_key"] = c.PeriodKey,
                        ["prize_collectible_code"] = prize?.Code,
                        ["prize_image_url"] = prize?.ImageUrl,
                        ["starts_at"] = Iso(c.Starts),
                        ["ends_at"] = Iso(c.Ends),
                        ["started_at"] = Iso(g?.StartedAt)
                    });
                }
            }
            return new JObject { ["items"] = items };
        }

        /// <summary>The competition and the caller's progress in it, which start, solve and cancel share.</summary>
        Progress Play(Req r)
        {
            var p = PlayerOf(r);
            int id = r.Id("id");
            var c = competitions.FirstOrDefault(x => x.Id == id);
            if (c == null || !Visible(c.Tournament, p)) throw Fail(404, "Competition not found");
            if (!c.Tournament.Members.ContainsKey(p)) throw Fail(403, "Subscribe to the tournament first");
            var g = Find(c, p);
            if (g == null) progress.Add(g = new Progress { Competition = c, Player = p });
            if (g.CompletedAt.HasValue) throw Fail(409, "Competition already completed");
            if (g.Cancelled) throw Fail(409, "Competition was cancelled");
            if (DateTime.UtcNow >= c.Ends || !c.Tournament.Active) throw Fail(409, "Competition has ended");
            return g;
        }

        /// <summary>The {seq, task} game slot; the player gets the task without its solution or state.</summary>
        static JObject Slot(Competition c, int seq)
        {
            var task = (JObject)c.Tasks[seq - 1].DeepClone();
            task.Remove("sol");
            task.Remove("st");
            return new JObject { ["seq"] = seq, ["task"] = task };
        }

        object StartCompetition(Req r)
        {
            var g = Play(r);
            var c = g.Competition;
            g.StartedAt ??= DateTime.UtcNow;
            return new JObject
            {
                ["competition_id"] = c.Id,
                ["game"] = Slot(c, g.NextSeq),
                ["tournament_name"] = (string)c.Tournament.Fields["name"],
                ["period_key"] = c.PeriodKey,
                ["games_total"] = c.Tasks.Count
            };
        }

        object SolveCompetition(Req r)
        {
            int seq = (int)r.Body["seq"];
            var g = Play(r);
            var c = g.Competition;
            if (!g.StartedAt.HasValue) throw Fail(409, "Competition not started");
            if (seq != g.NextSeq) throw Fail(409, "Expected seq " + g.NextSeq);
            g.NextSeq++;
            bool completed = g.NextSeq > c.Tasks.Count;
            Collectible prize = null;
            if (completed)
            {
                g.CompletedAt = DateTime.UtcNow;
                prize = Prize(c.Tournament.Fields);
                if (prize != null)
                {
                    grants.Add(new Grant { Player = g.Player, Collectible = prize, Tournament = c.Tournament, PrizeName = (string)c.Tournament.Fields["prize_name"], At = DateTime.UtcNow });
                }
            }
            return new JObject
            {
                ["competition_id"] = c.Id,
                ["completed"] = completed,
                ["next_game"] = completed ? null : Slot(c, g.NextSeq),
                ["next_seq"] = g.NextSeq,
                ["solved_seq"] = seq,
                ["games_total"] = c.Tasks.Count,
                ["tournament_name"] = (string)c.Tournament.Fields["name"],
                ["period_key"] = c.PeriodKey,
                ["awarded_collectible_code"] = prize?.Code,
                ["awarded_quantity"] = prize == null ? 0 : 1
            };
        }

        object CancelCompetition(Req r)
        {
            var g = Play(r);
            g.Cancelled = true;
            return Message("Competition cancelled");
        }

        // ---- prize images and collectibles ----

        bool InUse(Collectible c) => tournaments.Any(t => Prize(t.Fields) == c) || grants.Any(g => g.Collectible == c);

        JObject ImageJson(Collectible c, Player viewer) => new JObject
        {
            ["id"] = c.Id,
            ["code"] = c.Code,
            ["name"] = c.Name,
            ["image_url"] = c.ImageUrl,
            ["owned"] = c.Owner == viewer,
            ["in_use"] = InUse(c)
        };

        static string ImageName(Req r)
        {
            string name = ((string)r.Body["name"] ?? "").Trim();
            return name.Length > 0 ? name : throw Invalid("name", "missing", "name is required");
        }

        Collectible OwnImage(Req r, out Player p)
        {
            p = Me(r).Player;
            int id = r.Id("id");
            var c = collectibles.FirstOrDefault(x => x.Id == id) ?? throw Fail(404, "Image not found");
            return c.Owner == p ? c : throw Fail(403, "Only the owner can do this");
        }

        object ListImages(Req r)
        {
            var p = PlayerOf(r);
            return new JObject { ["items"] = new JArray(collectibles.Select(c => ImageJson(c, p))) };
        }

        object UploadImage(Req r)
        {
            var p = PlayerOf(r);
            if (p.User == null) throw Fail(401, "Login required");
            string name = ImageName(r);
            byte[] data = Convert.FromBase64String((string)r.Body["data_base64"]);
            if (data.Length > 512 * 1024) throw Fail(413, "Image is larger than 512 KB");
            int id = NextId();
            var c = new Collectible { Id = id, Code = "prize" + id, Name = name, Owner = p, Data = data };
            collectibles.Add(c);
            return Created(ImageJson(c, p));
        }

        object RenameImage(Req r)
        {
            var c = OwnImage(r, out var p);
            c.Name = ImageName(r);
            return ImageJson(c, p);
        }

        object DeleteImage(Req r)
        {
            var c = OwnImage(r, out _);
            if (InUse(c)) throw Fail(409, "Image is in use");
            collectibles.Remove(c);
            return Message("Image deleted");
        }

        object MyCollectibles(Req r)
        {
            var p = PlayerOf(r);
            var items = grants.Where(g => g.Player == p).GroupBy(g => g.Collectible).Select(held => new JObject
            {
                ["id"] = held.Key.Id,
                ["code"] = held.Key.Code,
                ["name"] = held.Key.Name,
                ["rating"] = 0, // the client only carries rating along; the stand-in ranks nothing
                ["image_url"] = held.Key.ImageUrl,
                ["quantity"] = held.Count(),
                ["last_granted_at"] = Iso(held.Max(g => g.At)),
                ["sources"] = new JArray(held.GroupBy(g => g.Tournament).Select(source => new JObject
                {
                    ["tournament_id"] = source.Key.Id,
                    ["tournament_name"] = (string)source.Key.Fields["name"],
                    ["prize_name"] = source.Last().PrizeName,
                    ["quantity"] = source.Count(),
                    ["last_granted_at"] = Iso(source.Max(g => g.At))
                }))
            });
            return new JObject { ["items"] = new JArray(items) };
        }
    }
}
