using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.AbandonedFactoryHelper.Controller.Components
{
    /// <summary>
    /// One piece of a debris burst; the motion is FallingPiece's.
    /// </summary>
    public class FallingDebris : FallingPiece
    {
        public FallingDebris(Vector2 position, MTexture texture, Vector2 initialVelocity, float angularVelocity, float delay, bool isForeground)
            : base(position, texture, initialVelocity, angularVelocity, delay, isForeground)
        {
        }
    }
}
