/*
 * Holds the player in place while a connected move block plays out: the coroutine waits for a
 * player and for the first ConnectedMoveBlock in the tracker, takes control, waits until the
 * player is grounded and the block reaches its Breaking state, then ends half a second later.
 * OnEnd restores player control, removes the block, and on a skip moves the player to the position
 * given to the constructor.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Celeste;
using Celeste.Mod.Entities;
using Monocle;
using Celeste.Mod.AbandonedFactoryHelper;
namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    public class CS_EastIntro : CutsceneEntity
    {
        private Level level;
        private Player player;
        private ConnectedMoveBlock cmb;
        /// <summary>
        /// Used only when the cutscene is skipped, as the place the player is moved to.
        /// </summary>
        private Vector2 endPos;


        public CS_EastIntro(Vector2 endPos) : base(true, false)
        {
            this.endPos = endPos;
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            this.level = base.SceneAs<Level>();
            player = scene.Tracker.GetEntity<Player>();
        }


        public override void OnBegin(Level level)
        {
            Add(new Coroutine(Cutscene()));
        }

        private IEnumerator Cutscene()
        {
            while (player == null)
            {
                player = Scene.Tracker.GetEntity<Player>();
                yield return null;
            }
            while (cmb == null)
            {
                // FirstOrDefault() stays null until the tracker has a ConnectedMoveBlock.
                cmb = (ConnectedMoveBlock)level.Tracker.GetEntities<ConnectedMoveBlock>().FirstOrDefault();
                yield return null;
            }

            //init player state
            player.StateMachine.State = Player.StDummy;
            player.ForceCameraUpdate = true;
            player.DummyAutoAnimate = true;

            //wait until player has landed
            while (!player.OnGround() || player.Speed.Y < 0)
            {
                yield return null;
            }

            //wait until block breaks
            while (!(cmb.State == ConnectedMoveBlock.MovementState.Breaking))
            {
                // Checked each frame; if the block never enters Breaking, the cutscene only ends
                // by being skipped.
                yield return null;
            }

            yield return 0.5f;

            EndCutscene(level);
        }

        public override void OnEnd(Level level)
        {

            //reset palyer state
            if (player != null)
            {
                player.StateMachine.State = Player.StNormal;
                player.Speed.Y = 0f;

                // Pushes the player up one pixel at a time until no Solid overlaps them.
                while (player.CollideCheck<Solid>())
                {
                    player.Y -= 1;
                }

                player.ForceCameraUpdate = false;
                player.DummyAutoAnimate = false;

                // The block is removed on both paths, but only inside the player check, so it is
                // left in place if no player was ever found.
                if (cmb != null)
                    cmb.RemoveSelf();

                if (WasSkipped)
                {
                    // A skip can come before the block breaks, so the player is moved to the end
                    // position and the camera is placed on them at once.
                    player.Position = endPos;
                    level.Camera.Position = player.CameraTarget;
                }
            }
        }
    }
}
