/*
 * Builds and plays a scrolling credits screen on the HUD. The constructor reads dialog entries
 * prefix+firstIndex through prefix+lastIndex, strips layout markers, lays each group out as rows
 * at growing Y, and puts a postcard below the last one. From that total height it derives the
 * scroll target, constant speed and easing time. Update scrolls at constant speed, eases to the
 * target, holds five seconds, fades over 1.5 seconds, then sets Finished. Render offsets every row
 * and the postcard by the scroll and skips what is off screen.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities {
    public class CreditsScroll : Entity {
        public bool Finished { get; private set; }

        private readonly float postcardY;
        private readonly float scrollTarget;
        private readonly float scrollSpeed;
        private readonly float easeStart;
        private readonly float easeDuration;

        private float scroll;
        private float easeTimer;
        private float holdTimer;

        private readonly List<Row> rows = new List<Row>();
        private readonly MTexture postcard = GFX.Gui["credits/LANTEVO/factory/postcard"];

        private float alpha = 1f;

        public CreditsScroll(string dialogPrefix, int firstIndex, int lastIndex) {
            Tag = Tags.HUD;

            List<Group> groups = new List<Group>();
            for (int i = firstIndex; i <= lastIndex; i++) {
                string raw = Dialog.Get(dialogPrefix + i);
                // Markers are removed from the text; only the final entry is marked Closing.
                groups.Add(new Group {
                    Split = TakeMarker(ref raw, "{2col}"),
                    Pair = TakeMarker(ref raw, "{pair}"),
                    Raw = raw,
                    Closing = i == lastIndex
                });
            }

            float y = 0f;
            for (int i = 0; i < groups.Count; i++) {
                // A Pair group sits beside the next group, at X 500 and 1420 in 860-wide slots; Y
                // advances by the taller side plus 110, and i++ skips the partner.
                if (groups[i].Pair) {
                    float left = EmitGroup(groups[i], 500f, y, 860f);
                    float right = EmitGroup(groups[i + 1], 1420f, y, 860f);
                    y += Math.Max(left, right) + 110f;
                    i++;
                } else {
                    // The closing group gets 80 extra units of space above it.
                    float leading = groups[i].Closing ? 80f : 0f;
                    y += leading + EmitGroup(groups[i], 960f, y + leading, 1920f) + 110f;
                }
            }

            // The postcard ends the credits
            postcardY = y + postcard.Height / 2f;

            // A row draws at 1080 + Y - scroll, so at this target the postcard center sits at
            // screen Y 540.
            scrollTarget = postcardY + 540f;
            easeStart = scrollTarget - 300f;
            // Worked example: a scrollTarget of 4828.7611 gives a speed of 100 per second and an
            // easing time of about 4.71 seconds.
            scrollSpeed = (scrollTarget + 171.2389f) / 50f;
            easeDuration = 471.23892f / scrollSpeed;
        }

        private float EmitGroup(Group group, float centerX, float startY, float slotWidth) {
            // Split groups put body lines in two columns offset 12% of the slot each side; a 1920
            // slot gives an offset of 230.4 and columns up to 460.8 wide.
            float offset = group.Split ? slotWidth * 0.12f : 0f;
            float sideWidth = group.Split ? offset * 2f : slotWidth;

            string[] lines = GetLines(group.Raw, 1920f);

            float y = startY;
            // The first line is the heading, at scale up to 0.9 and gold unless the group is
            // closing.
            rows.Add(new Row { Text = lines[0], X = centerX, Y = y, Scale = Fit(lines[0], 0.9f, slotWidth), Color = group.Closing ? Color.White : Calc.HexToColor("f0c674") });
            y += ActiveFont.LineHeight * 0.9f + 20f;

            int bodyCount = lines.Length - 1;
            // An odd count gives the left column the extra line: 5 body lines split 3 left, 2
            // right.
            int leftCount = group.Split ? (bodyCount + 1) / 2 : bodyCount;
            for (int i = 0; i < bodyCount; i++) {
                bool left = i < leftCount;
                rows.Add(new Row { Text = lines[i + 1], X = centerX + (left ? -offset : offset), Y = y + (left ? i : i - leftCount) * ActiveFont.LineHeight * 0.7f, Scale = Fit(lines[i + 1], 0.7f, sideWidth), Color = Color.White });
            }

            // Returns the height used, heading plus the left column, which is never shorter than
            // the right.
            return y + leftCount * ActiveFont.LineHeight * 0.7f - startY;
        }

        // A line wider than its slot is scaled down to fit rather than clipped
        private static float Fit(string text, float scale, float width) {
            // Example: a line measuring 1500 in an 860 slot gets scale 0.573 instead of 0.7.
            return Math.Min(scale, width / ActiveFont.Measure(text).X);
        }

        /// <summary>
        /// Reports whether the marker occurs and removes every occurrence.
        /// </summary>
        private static bool TakeMarker(ref string text, string marker) {
            bool found = text.Contains(marker);
            text = text.Replace(marker, string.Empty);
            return found;
        }

        private static string[] GetLines(string raw, float wrapWidth) {
            // FancyText wraps at 1920; only character nodes are kept, and new-line or new-page
            // nodes close the current line.
            FancyText.Text text = FancyText.Parse(raw, (int) wrapWidth, 100, 0f);
            List<string> lines = new List<string>();
            StringBuilder line = new StringBuilder();

            foreach (FancyText.Node node in text.Nodes) {
                if (node is FancyText.Char c) {
                    line.Append((char) c.Character);
                } else if (node is FancyText.NewLine || node is FancyText.NewPage) {
                    AddLine(lines, line);
                }
            }
            AddLine(lines, line);

            return lines.ToArray();
        }

        private static void AddLine(List<string> lines, StringBuilder line) {
            string text = line.ToString().Trim();
            // Blank lines are dropped, so layout counts only lines with text.
            if (text.Length > 0) lines.Add(text);
            line.Clear();
        }

        public override void Update() {
            base.Update();

            if (scroll < easeStart) {
                // Scrolls at a constant pace until the easing starts
                scroll = Calc.Approach(scroll, easeStart, scrollSpeed * Engine.DeltaTime);
            } else if (easeTimer < easeDuration) {
                // Eases out over the distance remaining, starting at the same speed
                easeTimer = Calc.Approach(easeTimer, easeDuration, Engine.DeltaTime);
                // Reaches scrollTarget exactly when easeTimer reaches easeDuration.
                scroll = MathHelper.Lerp(easeStart, scrollTarget, Ease.SineOut(easeTimer / easeDuration));
            } else if (holdTimer < 5f) {
                // Holds on the postcard before fading out
                holdTimer += Engine.DeltaTime;
            } else if (alpha > 0f) {
                // Falls from 1 to 0 over 1.5 seconds.
                alpha = Calc.Approach(alpha, 0f, Engine.DeltaTime / 1.5f);
            } else {
                Finished = true;
            }
        }

        public override void Render() {
            foreach (Row row in rows) {
                // At scroll 0, a row with Y 0 sits at the screen's bottom edge, so the credits
                // rise into view from below.
                float y = 1080f + row.Y - scroll;

                // Culls rows more than one line height beyond the top or bottom of the screen.
                if (y < -ActiveFont.LineHeight || y > 1080f + ActiveFont.LineHeight) continue;

                // The outline's alpha passes through CubeIn, so it fades faster than the text.
                ActiveFont.DrawOutline(
                    row.Text,
                    new Vector2(row.X, y),
                    new Vector2(0.5f, 0.5f),
                    Vector2.One * row.Scale,
                    row.Color * alpha,
                    2f,
                    Color.Black * Ease.CubeIn(alpha)
                );
            }

            float postcardScreenY = 1080f + postcardY - scroll;
            if (postcardScreenY > -postcard.Height && postcardScreenY < 1080f + postcard.Height) {
                postcard.DrawJustified(new Vector2(960f, postcardScreenY), new Vector2(0.5f, 0.5f), Color.White * alpha);
            }
        }

        private struct Group {
            public string Raw;
            public bool Split;
            public bool Pair;
            public bool Closing;
        }

        /// <summary>
        /// Positions are in layout space; Render converts Y to screen space with the scroll.
        /// </summary>
        private struct Row {
            public string Text;
            public float X;
            public float Y;
            public float Scale;
            public Color Color;
        }
    }
}
