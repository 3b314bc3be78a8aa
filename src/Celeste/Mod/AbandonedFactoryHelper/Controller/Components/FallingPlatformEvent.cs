using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.AbandonedFactoryHelper.Controller.Components
{
    /// <summary>
    /// A platform shown still until Activate, then dropped straight down out of the room.
    /// </summary>
    public class FallingPlatformEvent : FallingPiece
    {
        public FallingPlatformEvent(Vector2 position, MTexture texture, bool isForeground)
            : base(position, texture, isForeground)
        {
        }

        public void Activate()
        {
            // A second activation would restart the fall from rest.
            if (!Falling)
            {
                Fall(Vector2.Zero, 0f);
            }
        }
    }
}
