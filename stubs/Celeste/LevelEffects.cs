// Stand-in for the Level's effect renderers: lighting alpha, displacement bursts, glitch, distort and the heart formation backdrop (values only).
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public class LightingRenderer {
        public float Alpha = 0.1f;
    }

    public class FormationBackdrop {
        public bool Display;
        public float Alpha = 1f;
    }

    public static class Glitch {
        public static float Value;
    }

    public static class Distort {
        public static float Anxiety;
        public static Vector2 AnxietyOrigin = new Vector2(0.5f, 0.5f);
    }

    public class DisplacementRenderer {
        public class Burst {
            public Vector2 Position;
            public float Duration, Percent, RadiusFrom, RadiusTo, Alpha;
        }

        public readonly List<Burst> Bursts = new List<Burst>();

        /// <summary>
        /// The two easers are ignored in this stub, so alpha and radius get no easing; the game
        /// uses them to shape how a burst fades and grows.
        /// </summary>
        public Burst AddBurst(Vector2 position, float duration, float radiusFrom, float radiusTo, float alpha = 1f, Ease.Easer alphaEaser = null, Ease.Easer radiusEaser = null) {
            Burst b = new Burst { Position = position, Duration = duration, RadiusFrom = radiusFrom, RadiusTo = radiusTo, Alpha = alpha };
            Bursts.Add(b);
            return b;
        }

        public void Update() {
            foreach (Burst b in Bursts)
                b.Percent += Engine.DeltaTime / Math.Max(b.Duration, 0.0001f);
            Bursts.RemoveAll(b => b.Percent >= 1f);
        }
    }
}
