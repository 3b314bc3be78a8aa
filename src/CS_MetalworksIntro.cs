/*
 * Holds the player while they walk slowly to a set X and look up, and ends once the first tracked
 * ConnectedMoveBlock reaches its Breaking state. The coroutine first waits for a tracked player,
 * then for a tracked block, then for a landing. OnEnd puts the player at endPos and removes the
 * block, whether the scene finished or was skipped.
 */
using Monocle;
using System.Collections;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities {
    public class CS_MetalworksIntro : CutsceneEntity {
        private Level level;

        private Player player;

        private ConnectedMoveBlock cmb;

        private Vector2 endPos;

        public CS_MetalworksIntro(Vector2 endPos) :
            base(true, false) {
            this.endPos = endPos;
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            level = SceneAs<Level>();
            player = scene.Tracker.GetEntity<Player>();
        }

        public override void OnBegin(Level level) {
            Add(new Coroutine(Cutscene(), true));

        }

        private IEnumerator Cutscene() {
            while (player == null)
            {
                player = Scene.Tracker.GetEntity<Player>();

                yield return null;
            }

            while (cmb == null)
            {
                // Uses the first tracked block, once one is tracked.
                cmb = level.Tracker.GetEntities<ConnectedMoveBlock>().FirstOrDefault() as ConnectedMoveBlock;
                yield return null;
            }

            player.StateMachine.State = Player.StDummy;
            player.ForceCameraUpdate = true;
            player.DummyAutoAnimate = true;

            while (!player.OnGround() || player.Speed.Y < 0)
            {
                yield return null;
            }

            yield return 1f;

            // Only the X of endPos is used here, at 0.2 times walking speed; OnEnd sets both
            // coordinates.
            yield return player.DummyWalkToExact((int) endPos.X, false, 0.2f);

            // Auto-animation is turned off so the lookUp animation isn't replaced.
            player.DummyAutoAnimate = false;

            player.Sprite.Play("lookUp");

            // The block breaking is what ends the scene; until it breaks, the scene waits or can
            // only be skipped.
            while (cmb.State != ConnectedMoveBlock.MovementState.Breaking)
            {
                yield return null;
            }

            yield return 0.5f;

            EndCutscene(level);
        }

        public override void OnEnd(Level level) {
            if (player != null)
            {
                player.StateMachine.State = Player.StNormal;
                player.Speed.Y = 0;

                while (player.CollideCheck<Solid>())
                {
                    player.Y--;
                }

                player.ForceCameraUpdate = false;
                player.DummyAutoAnimate = false;
                // Snaps the player to endPos so a skip matches the walk's end.
                player.Position = endPos;

                if (cmb != null)
                {
                    // The block is removed on both finish and skip.
                    cmb.RemoveSelf();
                }

                if (WasSkipped)
                {
                    level.Camera.Position = player.CameraTarget;
                }
            }
        }
    }
}
