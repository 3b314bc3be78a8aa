// Stand-in for Celeste's NPC: a character with a sprite, a light and a talker that walks or floats to a point.
using System;
using System.Collections;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public class NPC : Entity {
        public Sprite Sprite;
        public TalkComponent Talker;
        public VertexLight Light;
        public float Maxspeed = 80f;
        public string MoveAnim = "";
        public string IdleAnim = "";
        public bool MoveY = true;

        public NPC(Vector2 position) : base(position) {
            Depth = 1000;
        }

        public Level Level => Scene as Level;
        public Session Session => Level?.Session;

        // Speeds up by 160/s to Maxspeed; faces the way it goes, fades in over a second when asked.
        public IEnumerator MoveTo(Vector2 target, bool fadeIn = false, int? faceDirection = null, bool removeAtEnd = false) {
            if (removeAtEnd)
                Tag |= Tags.TransitionUpdate;
            if (Sprite != null && Math.Sign(target.X - X) != 0)
                Sprite.Scale.X = Math.Sign(target.X - X);
            float alpha = fadeIn ? 0f : 1f;
            if (Sprite != null && Sprite.Has(MoveAnim))
                Sprite.Play(MoveAnim);
            float speed = 0f;
            while ((MoveY && Position != target) || (!MoveY && X != target.X)) {
                speed = Calc.Approach(speed, Maxspeed, 160f * Engine.DeltaTime);
                if (MoveY)
                    Position = Calc.Approach(Position, target, speed * Engine.DeltaTime);
                else
                    X = Calc.Approach(X, target.X, speed * Engine.DeltaTime);
                if (Sprite != null)
                    Sprite.Color = Color.White * alpha;
                alpha = Calc.Approach(alpha, 1f, Engine.DeltaTime);
                yield return null;
            }
            if (Sprite != null && Sprite.Has(IdleAnim))
                Sprite.Play(IdleAnim);
            while (alpha < 1f) {
                if (Sprite != null)
                    Sprite.Color = Color.White * alpha;
                alpha = Calc.Approach(alpha, 1f, Engine.DeltaTime);
                yield return null;
            }
            if (Sprite != null)
                Sprite.Color = Color.White;
            if (faceDirection.HasValue && Sprite != null)
                Sprite.Scale.X = faceDirection.Value;
            if (removeAtEnd)
                Scene?.Remove(this);
            yield return null;
        }
    }
}
