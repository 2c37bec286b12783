/*
 * Drives the game from a text stream. A background thread reads lines into a blocking queue, while
 * the main thread either runs the next line or, when none arrives within one frame step, advances
 * one frame through PlayerLoop. Each line is split into a verb and an argument, acts through
 * Input, PlayerLoop, Application or the clipboard, and is then followed by a few settling frames.
 * Objects are named by slash-separated path or by bare name, searched only among active objects
 * not under a disabled Canvas in the active scene. Parse and lookup failures are reported as lines
 * on the output.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ArCoTet.Player
{
    /// <summary>The host's commands, one a line: click, drag, type, key, wait, link, paste, focus, dump, quit.</summary>
    public static class Commands
    {
        /// <summary>Frames run after each command, so that its effects settle.</summary>
        private const int FramesPerCommand = 3;

        /// <summary>How long a drag holds still before it moves: past a long press (the saved-games panel's 0.45 s).</summary>
        private const float DragHoldSeconds = 1f;

        /// <summary>Runs the loop on the given input: a command when one comes; meanwhile frames paced in real time
        /// (after the input ends, unpaced) until the application quits.</summary>
        public static void Run(TextReader input, TextWriter output)
        {
            // The queue separates the blocking ReadLine from the frame loop, so frames keep
            // running while no input has arrived.
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    lines.Add(line);
                }
                // Marks the queue finished, so once it is drained TryTake returns false at once
                // instead of waiting.
                lines.CompleteAdding();
            }) { IsBackground = true };
            // As a background thread, the reader does not keep the process alive after the loop
            // ends.
            reader.Start();
            // One frame runs before any command, so the scene has had a frame before the first
            // command acts.
            PlayerLoop.RunFrame();
            while (!PlayerLoop.QuitRequested)
            {
                // While input may still come, TryTake waits up to one frame step, e.g. a step of
                // 1/60 s gives 16 ms; after input ends the wait is 0 and frames run back to back.
                int waitMs = lines.IsAddingCompleted ? 0 : (int)(PlayerLoop.FrameStep * 1000);
                if (lines.TryTake(out string line, waitMs))
                {
                    Execute(line, output);
                }
                else
                {
                    PlayerLoop.RunFrame();
                }
            }
            output.Flush();
        }

        public static void Execute(string line, TextWriter output)
        {
            // Splitting at most once keeps the argument's own spaces; a blank line or one starting
            // with # does nothing.
            string[] parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts[0].StartsWith("#"))
            {
                return;
            }
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "click":
                    Click(arg, output);
                    break;
                case "drag":
                    Drag(arg, output);
                    break;
                case "type":
                    // The object comes first, then the text, which may contain spaces or be empty.
                    string[] typed = arg.Split(' ', 2);
                    GameObject field = Find(typed[0], output);
                    if (field != null && !PlayerLoop.TypeHandler(field, typed.Length > 1 ? typed[1] : ""))
                    {
                        output.WriteLine("type: " + typed[0] + " takes no text");
                    }
                    break;
                case "key":
                    // Key names match KeyCode names ignoring case, so "space" and "Space" both
                    // work.
                    if (Enum.TryParse(arg, true, out KeyCode key))
                    {
                        Input.QueueKey(key);
                    }
                    else
                    {
                        output.WriteLine("key: unknown key " + arg);
                    }
                    break;
                case "wait":
                    // Invariant culture makes "0.5" parse the same whatever the system locale.
                    if (float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
                    {
                        PlayerLoop.RunFor(seconds);
                    }
                    else
                    {
                        output.WriteLine("wait: not a number of seconds " + arg);
                    }
                    break;
                case "link":
                    Application.ActivateDeepLink(arg);
                    break;
                case "paste":
                    GUIUtility.systemCopyBuffer = arg;
                    break;
                case "focus":
                    PlayerLoop.SetFocus(arg != "off");
                    break;
                case "dump":
                    Dump(output);
                    break;
                // quit and unknown commands return before the settling frames; every other verb
                // gets them, even after reporting a parse error.
                case "quit":
                    Application.Quit();
                    return;
                default:
                    output.WriteLine("unknown command: " + parts[0]);
                    return;
            }
            PlayerLoop.RunFrames(FramesPerCommand);
        }

        private static void Click(string arg, TextWriter output)
        {
            // Two numbers mean a tap at that screen position; otherwise the argument is an object,
            // optionally followed by #part.
            if (TryPoint(arg.Split(' '), out Vector2 at))
            {
                Input.QueueTap(at);
                return;
            }
            // Only a '#' past position 0 splits off a part, so "a/b#x" gives object "a/b" and part
            // "x", while "#x" is looked up whole.
            int hash = arg.LastIndexOf('#');
            string part = hash > 0 ? arg.Substring(hash + 1) : null;
            GameObject target = Find(hash > 0 ? arg.Substring(0, hash) : arg, output);
            if (target != null && !PlayerLoop.ClickHandler(target, part))
            {
                output.WriteLine("click: nothing on " + arg + " takes a click");
            }
        }

        /// <summary>A long-press drag through the input module: button 0 goes down at the first place, stays there for
        /// DragHoldSeconds of game time, moves to the second place and comes up there. A place is an object (the centre
        /// of its rect) or "x y".</summary>
        private static void Drag(string arg, TextWriter output)
        {
            string[] words = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The first place takes two words only when they are two numbers: "10 20 Target"
            // splits after two words, "Source 10 20" after one.
            int split = TryPoint(words.Take(2).ToArray(), out _) ? 2 : 1;
            Vector2? from = Place(words.Take(split).ToArray(), output);
            Vector2? to = Place(words.Skip(split).ToArray(), output);
            if (from == null || to == null)
            {
                return;
            }
            // The order matters: press, hold past the long-press time, move the pointer, settle,
            // and only then release at the target.
            Input.QueuePress(from.Value);
            PlayerLoop.RunFor(DragHoldSeconds);
            Input.mousePosition = to.Value;
            PlayerLoop.RunFrames(FramesPerCommand);
            Input.QueueRelease(to.Value);
        }

        private static Vector2? Place(string[] words, TextWriter output)
        {
            if (TryPoint(words, out Vector2 at))
            {
                return at;
            }
            if (words.Length != 1)
            {
                output.WriteLine("drag: <from path or x y> <to path or x y>");
                return null;
            }
            GameObject target = Find(words[0], output);
            // UI objects use the centre of their world rect, others their transform position.
            return target == null ? null : target.transform is RectTransform rect ? rect.worldRect.center : (Vector2)target.transform.position;
        }

        /// <summary>A screen position given as two numbers, "x y".</summary>
        private static bool TryPoint(string[] words, out Vector2 point)
        {
            point = default;
            if (words.Length != 2 || !float.TryParse(words[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
            {
                return false;
            }
            point = new Vector2(x, y);
            return true;
        }

        /// <summary>An active object by path from a root ("Root/Child") or, failing that, by name anywhere.</summary>
        public static GameObject Find(string nameOrPath, TextWriter output = null)
        {
            // Paths are tried over the whole walk before bare names, so an exact path wins over an
            // earlier object of the same name; each search walks the hierarchy anew.
            GameObject found = (Walk().FirstOrDefault(t => PathOf(t) == nameOrPath)
                ?? Walk().FirstOrDefault(t => t.name == nameOrPath))?.gameObject;
            if (found == null)
            {
                output?.WriteLine("no active object " + nameOrPath);
            }
            return found;
        }

        /// <summary>The renderer's stand-in: every active object with its path, position and what its components
        /// describe, then the clipboard.</summary>
        public static void Dump(TextWriter output)
        {
            foreach (Transform t in Walk())
            {
                string line = PathOf(t) + " " + t.position;
                foreach (Component c in t.gameObject.Components)
                {
                    string description = (c as IDescribable)?.Describe();
                    // A component is listed only if it describes itself with a non-empty text, and
                    // a disabled Behaviour is left out.
                    if (!string.IsNullOrEmpty(description) && (!(c is Behaviour b) || b.enabled))
                    {
                        line += " | " + description;
                    }
                }
                output.WriteLine(line);
            }
            output.WriteLine("clipboard: " + GUIUtility.systemCopyBuffer);
        }

        private static IEnumerable<Transform> Walk()
        {
            foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects())
            {
                foreach (Transform t in Walk(root.transform))
                {
                    yield return t;
                }
            }
        }

        private static IEnumerable<Transform> Walk(Transform t)
        {
            // An inactive object, or one whose Canvas is disabled, hides its whole subtree,
            // children included.
            if (!t.gameObject.activeInHierarchy || t.GetComponent<Canvas>() is Canvas canvas && !canvas.enabled)
            {
                yield break;
            }
            yield return t;
            foreach (Transform child in t)
            {
                foreach (Transform d in Walk(child))
                {
                    yield return d;
                }
            }
        }

        /// <summary>
        /// For example, "Child" under root "Root" gives "Root/Child".
        /// </summary>
        private static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;
    }
}
