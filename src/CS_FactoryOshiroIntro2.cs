/*
 * Brings the NPC into view once the player has landed, plays a short dialog and then removes the
 * NPC. The NPC's sprite and light are made visible only after it is shifted 320 pixels left and 48
 * up from its placed spot. It then glides to 96 left and 8 up of that placed spot. The dialog's
 * single trigger starts its exit in parallel while the player turns back to the right. OnEnd
 * removes the NPC whether the scene finishes or is skipped.
 */
using Microsoft.Xna.Framework;
using Monocle;
using System.Collections;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities {
    public class CS_FactoryOshiroIntro2 : CutsceneEntity {
        private Level level;

        private Player player;

        private CustomFactoryNPC oshiro;

        public CS_FactoryOshiroIntro2(CustomFactoryNPC oshiro)
            : base(true, false) {
            this.oshiro = oshiro;
            oshiro.Depth = -200000;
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
                // The player may not be tracked yet when Added runs, so the coroutine retries each
                // frame.
                player = Scene.Tracker.GetEntity<Player>();
                yield return null;
            }

            player.StateMachine.State = Player.StDummy;
            player.DummyAutoAnimate = true;
            player.ForceCameraUpdate = true;

            while (!player.OnGround() || player.Speed.Y < 0)
            {
                yield return null;
            }

            yield return 0.5f;

            // Turns the player toward the side the NPC enters from.
            player.Facing = Facings.Left;

            // Example: an NPC placed at (500, 100) appears at (180, 52) and stops at (404, 92).
            Vector2 targetPos = oshiro.Position + new Vector2(-96, -8);
            oshiro.Position = oshiro.Position + new Vector2(-320, -48);

            oshiro.Sprite.Visible = true;
            oshiro.Light.Visible = true;

            yield return oshiro.MoveTo(targetPos);

            yield return Textbox.Say("SiTM_oshiro_factory_2", oshiroLeave);
            EndCutscene(level);
        }

        private IEnumerator oshiroLeave() {

            // Started as its own coroutine, so the dialog goes on while the NPC is still drifting
            // away.
            Add(new Coroutine(OshiroLeaves()));

            yield return 0.5f;
            player.Facing = Facings.Right;
            yield return 0.5f;
        }

        private IEnumerator OshiroLeaves() {
            // Glides 200 pixels right and 32 up from wherever the NPC is at trigger time.
            yield return oshiro.MoveTo(oshiro.Position + new Vector2(200, -32));
        }


        public override void OnEnd(Level level) {
            if (player != null)
            {
                player.StateMachine.State = Player.StNormal;
                player.Speed.Y = 0;

                // Nudges the player up a pixel at a time until it is clear of solids.
                while (player.CollideCheck<Solid>())
                {
                    player.Y--;
                }

                player.DummyAutoAnimate = true;
                player.DummyGravity = true;
                player.ForceCameraUpdate = false;

                if (oshiro != null)
                {
                    // The NPC is removed in both the finished and the skipped case, so its exit
                    // need not complete.
                    oshiro.RemoveSelf();
                }
            }

            level.ResetZoom();
        }
    }
}
