// Stand-in for Monocle's textures and drawing: VirtualTexture, MTexture, Atlas (PNG files under the mod's Graphics/Atlases) and Draw; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle {
    // A texture's source: a PNG file (size read from its header) or a blank placeholder. No GPU texture exists.
    public class VirtualTexture {
        public string Path;
        public int Width, Height;
        public object Metadata;
        /// <summary>
        /// Everest's Texture_Safe returns the loaded GPU texture; this stub always throws
        /// NotSupportedException, so any code reaching it fails here.
        /// </summary>
        public Texture2D Texture_Safe => throw new NotSupportedException("no GPU texture in the stand-in: " + Path);

        public VirtualTexture(string path, int width, int height, object metadata) {
            Path = path;
            Width = width;
            Height = height;
            Metadata = metadata;
        }
    }

    public class MTexture {
        public VirtualTexture Texture;
        public Rectangle ClipRect;
        public string AtlasPath;
        public int Width, Height;

        public MTexture(VirtualTexture texture) {
            Texture = texture;
            ClipRect = new Rectangle(0, 0, texture.Width, texture.Height);
            Width = texture.Width;
            Height = texture.Height;
        }

        public MTexture(MTexture parent, int x, int y, int width, int height) {
            Texture = parent.Texture;
            AtlasPath = parent.AtlasPath;
            ClipRect = new Rectangle(parent.ClipRect.X + x, parent.ClipRect.Y + y, width, height);
            Width = width;
            Height = height;
        }
        /// <summary>
        /// applyTo is ignored and a new MTexture is always returned, whereas Monocle fills in and
        /// returns the applyTo texture when one is given.
        /// </summary>
        public MTexture GetSubtexture(int x, int y, int width, int height, MTexture applyTo = null) => new MTexture(this, x, y, width, height);

        public override string ToString() => AtlasPath ?? Texture?.Path ?? "MTexture";
        /// <summary>
        /// These draw calls do nothing in the stub; Monocle's MTexture draws through
        /// Draw.SpriteBatch.
        /// </summary>
        public void DrawCentered(Vector2 position, Color color) { }
        public void DrawCentered(Vector2 position, Color color, float scale, float rotation = 0f, SpriteEffects flip = SpriteEffects.None) { }
        public void DrawCentered(Vector2 position, Color color, Vector2 scale, float rotation = 0f, SpriteEffects flip = SpriteEffects.None) { }
        public void DrawJustified(Vector2 position, Vector2 justify, Color color) { }
    }

    // An atlas is the folder <Everest.ModRoot>/Graphics/Atlases/<Name>/; a texture's path is its file path there
    // without ".png". A missing path reads as a blank 8x8 placeholder.
    public class Atlas {
        public string Name;
        private readonly Dictionary<string, MTexture> textures = new Dictionary<string, MTexture>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, MTexture> placeholders = new Dictionary<string, MTexture>(StringComparer.OrdinalIgnoreCase);
        private string loadedFrom;

        public Atlas(string name) {
            Name = name;
        }

        public string Folder => global::Celeste.Mod.Everest.ModRoot == null ? null : System.IO.Path.Combine(global::Celeste.Mod.Everest.ModRoot, "Graphics", "Atlases", Name);

        public Dictionary<string, MTexture> Textures {
            get {
                Load();
                return textures;
            }
        }

        private static string Key(string path) => path.Replace('\\', '/').Trim('/');

        // Reads the folder again when the mod root changed (or when asked to).
        public void Load(bool force = false) {
            string folder = Folder;
            if (!force && folder == loadedFrom)
                return;
            loadedFrom = folder;
            textures.Clear();
            if (folder == null || !Directory.Exists(folder))
                return;
            foreach (string file in Directory.EnumerateFiles(folder, "*.png", SearchOption.AllDirectories)) {
                string rel = Key(System.IO.Path.GetRelativePath(folder, file));
                rel = rel.Substring(0, rel.Length - 4);
                ReadPngSize(file, out int w, out int h);
                textures[rel] = new MTexture(new VirtualTexture(file, w, h, file)) { AtlasPath = rel };
            }
        }

        private static void ReadPngSize(string file, out int width, out int height) {
            width = height = 8;
            try {
                using FileStream s = File.OpenRead(file);
                byte[] b = new byte[24];
                if (s.Read(b, 0, 24) == 24 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G') {
                    width = (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19];
                    height = (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23];
                }
            } catch (IOException) { }
        }

        public bool Has(string path) => Textures.ContainsKey(Key(path));

        public MTexture this[string path] {
            get {
                string key = Key(path);
                if (Textures.TryGetValue(key, out MTexture texture))
                    return texture;
                if (!placeholders.TryGetValue(key, out texture))
                    placeholders[key] = texture = new MTexture(new VirtualTexture(null, 8, 8, "placeholder")) { AtlasPath = key };
                return texture;
            }
            set => Textures[Key(path)] = value;
        }

        // Textures named <key><number>, in number order (e.g. "idle00", "idle01").
        public List<MTexture> GetAtlasSubtextures(string key) {
            key = Key(key);
            Regex pattern = new Regex("^" + Regex.Escape(key) + "(\\d+)$", RegexOptions.IgnoreCase);
            List<KeyValuePair<int, MTexture>> found = new List<KeyValuePair<int, MTexture>>();
            foreach (KeyValuePair<string, MTexture> pair in Textures) {
                Match m = pattern.Match(pair.Key);
                if (m.Success)
                    found.Add(new KeyValuePair<int, MTexture>(int.Parse(m.Groups[1].Value), pair.Value));
            }
            // Monocle stops at the first missing number; this stub collects every numbered
            // texture, so after a gap (idle00, idle02) list positions no longer equal frame
            // numbers.
            found.Sort((a, b) => a.Key != b.Key ? a.Key.CompareTo(b.Key) : string.CompareOrdinal(a.Value.AtlasPath, b.Value.AtlasPath));
            return found.ConvertAll(p => p.Value);
        }
    }

    public static class Draw {
        public static SpriteBatch SpriteBatch;
        public static MTexture Pixel = new MTexture(new VirtualTexture(null, 1, 1, "pixel")) { AtlasPath = "util/pixel" };
        /// <summary>
        /// Rect and Circle draw nothing here, unlike Monocle.
        /// </summary>
        public static void Rect(float x, float y, float width, float height, Color color) { }
        public static void Circle(Vector2 position, float radius, Color color, int resolution) { }
    }
}
