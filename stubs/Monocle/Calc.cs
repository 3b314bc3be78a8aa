// Stand-in for Monocle's Calc (math, random and color helpers), Ease (easing curves) and SimpleCurve.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Monocle {
    public static class Calc {
        public static Random Random = new Random();
        public const float Circle = (float)(Math.PI * 2.0);

        public static float NextFloat(this Random random) => (float)random.NextDouble();
        public static float NextFloat(this Random random, float max) => random.NextFloat() * max;
        public static float NextAngle(this Random random) => random.NextFloat() * Circle;
        public static int Range(this Random random, int min, int max) => min + random.Next(max - min);
        public static float Range(this Random random, float min, float max) => min + random.NextFloat(max - min);
        public static bool Chance(this Random random, float chance) => random.NextFloat() < chance;
        public static T Choose<T>(this Random random, T a, T b) => random.Next(2) == 0 ? a : b;
        public static T Choose<T>(this Random random, params T[] choices) => choices[random.Next(choices.Length)];
        public static T Choose<T>(this Random random, List<T> choices) => choices[random.Next(choices.Count)];
        public static Vector2 ShakeVector(this Random random) => new Vector2(random.Next(-1, 2), random.Next(-1, 2));

        public static void Shuffle<T>(this List<T> list, Random random) {
            for (int i = list.Count - 1; i > 0; i--) {
                int j = random.Next(i + 1);
                T t = list[i];
                list[i] = list[j];
                list[j] = t;
            }
        }

        public static void Shuffle<T>(this List<T> list) => list.Shuffle(Random);

        // Numbers

        public static float Approach(float val, float target, float maxMove) =>
            val <= target ? Math.Min(val + maxMove, target) : Math.Max(val - maxMove, target);

        public static Vector2 Approach(this Vector2 val, Vector2 target, float maxMove) {
            if (maxMove == 0f || val == target)
                return val;
            Vector2 diff = target - val;
            if (diff.Length() < maxMove)
                return target;
            diff.Normalize();
            return val + diff * maxMove;
        }

        public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);
        public static float Max(params float[] values) {
            float max = values[0];
            foreach (float v in values) max = Math.Max(max, v);
            return max;
        }
        public static float Map(float val, float min, float max, float newMin = 0f, float newMax = 1f) => (val - min) / (max - min) * (newMax - newMin) + newMin;
        public static float ClampedMap(float val, float min, float max, float newMin = 0f, float newMax = 1f) =>
            MathHelper.Clamp((val - min) / (max - min), 0f, 1f) * (newMax - newMin) + newMin;

        // Vectors and angles

        public static float Angle(this Vector2 vector) => (float)Math.Atan2(vector.Y, vector.X);
        public static float Angle(Vector2 from, Vector2 to) => (float)Math.Atan2(to.Y - from.Y, to.X - from.X);
        public static Vector2 AngleToVector(float angleRadians, float length) =>
            new Vector2((float)Math.Cos(angleRadians) * length, (float)Math.Sin(angleRadians) * length);
        public static Vector2 SafeNormalize(this Vector2 vec) => SafeNormalize(vec, Vector2.Zero);
        public static Vector2 SafeNormalize(this Vector2 vec, Vector2 ifZero) => SafeNormalize(vec, ifZero, 1f);
        public static Vector2 SafeNormalize(this Vector2 vec, Vector2 ifZero, float length) {
            if (vec == Vector2.Zero)
                return ifZero * length;
            vec.Normalize();
            return vec * length;
        }
        public static Vector2 Floor(this Vector2 val) => new Vector2((float)Math.Floor(val.X), (float)Math.Floor(val.Y));

        public static Vector2 ClosestTo(this List<Vector2> list, Vector2 to) {
            Vector2 best = list[0];
            float distSq = Vector2.DistanceSquared(list[0], to);
            for (int i = 1; i < list.Count; i++) {
                float d = Vector2.DistanceSquared(list[i], to);
                if (d < distSq) {
                    distSq = d;
                    best = list[i];
                }
            }
            return best;
        }

        // Colors

        public static Color HexToColor(string hex) {
            int start = hex.Length > 0 && hex[0] == '#' ? 1 : 0;
            if (hex.Length - start >= 6) {
                byte r = Convert.ToByte(hex.Substring(start, 2), 16);
                byte g = Convert.ToByte(hex.Substring(start + 2, 2), 16);
                byte b = Convert.ToByte(hex.Substring(start + 4, 2), 16);
                byte a = hex.Length - start >= 8 ? Convert.ToByte(hex.Substring(start + 6, 2), 16) : (byte)255;
                return new Color(r, g, b, a);
            }
            return Color.White;
        }
    }

    public static class Ease {
        public delegate float Easer(float t);
        public static readonly Easer SineIn = t => -(float)Math.Cos(MathHelper.PiOver2 * t) + 1f;
        public static readonly Easer SineOut = t => (float)Math.Sin(MathHelper.PiOver2 * t);
        public static readonly Easer SineInOut = t => -(float)Math.Cos(MathHelper.Pi * t) / 2f + 0.5f;
        public static readonly Easer CubeIn = t => t * t * t;
        public static readonly Easer CubeOut = Invert(CubeIn);
        public static readonly Easer CubeInOut = Follow(CubeIn, CubeOut);
        public static readonly Easer ExpoIn = t => (float)Math.Pow(2.0, 10.0 * (t - 1f));

        public static Easer Invert(Easer easer) => t => 1f - easer(1f - t);
        public static Easer Follow(Easer first, Easer second) => t => t <= 0.5f ? first(t * 2f) / 2f : second(t * 2f - 1f) / 2f + 0.5f;
    }

    public struct SimpleCurve {
        public Vector2 Begin, End, Control;

        public SimpleCurve(Vector2 begin, Vector2 end, Vector2 control) {
            Begin = begin;
            End = end;
            Control = control;
        }

        public Vector2 GetPoint(float percent) {
            float reverse = 1f - percent;
            return reverse * reverse * Begin + 2f * reverse * percent * Control + percent * percent * End;
        }
    }
}
