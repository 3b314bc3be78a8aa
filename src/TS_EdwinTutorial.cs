/*
 * Plays one of three short tutorial dialogs, chosen by phase, after putting the player in dummy
 * control and waiting for them to land. Phases 1 and 2 walk the player to 24 px left of the NPC
 * facing right; phase 3 walks them to 24 px right facing left. Any other phase skips straight to
 * the end. OnEnd returns control, lifts the player out of solids and snaps the camera if skipped.
 */
using Monocle;
using System.Collections;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities;

public class TS_EdwinTutorial : CutsceneEntity
{
    private Level level;
    private Player player;
    private CustomFactoryNPC edwin;
    private int phase;
    
    /// <summary>
    /// Phase picks the dialog and the side the player stands on.
    /// </summary>
    public TS_EdwinTutorial(CustomFactoryNPC edwin, int phase) : base(true, false)
    {
        this.edwin = edwin;
        this.phase = phase;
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

        while (!player.OnGround() || player.Speed.Y < 0f)
        {
            yield return null;
        }

        switch (phase)
        {
            case 1:
                // Walks forward at half speed.
                yield return player.DummyWalkToExact((int)edwin.Position.X - 24, false, 0.5f);
                player.Facing = Facings.Right;

                yield return Textbox.Say("SiTM_edwin_tutorial2b");
                break;
            
            case 2:
                yield return player.DummyWalkToExact((int)edwin.Position.X - 24, false, 0.5f);
                player.Facing = Facings.Right;
                
                yield return Textbox.Say("SiTM_edwin_tutorial4b");
                break;
            
            case 3:
                yield return player.DummyWalkToExact((int)edwin.Position.X + 24, false, 0.5f);
                player.Facing = Facings.Left;

                yield return Textbox.Say("SiTM_edwin_tutorial5b");
                break;
        }
        
        EndCutscene(level);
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

            // This cutscene changes no zoom, so only the camera position is snapped on skip.
            if (WasSkipped)
            {
                level.Camera.Position = player.CameraTarget;
            }
        }
    }
}
