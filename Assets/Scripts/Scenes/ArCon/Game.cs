/*
 * Holds one puzzle task as jagged int arrays: targets, sources, an optional solution and an
 * optional current state, plus codes for number representation, allowed numbers, game logic and
 * targeting mode. FromJson and FromDict turn a MyJsonUtil dictionary into these arrays, decoding
 * cell values through the representation spec. ToJson writes them back and emits optional keys
 * only when they differ from their defaults. The copy constructor, CopyTargets and
 * CloneXyValueEntry hand out rows that no longer alias the source rows. Save-kind helpers strip
 * the solution, the state or position-only target values before storing, and the bounds helpers
 * scan targets, sources and solution for the occupied index range.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Assets.Scripts.App;
using Assets.Scripts.Auth;
using Assets.Scripts.Conf;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Fields carry the short JSON key names, so the object maps one-to-one onto its serialized
    /// form; r, n and gl hold raw codes that the derived properties normalize on every read.
    /// </summary>
    public class Game
    {
        /// <summary>
        /// Souřadnice cílů úlohy. Prvek: <c>[x, y, v]</c>, <c>[x, y]</c> nebo <c>[v]</c>.
        /// </summary>
        public int[][] t;
        /// <summary>
        /// Free text; FromDict passes it through GameMessage.Clamp, and ToJson writes it only when
        /// it is non-empty.
        /// </summary>
        public string msg;
        /// <summary>
        /// Souřadnice zdrojů úlohy. Prvek: <c>[x, y, v]</c>.
        /// </summary>
        public int[][] s;
        /// <summary>
        /// Řešení úlohy.
        /// </summary>
        public int[][] sol;
        /// <summary>
        /// Aktuální stav úlohy.
        /// </summary>
        public int[][] st;
        /// <summary>
        /// Číselná reprezentace hodnot v políčkách: <c>r</c> v JSON, výchozí <c>10</c>.
        /// </summary>
        public string r;
        /// <summary>
        /// Povolené hodnoty v políčkách: <c>n</c> v JSON, výchozí <c>Z</c> (všechna celá čísla).
        /// </summary>
        public string n;
        /// <summary>
        /// Herní logika úlohy: <c>gl</c> v JSON.
        /// </summary>
        public string gl;
        /// <summary>
        /// Uložený cílový mód: <c>0</c> pozice+hodnota, <c>1</c> jen pozice, <c>2</c> jen hodnota. Chybějící v JSON = režim 0.
        /// </summary>
        public TargetingMode tm;
        /// <summary>
        /// Read from the gv key with int.Parse, copied as is by the copy constructor, and written
        /// back only when it has a value.
        /// </summary>
        public int? gv;
        /// <summary>
        /// Recomputed from r on every read; the decimal check decides whether ToJson writes values
        /// as JSON numbers or as quoted formatted strings.
        /// </summary>
        public string RepresentationCode { get { return NumberRepresentation.NormalizeCode(r); } }
        public bool IsDecimalRepresentation { get { return NumberRepresentation.IsDecimalCode(r); } }
        /// <summary>Normalizovaná reprezentace pro kódování (uloženo v <see cref="r"/>).</summary>
        public NumberRepresentation.Spec Representation
        {
            // Receives the normalized code; FromDict rejects codes that TryGet cannot resolve, so
            // a parsed game reaches this with a known representation.
            get { return NumberRepresentation.Get(RepresentationCode); }
        }

        /// <summary>
        /// Both constructors default n to Z, and IsDefaultAllowedNumbers lets ToJson omit the n key
        /// when it means all integers.
        /// </summary>
        public string AllowedNumbersCode { get { return AllowedNumbers.NormalizeCode(n); } }
        public bool IsDefaultAllowedNumbers { get { return AllowedNumbers.IsAllIntegersCode(n); } }
        /// <summary>
        /// Blank gl and the exact code hex count as default, so ToJson leaves gl out; the
        /// comparison is ordinal and case-sensitive, so a value differing only in case is not
        /// treated as default here and is written through LogicCode.
        /// </summary>
        public bool IsDefaultGameLogic { get { return string.IsNullOrWhiteSpace(gl) || string.Equals(gl, "hex", StringComparison.Ordinal); } }
        /// <summary>Herní logika této úlohy (z <see cref="gl"/>); neznámé/prázdné = Hex.</summary>
        public GameLogicKind LogicKind { get { GameLogicKind kind; return GameLogicKindInfo.TryParse(gl, out kind) ? kind : GameLogicKind.Hex; } }
        /// <summary>Normalizovaný kód logiky pro kódování (<see cref="gl"/>).</summary>
        public string LogicCode { get { return GameLogicKindInfo.CodeOf(LogicKind); } }
        /// <summary>Nastaví herní logiku úlohy.</summary>
        public void SetLogic(GameLogicKind kind) { gl = GameLogicKindInfo.CodeOf(kind); }
        /// <summary>
        /// Overwrites gl with the logic the app is currently running, replacing whatever was
        /// parsed.
        /// </summary>
        public void StampCurrentLogic() { SetLogic(GameApp.Current); }
        /// <summary>
        /// Fills gl from the schema only when gl is blank or not a recognized logic code; a
        /// recognized gl wins over the schema.
        /// </summary>
        public void ApplySchemaFallback(string schema)
        {
            GameLogicKind fromSchema;
            GameLogicKind parsed;
            if (!string.IsNullOrWhiteSpace(gl) && GameLogicKindInfo.TryParse(gl, out parsed)) return; // již znám
            fromSchema = GameLogicKindInfo.FromSchema(schema);
            // A zero result from FromSchema counts as no match and leaves gl as it was.
            if (fromSchema != 0) gl = GameLogicKindInfo.CodeOf(fromSchema);
        }

        /// <summary>
        /// Goes through CreatorTargeting instead of reading tm, and HasRequiredTargetValue,
        /// OmitPositionOnlyTargetValues and ToJson all use this resolved value, so callers should
        /// use it rather than the field.
        /// </summary>
        public TargetingMode TargetingModeResolved { get { return CreatorTargeting.Resolve(this); } }
        public bool IsDefaultTargetingMode { get { return TargetingModeResolved == TargetingMode.ValueAndPosition; } }
        /// <summary>
        /// Starts with empty, non-null target and source arrays, no solution or state, decimal
        /// representation, all integers and value-and-position targeting; gl and msg stay null.
        /// </summary>
        public Game()
        {
            t = new int[0][];
            s = new int[0][];
            sol = null;
            st = null;
            gv = null;
            r = "10";
            n = "Z";
            tm = TargetingMode.ValueAndPosition;
        }

        // deep copy
        public Game(Game src)
        {
            // Target rows keep their one-, two- or three-element shape; a null row becomes a fresh
            // [0, 0].
            if (src.t == null || src.t.Length == 0)
            {
                t = new int[0][];
            }
            else
            {
                t = new int[src.t.Length][];
                for (var i = 0; i < src.t.Length; i++)
                {
                    t[i] = CloneXyValueEntry(src.t[i], allowMissingValue: true);
                }
            }
            // A null source array becomes an empty one, and source rows come back with three
            // elements, so [x, y] gains a 0 value.
            var source = src.s ?? Array.Empty<int[]>();
            s = new int[source.Length][];
            for (var i = 0; i < source.Length; i++)
            {
                s[i] = CloneXyValueEntry(source[i], allowMissingValue: false);
            }

            // Copied element by element, so each solution row needs at least three entries; a null
            // sol stays null and ToJson keeps omitting it.
            if (src.sol != null)
            {
                sol = new int[src.sol.Length][];
                for (var i = 0; i < src.sol.Length; i++)
                {
                    sol[i] = new int[3];
                    sol[i][0] = src.sol[i][0];
                    sol[i][1] = src.sol[i][1];
                    sol[i][2] = src.sol[i][2];
                }
            }

            // State rows are normalized to three elements like the sources.
            if (src.st != null)
            {
                st = new int[src.st.Length][];
                for (var i = 0; i < src.st.Length; i++)
                {
                    st[i] = CloneXyValueEntry(src.st[i], allowMissingValue: false);
                }
            }
            gv = src.gv;
            msg = src.msg;
            // Null codes fall back to the defaults, while gl is copied raw so an unset logic stays
            // unset.
            r = src.r ?? "10";
            n = src.n ?? "Z";
            gl = src.gl;
            tm = src.tm;
        }
        public bool TargetExists()
        {
            return t != null && t.Length > 0;
        }
        /// <summary>
        /// A task counts as playable as soon as it has one target; sources are not checked.
        /// </summary>
        public bool IsPlayableTask
        {
            get { return TargetExists(); }
        }
        public int TargetCount
        {
            get { return t == null ? 0 : t.Length; }
        }
        public bool HasRequiredTargetValue()
        {
            return HasRequiredTargetValue(0);
        }
        /// <summary>
        /// True only when targeting is not position-only and the row carries a value, either as a
        /// single [v] or as three or more entries; a bare [x, y] gives false, and a negative or
        /// out-of-range index gives false instead of throwing.
        /// </summary>
        public bool HasRequiredTargetValue(int tIdx)
        {
            return TargetingModeResolved != TargetingMode.PositionOnly && TargetExists() && tIdx >= 0 && tIdx < t.Length && t[tIdx] != null && (t[tIdx].Length == 1 || t[tIdx].Length >= 3);
        }
        /// <summary>
        /// Looks for a value in this order: a [v] row gives v, an [x, y, v] row gives v, and an [x,
        /// y] row is looked up in sol by its coordinates. Example: target [2, 3] with a sol row [2,
        /// 3, 7] yields 7 and true; with no match the value stays 0 and the result is false.
        /// </summary>
        public bool TryGetKnownTargetValue(int tIdx, out int value)
        {
            value = 0;
            if (!TargetExists() || tIdx < 0 || tIdx >= t.Length)
            {
                return false;
            }
            var target = t[tIdx];
            if (target == null || target.Length == 0)
            {
                return false;
            }
            if (target.Length == 1)
            {
                value = target[0];
                return true;
            }
            if (target.Length >= 3)
            {
                value = target[2];
                return true;
            }
            // Only a two-element [x, y] row gets this far, and without a solution its value cannot
            // be looked up.
            if (target.Length < 2 || sol == null)
            {
                return false;
            }
            // The first solution row at the same coordinates wins; rows shorter than three are
            // skipped.
            for (var i = 0; i < sol.Length; i++)
            {
                var entry = sol[i];
                if (entry != null && entry.Length >= 3 && entry[0] == target[0] && entry[1] == target[1])
                {
                    value = entry[2];
                    return true;
                }
            }
            return false;
        }
        public bool HasTargetLocation()
        {
            return HasTargetLocation(0);
        }
        /// <summary>
        /// Needs at least two entries, so a value-only [v] target has no location.
        /// </summary>
        public bool HasTargetLocation(int tIdx)
        {
            return TargetExists() && tIdx >= 0 && tIdx < t.Length && t[tIdx] != null && t[tIdx].Length >= 2;
        }

        /// <summary>
        /// Reads index 2 directly, so the row must be a full [x, y, v]; these accessors do not
        /// check the index the way the Has methods do.
        /// </summary>
        public (int xIdx, int yIdx, int v) getTarget(int tIdx)
        {
            return (t[tIdx][0], t[tIdx][1], t[tIdx][2]);
        }
        public (int xIdx, int yIdx, int v) getTarget() { return getTarget(0); }

        public (int xIdx, int yIdx) getTargetHexCoord(int tIdx)
        {
            return (t[tIdx][0], t[tIdx][1]);
        }
        public (int xIdx, int yIdx) getTargetHexCoord() { return getTargetHexCoord(0); }

        public int getTargetX(int tIdx)
        {
            return t[tIdx][0];
        }
        public int getTargetY(int tIdx)
        {
            return t[tIdx][1];
        }
        public int getTargetValue(int tIdx)
        {
            // Returns the single element for the [v] form; any other row must have a value at
            // index 2.
            return t[tIdx].Length == 1 ? t[tIdx][0] : t[tIdx][2];
        }
        public int getTargetX() { return getTargetX(0); }
        public int getTargetY() { return getTargetY(0); }
        public int getTargetValue() { return getTargetValue(0); }

        /// <summary>
        /// Returns a fresh array, so the copy never shares a row with its source. With
        /// allowMissingValue, [v] and [x, y] keep their length and null becomes [0, 0]; otherwise
        /// null becomes [0, 0, 0] and a two-element row is padded, e.g. [4, 5] becomes [4, 5, 0].
        /// </summary>
        static int[] CloneXyValueEntry(int[] src, bool allowMissingValue)
        {
            if (src == null)
            {
                return allowMissingValue ? new int[2] : new int[3];
            }
            if (allowMissingValue && src.Length == 1)
            {
                return new[] { src[0] };
            }
            if (allowMissingValue && src.Length == 2)
            {
                return new[] { src[0], src[1] };
            }
            return new[] { src[0], src[1], src.Length >= 3 ? src[2] : 0 };
        }

        /// <summary>
        /// Expects s to be non-null; both constructors give it an array.
        /// </summary>
        public int getSourceCount() { return s.Length; }
        public (int xIdx, int yIdx, int v) getSource(int sourceIdx)
        {
            return (s[sourceIdx][0], s[sourceIdx][1], s[sourceIdx][2]);
        }
        public (int xIdx, int yIdx) getSourceHexCoord(int sourceIdx)
        {
            return (s[sourceIdx][0], s[sourceIdx][1]);
        }
        public int getSourceX(int sourceIdx)
        {
            return s[sourceIdx][0];
        }
        public int getSourceY(int sourceIdx)
        {
            return s[sourceIdx][1];
        }
        public int getSourceValue(int sourceIdx)
        {
            return s[sourceIdx][2];
        }
        /// <summary>
        /// Debug text for one row; a null or empty row prints ERROR, and the keys shown follow the
        /// row length.
        /// </summary>
        string XyValueToString(int[] arr)
        {
            if (arr == null || arr.Length < 1) return "ERROR";
            if (arr.Length == 1) return "{v:" + arr[0] + "}";
            if (arr.Length == 2) return ("{x:" + arr[0] + ",y:" + arr[1] + "}");
            return ("{x:" + arr[0] + ",y:" + arr[1] + ",v:" + arr[2] + "}");
        }

        /// <summary>
        /// Joins rows with commas inside brackets, and a null array prints -arr-error-. Example:
        /// [[1, 2], [5]] becomes [{x:1,y:2},{v:5}].
        /// </summary>
        string XyValueArrToString(int[][] arr)
        {
            if (arr == null) return "-arr-error-";
            string str = "[";
            bool first = true;
            for (int i = 0; i < arr.Length; i++)
            {
                if (first) { first = false; } else { str += ","; }
                str += XyValueToString(arr[i]);
            }
            str += "]";

            return str;
        }

        /// <summary>
        /// Widens a min/max box over every target with coordinates, then every source and solution
        /// row; value-only targets are skipped. The first point seeds the box, so negative indices
        /// work, and with no points the result is (0, 0, 0, 0). Example: a target [1, 4] and a
        /// source [3, 2, v] give (1, 2, 3, 4).
        /// </summary>
        public (int minX, int minY, int maxX, int maxY) GetIdxBounds()
        {
            BoundsAcc acc;
            acc.any = false;
            acc.minX = 0;
            acc.minY = 0;
            acc.maxX = 0;
            acc.maxY = 0;
            if (t != null) for (var i = 0; i < t.Length; i++) if (t[i] != null && t[i].Length >= 2) Acc(t[i][0], t[i][1], ref acc);
            if (s != null) for (var i = 0; i < s.Length; i++) Acc(s[i][0], s[i][1], ref acc);
            if (sol != null) for (var i = 0; i < sol.Length; i++) Acc(sol[i][0], sol[i][1], ref acc);
            return (acc.minX, acc.minY, acc.maxX, acc.maxY);
        }

        /// <summary>
        /// Finds extreme points rather than only extreme values: for min and max x it also keeps
        /// the y of that point, and for min and max y it keeps the x. AccXYPair decides between
        /// tied points.
        /// </summary>
        public (int minXX, int minXY, int minYX, int minYY, int maxXX, int maxXY, int maxYX, int maxYY) GetIdxBoundCoords()
        {
            BoundCoordsAcc acc;
            acc.any = false;
            acc.minXX = 0; acc.minXY = 0; acc.minYX = 0; acc.minYY = 0;
            acc.maxXX = 0; acc.maxXY = 0; acc.maxYX = 0; acc.maxYY = 0;
            if (t != null) for (var i = 0; i < t.Length; i++) if (t[i] != null && t[i].Length >= 2) AccXYPair(t[i][0], t[i][1], ref acc);
            if (s != null) for (var i = 0; i < s.Length; i++) AccXYPair(s[i][0], s[i][1], ref acc);
            if (sol != null) for (var i = 0; i < sol.Length; i++) AccXYPair(sol[i][0], sol[i][1], ref acc);
            return (acc.minXX, acc.minXY, acc.minYX, acc.minYY, acc.maxXX, acc.maxXY, acc.maxYX, acc.maxYY);
        }

        /// <summary>
        /// Takes the midpoint of GetIdxBounds and rounds it with Math.Round, which rounds halves to
        /// even: bounds 0..3 give 1.5, which becomes 2, and bounds 0..5 give 2.5, which also
        /// becomes 2.
        /// </summary>
        public (int cx, int cy) GetRoundedCenterIdx()
        {
            var (minX, minY, maxX, maxY) = GetIdxBounds();
            var cx = (int)Math.Round((minX + maxX) / 2f);
            var cy = (int)Math.Round((minY + maxY) / 2f);
            return (cx, cy);
        }


        /// <summary>
        /// Debug text only; it shows targets and sources but not the solution, the state or the
        /// codes.
        /// </summary>
        public override string ToString()
        {
            return "{TARGET:" + XyValueArrToString(t) + ", SOURCE:" + XyValueArrToString(s) + "}";
        }
        /// <summary>
        /// Uses this game's representation and writes values as quoted formatted strings unless the
        /// representation is decimal.
        /// </summary>
        void AppendXyValueArr(StringBuilder sb, int[][] arr, bool allowMissingValue = false)
        {
            AppendXyValueArr(sb, arr, Representation, asString: !IsDecimalRepresentation, allowMissingValue: allowMissingValue);
        }

        /// <summary>
        /// Writes rows as JSON arrays separated by ", ". Coordinates are written as plain numbers
        /// and only the value goes through AppendValueToken. With allowMissingValue, [v] and [x, y]
        /// keep their shape; otherwise a short row is padded, e.g. [3, 4] becomes [3, 4, 0]. A null
        /// row, or a row shorter than two when not handled above, is written as [0, 0] with a 0
        /// value where values are required, and a null array gives [].
        /// </summary>
        internal static void AppendXyValueArr(StringBuilder sb, int[][] arr, NumberRepresentation.Spec spec, bool asString, bool allowMissingValue = false)
        {
            sb.Append('[');
            if (arr != null)
            {
                for (var i = 0; i < arr.Length; i++)
                {
                    if (i > 0) sb.Append(", ");
                    var row = arr[i];
                    if (allowMissingValue && row != null && row.Length == 1)
                    {
                        sb.Append('[');
                        AppendValueToken(sb, row[0], spec, asString);
                        sb.Append(']');
                        continue;
                    }
                    if (row == null || row.Length < 2) row = new[] { 0, 0 };
                    sb.Append('[').Append(row[0]).Append(", ").Append(row[1]);
                    if (allowMissingValue && row.Length < 3)
                    {
                        sb.Append(']');
                        continue;
                    }
                    if (row.Length < 3) row = new[] { row[0], row[1], 0 };
                    sb.Append(", ");
                    AppendValueToken(sb, row[2], spec, asString);
                    sb.Append(']');
                }
            }

            sb.Append(']');
        }

        static void AppendValueToken(StringBuilder sb, int value, NumberRepresentation.Spec spec, bool asString)
        {
            // String mode formats the value through the spec and escapes it with
            // MyJsonUtil.ToJson; otherwise the raw integer goes out unquoted.
            if (asString) sb.Append(MyJsonUtil.ToJson(spec.Format(value)));
            else sb.Append(value);
        }

        /// <summary>
        /// Always writes t and s, writes sol and st only when present, and writes r, n, tm and gl
        /// only when they differ from their defaults, so a decimal, all-integer, default-logic task
        /// is written as just t and s plus any gv or msg. Key order follows the append order.
        /// </summary>
        public string ToJson()
        {
            var sb = new StringBuilder();
            sb.Append('{');

            sb.Append("\"t\":");
            AppendXyValueArr(sb, t, allowMissingValue: true);

            sb.Append(",\"s\":");
            AppendXyValueArr(sb, s);

            if (sol != null)
            {
                sb.Append(",\"sol\":");
                AppendXyValueArr(sb, sol);
            }
            if (st != null)
            {
                sb.Append(",\"st\":");
                AppendXyValueArr(sb, st);
            }

            if (!IsDecimalRepresentation)
            {
                sb.Append(",\"r\":");
                sb.Append(MyJsonUtil.ToJson(RepresentationCode));
            }
            if (!IsDefaultAllowedNumbers)
            {
                sb.Append(",\"n\":");
                sb.Append(MyJsonUtil.ToJson(AllowedNumbersCode));
            }
            TargetingMode tmResolved = TargetingModeResolved;
            // Writes the resolved mode rather than the raw tm field, as its numeric enum value.
            if (tmResolved != TargetingMode.ValueAndPosition) sb.Append(",\"tm\":").Append((int)tmResolved);
            if (!IsDefaultGameLogic)
            {
                sb.Append(",\"gl\":");
                sb.Append(MyJsonUtil.ToJson(LogicCode));
            }
            if (gv.HasValue) sb.Append(",\"gv\":").Append(gv.Value);

            if (!string.IsNullOrEmpty(msg))
            {
                sb.Append(",\"msg\":");
                sb.Append(MyJsonUtil.ToJson(msg));
            }

            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// A finite allowed-number set decides the display text; otherwise the representation
        /// formats the value.
        /// </summary>
        public string FormatValue(int value)
        {
            NumberSetSpec set;
            if (NumberSet.TryParse(AllowedNumbersCode, out set) && set.IsFinite)
                return set.Format(value);
            return Representation.Format(value);
        }

        /// <summary>
        /// Uses the same choice as FormatValue, so text produced by one is parsed by the matching
        /// scheme.
        /// </summary>
        public bool TryParseValue(string text, out int value)
        {
            NumberSetSpec set;
            if (NumberSet.TryParse(AllowedNumbersCode, out set) && set.IsFinite)
                return set.TryParse(text, out value);
            return Representation.TryParse(text, out value);
        }

        public void StripSolution()
        {
            sol = null;
        }

        public void StripState()
        {
            st = null;
        }

        /// <summary>
        /// With no state, fills st with a row-by-row copy of sol, keeping null rows null, and then
        /// always drops sol; an existing non-empty st is left as it is. Example: st null and sol
        /// [[1, 2, 3]] leave st [[1, 2, 3]] and sol null.
        /// </summary>
        public void PrepareForListPlayRestore()
        {
            if (st == null || st.Length == 0)
            {
                if (sol != null && sol.Length > 0)
                {
                    st = new int[sol.Length][];
                    for (var i = 0; i < sol.Length; i++)
                    {
                        if (sol[i] == null)
                        {
                            st[i] = null;
                            continue;
                        }
                        st[i] = new int[sol[i].Length];
                        Array.Copy(sol[i], st[i], sol[i].Length);
                    }
                }
            }
            StripSolution();
        }

        /// <summary>
        /// TaskOnly drops the solution, drops the state only when there is a target, and removes
        /// position-only target values. WithSolution keeps sol and drops st. WithState keeps st but
        /// drops sol and position-only values. Any other kind changes nothing.
        /// </summary>
        public void ApplyLoadSaveKind(GameSaveKind kind)
        {
            switch (kind)
            {
                case GameSaveKind.TaskOnly:
                    StripSolution();
                    // A game without targets keeps its state.
                    if (TargetExists()) StripState();
                    OmitPositionOnlyTargetValues();
                    break;
                case GameSaveKind.WithSolution:
                    StripState();
                    break;
                case GameSaveKind.WithState:
                    StripSolution();
                    OmitPositionOnlyTargetValues();
                    break;
            }
        }

        /// <summary>
        /// Acts only under position-only targeting: each [x, y, v] target is replaced by a new [x,
        /// y], so its value is not saved, while [v] and [x, y] rows stay as they are.
        /// </summary>
        public void OmitPositionOnlyTargetValues()
        {
            if (TargetingModeResolved != TargetingMode.PositionOnly || t == null) return;
            for (int i = 0; i < t.Length; i++)
            {
                int[] target = t[i];
                if (target != null && target.Length >= 3) t[i] = new[] { target[0], target[1] };
            }
        }

        /// <summary>
        /// Null rows stay null here, unlike the copy constructor, which turns them into [0, 0]; a
        /// null t yields an empty array.
        /// </summary>
        public int[][] CopyTargets()
        {
            if (t == null) return Array.Empty<int[]>();
            int[][] copy = new int[t.Length][];
            for (int i = 0; i < t.Length; i++) copy[i] = t[i] == null ? null : CloneXyValueEntry(t[i], allowMissingValue: true);
            return copy;
        }


        /// <summary>
        /// Throws only when MyJsonUtil cannot parse the text; the remaining checks happen in
        /// FromDict.
        /// </summary>
        public static Game FromJson(string str)
        {
            var gDict = MyJsonUtil.FromJson(str);
            if (gDict == null) throw new InvalidOperationException("String " + str + " cannot be parsed to the game");
            return FromDict(gDict);
        }

        /// <summary>
        /// Reads the representation first because ParseTriplesList needs it to decode cell values.
        /// t and s are required and throw when missing; the other keys are optional. Unknown r or
        /// gl codes throw, while an unrecognized tm falls back to value-and-position. Row lists
        /// must arrive as List&lt;object&gt;, or the casts throw.
        /// </summary>
        public static Game FromDict(Dictionary<string, object> gDict)
        {
            if (gDict == null) throw new ArgumentNullException("gDict");

            string representationCode = "10";
            if (gDict.TryGetValue("r", out var rRaw) && rRaw != null)
            {
                // Kept in normalized form, so r holds the canonical code after loading.
                representationCode = NumberRepresentation.NormalizeCode(rRaw.ToString());
                NumberRepresentation.Spec rSpec;
                if (!NumberRepresentation.TryGet(representationCode, out rSpec))
                    throw new InvalidOperationException("Unknown number representation r=" + rRaw);
            }
            NumberRepresentation.Spec rep = NumberRepresentation.Get(representationCode);

            string allowedCode = "Z";
            if (gDict.TryGetValue("n", out var nRaw) && nRaw != null)
                allowedCode = AllowedNumbers.ParseCodeOrThrow(nRaw);
            TargetingMode targetingMode = TargetingMode.ValueAndPosition;
            if (gDict.TryGetValue("tm", out var tmRaw) && tmRaw != null) targetingMode = ParseTargetingMode(tmRaw);
            string logicCode = null;
            // A blank gl string is treated as missing and leaves gl null, which LogicKind reads as
            // Hex.
            if (gDict.TryGetValue("gl", out var logicRaw) && logicRaw != null && !string.IsNullOrWhiteSpace(logicRaw.ToString()))
            {
                GameLogicKind kind;
                if (!GameLogicKindInfo.TryParse(logicRaw.ToString(), out kind)) throw new InvalidOperationException("Unknown game logic gl=" + logicRaw);
                logicCode = GameLogicKindInfo.CodeOf(kind);
            }

            if (!gDict.TryGetValue("t", out var tRaw) || tRaw == null)
                throw new InvalidOperationException("There is no key \"t\" (=target)");
            // Targets accept [v], [x, y] and [x, y, v] rows, while sources, solution and state
            // require full triples.
            int[][] target = ParseTriplesList((List<object>)tRaw, rep, allowMissingValue: true);

            if (!gDict.TryGetValue("s", out var sRaw) || sRaw == null)
                throw new InvalidOperationException("There is no key \"s\" (=source)");
            int[][] source = ParseTriplesList((List<object>)sRaw, rep);

            int[][] solution = null;
            if (gDict.TryGetValue("sol", out var solRaw) && solRaw != null)
                solution = ParseTriplesList((List<object>)solRaw, rep);

            int[][] actual = null;
            if (gDict.TryGetValue("st", out var stRaw) && stRaw != null)
                actual = ParseTriplesList((List<object>)stRaw, rep);

            string msg = null;
            if (gDict.TryGetValue("msg", out var msgRaw) && msgRaw != null)
                msg = GameMessage.Clamp(msgRaw.ToString());

            int? gameVersion = null;
            if (gDict.TryGetValue("gv", out var gvRaw) && gvRaw != null)
            {
                // Parses the token's text form, so a non-integer value throws.
                gameVersion = int.Parse(gvRaw.ToString());
            }

            // The object initializer runs the parameterless constructor first and then overwrites
            // each field listed.
            return new Game
            {
                t = target,
                s = source,
                sol = solution,
                st = actual,
                msg = msg,
                gv = gameVersion,
                r = representationCode,
                n = allowedCode,
                gl = logicCode,
                tm = targetingMode
            };
        }

        /// <summary>
        /// Accepts a number (int, long or double, truncated), numeric text, or case-insensitive
        /// words: p, pos, position and positiononly give PositionOnly, and v, val, value and
        /// valueonly give ValueOnly. Null, empty and anything else give ValueAndPosition. Example:
        /// 2.9 truncates to 2 and maps to ValueOnly.
        /// </summary>
        internal static TargetingMode ParseTargetingMode(object tmObj)
        {
            if (tmObj == null) return TargetingMode.ValueAndPosition;
            if (tmObj is int) return ClampTargetingMode((int)tmObj);
            if (tmObj is long) return ClampTargetingMode((int)(long)tmObj);
            if (tmObj is double) return ClampTargetingMode((int)(double)tmObj);
            string text = tmObj.ToString() == null ? null : tmObj.ToString().Trim();
            if (string.IsNullOrEmpty(text)) return TargetingMode.ValueAndPosition;
            int numeric;
            if (int.TryParse(text, out numeric)) return ClampTargetingMode(numeric);
            if (string.Equals(text, "p", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "pos", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "position", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "positiononly", StringComparison.OrdinalIgnoreCase)) return TargetingMode.PositionOnly;
            if (string.Equals(text, "v", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "val", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "value", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "valueonly", StringComparison.OrdinalIgnoreCase)) return TargetingMode.ValueOnly;
            return TargetingMode.ValueAndPosition;
        }

        /// <summary>
        /// Only 1 and 2 select other modes; 0 and every other number, negatives included, give
        /// ValueAndPosition.
        /// </summary>
        private static TargetingMode ClampTargetingMode(int value)
        {
            switch (value)
            {
                case 1: return TargetingMode.PositionOnly;
                case 2: return TargetingMode.ValueOnly;
                default: return TargetingMode.ValueAndPosition;
            }
        }

        /// <summary>
        /// Builds one row per item, in order. Coordinates are parsed with int.Parse from their
        /// text, and values go through ParseValueToken so they can use the representation. With
        /// allowMissingValue a one-item [v] or a two-item [x, y] stays short; otherwise fewer than
        /// three items throws. A null list gives an empty array.
        /// </summary>
        internal static int[][] ParseTriplesList(List<object> list, NumberRepresentation.Spec spec, bool allowMissingValue = false)
        {
            if (list == null) return Array.Empty<int[]>();

            var result = new int[list.Count][];
            for (var index = 0; index < list.Count; index++)
            {
                var item = (List<object>)list[index];
                if (allowMissingValue && item != null && item.Count == 1)
                {
                    result[index] = new[] { ParseValueToken(item[0], spec) };
                    continue;
                }
                if (item == null || item.Count < 2)
                    throw new InvalidOperationException("Expected an array of at least [x, y] or [v].");
                if (allowMissingValue && item.Count == 2)
                {
                    result[index] = new int[2];
                    result[index][0] = int.Parse(item[0].ToString());
                    result[index][1] = int.Parse(item[1].ToString());
                    continue;
                }
                if (item.Count < 3)
                    throw new InvalidOperationException("Expected an array of [x, y, v].");

                result[index] = new int[3];
                result[index][0] = int.Parse(item[0].ToString());
                result[index][1] = int.Parse(item[1].ToString());
                result[index][2] = ParseValueToken(item[2], spec);
            }
            return result;
        }

        /// <summary>Hodnota pole: číslo v JSONu NEBO reprezentační řetězec.</summary>
        internal static int ParseValueToken(object token, NumberRepresentation.Spec spec)
        {
            if (token == null) throw new InvalidOperationException("Missing cell value.");
            // JSON numbers bypass the representation; a double is truncated toward zero, e.g. 7.8
            // becomes 7.
            if (token is int) return (int)token;
            if (token is long) return (int)(long)token;
            if (token is double) return (int)(double)token;

            string text = token.ToString();
            int value;
            // Text goes through the representation first, and only for code 10 does int.TryParse
            // get a second try, so other representations reject text they cannot parse.
            if (spec.TryParse(text, out value)) return value;
            if (spec.Code == "10" && int.TryParse(text, out value)) return value;
            throw new InvalidOperationException("Cannot parse cell value '" + text + "' for representation " + spec.Code);
        }
        /// <summary>
        /// any records whether a first point has seeded the box, so the min and max start from a
        /// real point instead of 0.
        /// </summary>
        private struct BoundsAcc { public bool any; public int minX; public int maxX; public int minY; public int maxY; }

        /// <summary>
        /// Each pair belongs to one extreme point: XX and XY are the x and y of the min- or max-x
        /// point, and YX and YY are the x and y of the min- or max-y point.
        /// </summary>
        private struct BoundCoordsAcc
        {
            public bool any;
            public int minXX, maxXX;
            public int minYX, maxYX;
            public int minXY, maxXY;
            public int minYY, maxYY;
        }

        private static void Acc(int x, int y, ref BoundsAcc a)
        {
            if (!a.any)
            {
                a.minX = a.maxX = x;
                a.minY = a.maxY = y;
                a.any = true;
            }
            else
            {
                if (x < a.minX) a.minX = x;
                if (y < a.minY) a.minY = y;
                if (x > a.maxX) a.maxX = x;
                if (y > a.maxY) a.maxY = y;
            }
        }

        /// <summary>
        /// Strict comparisons keep the earlier point on x ties. On y ties the minimum moves to a
        /// later point with even x and the maximum to a later point with odd x. Example: (1, 0) and
        /// then (2, 0) make (2, 0) the min-y point, because 2 is even.
        /// </summary>
        private static void AccXYPair(int x, int y, ref BoundCoordsAcc a)
        {
            if (!a.any)
            {
                a.minXX = a.maxXX = a.minYX = a.maxYX = x;
                a.minXY = a.maxXY = a.minYY = a.maxYY = y;
                a.any = true; return;
            }
            if (x < a.minXX) { a.minXX = x; a.minXY = y; }
            if (x > a.maxXX) { a.maxXX = x; a.maxXY = y; }
            if (y < a.minYY || (y == a.minYY && x % 2 == 0)) { a.minYX = x; a.minYY = y; }
            if (y > a.maxYY || (y == a.maxYY && x % 2 != 0)) { a.maxYX = x; a.maxYY = y; }
        }
    }
}
