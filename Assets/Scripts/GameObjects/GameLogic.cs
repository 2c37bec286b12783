/*
 * Runs one game on the play field. It keeps the values set on the field by (x, y), an undo/redo
 * list of moves, the selection and the text being typed. After every change it recomputes a Ruling
 * from the game, those values and the number set. Taps and keys go through SelectCell and PressKey
 * into Type and Commit, which judge a value with Judge, record it with SetCell and re-rule in
 * AfterChange. The first change that makes the ruling solved calls OnSolved, which writes the
 * solution and hands over to the session or the overlay. Render redraws every cell from Look; a
 * static generator builds solvable games by growing a chain of cells out of random sources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.App;
using Assets.Scripts.Conf;
using Assets.Scripts.DataModels;
using Assets.Scripts.Scenes.ArCon;
using UnityEngine;
using Random = System.Random;

namespace Assets.Scripts.GameObjects
{
    /// <summary>
    /// The rules of the running game on the play field: moves, solution check, show-solution mode, the end of a game.
    /// The rule works on plain data (the task and the values set on the field): a set cell is grounded when two
    /// distinct grounded neighbours give its value by the number set's operation, and the targets are reached in
    /// order. The play field's cells only show what the rule makes of the values.
    /// </summary>
    public class GameLogic
    {
        /// <summary>
        /// The operations tried on each pair of bases. HasBase and the generator try both orders of
        /// a pair, so each subtraction kind is tested in both directions.
        /// </summary>
        private static readonly NumberSetCombineKind[] CombineKinds =
            { NumberSetCombineKind.Add, NumberSetCombineKind.RightSubtract, NumberSetCombineKind.LeftSubtract };
        /// <summary>
        /// The neighbours used by the rule and the generator: the four cells that differ by one in
        /// x or in y.
        /// </summary>
        private static readonly (int dx, int dy)[] Neighbours = { (1, 0), (-1, 0), (0, 1), (0, -1) };

        private readonly GameControllerScript ctr;
        private readonly NumberSetSpec set;
        // The values set on the field (sources are the game's); the moves as [before, after], null for an empty cell.
        private readonly Dictionary<(int x, int y), int> cells = new Dictionary<(int x, int y), int>();
        /// <summary>
        /// Entries up to movesDone are done; those after it are the redo steps, and a new move
        /// drops them.
        /// </summary>
        private readonly List<PrimitiveCell[]> moves = new List<PrimitiveCell[]>();
        private int movesDone;
        private readonly ChangingInputAutoConfirmTimer autoConfirm = new ChangingInputAutoConfirmTimer();
        private (int x, int y)? selected;
        /// <summary>
        /// Text typed into the selected cell and not yet committed; null when nothing is being
        /// typed.
        /// </summary>
        private string typing;
        /// <summary>
        /// A cell whose typed text could not be used; it is shown as an error with that text until
        /// the next key or tap.
        /// </summary>
        private (int x, int y, string text)? marked;
        private EndOfGameCOR endOfGame;
        /// <summary>
        /// Set when a player (not the creator) solves the game; together with show-solution mode it
        /// locks all input through IsLocked.
        /// </summary>
        private bool ended;

        /// <summary>What the rule makes of a field.</summary>
        internal sealed class Ruling
        {
            /// <summary>The grounded cells, sources included.</summary>
            public readonly HashSet<(int x, int y)> Grounded = new HashSet<(int x, int y)>();
            /// <summary>The set cells whose value differs from their target's.</summary>
            public readonly HashSet<(int x, int y)> Contradicting = new HashSet<(int x, int y)>();
            public int ReachedTargets;
            public bool Solved;
        }

        public GameLogic(GameControllerScript controller, Game game, FieldSessionMode sessionMode, int level)
        {
            ctr = controller;
            CurrentGame = game;
            SessionMode = sessionMode;
            Level = level;
            // A game whose number-set code does not parse is ruled over the set "Z".
            if (!NumberSet.TryParse(game.AllowedNumbersCode, out set))
            {
                NumberSet.TryParse("Z", out set);
            }
            // With no set cells yet, only the sources are grounded.
            CurrentRuling = Rule(game, cells, set);
        }

        public Game CurrentGame { get; private set; }
        public bool IsShowSolutionMode { get; private set; }
        public FieldSessionMode SessionMode { get; }
        /// <summary>The level the game was generated at.</summary>
        public int Level { get; }
        private Ruling CurrentRuling { get; set; }
        /// <summary>How many targets are reached (the first ones, in order).</summary>
        public int ReachedTargets => CurrentRuling.ReachedTargets;

        private bool IsCreator => SessionMode == FieldSessionMode.Edit;
        private bool IsLocked => IsShowSolutionMode || ended;
        // The auto-confirm timer counts game time.
        private static DateTime Now => DateTime.MinValue.AddSeconds(Time.unscaledTime);

        // ---- The rule, on plain data ----

        /// <summary>Grounds the set cells from the sources outwards, then counts the targets reached in order.</summary>
        internal static Ruling Rule(Game game, Dictionary<(int x, int y), int> setCells, NumberSetSpec numberSet)
        {
            var ruling = new Ruling();
            var values = new Dictionary<(int x, int y), int>();
            // Sources are [x, y, v] and count as grounded from the start.
            foreach (int[] source in game.s)
            {
                values[(source[0], source[1])] = source[2];
                ruling.Grounded.Add((source[0], source[1]));
            }
            foreach (KeyValuePair<(int x, int y), int> cell in setCells)
            {
                // A set cell that contradicts a fixed-value target is kept out of values entirely,
                // so it can neither be grounded nor serve as a base for others.
                if (ContradictsTarget(game, cell.Key, cell.Value))
                {
                    ruling.Contradicting.Add(cell.Key);
                }
                else
                {
                    // TryAdd keeps a source's value when a set cell sits at the same position.
                    values.TryAdd(cell.Key, cell.Value);
                }
            }
            // Repeats full passes until one grounds nothing new. A cell grounded early in a pass
            // can already base cells later in the same pass. Example: sources 2 at (0,0) and 3 at
            // (1,1) are both neighbours of (1,0), so a 5 set there is grounded in the first pass
            // if Add of 2 and 3 gives 5 in the set.
            bool grew = true;
            while (grew)
            {
                grew = false;
                foreach (KeyValuePair<(int x, int y), int> cell in values)
                {
                    if (!ruling.Grounded.Contains(cell.Key) && HasBase(cell.Key, cell.Value, values, ruling.Grounded, numberSet))
                    {
                        ruling.Grounded.Add(cell.Key);
                        grew = true;
                    }
                }
            }
            // Targets are counted strictly in order: the count stops at the first unreached one,
            // so reaching only the second target counts 0.
            while (ruling.ReachedTargets < game.TargetCount && IsReached(game.t[ruling.ReachedTargets], setCells, ruling))
            {
                ruling.ReachedTargets++;
            }
            // A game with no targets is never solved.
            ruling.Solved = game.TargetCount > 0 && ruling.ReachedTargets == game.TargetCount;
            return ruling;
        }

        /// <summary>What setting the value makes of the cell: GoodMove when it is grounded, UnconnectedMove when it
        /// stays baseless and that is allowed, WrongMove when it is marked as an error or refused.</summary>
        internal static MoveSoundOutcome Judge(Game game, Dictionary<(int x, int y), int> setCells, NumberSetSpec numberSet,
            (int x, int y) at, int value, BaselessCellTreatment baseless, ContradictingCellTreatment contradicting,
            out bool refused)
        {
            // A contradiction is judged before any grounding. It is refused only under Disable;
            // otherwise the value is set and shown as an error.
            if (ContradictsTarget(game, at, value))
            {
                refused = contradicting == ContradictingCellTreatment.Disable;
                return MoveSoundOutcome.WrongMove;
            }
            // The rule runs on a copy with the new value in place of any old one, so the real
            // cells stay untouched.
            var trial = new Dictionary<(int x, int y), int>(setCells) { [at] = value };
            refused = false;
            if (Rule(game, trial, numberSet).Grounded.Contains(at))
            {
                return MoveSoundOutcome.GoodMove;
            }
            // Disable refuses a baseless value and Allow sets it with the UnconnectedMove sound.
            // Any other treatment sets it but sounds WrongMove.
            refused = baseless == BaselessCellTreatment.Disable;
            return baseless == BaselessCellTreatment.Allow ? MoveSoundOutcome.UnconnectedMove : MoveSoundOutcome.WrongMove;
        }

        private static bool HasBase((int x, int y) at, int value, Dictionary<(int x, int y), int> values,
            HashSet<(int x, int y)> grounded, NumberSetSpec numberSet)
        {
            // Only grounded neighbours serve as bases. Each of them has an entry in values,
            // because grounded cells are sources or cells taken from values.
            var bases = new List<int>();
            foreach ((int dx, int dy) in Neighbours)
            {
                if (grounded.Contains((at.x + dx, at.y + dy)))
                {
                    bases.Add(values[(at.x + dx, at.y + dy)]);
                }
            }
            // Every ordered pair of distinct neighbours is tried, by index, so two neighbours that
            // hold the same value still form a pair. A cell with fewer than two grounded
            // neighbours is never based.
            for (int i = 0; i < bases.Count; i++)
            {
                for (int j = 0; j < bases.Count; j++)
                {
                    if (i != j && CombineKinds.Any(kind => numberSet.Combine(bases[i], bases[j], kind) == value))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // [x,y,v]: the cell holds v, grounded; [x,y]: the cell holds a grounded value; [v]: a grounded set cell holds v.
        private static bool IsReached(int[] target, Dictionary<(int x, int y), int> setCells, Ruling ruling)
        {
            if (target.Length == 1)
            {
                // A value-only target needs a grounded set cell with that value; sources are not
                // in setCells, so a source holding the value does not count.
                return setCells.Any(cell => cell.Value == target[0] && ruling.Grounded.Contains(cell.Key));
            }
            (int x, int y) at = (target[0], target[1]);
            // A position target needs a grounded set cell there, and a target that also has a
            // value needs that value as well.
            return setCells.TryGetValue(at, out int value) && ruling.Grounded.Contains(at)
                && (target.Length < 3 || value == target[2]);
        }

        private static bool ContradictsTarget(Game game, (int x, int y) at, int value)
        {
            // Only targets with both a position and a value can contradict; null entries are
            // skipped.
            return game.t.Any(t => t != null && t.Length >= 3 && t[0] == at.x && t[1] == at.y && t[2] != value);
        }

        // ---- The generator ----

        /// <summary>
        /// A new game on the ArCoTet field: sources drawn from [minSource, maxSource] (any element of a finite set),
        /// and one target at the end of a chain of level + 1 cells, each given by the previous one and a second
        /// grounded neighbour (so the game is solvable under the rule; the chain is its sol). For an integer set the
        /// target value lies in [minTarget, maxTarget]; no source holds it. The game server's stand-in generates
        /// competition rounds with it too.
        /// </summary>
        public static Game Generate(int level, int minSource, int maxSource, int minTarget, int maxTarget,
            string numberSetCode, string representationCode, TargetingMode targetingMode, Random random)
        {
            NumberSetSpec numberSet;
            // The code is normalised first; if it still fails to parse, "Z" is used.
            if (!NumberSet.TryParse(AllowedNumbers.NormalizeCode(numberSetCode), out numberSet))
            {
                NumberSet.TryParse("Z", out numberSet);
            }
            // Finite sets always use the decimal representation, whatever code was asked for.
            NumberRepresentation.Spec representation = numberSet.IsFinite
                ? NumberRepresentation.Decimal
                : NumberRepresentation.Get(representationCode);
            GameSettings settings = GameSettings.Standard();
            // The chain has one cell more than the clamped level, and its last cell is the target.
            int length = Mathf.Clamp(level, GameSettings.MinGameLevel, GameSettings.MaxGameLevel) + 1;
            // Attempts are independent random tries; if all 10000 fail, the settings are taken as
            // unsatisfiable and Generate throws.
            for (int attempt = 0; attempt < 10000; attempt++)
            {
                Game game = TryGenerate(length, settings.PlayFieldColumnCount, settings.PlayFieldHalfRowCount, minSource,
                    maxSource, minTarget, maxTarget, numberSet, representation, targetingMode, random);
                if (game != null)
                {
                    return game;
                }
            }
            throw new InvalidOperationException("No game fits these settings.");
        }

        private static Game TryGenerate(int length, int columns, int rows, int minSource, int maxSource, int minTarget,
            int maxTarget, NumberSetSpec numberSet, NumberRepresentation.Spec representation, TargetingMode targetingMode,
            Random random)
        {
            // A value must be an element of the set and representable in the chosen
            // representation.
            Func<int, bool> allowed = v => numberSet.IsElement(v) && representation.IsInRange(v);
            int order = numberSet.Order;
            var values = new Dictionary<(int x, int y), int>();
            var sources = new List<(int x, int y)>();
            var chain = new List<(int x, int y)>();
            (int x, int y) at = (random.Next(columns), random.Next(rows));
            for (int step = 0; step < length; step++)
            {
                if (step > 0)
                {
                    // Each later chain cell is a free neighbour of the previous one; a dead end
                    // abandons the whole attempt.
                    List<(int x, int y)> next = FreeNeighbours(chain[step - 1], values, columns, rows);
                    if (next.Count == 0)
                    {
                        return null;
                    }
                    at = next[random.Next(next.Count)];
                }
                // Bases are neighbours that already hold a value (sources or earlier chain cells).
                // values only holds in-bounds cells, so no bounds check is needed here.
                List<(int x, int y)> bases = Neighbours.Select(d => (at.x + d.dx, at.y + d.dy)).Where(values.ContainsKey).ToList();
                // Random sources are added on free neighbours until the cell has two bases. For a
                // finite set the value is drawn from 0 to order − 1, otherwise from [minSource,
                // maxSource]. A drawn value that is not allowed abandons the attempt instead of
                // drawing again.
                while (bases.Count < 2)
                {
                    List<(int x, int y)> free = FreeNeighbours(at, values, columns, rows);
                    int value = numberSet.IsFinite ? random.Next(order) : random.Next(minSource, maxSource + 1);
                    if (free.Count == 0 || !allowed(value))
                    {
                        return null;
                    }
                    (int x, int y) source = free[random.Next(free.Count)];
                    values[source] = value;
                    sources.Add(source);
                    bases.Add(source);
                }
                (int x, int y) a = step > 0 ? chain[step - 1] : bases[random.Next(bases.Count)];
                List<(int x, int y)> others = bases.Where(b => b != a).ToList();
                (int x, int y) b = others[random.Next(others.Count)];
                bool isTarget = step == length - 1;
                // Every kind is tried in both orders. For the target, integer sets also require
                // [minTarget, maxTarget], and no source may already hold the value. Duplicate
                // results stay in the list, so they weigh more in the draw.
                List<int> results = CombineKinds
                    .SelectMany(kind => new[] { numberSet.Combine(values[a], values[b], kind), numberSet.Combine(values[b], values[a], kind) })
                    .Where(v => allowed(v) && (!isTarget || ((numberSet.IsFinite || (v >= minTarget && v <= maxTarget))
                        && sources.All(s => values[s] != v))))
                    .ToList();
                if (results.Count == 0)
                {
                    return null;
                }
                // Both bases are grounded under the rule (sources or earlier chain cells), so the
                // value drawn here keeps the chain solvable.
                values[at] = results[random.Next(results.Count)];
                chain.Add(at);
            }
            // at is still the last chain cell, the target.
            int targetValue = values[at];
            var game = new Game
            {
                s = sources.Select(p => new[] { p.x, p.y, values[p] }).ToArray(),
                sol = chain.Select(p => new[] { p.x, p.y, values[p] }).ToArray(),
                t = new[]
                {
                    targetingMode == TargetingMode.PositionOnly ? new[] { at.x, at.y }
                        : targetingMode == TargetingMode.ValueOnly ? new[] { targetValue }
                        : new[] { at.x, at.y, targetValue }
                },
                n = numberSet.Code,
                r = representation.Code,
                tm = targetingMode
            };
            game.StampCurrentLogic();
            return game;
        }

        /// <summary>
        /// In-bounds cells of the four neighbours that do not hold a value yet.
        /// </summary>
        private static List<(int x, int y)> FreeNeighbours((int x, int y) at, Dictionary<(int x, int y), int> taken, int columns, int rows)
        {
            return Neighbours.Select(d => (x: at.x + d.dx, y: at.y + d.dy))
                .Where(p => p.x >= 0 && p.y >= 0 && p.x < columns && p.y < rows && !taken.ContainsKey(p))
                .ToList();
        }

        // ---- The game on the field ----

        /// <summary>Puts [x,y,v] cells on the field (a saved state or solution), outside the move history.</summary>
        public void ApplyCells(int[][] entries)
        {
            // Entries at source positions are skipped and existing values are overwritten. The
            // change is not recorded in moves, so undo cannot remove it. The ruling is recomputed
            // without AfterChange, so OnSolved is not called even when the cells solve the game.
            foreach (int[] entry in entries ?? Array.Empty<int[]>())
            {
                if (!IsSource((entry[0], entry[1])))
                {
                    cells[(entry[0], entry[1])] = entry[2];
                }
            }
            CurrentRuling = Rule(CurrentGame, cells, set);
        }

        /// <summary>Shows the game's solution, read-only.</summary>
        public void EnterShowSolutionMode()
        {
            // Selection, typing, values and history are all cleared first, so only the solution is
            // shown; IsShowSolutionMode then locks input.
            selected = null;
            typing = null;
            marked = null;
            cells.Clear();
            moves.Clear();
            movesDone = 0;
            IsShowSolutionMode = true;
            ApplyCells(CurrentGame.sol);
            ctr.Disp.SetMainState(MainStateType.OuterGame);
            Render();
        }

        public bool HasStateCellsOnField()
        {
            return cells.Count > 0;
        }

        public bool HasCompleteSolutionOnField()
        {
            return CurrentRuling.Solved;
        }

        /// <summary>When the field solves the game, writes its grounded set cells into the game's sol.</summary>
        public bool CheckSolutionAndWriteToGame()
        {
            if (!CurrentRuling.Solved)
            {
                return false;
            }
            // Only grounded set cells go into sol, sorted by x and then y; set cells that do not
            // help the solution are dropped.
            CurrentGame.sol = Entries(cells.Where(cell => CurrentRuling.Grounded.Contains(cell.Key)));
            return true;
        }

        /// <summary>The creator keeps the sources and targets in the game as it edits them; this stamps its logic.</summary>
        public void SyncGameFromPlayField()
        {
            CurrentGame.StampCurrentLogic();
        }

        /// <summary>The creator's set cells: the solution when they solve the game, else its state.</summary>
        public void CaptureSolutionOrStateIntoCurrentGame()
        {
            if (!CheckSolutionAndWriteToGame())
            {
                // Otherwise every set cell is kept as the game's state.
                CurrentGame.st = CollectStateCellsFromPlayField();
            }
        }

        public int[][] CollectStateCellsFromPlayField()
        {
            return Entries(cells);
        }

        public void StopEndOfGameSequence()
        {
            endOfGame?.Stop();
            endOfGame = null;
        }

        private static int[][] Entries(IEnumerable<KeyValuePair<(int x, int y), int>> entries)
        {
            // Sorted by x, then y, so the same field always gives the same array.
            return entries.OrderBy(e => e.Key.x).ThenBy(e => e.Key.y).Select(e => new[] { e.Key.x, e.Key.y, e.Value }).ToArray();
        }

        /// <summary>A tap on a play-field cell: what was typed is committed (an incomplete finite entry dropped), and
        /// the cell is selected; sources only in the creator.</summary>
        public void SelectCell(int x, int y)
        {
            // Taps are ignored while the game is ended or shows its solution.
            if (IsLocked)
            {
                return;
            }
            marked = null;
            // Whatever was typed goes to the previously selected cell before the selection moves.
            LeaveTyping();
            // Players cannot select sources: a tap on one only clears the selection.
            selected = IsSource((x, y)) && !IsCreator ? ((int, int)?)null : (x, y);
            Render();
        }

        /// <summary>A key of the keypad or the keyboard (the keys of the game's choice field).</summary>
        public void PressKey(KeyCode key)
        {
            if (IsLocked)
            {
                return;
            }
            // Any key clears the error mark.
            marked = null;
            switch (key)
            {
                case KeyCode.Return:
                    Commit();
                    break;
                case KeyCode.Escape:
                    // Escape drops the typed text and the selection without committing.
                    typing = null;
                    selected = null;
                    break;
                case KeyCode.Delete:
                    // Delete drops the typed text, then clears the selected cell's set value.
                    typing = null;
                    Clear();
                    break;
                case KeyCode.Home:
                    // Undo and redo first commit what was typed, so it becomes a move of its own
                    // before the step.
                    LeaveTyping();
                    Undo();
                    break;
                case KeyCode.End:
                    LeaveTyping();
                    Redo();
                    break;
                case KeyCode.LeftArrow:
                    MoveSelection(-1, 0);
                    break;
                case KeyCode.RightArrow:
                    MoveSelection(1, 0);
                    break;
                case KeyCode.UpArrow:
                    // Up lowers y, matching row 0 being drawn at the top.
                    MoveSelection(0, -1);
                    break;
                case KeyCode.DownArrow:
                    MoveSelection(0, 1);
                    break;
                case KeyCode.S:
                    MakeSource();
                    break;
                case KeyCode.T:
                    MakeTarget();
                    break;
                default:
                    // Digit keys give '0'–'9', A–F give 'a'–'f' and Minus gives '-'. Any other key
                    // gives '\0', which Type ignores.
                    Type(key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9 ? (char)('0' + (key - KeyCode.Alpha0))
                        : key >= KeyCode.A && key <= KeyCode.F ? (char)('a' + (key - KeyCode.A))
                        : key == KeyCode.Minus ? '-' : '\0');
                    break;
            }
            Render();
        }

        /// <summary>Commits what was typed once the player has been idle for the settings' time (not for finite sets,
        /// whose entries commit when complete).</summary>
        public void TickAutoConfirm()
        {
            // Commits only when text is pending, the set does not skip idle confirmation, and the
            // timer says the player has been idle for the configured time.
            if (typing != null && !FiniteCellInputPolicy.SkipIdleAutoConfirm(set)
                && autoConfirm.ShouldConfirm(Now, ctr.gamset.ChangingInputAutoConfirmMilliseconds))
            {
                Commit();
                Render();
            }
        }

        private void Type(char c)
        {
            // Nothing is typed without a selection, and only the creator types into sources.
            if (c == '\0' || selected == null || (IsSource(selected.Value) && !IsCreator))
            {
                return;
            }
            string text = (typing ?? "") + c;
            if (set.IsFinite)
            {
                // For finite sets the text is sanitised rather than refused.
                text = set.SanitizeTyping(text);
            }
            else if (c == '-' ? text != "-" || !ctr.gamset.AllowsNegativeInput()
                : !CurrentGame.Representation.IsDigitAllowed(c) || text.Length > ctr.gamset.MaxCellDigitCount)
            {
                return;
            }
            typing = text;
            // Each accepted character restarts the idle timer.
            autoConfirm.NoteEdit(Now);
            if (FiniteCellInputPolicy.ShouldAutoConfirmAfterTyping(set, typing))
            {
                // A complete finite entry commits at once, without waiting.
                Commit();
            }
        }

        private void LeaveTyping()
        {
            // An incomplete finite entry is dropped instead of committed.
            if (typing != null && FiniteCellInputPolicy.ShouldCancelIncompleteLeave(set, typing))
            {
                typing = null;
            }
            Commit();
        }

        /// <summary>Sets the typed value, if the rule and the settings let it; the selection ends.</summary>
        private void Commit()
        {
            autoConfirm.Cancel();
            string text = typing;
            typing = null;
            // With nothing typed, Commit returns before clearing the selection, so the cell stays
            // selected.
            if (selected == null || string.IsNullOrEmpty(text))
            {
                return;
            }
            (int x, int y) at = selected.Value;
            selected = null;
            int value;
            // Text that does not parse, or a value the settings forbid, is kept on the cell as an
            // error and records no move.
            if (!CurrentGame.TryParseValue(text, out value) || !ctr.gamset.IsAllowedCellValue(value))
            {
                marked = (at.x, at.y, text);
                PlaySound(MoveSoundOutcome.WrongMove);
                return;
            }
            // Only the creator can reach this with a source selected; the source's value changes
            // and the history is cleared.
            if (IsSource(at))
            {
                SetSource(at, value);
                return;
            }
            bool refused;
            PlaySound(Judge(CurrentGame, cells, set, at, value, ctr.gamset.BaselessCellTreatment,
                ctr.gamset.ContradictingCellTreatment, out refused));
            // An accepted value becomes an undoable move, even when it was judged a wrong move.
            if (!refused)
            {
                SetCell(at, value);
            }
        }

        private void Clear()
        {
            // Only a set value is cleared; sources and empty cells are left alone.
            if (selected != null && cells.ContainsKey(selected.Value))
            {
                SetCell(selected.Value, null);
                PlaySound(MoveSoundOutcome.CellDeleted);
            }
        }

        private void MoveSelection(int dx, int dy)
        {
            (int x, int y) from = selected ?? (0, 0);
            LeaveTyping();
            ICellGrid<HexaScript> grid = ctr.PlayField.HpArr;
            int x = Mathf.Clamp(from.x + dx, 0, grid.GetColumnCount() - 1);
            // The row is clamped to the new column's own count, because hexagonal columns differ.
            // Example: with columns of 3 and 2 rows, moving right from (0, 2) lands on (1, 1).
            selected = (x, Mathf.Clamp(from.y + dy, 0, grid.GetRowCount(x) - 1));
        }

        private void SetCell((int x, int y) at, int? value)
        {
            // before and after are null for an empty cell, so one move covers setting, changing
            // and clearing a value.
            PrimitiveCell before = cells.TryGetValue(at, out int old) ? new PrimitiveCell(at.x, at.y, old, movesDone) : null;
            PrimitiveCell after = value.HasValue ? new PrimitiveCell(at.x, at.y, value.Value, movesDone) : null;
            // A new move drops the redo steps.
            moves.RemoveRange(movesDone, moves.Count - movesDone);
            moves.Add(new[] { before, after });
            movesDone++;
            // The position comes from whichever side of the move is not null.
            Apply(before ?? after, after);
        }

        private void Undo()
        {
            if (movesDone > 0)
            {
                PrimitiveCell[] move = moves[--movesDone];
                // Undo restores the before side, which removes the value when the cell was empty
                // before.
                Apply(move[0] ?? move[1], move[0]);
            }
        }

        private void Redo()
        {
            if (movesDone < moves.Count)
            {
                PrimitiveCell[] move = moves[movesDone++];
                Apply(move[0] ?? move[1], move[1]);
            }
        }

        private void Apply(PrimitiveCell where, PrimitiveCell content)
        {
            if (content == null)
            {
                cells.Remove((where.x, where.y));
            }
            else
            {
                cells[(where.x, where.y)] = content.value;
            }
            AfterChange();
        }

        private void AfterChange()
        {
            // OnSolved runs only on the change into solved, so re-ruling a field that stays solved
            // does not repeat the victory.
            bool wasSolved = CurrentRuling.Solved;
            CurrentRuling = Rule(CurrentGame, cells, set);
            if (CurrentRuling.Solved && !wasSolved)
            {
                OnSolved();
            }
        }

        // ---- The creator: S and T ----

        private void MakeSource()
        {
            // S acts only in the creator and only on a selected cell.
            if (!IsCreator || selected == null)
            {
                return;
            }
            (int x, int y) at = selected.Value;
            selected = null;
            // The value comes from the typed text, or else from the cell's set value. When neither
            // gives one and the cell is a source, S removes the source.
            if (TakeValue(at, out int value))
            {
                SetSource(at, value);
            }
            else if (IsSource(at))
            {
                CurrentGame.s = CurrentGame.s.Where(s => s[0] != at.x || s[1] != at.y).ToArray();
                AfterCreatorEdit();
            }
        }

        private void SetSource((int x, int y) at, int value)
        {
            // A source replaces any set value and any position target at its cell, as well as an
            // earlier source at the same place.
            cells.Remove(at);
            CurrentGame.t = CurrentGame.t.Where(t => t.Length < 2 || t[0] != at.x || t[1] != at.y).ToArray();
            CurrentGame.s = CurrentGame.s.Where(s => s[0] != at.x || s[1] != at.y).Append(new[] { at.x, at.y, value }).ToArray();
            AfterCreatorEdit();
        }

        private void MakeTarget()
        {
            TargetingMode mode = CurrentGame.TargetingModeResolved;
            // T acts only in the creator, on a selected cell, and only when the targeting mode
            // does not disable the target button.
            if (!IsCreator || selected == null || CreatorTargeting.ShouldDisableTargetButton(mode))
            {
                return;
            }
            (int x, int y) at = selected.Value;
            selected = null;
            List<int[]> targets = CurrentGame.t.ToList();
            // T on a cell that is already a target removes that target.
            if (targets.RemoveAll(t => t.Length >= 2 && t[0] == at.x && t[1] == at.y) == 0)
            {
                bool hasValue = TakeValue(at, out int value);
                // A value-and-position target needs a value, and any target beyond the first needs
                // the MultipleTargets feature.
                if ((mode == TargetingMode.ValueAndPosition && !hasValue)
                    || (targets.Count > 0 && !FeatureGate.TryUse(Feature.MultipleTargets)))
                {
                    return;
                }
                CurrentGame.s = CurrentGame.s.Where(s => s[0] != at.x || s[1] != at.y).ToArray();
                // A position-only target keeps a value as a set cell; in the other modes the value
                // goes into the target and the cell's set value is removed.
                if (mode == TargetingMode.PositionOnly)
                {
                    targets.Add(new[] { at.x, at.y });
                    if (hasValue)
                    {
                        cells[at] = value;
                    }
                }
                else
                {
                    targets.Add(new[] { at.x, at.y, value });
                    cells.Remove(at);
                }
            }
            CurrentGame.t = targets.ToArray();
            AfterCreatorEdit();
        }

        private bool TakeValue((int x, int y) at, out int value)
        {
            // Any typed text is consumed, whether it turns into a value or not.
            string text = typing;
            typing = null;
            if (!string.IsNullOrEmpty(text))
            {
                return CurrentGame.TryParseValue(text, out value) && ctr.gamset.IsAllowedCellValue(value);
            }
            // With nothing typed, the cell's set value is used.
            return cells.TryGetValue(at, out value);
        }

        private void AfterCreatorEdit()
        {
            // The move history is cleared, so undo cannot reach back past an edit of the sources
            // or targets.
            moves.Clear();
            movesDone = 0;
            AfterChange();
        }

        // ---- The end of a game ----

        private void OnSolved()
        {
            DispatcherScript disp = ctr.Disp;
            selected = null;
            typing = null;
            // The grounded set cells become the game's sol before the victory is shown.
            CheckSolutionAndWriteToGame();
            disp.GameAudioSCR?.PlayVictory();
            StartEndOfGameSequence();
            // The creator only gets the victory and the animation; the field stays editable.
            if (IsCreator)
            {
                return;
            }
            ended = true;
            disp.SetMainState(MainStateType.OuterGame);
            // Points are given only for generated games in Hexplayer mode, and equal the level the
            // game was generated at.
            int points = SessionMode == FieldSessionMode.GeneratedPlay && disp.GameMode == GameModeType.Hexplayer ? Level : 0;
            // A tutorial only shows the overlay: no score and no post of the solve.
            if (disp.GameMode == GameModeType.Tutorial)
            {
                ctr.ShowEndOfGameOverlay();
                return;
            }
            if (points > 0)
            {
                disp.MyUserConf.AddScore(points);
                disp.UpperMenuControllerSCR?.RefreshLevelInfo();
                AwardsBarController.EnsureOn(disp)?.RefreshDisplay();
            }
            // The solve is posted even when it earns 0 points.
            disp.StartCoroutine(GameArchiveClient.PostSolveRoutine(CurrentGame, points));
            if (disp.CompetitionSessionSCR != null && disp.CompetitionSessionSCR.IsActive)
            {
                // A competition gets a copy of the game and the number of values set on the field.
                // A game list gets the game itself; otherwise the overlay is shown.
                disp.StartCoroutine(disp.CompetitionSessionSCR.HandleSolveRoutine(new Game(CurrentGame), cells.Count));
            }
            else if (disp.GameListSessionSCR != null && disp.GameListSessionSCR.IsActive)
            {
                disp.StartCoroutine(disp.GameListSessionSCR.HandleSolveRoutine(CurrentGame));
            }
            else
            {
                ctr.ShowEndOfGameOverlay();
            }
        }

        private void StartEndOfGameSequence()
        {
            // Any sequence still running is stopped first, so only one runs at a time.
            StopEndOfGameSequence();
            // The path is the grounded set cells' objects, in a sorted set.
            var path = new SortedSet<HexaScript>(cells.Keys.Where(CurrentRuling.Grounded.Contains).Select(CellAt));
            // A value-only target points to the first grounded set cell holding its value; the
            // game is solved, so such a cell exists. The last target ends the path.
            List<HexaScript> targets = CurrentGame.t.Select(t => t.Length >= 2 ? CellAt((t[0], t[1]))
                : CellAt(cells.First(cell => cell.Value == t[0] && CurrentRuling.Grounded.Contains(cell.Key)).Key)).ToList();
            endOfGame = EndOfGameCOR.GetInstance(ctr, null, null, EndOfGameCOR.StandaloneVictoryLifetimeSeconds, path,
                targets.Last(), ctr.gamset, targets);
            endOfGame.Start();
        }

        // ---- What the field shows ----

        /// <summary>Shows every play-field cell as the rule and the settings make it, and refreshes the bars.</summary>
        public void Render()
        {
            // Every cell of the grid is redrawn, then the bars are refreshed.
            ICellGrid<HexaScript> grid = ctr.PlayField.HpArr;
            for (int x = 0; x < grid.GetColumnCount(); x++)
            {
                for (int y = 0; y < grid.GetRowCount(x); y++)
                {
                    string text = Look((x, y), out HexaState state);
                    grid.GetObj(x, y).Show(state, text);
                }
            }
            ctr.RefreshBars();
        }

        private string Look((int x, int y) at, out HexaState state)
        {
            GameSettings settings = ctr.gamset;
            bool isSelected = selected == at;
            // The checks run in priority order: error mark, typed text, source, set value, empty
            // selection, target, and then a plain cell.
            if (marked.HasValue && marked.Value.x == at.x && marked.Value.y == at.y)
            {
                state = HexaState.Error;
                return marked.Value.text;
            }
            if (isSelected && typing != null)
            {
                state = HexaState.Changing;
                return typing;
            }
            int[] source = CurrentGame.s.FirstOrDefault(s => s[0] == at.x && s[1] == at.y);
            if (source != null)
            {
                state = isSelected ? HexaState.Activ : HexaState.Source;
                return CurrentGame.FormatValue(source[2]);
            }
            int target = Array.FindIndex(CurrentGame.t, t => t.Length >= 2 && t[0] == at.x && t[1] == at.y);
            if (cells.TryGetValue(at, out int value))
            {
                bool grounded = CurrentRuling.Grounded.Contains(at);
                // A selected cell shows as active. Otherwise a contradiction, or a baseless value
                // when baseless cells are treated as errors, shows as an error. An achieved target
                // shows only for targets among the first ReachedTargets.
                state = isSelected ? HexaState.Activ
                    : CurrentRuling.Contradicting.Contains(at) || (!grounded && settings.BaselessCellTreatment == BaselessCellTreatment.Error) ? HexaState.Error
                    : !grounded ? HexaState.SetAndUngrounded
                    : target >= 0 && target < CurrentRuling.ReachedTargets ? HexaState.TargetAchieved
                    : HexaState.SetAndGrounded;
                return CurrentGame.FormatValue(value);
            }
            if (isSelected)
            {
                state = HexaState.Activ;
                return "";
            }
            if (target >= 0)
            {
                // The creator sees every target as editable; a player sees the next target to
                // reach apart from those that come later.
                state = IsCreator ? HexaState.TargetMutable
                    : target == CurrentRuling.ReachedTargets ? HexaState.Target : HexaState.FutureTarget;
                bool showValue = IsCreator || settings.TargetNumberDisplay == TargetNumberDisplay.InCell;
                // A target's value is shown only when it has one, and for players only when the
                // settings put target numbers in the cell.
                return showValue && CurrentGame.HasRequiredTargetValue(target) && CurrentGame.t[target].Length >= 3
                    ? CurrentGame.FormatValue(CurrentGame.t[target][2]) : "";
            }
            // For players the setting greys out empty cells with fewer than two grounded
            // neighbours, which cannot be grounded as things stand.
            state = settings.HighlightDisabledCells && !IsCreator
                && Neighbours.Count(d => CurrentRuling.Grounded.Contains((at.x + d.dx, at.y + d.dy))) < 2
                ? HexaState.Disabled : HexaState.None;
            return "";
        }

        private bool IsSource((int x, int y) at)
        {
            return CurrentGame.s.Any(s => s[0] == at.x && s[1] == at.y);
        }

        private HexaScript CellAt((int x, int y) at)
        {
            return ctr.PlayField.HpArr.GetObj(at.x, at.y);
        }

        private void PlaySound(MoveSoundOutcome outcome)
        {
            // Without an audio component, moves are silent.
            ctr.Disp.GameAudioSCR?.PlayMove(outcome);
        }
    }
}
