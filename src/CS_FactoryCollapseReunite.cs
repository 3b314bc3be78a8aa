/*
 * Runs a reunion scene: the player lands and walks to 96 px right of oshiro. A dialog then drives
 * four event coroutines covering falling debris, a lightbulb follower that reacts to it, and the
 * appearance and movements of a second NPC. Added locates that second NPC and collects every
 * CollapseRoomEndBarrier in the scene, and the debris event shakes, drops and finally destroys
 * those barriers. After the dialog, the second NPC plays its disappear animation and is removed,
 * and oshiro walks 180 px left. OnEnd returns control, repositions a skipped player, and removes
 * leftover barriers and both NPCs.
 */
using Celeste.Mod.AbandonedFactoryHelper.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using System.Collections.Generic;
using System.Linq;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities {
    public class CS_FactoryCollapseReunite : CutsceneEntity {
        private Level level;

        private Player player;
        private CustomFactoryNPC oshiro;
        private CustomFactoryNPC edwin;

        private Vector2 origPos;

        private List<CollapseRoomEndBarrier> collapseRoomEndBarriers = new List<CollapseRoomEndBarrier>();

        public CS_FactoryCollapseReunite(CustomFactoryNPC oshiro) : base(true, false) {
            this.oshiro = oshiro;
            origPos = oshiro.Position;

        }

        public override void Added(Scene scene) {
            base.Added(scene);
            level = SceneAs<Level>();
            player = scene.Tracker.GetEntity<Player>();
            foreach (CustomFactoryNPC npc in Scene.Entities.FindAll<CustomFactoryNPC>()) {
                // The last NPC whose cutscene field is 37 becomes edwin; if none matches, edwin
                // stays null.
                if(npc.cutscene == 37)
                    edwin = npc;
            }
            foreach (CollapseRoomEndBarrier barrier in Scene.Entities.FindAll<CollapseRoomEndBarrier>()) {
                collapseRoomEndBarriers.Add(barrier);
            }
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

            while(!player.OnGround() || player.Speed.Y < 0) {
                yield return null;
            }

            yield return player.DummyWalkToExact((int) oshiro.Position.X + 96);
            yield return 0.5f;


            // The dialog's triggers start these coroutines by their position in this list.
            yield return Textbox.Say("SiTM_collapse_reunite", FallingDebrisEvent, EdwinIdle, EdwinMovesCloser, EdwinLooksLeft);
            yield return 0.5f;

            edwin.Sprite.Play("disappear", false, false);
            Audio.Play("event:/BZFR/SFX/edwinDisappear", edwin.Position);
            yield return 0.5f;
            edwin.RemoveSelf();
            oshiro.Maxspeed = 150;
            yield return oshiro.MoveTo(oshiro.Position + new Vector2(-180f, 0));
            EndCutscene(level);
        }

        private System.Collections.IEnumerator FallingDebrisEvent() {
            // With no barriers the whole event is skipped, including edwin's reveal and the zoom
            // back.
            if(collapseRoomEndBarriers.Count == 0) {
                yield break;
            }

            level.Shake(0.5f);
            Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);
            foreach(CollapseRoomEndBarrier barrier in collapseRoomEndBarriers)
                barrier.BeginShake();

            // zoom in on player, focus attention on the debris
            Add(new Coroutine(level.ZoomTo(player.Position - level.Camera.Position + new Vector2(0, -70), 1.4f, 0.5f)));

            yield return 0.5f;

            oshiro.Sprite.Scale.X = 1f; // face forward
            player.DummyAutoAnimate = false;
            player.Sprite.Play("lookUp", false, false);

            yield return 1f;
            player.Sprite.Play("shaking", false, false);
            yield return 0.2f;


            foreach(CollapseRoomEndBarrier barrier in collapseRoomEndBarriers)
                barrier.Fall();

            // Zooms across from 1.4x to 1.5x toward a point 32 px above the player, again without
            // blocking the event.
            Add(new Coroutine(level.ZoomAcross(player.Position - level.Camera.Position + new Vector2(0, -32), 1.5f, 0.5f)));

            // Without a LightbulbFollower the barriers are destroyed right after falling, with no
            // wait.
            LightbulbFollower lbf = Scene.Tracker.GetEntity<LightbulbFollower>();
            if(lbf != null) {
                Celeste.Freeze(0.05f);
                lbf.Activate();
                Audio.Play("event:/BZFR/SFX/oshiroRecharge", lbf.Position);
                level.ParticlesFG.Emit(LightbulbFollower.P_Active, 12, player.Center,
                       new Vector2(8, 8));

                // Headroom is the gap from the player's top to a barrier's bottom. The bulb stays active
                // until the lowest barrier is within 20 px of the player's head. If the barriers
                // never get that low, this loop never ends.
                while(collapseRoomEndBarriers.Min(b => Headroom(b)) > 20) {
                    yield return null;
                }

                lbf.FakeExplode(true);
                lbf.Deactivate();
            }

            foreach(CollapseRoomEndBarrier barrier in collapseRoomEndBarriers) {
                barrier.Destroy();
            }
            // Emptying the list leaves nothing for OnEnd's skip branch to remove, and the event
            // returns at once if triggered again.
            collapseRoomEndBarriers.Clear();

            yield return 2f;

            if(edwin != null) {
                edwin.Visible = true;
                edwin.Sprite.Play("point");
            }

            yield return level.ZoomBack(1f);

            yield return 0.5f;

            player.Facing = Facings.Left; // face left
            oshiro.Sprite.Scale.X = -1f;
            player.Sprite.Play("idle");

            yield return 1f;
        }

        /// <summary>
        /// Screen Y grows downward, so with the player's top at 200, a barrier bottom of 170 gives
        /// 30 (still waiting) and a bottom of 185 gives 15, which ends the wait.
        /// </summary>
        private float Headroom(CollapseRoomEndBarrier b) => player.Top - b.Bottom;

        private System.Collections.IEnumerator EdwinIdle() {
            edwin.Sprite.Play("idle");
            yield return null;
        }
        /// <summary>
        /// Returns at once when edwin is missing. Otherwise edwin walks 120 px (8*15) right while
        /// OshiroTurnsAround flips oshiro after 1 s, and then edwin faces left and back with 1 s
        /// pauses.
        /// </summary>
        private System.Collections.IEnumerator EdwinMovesCloser() {
            if(edwin == null) {
                yield break;
            }
            Add(new Coroutine(OshiroTurnsAround()));
            yield return edwin.MoveTo(edwin.Position + new Vector2(8f * 15, 0));
            yield return 1f;
            edwin.Sprite.Scale.X = -1;
            yield return 1f;
            edwin.Sprite.Scale.X = 1;
            yield return 1f;
        }


        private System.Collections.IEnumerator OshiroTurnsAround() {
            yield return 1f;

            oshiro.Sprite.Scale.X = 1f;
        }
        /// <summary>
        /// Starts the turn in a separate coroutine and returns after one frame, so the dialog goes
        /// on and edwin faces left half a second later.
        /// </summary>
        private System.Collections.IEnumerator EdwinLooksLeft() {
            Add(new Coroutine(EdwinDelayedLooksLeft()));
            yield return null;
        }
        private System.Collections.IEnumerator EdwinDelayedLooksLeft() {
            yield return 0.5f;

            edwin.Sprite.Scale.X = -1;
        }

        public override void OnEnd(Level level) {
            if(player != null) {
                player.StateMachine.State = Player.StNormal;
                player.Speed.Y = 0f;

                while(player.CollideCheck<Solid>()) {
                    player.Y--;
                }

                player.ForceCameraUpdate = false;
                player.DummyAutoAnimate = false;
                if(WasSkipped) {
                    // Matches the walk target of oshiro's X plus 96, using the position saved at
                    // construction.
                    player.Position.X = origPos.X + 96;
                    level.Camera.Position = player.CameraTarget;
                    // Only barriers still in the list are removed, which happens when the debris
                    // event had not already destroyed them.
                    foreach(CollapseRoomEndBarrier barrier in collapseRoomEndBarriers) {
                        barrier.RemoveSelf();
                    }
                }
                if(oshiro != null)
                    oshiro.RemoveSelf();
                if(edwin != null)
                    edwin.RemoveSelf();
            }

        }

    }
}
