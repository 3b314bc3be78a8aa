using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    /// <summary>
    /// The car the player arrives in during CS_DriveIntro. It is only scenery: the cutscene moves
    /// it and hides the player inside it, so it has no collider. The engine runs from the moment
    /// it is added until StopEngine.
    /// </summary>
    public class DummyIntroCar : Entity
    {
        private const string EngineSfx = "event:/BZFR/SFX/carEngineLoop";

        private Image body;
        private Image wheels;
        private SoundSource engineSfx;
        private bool engineRunning;

        /// <summary>
        /// <paramref name="position"/> is where the hidden player sits, so both images stand on it
        /// with their bottom centre.
        /// </summary>
        public DummyIntroCar(Vector2 position)
            : base(position)
        {
            // Behind the player, so she shows in front of the car once she gets out.
            Depth = 1;
            Add(wheels = new Image(GFX.Game["scenery/car/wheels"]));
            wheels.JustifyOrigin(0.5f, 1f);
            Add(body = new Image(GFX.Game["scenery/car/body"]));
            body.JustifyOrigin(0.5f, 1f);
            Add(engineSfx = new SoundSource());
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            engineSfx.Play(EngineSfx);
            engineRunning = true;
        }

        public override void Update()
        {
            base.Update();
            // The running engine shakes the body by a pixel; it rests once the engine is off.
            if (engineRunning && Scene.OnInterval(0.1f))
            {
                body.Position.Y = body.Position.Y == 0f ? -1f : 0f;
            }
        }

        /// <summary>
        /// Turns the engine off. CS_DriveIntro calls it when the car halts and again when the
        /// cutscene ends, so a second call does nothing.
        /// </summary>
        public void StopEngine()
        {
            if (!engineRunning)
            {
                return;
            }
            engineRunning = false;
            engineSfx.Stop();
            body.Position.Y = 0f;
        }
    }
}
