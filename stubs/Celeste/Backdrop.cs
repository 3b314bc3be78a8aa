// Stand-in for Celeste's backdrops: Backdrop, Parallax and the BackdropRenderer lists (kept as state, nothing is drawn).
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public abstract class Backdrop {
        public HashSet<string> Tags = new HashSet<string>();
        public Vector2 Position;
        public Vector2 Scroll = Vector2.One;
        public float FadeAlphaMultiplier = 1f;

        public virtual void Update(Scene scene) { }
        public virtual void Render(Scene scene) { }
    }

    public class Parallax : Backdrop {
        public MTexture Texture;

        /// <summary>
        /// This stub draws nothing, unlike Celeste's Parallax, which draws its texture tiled and
        /// scrolled.
        /// </summary>
        public Parallax(MTexture texture) {
            Texture = texture;
        }
    }

    public class BackdropRenderer {
        public List<Backdrop> Backdrops = new List<Backdrop>();

        public IEnumerable<T> GetEach<T>(string tag) where T : Backdrop {
            foreach (Backdrop b in Backdrops)
                if (b is T t && b.Tags.Contains(tag))
                    yield return t;
        }

        public void Update(Scene scene) {
            foreach (Backdrop b in Backdrops.ToArray())
                b.Update(scene);
        }
    }
}
