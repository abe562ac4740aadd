/*
 * Runs a UI host session driven by standard input. A background thread queues input lines, and the
 * main thread either blocks on the queue or, with --live, steps frames while the queue is empty.
 * Execute splits each line with Token, runs global commands directly, or resolves an object path
 * through Host.Find and calls the matching Host action, then steps one frame so the effect
 * settles. Frame and nextFrame hold the shared pacing state, so frames requested by any command
 * keep one 60-per-second schedule. Errors inside a command are printed instead of ending the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Player
{
    /// <summary>
    /// Starts the host: builds the scene and runs the player loop at 60 frames a second. Frames run when a
    /// command asks for them (or, with --live, also while no command is waiting); typed commands on standard
    /// input act as the user (README "Start" lists them). The program's log goes to standard output.
    /// </summary>
    public static class Program
    {
        const double FrameSeconds = 1.0 / 60.0;
        static readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Clock time at which the next frame is due. It starts at 0, so the first Frame does not
        /// sleep.
        /// </summary>
        static double nextFrame;

        public static int Main(string[] args)
        {
            bool live = Array.IndexOf(args, "--live") >= 0;
            // CompleteAdding at the end of input lets the main loop tell a queue that is empty for
            // now from one that is finished.
            var lines = new BlockingCollection<string>();
            // The reader is a background thread, so a ReadLine that is still blocked does not keep
            // the process alive after quit.
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true };

            Scene.Build();
            // One frame runs after the scene is built and before any command is handled.
            Frame();
            reader.Start();

            while (true)
            {
                string line;
                if (live)
                {
                    // A zero timeout never blocks, so an empty queue becomes a frame instead of a
                    // wait.
                    if (!lines.TryTake(out line, 0))
                    {
                        // IsCompleted becomes true only when adding has completed and the queue is
                        // drained, so lines still queued at the end of input are still run.
                        if (lines.IsCompleted) break;
                        Frame();
                        continue;
                    }
                }
                else if (!lines.TryTake(out line, Timeout.Infinite)) break;

                // Trimming here lets Execute skip blank lines and indented # lines.
                if (!Execute(line.Trim())) break;
            }

            // Host.Reset runs whether the loop ended through quit or through the end of input.
            Host.Reset();
            return 0;
        }

        /// <summary>One frame, paced to 60 per second of real time.</summary>
        static void Frame()
        {
            double now = clock.Elapsed.TotalSeconds;
            // When the loop is behind schedule, nextFrame snaps to now instead of running catch-up
            // frames. For example, with nextFrame at 1.000 and now at 1.050, nextFrame becomes
            // 1.050, then 1.0667.
            if (nextFrame > now) Thread.Sleep(TimeSpan.FromSeconds(nextFrame - now));
            else nextFrame = now;
            nextFrame += FrameSeconds;
            Host.Step();
        }

        static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }

        /// <summary>Runs one command line; false ends the program.</summary>
        public static bool Execute(string line)
        {
            if (line.Length == 0 || line.StartsWith("#")) return true;
            string rest;
            // Only the command word is lowercased; arguments keep their case.
            string cmd = Token(line, out rest).ToLowerInvariant();
            try
            {
                switch (cmd)
                {
                    case "quit":
                    case "exit":
                        return false;
                    case "frames":
                        // Without an argument one frame runs; a zero or negative count runs none.
                        Frames(rest.Length > 0 ? int.Parse(rest, CultureInfo.InvariantCulture) : 1);
                        return true;
                    case "wait":
                        // Seconds become frames at the same 60 per second, so "wait 0.5" runs 30
                        // frames.
                        Frames((int)Math.Round(double.Parse(rest, CultureInfo.InvariantCulture) * 60.0));
                        return true;
                    case "key":
                        // Each key name is parsed ignoring case and gets its own frame, so "key A
                        // B" presses A and B in successive frames.
                        foreach (var name in rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            Host.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), name, true));
                            Frame();
                        }
                        return true;
                    case "mouse":
                    {
                        // A missing second coordinate throws IndexOutOfRangeException, which is
                        // reported as a bad command.
                        var xy = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        Host.SetMouse(new Vector3(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture), 0f));
                        Frame();
                        return true;
                    }
                    case "gui":
                        Host.ClickGUI(rest);
                        Frame();
                        return true;
                    case "labels":
                        // Prints the labels without stepping a frame.
                        foreach (var label in Host.GUILabels) Console.WriteLine("gui: " + label);
                        return true;
                }

                // The other commands name an object: "Name" or "Root/Child/..." (quote it when it holds spaces).
                string path = Token(rest, out rest);
                var go = Host.Find(path);
                if (go == null)
                {
                    Console.WriteLine("player: no object " + path);
                    return true;
                }

                bool ok = true;
                switch (cmd)
                {
                    case "click": ok = Host.Click(go); break;
                    case "type": ok = Host.Type(go, rest); break;
                    case "pick":
                        // A number counts as an index unless a dropdown option has exactly that
                        // text. "pick D 2" selects the option labelled "2" if there is one, and
                        // index 2 otherwise.
                        ok = int.TryParse(rest, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index) && !HasOption(go, rest)
                            ? Host.Pick(go, index) : Host.Pick(go, rest);
                        break;
                    // Any argument other than off, false or 0, including an empty one, turns the
                    // toggle on.
                    case "toggle": ok = Host.SetToggle(go, rest != "off" && rest != "false" && rest != "0"); break;
                    case "scroll": ok = Host.SetScrollbar(go, float.Parse(rest, CultureInfo.InvariantCulture)); break;
                    case "enter": Host.PointerEnter(go); break;
                    case "leave": Host.PointerExit(go); break;
                    case "select": Host.Select(go); break;
                    case "deselect": Host.Deselect(go); break;
                    // Returns before Frame, so it reads state without advancing time.
                    case "show": Console.WriteLine(Describe(go)); return true;
                    default:
                        Console.WriteLine("player: unknown command " + cmd);
                        return true;
                }
                // Actions with no result (enter, leave, select, deselect) leave ok true.
                if (!ok) Console.WriteLine("player: " + cmd + " " + path + " had no effect");
                Frame();
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is OverflowException)
            {
                // Parse failures land here, including ArgumentException from Enum.Parse on an
                // unknown key name.
                Console.WriteLine("player: bad command: " + line);
            }
            catch (Exception e)
            {
                // Listener exceptions raised by a UI call reach the caller (as in Unity they reach the event system's log).
                Console.WriteLine("player: " + cmd + " failed: " + e);
            }
            return true;
        }

        static bool HasOption(GameObject go, string text)
        {
            var dropdown = go.GetComponent<TMP_Dropdown>();
            return dropdown != null && dropdown.options.Exists(o => o.text == text);
        }

        /// <summary>First word (or "quoted words") of s; rest gets what follows, trimmed.</summary>
        static string Token(string s, out string rest)
        {
            s = s.TrimStart();
            int end;
            string token;
            if (s.StartsWith("\""))
            {
                end = s.IndexOf('"', 1);
                if (end < 0) end = s.Length;
                // For "\"A B\" x", end is 4, token is "A B", end moves to 5 and rest is "x".
                token = s.Substring(1, end - 1);
                // For an unclosed quote, end is s.Length and the token is everything after the
                // quote; Min keeps end within the string.
                end = Math.Min(end + 1, s.Length);
            }
            else
            {
                end = s.IndexOf(' ');
                if (end < 0) end = s.Length;
                token = s.Substring(0, end);
            }
            rest = s.Substring(end).Trim();
            return token;
        }

        static bool UnderAny<T>(Transform t) where T : Component
        {
            // Checks t itself first, then every ancestor.
            for (; t != null; t = t.parent) if (t.GetComponent<T>() != null) return true;
            return false;
        }

        /// <summary>Active state and the texts, values and states of the UI components on the object and below.</summary>
        static string Describe(GameObject go)
        {
            var sb = new StringBuilder();
            sb.Append(go.name).Append(go.activeInHierarchy ? " (active)" : " (inactive)");
            foreach (var t in go.GetComponentsInChildren<TMP_Text>(true))
                if (!UnderAny<TMP_InputField>(t.transform) && !UnderAny<TMP_Dropdown>(t.transform))
                    sb.Append("\n  text ").Append(t.name).Append(t.gameObject.activeInHierarchy ? "" : " (hidden)").Append(": ").Append(t.text);
            foreach (var f in go.GetComponentsInChildren<TMP_InputField>(true))
                sb.Append("\n  field ").Append(f.name).Append(": ").Append(f.text);
            foreach (var d in go.GetComponentsInChildren<TMP_Dropdown>(true))
            {
                sb.Append("\n  dropdown ").Append(d.name).Append(": ").Append(d.value);
                // The bounds check keeps an empty option list or an out-of-range value from
                // indexing past the options.
                if (d.value >= 0 && d.value < d.options.Count) sb.Append(" ").Append(d.options[d.value].text);
            }
            foreach (var t in go.GetComponentsInChildren<Toggle>(true))
                sb.Append("\n  toggle ").Append(t.name).Append(": ").Append(t.isOn ? "on" : "off");
            foreach (var b in go.GetComponentsInChildren<Button>(true))
                sb.Append("\n  button ").Append(b.name).Append(b.gameObject.activeInHierarchy && b.interactable ? "" : " (off)");
            return sb.ToString();
        }
    }
}
