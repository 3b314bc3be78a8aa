/*
 * Plays a short scripted scene after a fall. The player is held in the dummy state until landing,
 * then runs to a spot left of the NPC, and the NPC is shown. A dialog plays while the NPC steps
 * left, and then the NPC walks far left before the scene ends. Every scripted move and the skip
 * position are measured from the NPC position saved in the constructor, not from where the NPC is
 * later. OnEnd hands control back to the player and removes the NPC.
 */
using Celeste.Mod.AbandonedFactoryHelper.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities {
    public class CS_FactoryCollapsePostFall : CutsceneEntity {
        private Level level;
        private Player player;

        private CustomFactoryNPC oshiro;

        private Vector2 origPosition;

        public CS_FactoryCollapsePostFall(CustomFactoryNPC npc) : base(true, false) {
            oshiro = npc;
            origPosition = oshiro.Position;
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            level = SceneAs<Level>();
            player = scene.Tracker.GetEntity<Player>();
        }

        public override void OnBegin(Level level) {
            Add(new Coroutine(Cutscene()));
        }

        private System.Collections.IEnumerator Cutscene() {
            while(player == null) {
                //player not found by first frame???
                player = Scene.Tracker.GetEntity<Player>();
                yield return null;
            }

            // wait on ground
            player.StateMachine.State = Player.StDummy;
            player.ForceCameraUpdate = true;
            player.DummyAutoAnimate = true;
            // A leftward push of 300 is applied before landing; the loop below waits until the
            // player is grounded and no longer rising.
            player.Speed.X = -300f;

            while(!player.OnGround() || player.Speed.Y < 0) {
                yield return null;
            }


            yield return player.DummyRunTo((int) origPosition.X - 120, false);
            oshiro.Visible = true;
            oshiro.Light.Visible = true;
            yield return 1f;

            player.Facing = Facings.Right;
            yield return 0.5f;


            // The dialog's trigger runs MoveOshiro, which moves oshiro to 56 px (8*4+24) left of
            // its saved start and then pauses half a second.
            yield return Textbox.Say("SiTM_collapse_post_fall", MoveOshiro);

            // Runs alongside the move below, so the player turns left half a second after oshiro
            // starts walking.
            Add(new Coroutine(PlayerTurns()));

            oshiro.Maxspeed = 150;
            // The target is 8*44+24 = 376 px left of the start at max speed 150, and the scene
            // ends only once this move finishes.
            yield return oshiro.MoveTo(origPosition + new Vector2(-(8f * 44 + 24), 0));

            EndCutscene(level);
        }

        private System.Collections.IEnumerator MoveOshiro() {
            yield return oshiro.MoveTo(origPosition + new Vector2(-(8f * 4 + 24), 0));
            yield return 0.5f;
        }

        private System.Collections.IEnumerator PlayerTurns() {
            yield return 0.5f;

            player.Facing = Facings.Left;
        }

        public override void OnEnd(Level level) {
            if(player != null) {
                player.StateMachine.State = Player.StNormal;
                player.Speed.Y = 0f;

                // Lifts the player one pixel at a time until it no longer overlaps any Solid.
                while(player.CollideCheck<Solid>()) {
                    player.Y--;
                }

                player.ForceCameraUpdate = false;
                player.DummyAutoAnimate = false;
                if(WasSkipped) {
                    // On skip, puts the player where the scripted run would have ended, then
                    // snaps the camera to the target after this move.
                    player.Position.X = (int) origPosition.X - 120;
                    level.Camera.Position = player.CameraTarget;
                }
                // Reached only when player was found, and then oshiro is removed whether or not
                // the scene was skipped.
                if(oshiro != null)
                    oshiro.RemoveSelf();
            }
        }
    }
}
