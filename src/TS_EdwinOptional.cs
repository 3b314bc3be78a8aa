/*
 * Runs an optional talk with an NPC. The player is put in dummy control and waits to land, walks
 * to 16 px right of the NPC, faces left and plays a dialog. The dialog's triggers zoom the camera
 * in while the NPC plays "excited", then zoom back. OnEnd returns control, lifts the player out of
 * solids, snaps the camera on skip, and disables the NPC's talker, leaving it tinkering with
 * Scale.X -1.
 */
using Monocle;
using System.Collections;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities;

public class TS_EdwinOptional : CutsceneEntity
{
    private Level level;
    private Player player;
    private CustomFactoryNPC edwin;
    
    /// <summary>
    /// Fades in when skipped and does not end the chapter.
    /// </summary>
    public TS_EdwinOptional(CustomFactoryNPC npc) : base(true, false)
    {
        edwin = npc;
    }
    
    public override void Added(Scene scene)
    {
        base.Added(scene);
        level = SceneAs<Level>();
        player = scene.Tracker.GetEntity<Player>();
    }

    public override void OnBegin(Level level)
    {
        Add(new Coroutine(Cutscene()));
    }
    
    private IEnumerator Cutscene()
    {
        // The player may not be tracked yet when Added runs, so it is polled each frame.
        while (player == null)
        {
            player = Scene.Tracker.GetEntity<Player>();
            yield return null;
        }
        
        player.StateMachine.State = Player.StDummy;
        player.ForceCameraUpdate = true;
        player.DummyAutoAnimate = true;

        // Waits until the player is grounded and not rising before the walk starts.
        while (!player.OnGround() || player.Speed.Y < 0f)
        {
            yield return null;
        }
        
        yield return player.DummyWalkToExact((int)edwin.Position.X + 16);
        player.Facing = Facings.Left;
        
        // The two coroutines are dialog triggers, run as the textbox reaches each one.
        yield return Textbox.Say("SiTM_edwin_wires_optional", CamZoomInEdwinSurprised, CamZoomOut);
        
        EndCutscene(level);
    }
    
    private IEnumerator CamZoomInEdwinSurprised()
    {
        // The zoom runs on its own coroutine, so this trigger waits only 0.6 s.
        Add(new Coroutine(AsyncCamZoomIn()));
        yield return 0.2f;
        
        // Make edwin look towards the player
        edwin.Sprite.Play("excited");
        edwin.Sprite.Scale.X = 1f;
        
        yield return 0.4f;
    }

    private IEnumerator AsyncCamZoomIn()
    {
        // Zooms to 1.5x around screen point (110, 100) over 0.3 s.
        yield return level.ZoomTo(new Vector2(110f, 100f), 1.5f, 0.3f);
    }

    private IEnumerator CamZoomOut()
    {
        edwin.Sprite.Play("idle");

        yield return level.ZoomBack(1f);
    }
    
    public override void OnEnd(Level level)
    {
        if (player != null)
        {
            player.StateMachine.State = Player.StNormal;
            player.Speed.Y = 0f;

            // Lifts the player one pixel at a time until no solid overlaps.
            while (player.CollideCheck<Solid>())
            {
                player.Y -= 1f;
            }
            
            player.ForceCameraUpdate = false;
            player.DummyAutoAnimate = false;

            // A skip can leave the camera and zoom mid-move, so both are snapped back.
            if (WasSkipped)
            {
                level.Camera.Position = player.CameraTarget;
                level.ResetZoom();
            }
            
            edwin.Talker.Enabled = false;
            edwin.Sprite.Scale.X = -1f;
            edwin.Sprite.Play("tinkering");
        }
    }
}
