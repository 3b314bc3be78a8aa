/*
 * Runs a dialog-led scene in which the NPC paces right, shows a quick drop to a spot below and to
 * its right, and returns while the player walks after it. The player is held in the dummy state
 * the whole time. Cutscene waits for a tracked player and a landing, then Textbox.Say runs
 * walkForward, turnLeft, turnRight and tryDashSwitch at the dialog's trigger markers. Every target
 * is an offset from the NPC position captured in the constructor. OnEnd runs on finish or skip and
 * snaps both characters to their end spots, so a skip ends in the same state.
 */
using Microsoft.Xna.Framework;
using Monocle;
using System.Collections;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities {
    public class CS_FactoryOshiroIntro : CutsceneEntity {
        private Level level;

        private Player player;

        private CustomFactoryNPC oshiro;

        /// <summary>
        /// Placed position of the NPC, taken before anything moves it; every target below is
        /// relative to it.
        /// </summary>
        private float startX;
        private float startY;

        public CS_FactoryOshiroIntro(CustomFactoryNPC oshiro)
            : base(true, false) {
            this.oshiro = oshiro;
            // A large negative depth draws the NPC in front of most of the level during the scene.
            oshiro.Depth = -200000;

            startX = oshiro.Position.X;
            startY = oshiro.Position.Y;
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
            // Added may run before the player exists, so the tracker is polled once a frame until
            // one appears.
            while (player == null)
            {
                player = Scene.Tracker.GetEntity<Player>();
                yield return null;
            }

            player.StateMachine.State = Player.StDummy;
            player.DummyAutoAnimate = true;
            player.ForceCameraUpdate = true;

            // Waits until the player has landed and is not rising, so the dialog never opens
            // mid-jump.
            while (!player.OnGround() || player.Speed.Y < 0)
            {
                yield return null;
            }

            yield return Textbox.Say("SiTM_oshiro_factory_1", walkForward, turnLeft, turnRight, tryDashSwitch);
            EndCutscene(level);
        }

        private IEnumerator walkForward() {
            yield return 0.1f;

            oshiro.Sprite.Scale.X = -1;

            // Runs beside the NPC's move, so the player sets off half a second after the NPC does.
            Add(new Coroutine(playerFollows()));

            Audio.Play("event:/char/oshiro/move_04_pace_right");

            // Example: an NPC starting at (100, 40) glides to (300, 40).
            yield return oshiro.MoveTo(new Vector2(startX, startY) + new Vector2(200, 0));
        }

        private IEnumerator turnLeft() {
            yield return 0.1f;

            oshiro.Sprite.Scale.X = -1;

            yield return 0.5f;
        }
        private IEnumerator turnRight() {
            yield return 0.1f;

            oshiro.Sprite.Scale.X = 1;

            yield return 0.5f;
        }

        private IEnumerator tryDashSwitch() {
            Audio.Play("event:/char/oshiro/move_04_pace_right");

            yield return oshiro.MoveTo(new Vector2(startX + 248, startY));

            yield return 0.5f;

            yield return level.ZoomTo(new Vector2(200, 92), 1.5f, 0.5f);

            yield return 0.5f;

            SoundEmitter.Play("event:/char/badeline/temple_move_first", oshiro);

            // A fast move 48 pixels straight down from the spot at startX + 248; afterwards it
            // returns to startX + 200.
            oshiro.RushToPos(new Vector2(startX + 248, startY + 48), 0.3f);

            yield return 1f;

            yield return level.ZoomBack(0.5f);

            Audio.Play("event:/char/oshiro/move_04_pace_left");

            yield return oshiro.MoveTo(new Vector2(startX + 200, startY));

            yield return 1f;
        }

        private IEnumerator playerFollows() {
            yield return 0.5f;

            // The player stops at startX + 160, 40 pixels short of the NPC's resting point, at 1.2
            // times walking speed.
            yield return player.DummyWalkToExact((int) startX + 160, false, 1.2f);
        }

        public override void OnEnd(Level level) {
            if (player != null)
            {
                player.StateMachine.State = Player.StNormal;
                player.Speed.Y = 0;

                // Lifts the player one pixel at a time until it no longer overlaps a solid.
                while (player.CollideCheck<Solid>())
                {
                    player.Y--;
                }

                player.DummyAutoAnimate = true;
                player.DummyGravity = true;
                player.ForceCameraUpdate = false;

                // Repeats the walk's end X so that a skip leaves the player where the walk would.
                player.Position.X = (int) startX + 160;

                if (WasSkipped)
                {
                    level.Camera.Position = player.CameraTarget;
                }

                oshiro.Position = new Vector2(startX + 200, startY);
                oshiro.Sprite.Scale.X = -1;

                Audio.Play("event:/char/oshiro/move_04_pace_right");
                oshiro.oshiroMovesSomewhere(new Vector2(startX + 180, startY - 64));

            }
            // Sits outside the null check, so the zoom from tryDashSwitch is undone in every case.
            level.ResetZoom();
        }
    }
}
