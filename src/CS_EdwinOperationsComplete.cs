/*
 * Plays the closing cutscene: the player walks up to an NPC, and a dialog hands off to a scripted
 * sequence that moves the NPC, shakes the camera, pulses session flags and finally sets a door
 * flag. Cutscene fixes the order of steps and passes walkOverAndOpenDoor to the dialog as its
 * trigger callback. walkOverAndOpenDoor starts ShakeLevel in parallel and stops it by clearing the
 * shared shake field. setAndResetFlag keeps a session flag true only for a given time. OnEnd runs
 * after both a normal finish and a skip, so it writes the end state directly: positions, facing,
 * the door flag and the cleared effect flags.
 */
using System.Collections;
using System.Collections.Generic;
using Monocle;
using Microsoft.Xna.Framework;
using Celeste.Mod.Entities;
using Celeste;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    public class CS_EdwinOperationsComplete : CutsceneEntity
    {
        private Level level;
        private Player player;
        private CustomFactoryNPC edwin;
        /// <summary>
        /// Where the NPC's walk ends, fixed in the constructor; OnEnd also uses it to place both
        /// characters, so a skip lands them where the sequence would.
        /// </summary>
        private Vector2 edwinEndPos;
        /// <summary>
        /// Shared between walkOverAndOpenDoor and ShakeLevel: the shake loop runs while this is
        /// true and stops on the first frame after it is cleared.
        /// </summary>
        private bool shake;
        /// <summary>
        /// Looping rumble sound held as a component so it can be stopped later, both in the
        /// sequence and in OnEnd after a skip.
        /// </summary>
        private SoundSource openSfx;

        public CS_EdwinOperationsComplete(CustomFactoryNPC edwin) : base(true, false)
        {
            this.edwin = edwin;
            // Taken from the spawn position before any movement, e.g. an NPC at X=100 gives an end
            // X of 314.
            edwinEndPos = edwin.Position + new Vector2(214f, 0f);
            Add(openSfx = new SoundSource());
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            this.level = SceneAs<Level>();
            this.player = scene.Tracker.GetEntity<Player>();
        }

        public override void OnBegin(Level level)
        {
            Add(new Coroutine(Cutscene(), true));
        }

        private IEnumerator Cutscene()
        {
            // The player may not be tracked yet when Added ran, so the tracker is polled once per
            // frame until it appears.
            while (player == null)
            {
                player = Scene.Tracker.GetEntity<Player>();
                yield return null;
            }

            player.StateMachine.State = Player.StDummy;
            player.ForceCameraUpdate = true;
            player.DummyAutoAnimate = true;

            // Waits until the player stands on the ground and is not rising, so the scripted walk
            // starts from the floor.
            while (!player.OnGround(1) || player.Speed.Y < 0f)
                yield return null;

            // The zoom runs as its own coroutine so it overlaps the walk instead of delaying it.
            Add(new Coroutine(this.level.ZoomTo(new Vector2(140f, 84f), 1.5f, 0.5f)));
            // Stops the player 24 units left of the NPC; with the NPC at X=100 the target is X=76.
            yield return player.DummyWalkToExact((int)edwin.Position.X - 24, false, 1f, false);
            player.Facing = Facings.Right;

            // walkOverAndOpenDoor runs when the dialog text reaches its trigger, and the dialog
            // waits for it to finish.
            yield return Textbox.Say("SiTM_edwin_hm_complete1", walkOverAndOpenDoor);

            EndCutscene(level, true);
        }

        private IEnumerator walkOverAndOpenDoor()
        {
            // The NPC move and the zoom-back run as parallel coroutines; the player then follows
            // to the same 24-unit offset from the NPC's end position.
            Add(new Coroutine(edwin.MoveTo(edwinEndPos, false)));
            Add(new Coroutine(level.ZoomBack(1f)));
            level.Session.SetFlag("hm_fade_music", true);
            yield return 0.4f;

            yield return player.DummyWalkToExact((int)edwinEndPos.X - 24, false, 1f, false);
            yield return 1f;

            edwin.Sprite.Play("jumpClick");
            yield return 0.2f;

            Audio.Play("event:/BZFR/SFX/jumpBoop");
            yield return 1f;

            openSfx.Play("event:/game/00_prologue/bridge_rumble_loop");
            shake = true;
            // ShakeLevel keeps running beside the following steps until shake is cleared after the
            // gear step.
            Add(new Coroutine(ShakeLevel()));
            yield return 1f;

            Audio.Play("event:/BZFR/SFX/hm_smoke");
            // Each effect flag is held only for its wait and then cleared; the smoke, spark and
            // gear steps run strictly one after another.
            yield return setAndResetFlag("hm_end_smoke", 2f);

            Audio.Play("event:/BZFR/SFX/hm_spark");
            yield return setAndResetFlag("hm_end_spark", 1.5f);
            
            Audio.Play("event:/BZFR/SFX/hm_gear");
            yield return setAndResetFlag("hm_end_gear", 2f);
            openSfx.Stop(true);
            shake = false;
            yield return 1f;
            level.Session.SetFlag("hm_final_door", true);
            Audio.Play("event:/BZFR/SFX/doorOpen");
            yield return 3f;
            edwin.Sprite.FlipX = true;
        }

        private void clickMetalDoor()
        {
        }

        /// <summary>
        /// Each frame moves the camera by the next entry of the two offset lists, wrapping with
        /// modulo 11 so the pattern repeats, and requests a light rumble; the camera is not moved
        /// back when the loop ends.
        /// </summary>
        private IEnumerator ShakeLevel()
        {
            List<int> directionsX = new List<int> { 1, 0, -1, 0, -1, -1, 0, 1, 0, 1, -1 };
            List<int> directionsY = new List<int> { 0, 1, -1, 1, -1, -1, -1, 0, -1, 1, 1 };
            int counter = 0;
            while (shake)
            {
                level.Camera.X += directionsX[counter % 11];
                level.Camera.Y += directionsY[counter % 11];
                counter++;
                Input.Rumble(RumbleStrength.Light, RumbleLength.Short);
                yield return null;
            }
        }

        /// <summary>
        /// Yielding a float makes the coroutine wait that many seconds, so the flag is true for
        /// exactly the duration before it is reset.
        /// </summary>
        private IEnumerator setAndResetFlag(string flag, float duration)
        {
            level.Session.SetFlag(flag, true);
            yield return duration;
            level.Session.SetFlag(flag, false);
        }

        /// <summary>
        /// A skip can stop the sequence at any step, so everything the sequence would leave behind
        /// is set here explicitly.
        /// </summary>
        public override void OnEnd(Level level)
        {
            if (player != null)
            {
                player.StateMachine.State = Player.StNormal;
                player.Speed.Y = 0f;
                while (player.CollideCheck<Solid>())
                    player.Y--;
                player.ForceCameraUpdate = false;
                player.DummyAutoAnimate = false;
                player.Position = edwinEndPos + new Vector2(-24, 0);
                // Moves the player down one unit at a time from 24 units left of the NPC's end
                // position until it stands on ground.
                while (!player.OnGround(1))
                    player.Y++;

                edwin.Position = edwinEndPos;
                edwin.Sprite.FlipX = true;
                edwin.Sprite.Play("idle");

                // After a skip the camera jumps straight to the player's target instead of staying
                // where the sequence was cut.
                if (WasSkipped)
                    level.Camera.Position = player.CameraTarget;
                level.Session.SetFlag("hm_final_door", true);
                // Cleared in case the skip came while one of the effect flags was still set.
                level.Session.SetFlag("hm_end_spark", false);
                level.Session.SetFlag("hm_end_smoke", false);
                level.Session.SetFlag("hm_end_gear", false);

                if (openSfx != null)
                    openSfx.Stop(true);
            }
        }
    }
}
