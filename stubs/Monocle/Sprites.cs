// Stand-in for Monocle's GraphicsComponent, Image, Sprite (animations with delays and gotos) and SpriteBank (sprite XML files).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle {
    public abstract class GraphicsComponent : Component {
        public Vector2 Position;
        public Vector2 Origin;
        public Vector2 Scale = Vector2.One;
        public float Rotation;
        public Color Color = Color.White;
        public SpriteEffects Effects;

        public GraphicsComponent(bool active) : base(active, true) { }
        public float Y { get => Position.Y; set => Position.Y = value; }

        public bool FlipX {
            get => (Effects & SpriteEffects.FlipHorizontally) != 0;
            set => Effects = value ? Effects | SpriteEffects.FlipHorizontally : Effects & ~SpriteEffects.FlipHorizontally;
        }

        public Vector2 RenderPosition {
            get => (Entity == null ? Vector2.Zero : Entity.Position) + Position;
            set => Position = value - (Entity == null ? Vector2.Zero : Entity.Position);
        }
    }

    public class Image : GraphicsComponent {
        public MTexture Texture;

        public Image(MTexture texture) : base(false) {
            Texture = texture;
        }

        public Image(MTexture texture, bool active) : base(active) {
            Texture = texture;
        }

        public virtual float Width => Texture?.Width ?? 0;
        public virtual float Height => Texture?.Height ?? 0;

        /// <summary>
        /// Draws nothing; Monocle's Image draws Texture at RenderPosition with Origin, Scale,
        /// Rotation, Color and Effects.
        /// </summary>
        public override void Render() { }

        public Image CenterOrigin() {
            Origin = new Vector2(Width / 2f, Height / 2f);
            return this;
        }

        public Image JustifyOrigin(Vector2 at) {
            Origin = new Vector2(Width * at.X, Height * at.Y);
            return this;
        }

        public Image JustifyOrigin(float x, float y) => JustifyOrigin(new Vector2(x, y));

        public Image SetColor(Color color) {
            Color = color;
            return this;
        }
    }

    public class Sprite : Image {
        public class Animation {
            public float Delay;
            public MTexture[] Frames;
            public string Goto;
        }

        public float Rate = 1f;
        public Vector2? Justify;
        public Action<string> OnFrameChange, OnLastFrame;
        public bool Animating { get; private set; }
        public string CurrentAnimationID { get; private set; } = "";
        public int CurrentAnimationFrame { get; private set; }
        public string Path;
        private Atlas atlas;
        private readonly Dictionary<string, Animation> animations = new Dictionary<string, Animation>(StringComparer.OrdinalIgnoreCase);
        private Animation currentAnimation;
        private float animationTimer;
        private int width, height;

        public Sprite(Atlas atlas, string path) : base(null, true) {
            this.atlas = atlas;
            Path = path ?? "";
        }

        public override float Width => width;
        public override float Height => height;
        public bool Has(string id) => id != null && animations.ContainsKey(id);

        public override void Update() {
            if (!Animating)
                return;
            animationTimer += Engine.DeltaTime * Rate;
            if (Math.Abs(animationTimer) < currentAnimation.Delay)
                return;
            CurrentAnimationFrame += Math.Sign(animationTimer);
            animationTimer -= Math.Sign(animationTimer) * currentAnimation.Delay;
            if (CurrentAnimationFrame < 0 || CurrentAnimationFrame >= currentAnimation.Frames.Length) {
                string was = CurrentAnimationID;
                OnLastFrame?.Invoke(CurrentAnimationID);
                if (was != CurrentAnimationID)
                    return;
                // Goto is a single animation ID here; in Monocle it is a weighted chooser, so a
                // goto listing several IDs picks one at random there but fails the lookup here.
                string next = currentAnimation.Goto;
                if (next != null) {
                    CurrentAnimationID = next;
                    currentAnimation = GetAnimation(CurrentAnimationID);
                    CurrentAnimationFrame = CurrentAnimationFrame < 0 ? currentAnimation.Frames.Length - 1 : 0;
                    SetFrame(currentAnimation.Frames[CurrentAnimationFrame]);
                } else {
                    CurrentAnimationFrame = CurrentAnimationFrame < 0 ? 0 : currentAnimation.Frames.Length - 1;
                    Animating = false;
                    animationTimer = 0f;
                }
            } else {
                SetFrame(currentAnimation.Frames[CurrentAnimationFrame]);
            }
        }

        private void SetFrame(MTexture texture) {
            if (texture == Texture)
                return;
            Texture = texture;
            if (width == 0)
                width = texture.Width;
            if (height == 0)
                height = texture.Height;
            if (Justify.HasValue)
                Origin = new Vector2(texture.Width * Justify.Value.X, texture.Height * Justify.Value.Y);
            OnFrameChange?.Invoke(CurrentAnimationID);
        }

        private Animation GetAnimation(string id) {
            if (id == null || !animations.TryGetValue(id, out Animation anim))
                throw new Exception("No Animation defined for ID: " + (id ?? "null"));
            return anim;
        }

        /// <summary>
        /// randomizeFrame is ignored, so playback always starts at frame 0 with a zeroed timer,
        /// while Monocle starts at a random frame and timer when it is true.
        /// </summary>
        public void Play(string id, bool restart = false, bool randomizeFrame = false) {
            if (CurrentAnimationID == id && !restart)
                return;
            Animation anim = GetAnimation(id);
            CurrentAnimationID = id;
            currentAnimation = anim;
            Animating = anim.Delay > 0f;
            animationTimer = 0f;
            CurrentAnimationFrame = 0;
            SetFrame(anim.Frames[0]);
        }

        // Frames are indexes into the textures named <Path><path><number>; a missing texture becomes a placeholder.
        private MTexture[] GetFrames(string path, int[] frames) {
            List<MTexture> found = atlas == null ? new List<MTexture>() : atlas.GetAtlasSubtextures(Path + path);
            if (frames == null || frames.Length == 0) {
                if (found.Count > 0)
                    return found.ToArray();
                return new[] { Placeholder(path, 0) };
            }
            MTexture[] result = new MTexture[frames.Length];
            // frames[i] is a position in the sorted list, while Monocle looks up the texture whose
            // name ends in that number; the two agree only when numbering starts at 0 with no
            // gaps.
            for (int i = 0; i < frames.Length; i++)
                result[i] = frames[i] >= 0 && frames[i] < found.Count ? found[frames[i]] : Placeholder(path, frames[i]);
            return result;
        }

        private MTexture Placeholder(string path, int index) {
            string key = Path + path + index.ToString("00");
            return atlas != null ? atlas[key] : new MTexture(new VirtualTexture(null, 8, 8, "placeholder")) { AtlasPath = key };
        }

        public void Add(string id, string path, float delay = 0.1f, params int[] frames) =>
            animations[id] = new Animation { Delay = delay, Frames = GetFrames(path, frames) };

        public void Add(string id, string path, float delay, string into, params int[] frames) {
            Add(id, path, delay, frames);
            animations[id].Goto = string.IsNullOrEmpty(into) ? null : into;
        }

        public void AddLoop(string id, string path, float delay = 0.1f, params int[] frames) => Add(id, path, delay, id, frames);
    }

    // One sprite's XML element in a sprite bank.
    public class SpriteData {
        public XmlElement Xml;
    }

    public class SpriteBank {
        public Atlas Atlas;
        public Dictionary<string, SpriteData> SpriteData = new Dictionary<string, SpriteData>(StringComparer.OrdinalIgnoreCase);

        // xmlPath is absolute, or relative to Everest.ModRoot (as the mod's own files are).
        public SpriteBank(Atlas atlas, string xmlPath) {
            Atlas = atlas;
            string file = System.IO.Path.IsPathRooted(xmlPath) || global::Celeste.Mod.Everest.ModRoot == null
                ? xmlPath
                : System.IO.Path.Combine(global::Celeste.Mod.Everest.ModRoot, xmlPath);
            XmlDocument xml = new XmlDocument();
            xml.Load(file);
            foreach (XmlNode node in xml["Sprites"].ChildNodes)
                if (node is XmlElement e)
                    SpriteData[e.Name] = new SpriteData { Xml = e };
        }

        public bool Has(string id) => SpriteData.ContainsKey(id);

        public Sprite Create(string id) {
            if (!SpriteData.TryGetValue(id, out SpriteData data))
                throw new Exception("Missing animation name in SpriteData: '" + id + "'!");
            Sprite sprite = new Sprite(Atlas, data.Xml.GetAttribute("path"));
            Apply(sprite, data.Xml);
            return sprite;
        }

        private void Apply(Sprite sprite, XmlElement xml) {
            // Only Anim and Loop children, a Justify child and the start attribute are read;
            // Monocle's sprite data also handles elements such as Center and Origin.
            foreach (XmlNode node in xml.ChildNodes) {
                if (!(node is XmlElement e))
                    continue;
                string id = e.GetAttribute("id");
                string path = e.GetAttribute("path");
                float delay = Float(e, "delay", 0f);
                int[] frames = ReadFrames(e.GetAttribute("frames"));
                if (e.Name == "Anim")
                    sprite.Add(id, path, delay, e.GetAttribute("goto"), frames);
                else if (e.Name == "Loop")
                    sprite.AddLoop(id, path, delay, frames);
            }
            XmlElement justify = xml["Justify"];
            if (justify != null)
                sprite.Justify = new Vector2(Float(justify, "x", 0f), Float(justify, "y", 0f));
            string startAnim = xml.GetAttribute("start");
            if (startAnim != "")
                sprite.Play(startAnim);
            if (sprite.Justify.HasValue && sprite.Texture != null)
                sprite.JustifyOrigin(sprite.Justify.Value);
        }

        private static float Float(XmlElement e, string name, float defaultValue) =>
            e.HasAttribute(name) ? float.Parse(e.GetAttribute(name), CultureInfo.InvariantCulture) : defaultValue;

        // "0-3,5": ascending ranges and single frames.
        private static int[] ReadFrames(string text) {
            List<int> frames = new List<int>();
            if (string.IsNullOrWhiteSpace(text))
                return frames.ToArray();
            foreach (string raw in text.Split(',')) {
                string part = raw.Trim();
                if (part == "")
                    continue;
                if (part.Contains("-")) {
                    string[] ab = part.Split('-');
                    int a = int.Parse(ab[0], CultureInfo.InvariantCulture), b = int.Parse(ab[1], CultureInfo.InvariantCulture);
                    for (int i = a; i <= b; i++) frames.Add(i);
                } else {
                    // Monocle's frame lists also accept repeats such as 2*3; here such text throws
                    // a FormatException from int.Parse.
                    frames.Add(int.Parse(part, CultureInfo.InvariantCulture));
                }
            }
            return frames.ToArray();
        }
    }
}
