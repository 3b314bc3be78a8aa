using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.AbandonedFactoryHelper.Controller.Components
{
    /// <summary>
    /// One gear of a gear burst; the motion is FallingPiece's.
    /// </summary>
    public class FallingGear : FallingPiece
    {
        public FallingGear(Vector2 position, MTexture texture, Vector2 initialVelocity, float angularVelocity, float delay, bool isForeground)
            : base(position, texture, initialVelocity, angularVelocity, delay, isForeground)
        {
        }
    }
}
