/*
 * Plays a scripted scene in which dust spinners fly out of Oshiro to fixed resting spots, then
 * dialog drives camera pans, intercom sounds, an attic door flag and a final walk up to him. The
 * constructor takes two parallel lists, where entry i of creatures flies to entry i of
 * creatureHomes. Cutscene takes control of the player, zooms in and launches the first four
 * spinners. It then hands the remaining segment coroutines to Textbox.Say, which runs each one
 * when the dialog reaches the trigger with that index. OnEnd runs on a normal finish and on a
 * skip, and puts player, music, distortion, zoom and spinners into their final state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Celeste.Mod.Entities;
using Monocle;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    public class CS_OshiroBreakdown : CutsceneEntity
    {
        public CS_OshiroBreakdown(CustomFactoryNPC npc, List<DustStaticSpinner> creatures, List<Vector2> creatureHomes) : base(true, false)
        {
            oshiro = npc;
            this.creatures = creatures;
            this.creatureHomes = creatureHomes;
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            this.level = base.SceneAs<Level>();
            this.player = scene.Tracker.GetEntity<Player>();
        }
        public override void OnBegin(Level level)
        {
            base.Add(new Coroutine(this.Cutscene(), true));
        }
        private IEnumerator Cutscene()
        {
            while (this.player == null)
            {
                player = base.Scene.Tracker.GetEntity<Player>();
                yield return null;
            }
            
            // Dummy state takes input away; the loop then waits until the player stands on ground
            // and is not rising, so a jump in progress lands first.
            player.StateMachine.State = Player.StDummy;
            player.ForceCameraUpdate = true;
            player.DummyAutoAnimate = true;
            while (!player.OnGround(1) || player.Speed.Y < 0f)
            {
                yield return null;
            }

            level.Session.Audio.Music.SetProgress(1);
            level.Session.Audio.Apply(false);
            yield return level.ZoomTo(new Vector2(220f, 120f), 1.75f, 1.0f);
            yield return 1f;

            // Spinners 0 to 3 launch here; every spinner from index 4 up launches later, inside
            // MadelineWalksOver through CreateDustB.
            yield return CreateDustA();

            // Textbox.Say runs these functions by trigger index, so reordering the array changes
            // which action plays at which line of dialog.
            yield return Textbox.Say(
                "SiTM_oshiro_breakdown",
                new Func<IEnumerator>[] {
                    MadelineWalksOver,
                    CameraPansAround,
                    OshiroMovesToCorner,
                    EdwinComesOn,
                    DoorOpens,
                    IntercomClose,
                    MadelineWalksUp
                }
                );
            yield return 0.5f;
            yield return level.ZoomBack(1.2f);
            this.EndCutscene(level, true);
            yield break;
        }
        #region CutsceneSegments
        private IEnumerator MadelineWalksUp()
        {
            yield return player.DummyWalkToExact((int)oshiro.Position.X - 24, false, 1f, false);
            yield return 0.5f;
            yield break;
        }
        private IEnumerator IntercomClose()
        {
            //audio
            Audio.Play("event:/BZFR/SFX/intercom_off");
            yield return 1f;
            yield break;
        }
        private IEnumerator DoorOpens()
        {
            var origCameraPos = level.Camera.Position;
            player.ForceCameraUpdate = false;
            yield return CameraTo(origCameraPos + new Vector2(16f, -40f), 1f);
            yield return 0.5f;

            // OnEnd sets this flag again, so skipping before this segment still leaves the door
            // open.
            level.Session.SetFlag("BZFR_open_attic_door");
            Audio.Play("event:/game/03_resort/door_metal_open");
            yield return 1f;

            yield return CameraTo(origCameraPos, 1f);
            yield return 0.5f;
            player.ForceCameraUpdate = true;
            yield break;
        }
        private IEnumerator EdwinComesOn()
        {
            Audio.Play("event:/BZFR/SFX/intercom_on");
            yield return 0.5f;
            this.oshiro.Sprite.Scale.X = -1;
            yield return 0.5f;
            yield break;
        }
        private IEnumerator OshiroMovesToCorner()
        {
            this.oshiro.Sprite.Scale.X = 1;
            yield return 0.5f;
            yield break;
        }
        private IEnumerator MadelineWalksOver()
        {
            yield return 0.5f;
            yield return CreateDustB();
            yield return 1f;
            // The run is started as its own coroutine rather than awaited, so Oshiro's surprise
            // and turn play while the player is still running to 64 pixels left of him.
            Add(new Coroutine(player.DummyRunTo(oshiro.Position.X - 64, false), true));
            yield return 1f;
            oshiro.Sprite.Play("surprised", false, false);
            yield return 2f;
            oshiro.Sprite.Scale.X = -1;
            yield return 1f;
            yield break;
        }

        private IEnumerator CameraPansAround()
        {
            Vector2 origCameraPos = level.Camera.Position;
            player.ForceCameraUpdate = false;
            yield return CameraTo(new Vector2(origCameraPos.X - 10, origCameraPos.Y - 30), 0.7f);
            yield return 1f;
            yield return CameraTo(new Vector2(origCameraPos.X - 100, origCameraPos.Y - 30), 0.7f);
            yield return 1f;
            yield return CameraTo(origCameraPos, 0.5f);
            yield return 0.5f;
            player.ForceCameraUpdate = true;
            yield break;
        }
        private IEnumerator CreateDustA()
        {
            // Needs at least four entries in both lists, since indices 0 to 3 are read
            // unconditionally.
            Add(new SoundSource(oshiro.Position, "event:/game/03_resort/sequence_oshirofluff_pt1"));
            Distort.AnxietyOrigin = new Vector2(0.5f, 0.5f);
            for (int i = 0; i < 4; i++)
            {
                Add(new Coroutine(MoveDust(creatures[i], creatureHomes[i]), true));
                Distort.Anxiety = 0.1f + Calc.Random.NextFloat(0.1f);
                // With i from 0 to 3, only i = 0 passes, so the first launch shakes, rumbles and
                // waits 0.4 s and the other three follow 0.1 s apart: 0.4 + 0.3 + the closing 0.5
                // = 1.2 s.
                if (i % 4 == 0)
                {
                    Distort.Anxiety = 0.1f + Calc.Random.NextFloat(0.1f);
                    this.Level.Shake(0.3f);
                    Input.Rumble(RumbleStrength.Strong, RumbleLength.Medium);
                    yield return 0.4f;
                }
                else
                {
                    yield return 0.1f;
                }
            }
            yield return 0.5f;
            yield break;
        }
        private IEnumerator CreateDustB()
        {
            Add(new SoundSource(oshiro.Position, "event:/game/03_resort/sequence_oshirofluff_pt2"));
            for (int i = 4; i < creatures.Count; i++)
            {
                Add(new Coroutine(MoveDust(creatures[i], creatureHomes[i]), true));
                Distort.Anxiety = 0.1f + Calc.Random.NextFloat(0.1f);
                this.Level.Shake(0.3f);
                Input.Rumble(RumbleStrength.Strong, RumbleLength.Medium);
                // True at i = 4, 8, 12 and so on; with 10 spinners, indices 4 to 9 wait 0.4, 0.1,
                // 0.1, 0.1, 0.4, 0.1 = 1.2 s in total.
                if ((i-4)%4 == 0)
                {
                    Distort.Anxiety = 0.1f + Calc.Random.NextFloat(0.1f);
                    yield return 0.4f;
                }
                else
                {
                    yield return 0.1f;
                }
            }
            yield return 1f;
            // Anxiety was last set between 0.1 and 0.2 and drops by frame time, so the distortion
            // fades in about 0.1 to 0.2 s.
            while (Distort.Anxiety > 0f)
            {
                Distort.Anxiety -= Engine.DeltaTime;
                yield return null;
            }
            yield break;
        }
        private IEnumerator MoveDust(DustStaticSpinner creature, Vector2 to)
        {
            Vector2 from = oshiro.Position + new Vector2(0f, -12f);
            // The curve's control point is the midpoint shifted vertically by a random -30 to +30,
            // so each spinner follows its own arc.
            SimpleCurve curve = new SimpleCurve(from, to, (to + from) / 2f + Vector2.UnitY * (-30f + Calc.Random.NextFloat(60f)));
            // p grows by frame time, so each flight lasts about one second; CubeOut makes the
            // spinner leave fast and settle slowly, while its scale grows linearly from 0.5 toward
            // 1.
            for (float p = 0f; p < 1f; p += Engine.DeltaTime)
            {
                yield return null;
                creature.Sprite.Scale = 0.5f + p * 0.5f;
                creature.Position = curve.GetPoint(Ease.CubeOut(p));
                creature.Visible = true;
                if (base.Scene.OnInterval(0.02f))
                {
                    SceneAs<Level>().ParticlesBG.Emit(DustStaticSpinner.P_Move, 1, creature.Position, Vector2.One * 4f);
                }
            }

            yield break;
        }
        #endregion CutsceneSegments
        public override void OnEnd(Level level)
        {
            if (this.player != null)
            {
                player.StateMachine.State = Player.StNormal;
                player.Speed.Y = 0f;
                while (player.CollideCheck<Solid>())
                {
                    player.Y--;
                }
                player.ForceCameraUpdate = false;
                player.DummyAutoAnimate = false;
                // This is the spot MadelineWalksUp walks to, so a skipped and a finished scene
                // leave the player in the same place.
                player.Position.X = oshiro.Position.X - 24;
                if (WasSkipped)
                {
                    level.Camera.Position = player.CameraTarget;
                    // On a skip the flight coroutines may not have run, so each spinner is
                    // instantiated, shown and placed on its home by index.
                    for (int j = 0; j < creatures.Count; j++)
                    {
                        creatures[j].ForceInstantiate();
                        creatures[j].Visible = true;
                        creatures[j].Position = creatureHomes[j];
                    }
                }
                level.Session.Audio.Music.SetProgress(0);
                level.Session.Audio.Apply(false);

                oshiro.Sprite.Play("idle", false, false);
                oshiro.Sprite.Scale.X = -1;
                Distort.Anxiety = 0;
                level.ResetZoom();
                level.Session.SetFlag("BZFR_open_attic_door", true);
            }
        }

        private Level level;
        private Player player;
        private CustomFactoryNPC oshiro;
        private List<DustStaticSpinner> creatures = new List<DustStaticSpinner>();
        private List<Vector2> creatureHomes = new List<Vector2>();
    }
    
}
