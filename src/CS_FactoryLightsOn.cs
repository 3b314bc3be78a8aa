/*
 * Plays a lights-on scene: it switches the session music, holds the player in the dummy state
 * until landing, and zooms in. It then steps the level's lighting alpha through a hand-timed
 * flicker sequence before settling at 0.12, turning off every ResizableDashSwitch light, and
 * zooming back out. LightSet and LightSetSmooth feed ApplyAlpha, which writes the live lighting
 * alpha and the session's offset from the level's base alpha. ApplyAlpha also updates the
 * "insideDark" backdrops, either at once or 0.05 s later. With the flashes setting on, flicker
 * steps are squeezed toward 0.5 and the final change becomes a 0.35 s fade. OnEnd applies the
 * final lighting directly, sets a gate flag and moves the respawn point.
 */
using Celeste.Mod.AbandonedFactoryHelper.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using System.Collections.Generic;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities {
    public class CS_FactoryLightsOn : CutsceneEntity {
        
        private Level level;

        private Player player;

        /// <summary>
        /// Follows the game's DisableFlashes setting; when true, it softens every non-absolute
        /// LightSet and turns LightSetSmooth into a fade.
        /// </summary>
        private static bool Photosensitive => Settings.Instance.DisableFlashes;

        public override void Added(Scene scene) {
            base.Added(scene);
            level = SceneAs<Level>();
            player = scene.Tracker.GetEntity<Player>();
        }

        public override void OnBegin(Level level) {
            // The music changes in OnBegin, before the coroutine waits for the player.
            level.Session.Audio.Music.Event = "event:/BZFR/OST/Steelsong_dirty";
            level.Session.Audio.Music.Param("fade", 1f);
            level.Session.Audio.Apply(false);
            Add(new Coroutine(Cutscene(), true));
        }

        private System.Collections.IEnumerator Cutscene() {
            while(player == null) {
                //player not found by first frame???
                player = Scene.Tracker.GetEntity<Player>();
                yield return null;
            }

            // wait on ground
            player.StateMachine.State = Player.StDummy;
            player.DummyAutoAnimate = true;

            while(!player.OnGround() || player.Speed.Y < 0) {
                yield return null;
            }
            // Zooms to 1.2x on screen point (160, 92) over 0.3 s. The sequence below moves alpha
            // between 0.2 and 0.5, with waits from 0.01 to 1.4 s.
            yield return level.ZoomTo(new Vector2(160, 92), 1.2f, 0.3f);

            LightSet(0.4f);
            yield return 0.01f;
            LightSet(0.45f);
            yield return 0.04f;
            LightSet(0.5f);
            yield return 1.3f;
            LightSet(0.45f);
            yield return 0.02f;
            LightSet(0.4f);
            yield return 0.03f;
            LightSet(0.5f);
            yield return 1.4f;
            LightSet(0.4f);
            yield return 0.02f;
            LightSet(0.35f);
            yield return 0.06f;
            LightSet(0.5f);
            yield return 1.1f;
            LightSet(0.35f);
            yield return 0.05f;
            LightSet(0.5f);
            yield return 0.9f;
            LightSet(0.35f);
            yield return 0.03f;
            LightSet(0.5f);
            yield return 0.6f;
            LightSet(0.35f);
            yield return 0.02f;
            LightSet(0.4f);
            yield return 0.06f;
            LightSet(0.5f);
            yield return 0.2f;
            LightSet(0.35f);
            yield return 0.06f;
            LightSet(0.3f);
            yield return 0.03f;
            LightSet(0.5f);
            yield return 0.1f;
            LightSet(0.35f);
            yield return 0.06f;
            LightSet(0.4f);
            yield return 0.03f;
            LightSet(0.5f);
            yield return 0.12f;
            LightSet(0.35f);
            yield return 0.06f;
            LightSet(0.4f);
            yield return 0.03f;
            LightSet(0.5f);
            yield return 0.12f;
            LightSet(0.3f);
            yield return 0.06f;
            LightSet(0.4f);
            yield return 0.03f;
            LightSet(0.5f);
            yield return 0.08f;
            LightSet(0.35f);
            yield return 0.06f;
            LightSet(0.3f);
            yield return 0.03f;
            LightSet(0.5f);
            yield return 0.07f;
            LightSet(0.3f);
            yield return 0.06f;
            LightSet(0.2f);
            yield return 0.05f;
            LightSet(0.5f);
            yield return 0.09f;
            LightSet(0.2f);
            yield return 0.06f;
            LightSet(0.5f);
            yield return 0.06f;

            // final transition into the correct settings
            LightSetSmooth(0.12f);
            foreach (ResizableDashSwitch sw in level.Tracker.GetEntities<ResizableDashSwitch>()) {
                sw.LightOff();
            }
            Audio.Play("event:/BZFR/SFX/spotlightOnFar");
            yield return 1f;

            // zoom back out
            yield return level.ZoomBack(0.3f); 


            EndCutscene(level);
        }

        /// <summary>
        /// With flashes disabled, it checks the sound and fades over time. Otherwise it makes an
        /// immediate absolute set whose backdrop update follows 0.05 s later.
        /// </summary>
        private void LightSetSmooth(float intensity) {
            if (Photosensitive) {
                PlayFlickerSfx(intensity);
                Add(new Coroutine(lightFadeRoutine(intensity)));
            } else {
                LightSet(intensity, false, true);
            }
        }

        private System.Collections.IEnumerator lightFadeRoutine(float target) {
            float from = level.Lighting.Alpha;
            // p advances by frame time over 0.35, so the CubeOut-eased fade lasts about 0.35 s.
            // The call after the loop lands exactly on the target.
            for (float p = 0f; p < 1f; p += Engine.DeltaTime / 0.35f) {
                ApplyAlpha(MathHelper.Lerp(from, target, Ease.CubeOut(p)), true);
                yield return null;
            }
            ApplyAlpha(target, true);
        }

        private void LightSet(float intensity, bool simult = false, bool absolute=false) {
            // The sound check uses the unscaled value, so a 0.2 step still plays the flicker sound
            // even when softened.
            PlayFlickerSfx(intensity);
            if(!absolute && Photosensitive) {
                // Scales the distance from 0.5 by 0.3: 0.2 becomes 0.41 and 0.35 becomes 0.455.
                intensity = 0.5f + (intensity - 0.5f) * 0.3f;
            }
            ApplyAlpha(intensity, simult);
        }

        private void ApplyAlpha(float intensity, bool simult=false) {
            level.Lighting.Alpha = intensity;
            // Stores the offset so that BaseLightingAlpha plus LightingAlphaAdd equals the alpha
            // set here.
            level.Session.LightingAlphaAdd = intensity - level.BaseLightingAlpha;
            if (simult) {
                SetBackdrops(intensity);
            } else {
                Add(new Coroutine(lightRoutine(intensity)));

            }
        }

        private void PlayFlickerSfx(float intensity) {

            // Only dips to 0.45 or lower play the sound; steps back up to 0.5 are silent.
            if(intensity <= 0.45f) {
                Audio.Play("event:/BZFR/SFX/lightFlickerFar");
            }
        }

        private void SetBackdrops(float intensity) {
            foreach (Backdrop bg in SceneAs<Level>().Background.GetEach<Backdrop>("insideDark"))
                bg.FadeAlphaMultiplier = (intensity - 0.1f) * 2.25f;
        }

        private System.Collections.IEnumerator lightRoutine(float intensity) {
            yield return 0.05f;
            SetBackdrops(intensity);
        }

        public override void OnEnd(Level level) {
            if(player != null) {
                player.StateMachine.State = Player.StNormal;
                player.Speed.Y = 0f;

                while(player.CollideCheck<Solid>()) {
                    player.Y--;
                }

                player.DummyAutoAnimate = false;
                player.DummyGravity = true;
                player.ForceCameraUpdate = false;
                player.Visible = true;

                // Absolute, so the flashes setting doesn't alter it, and simultaneous, so the
                // backdrops change right away instead of through a delayed coroutine. The value
                // 0.12 is also low enough to play the flicker sound.
                LightSet(0.12f, true, true);

                level.ResetZoom();
                foreach(ResizableDashSwitch sw in level.Tracker.GetEntities<ResizableDashSwitch>()) {
                    sw.LightOff();
                }
                // unlock gates and update respawn point
                level.Session.SetFlag("factory_move_gates_A", true);
                // Picks the level spawn nearest the player's final position.
                level.Session.RespawnPoint = level.Session.LevelData.Spawns.ClosestTo(player.Position);
            }
        }

        public CS_FactoryLightsOn() : base(true, false) { }
    }
}
