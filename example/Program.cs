// The start: the host's part of the player. It registers the three scenes, loads the home scene
// "开始", runs the stand-in engine's player loop at 60 frames a second and reads typed commands,
// one a line, from standard input.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Runs the player from the console: each command acts through EngineHost, then steps at least
    /// one frame so its effects have run before the next line is read.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed once at start and again for any unknown command word.
        /// </summary>
        private const string Help =
            "commands: load <scene> | click <object> | press <object> | type <object> <text> | enter <object>\n" +
            "          axis <axis name> <value> [frames] | key <KeyCode> [frames] | mouse <button> [frames]\n" +
            "          drag <object> <dx> <dy> | choose <object> <index> | frames <n> | show <object> | save <object> <file.png> | quit";

        public static void Main()
        {
            // Scenes are registered before the first load, because LoadScene looks scenes up by
            // name.
            Scenes.Register();
            EngineHost.LoadScene("开始");
            RunFrames(1);
            Console.WriteLine(Help);

            string line;
            // The loop ends on a quit request or at the end of input, when ReadLine returns null.
            while (!EngineHost.QuitRequested && (line = Console.ReadLine()) != null)
            {
                try
                {
                    Execute(line.Trim());
                }
                catch (Exception ex)
                {
                    // A failing command only prints its message after "? ". Examples are an
                    // unknown object name, a number that does not parse, or a missing word that
                    // makes an index run past the array. The loop then carries on.
                    Console.WriteLine("? " + ex.Message);
                }
            }
            EngineHost.Shutdown();
        }

        private static void Execute(string line)
        {
            // Blank lines and lines starting with # are skipped, so a script piped to standard
            // input can hold comments.
            if (line.Length == 0 || line.StartsWith("#")) return;
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // rest is everything after the command word, inner spaces included, so load, click,
            // press, enter and show accept names with spaces. For example, "click Main Camera"
            // finds "Main Camera".
            string rest = line.Substring(words[0].Length).Trim();

            switch (words[0])
            {
                case "load":
                    EngineHost.LoadScene(rest);
                    RunFrames(1);
                    break;
                case "click":
                    // The message is printed when Click returns null, but the frame is still
                    // stepped.
                    if (EngineHost.Click(Find(rest)) == null) Console.WriteLine("(nothing under the pointer)");
                    RunFrames(1);
                    break;
                case "press":
                    EngineHost.Press(Find(rest));
                    RunFrames(1);
                    break;
                case "type":
                    // For type, the object name is the single next word and the text is everything
                    // after it. For example, "type 名字 a b" types "a b" into 名字.
                    EngineHost.Type(Find(words[1]), rest.Substring(words[1].Length).Trim());
                    RunFrames(1);
                    break;
                case "enter":
                    EngineHost.Enter(Find(rest));
                    RunFrames(1);
                    break;
                case "axis":
                    HoldAxis(words);
                    break;
                case "key":
                    // The frame count defaults to 1, and the same count is both held and stepped,
                    // so the key stays down for exactly those frames.
                    int keyFrames = words.Length > 2 ? int.Parse(words[2]) : 1;
                    EngineHost.HoldKey(Enum.Parse<KeyCode>(words[1], true), keyFrames);
                    RunFrames(keyFrames);
                    break;
                case "mouse":
                    int mouseFrames = words.Length > 2 ? int.Parse(words[2]) : 1;
                    EngineHost.HoldMouseButton(int.Parse(words[1]), mouseFrames);
                    RunFrames(mouseFrames);
                    break;
                case "drag":
                    // drag, choose and save read the object name from words[1], so the name cannot
                    // contain spaces.
                    EngineHost.Drag(Find(words[1]), Number(words[2]), Number(words[3]));
                    RunFrames(1);
                    break;
                case "choose":
                    EngineHost.Choose(Find(words[1]), int.Parse(words[2]));
                    RunFrames(1);
                    break;
                case "frames":
                    RunFrames(int.Parse(words[1]));
                    break;
                case "show":
                    Show(Find(rest));
                    break;
                case "save":
                    Save(Find(words[1]), words[2]);
                    break;
                case "quit":
                    EngineHost.Shutdown();
                    break;
                default:
                    Console.WriteLine(Help);
                    break;
            }
        }

        /// <summary>
        /// The axis name may hold spaces; the one or two numbers at the end are the value and the
        /// frames.
        /// </summary>
        private static void HoldAxis(string[] words)
        {
            // Two trailing numbers are assumed only when there are more than three words and the
            // second-to-last parses as a number. "axis Mouse ScrollWheel 0.5 10" gives axis "Mouse
            // ScrollWheel", value 0.5 and 10 frames. "axis Mouse X 1" gives axis "Mouse X", value
            // 1 and 1 frame, because "X" does not parse.
            int numbers = words.Length > 3 && float.TryParse(words[^2], NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? 2 : 1;
            // Rejoining with single spaces collapses repeated spaces inside the axis name.
            string axis = string.Join(" ", words.Skip(1).Take(words.Length - 1 - numbers));
            int frames = numbers == 2 ? int.Parse(words[^1]) : 1;
            EngineHost.HoldAxis(axis, Number(words[words.Length - numbers]), frames);
            RunFrames(frames);
        }

        /// <summary>
        /// Invariant culture makes "0.5" parse the same way under any system locale.
        /// </summary>
        private static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

        private static void RunFrames(int frames)
        {
            // The loop stops early once a quit is requested. The 16 ms sleep after each step paces
            // the loop at about 60 frames a second.
            for (int i = 0; i < frames && !EngineHost.QuitRequested; i++)
            {
                EngineHost.Step();
                Thread.Sleep(16);
            }
        }

        /// <summary>
        /// Objects go by their GameObject names; an active one wins over an inactive namesake, and the
        /// newest of active namesakes wins (e.g. the latest of the chat bubbles a script creates).
        /// </summary>
        private static GameObject Find(string name)
        {
            // FindObjectsOfTypeAll also returns inactive objects, and names must match exactly.
            GameObject[] named = Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == name).ToArray();
            if (named.Length == 0) throw new ArgumentException("no object named " + name);
            // When no namesake is active, the first one in the returned order is used.
            return named.LastOrDefault(g => g.activeInHierarchy) ?? named[0];
        }

        private static void Show(GameObject target)
        {
            // The input field is checked first, so its own text is shown rather than its child
            // label's. The TMP label is checked next, then the legacy Text.
            string text = target.GetComponent<TMP_InputField>()?.text ?? target.GetComponent<TMP_Text>()?.text ?? target.GetComponent<Text>()?.text;
            Slider slider = target.GetComponent<Slider>();
            // UI objects report their anchored position and everything else its world position.
            // Invariant fixed-decimal formatting keeps the output the same under any locale.
            Vector3 position = target.transform is RectTransform rect ? rect.anchoredPosition3D : target.transform.position;
            Vector3 rotation = target.transform.eulerAngles;
            Console.WriteLine($"{target.name}: active={target.activeInHierarchy}" +
                (text != null ? $" text=\"{text}\"" : "") +
                (slider != null ? $" value={slider.value.ToString(CultureInfo.InvariantCulture)}" : "") +
                FormattableString.Invariant($" position=({position.x:F4}, {position.y:F4}, {position.z:F4}) rotation=({rotation.x:F2}, {rotation.y:F2}, {rotation.z:F2})"));
        }

        private static void Save(GameObject target, string file)
        {
            // A RawImage's texture is used, falling back to an Image's sprite texture. Anything
            // that is not a Texture2D, null included, throws.
            Texture shown = target.GetComponent<RawImage>()?.texture ?? target.GetComponent<Image>()?.sprite?.texture;
            if (!(shown is Texture2D texture)) throw new ArgumentException(target.name + " shows no texture");
            // The path is resolved against the current directory, which is why the full path is
            // printed.
            File.WriteAllBytes(file, texture.EncodeToPNG());
            Console.WriteLine("saved " + Path.GetFullPath(file));
        }
    }
}
