// Stand-in for Celeste's FancyText (dialog markup parsed into nodes) and ActiveFont (text measure; drawing does nothing).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework;

namespace Celeste {
    public static class ActiveFont {
        public const float CharWidth = 28f;
        public static float LineHeight => 64f;

        /// <summary>
        /// Width is a fixed CharWidth per character of the longest line, and height is a fixed
        /// LineHeight per line. The game's ActiveFont measures with the loaded font's glyph sizes,
        /// so sizes and word wraps here differ from the game's. For example, "ab\ncde" gives 84 by
        /// 128 (3 × 28 wide, 2 × 64 high).
        /// </summary>
        public static Vector2 Measure(string text) {
            if (string.IsNullOrEmpty(text))
                return Vector2.Zero;
            string[] lines = text.Split('\n');
            int longest = 0;
            foreach (string line in lines)
                longest = Math.Max(longest, line.Length);
            return new Vector2(longest * CharWidth, lines.Length * LineHeight);
        }

        /// <summary>
        /// Empty body: the game's ActiveFont draws the outlined text here.
        /// </summary>
        public static void DrawOutline(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color, float stroke, Color strokeColor) { }
    }

    public class FancyText {
        public abstract class Node { }

        public class Char : Node {
            public int Character;
            public float Fade;
        }

        public class NewLine : Node { }
        public class NewPage : Node { }

        public class Wait : Node {
            public float Duration;
        }

        public class Trigger : Node {
            public int Index;
            public bool Silent;
        }

        public class Text {
            public List<Node> Nodes = new List<Node>();

            public int Count => Nodes.Count;
            public Node this[int index] => Nodes[index];

            private readonly HashSet<int> shownPages = new HashSet<int>();

            // A caller that pages through the text asks for the page's end when it shows it: traced once a page.
            public int GetNextPageStart(int start) {
                // Tracing each page's text the first time it is asked for is extra; the game's
                // method only returns the index.
                int next = PageEnd(start);
                if (shownPages.Add(start))
                    Trace.Log("text page: " + GetText(start, next).Replace('\n', ' ').Trim());
                return next;
            }

            internal int PageEnd(int start) {
                for (int i = start; i < Nodes.Count; i++)
                    if (Nodes[i] is NewPage)
                        return i + 1;
                return Nodes.Count;
            }

            // The shown text of nodes [start, end): characters, new lines and pages as '\n'.
            public string GetText(int start = 0, int end = int.MaxValue) {
                StringBuilder sb = new StringBuilder();
                for (int i = start; i < Math.Min(end, Nodes.Count); i++) {
                    if (Nodes[i] is Char c)
                        sb.Append((char) c.Character);
                    else if (Nodes[i] is NewLine || Nodes[i] is NewPage)
                        sb.Append('\n');
                }
                return sb.ToString();
            }

            /// <summary>
            /// Empty body: the game's FancyText.Text draws its characters here.
            /// </summary>
            public void Draw(Vector2 position, Vector2 justify, Vector2 scale, float alpha, int start = 0, int end = int.MaxValue) { }
        }

        private static readonly Regex token = new Regex(@"(\{[^}]*\}|\[[^\]]*\])");
        private static readonly Regex portrait = new Regex(@"^\[\s*(\w+)\s+(left|right)\b\s*([^\]]*)\]$", RegexOptions.IgnoreCase);

        private Text group = new Text();
        private int maxLineWidth, linesPerPage;
        private float startFade;
        private float lineWidth;
        private int pageLines, charsOnPage;

        /// <summary>
        /// defaultColor is ignored, and characters carry no color or scale, whereas the game's
        /// parser stores these on each character.
        /// </summary>
        public static Text Parse(string text, int maxLineWidth, int linesPerPage = -1, float startFade = 1f, Color? defaultColor = null) {
            FancyText parser = new FancyText {
                maxLineWidth = maxLineWidth,
                linesPerPage = linesPerPage < 0 ? int.MaxValue : linesPerPage,
                startFade = startFade
            };
            return parser.Run(text ?? "");
        }

        private Text Run(string text) {
            foreach (string part in token.Split(text)) {
                if (part.Length == 0)
                    continue;
                if (part[0] == '{' && part.EndsWith("}"))
                    Command(part.Substring(1, part.Length - 2).Trim());
                else if (part[0] == '[' && portrait.IsMatch(part))
                    AddNewPage();
                else
                    AddWords(part);
            }
            while (group.Nodes.Count > 0 && group.Nodes[group.Nodes.Count - 1] is NewPage)
                group.Nodes.RemoveAt(group.Nodes.Count - 1);
            return group;
        }

        private void Command(string cmd) {
            string[] args = cmd.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string name = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            // Only n, break, trigger, silent_trigger and bare numbers (as waits) are understood.
            // Other commands, such as color or speed changes, are dropped, whereas the game's
            // parser acts on them.
            if (name == "n")
                AddNewLine();
            else if (name == "break")
                AddNewPage();
            else if ((name == "trigger" || name == "silent_trigger") && args.Length > 1 && int.TryParse(args[1], out int n))
                group.Nodes.Add(new Trigger { Index = n, Silent = name == "silent_trigger" });
            else if (float.TryParse(name, NumberStyles.Float, CultureInfo.InvariantCulture, out float wait))
                group.Nodes.Add(new Wait { Duration = wait });
        }

        // A page break only counts once the page holds text, so pages are never empty.
        private void AddNewPage() {
            if (charsOnPage == 0)
                return;
            group.Nodes.Add(new NewPage());
            charsOnPage = 0;
            pageLines = 0;
            lineWidth = 0;
        }

        private void AddNewLine() {
            if (pageLines + 1 >= linesPerPage) {
                AddNewPage();
                return;
            }
            group.Nodes.Add(new NewLine());
            pageLines++;
            lineWidth = 0;
        }

        // Words wrap at maxLineWidth: the space before a word that does not fit becomes a new line.
        private void AddWords(string text) {
            for (int i = 0; i < text.Length; i++) {
                char c = text[i];
                if (c == '\n') {
                    AddNewLine();
                    continue;
                }
                if (c == ' ' && lineWidth > 0) {
                    int end = text.IndexOfAny(new[] { ' ', '\n' }, i + 1);
                    int word = (end < 0 ? text.Length : end) - i - 1;
                    if (lineWidth + (word + 1) * ActiveFont.CharWidth > maxLineWidth) {
                        AddNewLine();
                        continue;
                    }
                }
                if (c == ' ' && lineWidth == 0)
                    continue;
                group.Nodes.Add(new Char { Character = c, Fade = startFade });
                charsOnPage++;
                lineWidth += ActiveFont.CharWidth;
            }
        }
    }
}
