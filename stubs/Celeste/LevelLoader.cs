// Stand-in for Celeste's scene changes around a level: LevelEnter.Go, LevelLoader, LevelExit, OverworldLoader, Overworld (its chapter-select icons), HiresSnow.
using Monocle;

namespace Celeste {
    public class LevelEnter : Scene {
        public static void Go(Session session, bool fromSaveData) {
            On.Celeste.LevelEnter.Chain(GoBody)(session, fromSaveData);
        }

        private static void GoBody(Session session, bool fromSaveData) {
            Engine.Scene = new LevelLoader(session);
        }
    }

    // Builds the Level for the session on its first frame and hands over to it.
    public class LevelLoader : Scene {
        public Session Session;
        public Level Level;
        public Player.IntroTypes PlayerIntro = Player.IntroTypes.Respawn;

        public LevelLoader(Session session) {
            Session = session;
        }

        public override void Update() {
            base.Update();
            if (Level != null)
                return;
            Level = new Level { Session = Session };
            Level.LoadLevel(PlayerIntro, true);
            Engine.Scene = Level;
        }
    }

    public class LevelExit : Scene {
        public enum Mode { SaveAndQuit, Restart, Completed }

        public Mode ExitMode;
        public Session Session;
        private bool done;

        public LevelExit(Mode mode, Session session) {
            ExitMode = mode;
            Session = session;
        }

        public override void Update() {
            base.Update();
            if (done)
                return;
            done = true;
            if (ExitMode == Mode.Restart)
                Engine.Scene = new LevelLoader(Session);
            else
                Engine.Scene = new OverworldLoader(ExitMode == Mode.Completed ? Overworld.StartMode.AreaComplete : Overworld.StartMode.AreaQuit);
        }
    }

    public class OverworldLoader : Scene {
        public Overworld.StartMode StartMode;
        public HiresSnow Snow;
        private bool done;

        public OverworldLoader(Overworld.StartMode startMode, HiresSnow snow = null) {
            StartMode = startMode;
            Snow = snow;
        }

        public override void Update() {
            base.Update();
            if (done)
                return;
            done = true;
            Engine.Scene = new Overworld(StartMode, Snow ?? new HiresSnow());
        }
    }

    public class Overworld : Scene {
        public enum StartMode { Titlescreen, AreaComplete, AreaQuit }

        public HiresSnow Snow;

        // The chapter select: one icon per registered area, with the area's own front and back textures.
        public Overworld(StartMode mode, HiresSnow snow) {
            Snow = snow;
            foreach (AreaData area in AreaData.Areas) {
                MTexture front = GFX.Gui[area.Icon];
                Add(new OuiChapterSelectIcon(area.ID, front, GFX.Gui.Has(area.Icon + "_back") ? GFX.Gui[area.Icon + "_back"] : front));
            }
        }

        // Nothing draws, but the icons render every frame while the Overworld is the scene, so their Render hooks run.
        public override void Update() {
            base.Update();
            foreach (Entity icon in Entities)
                icon.Render();
        }
    }

    public class HiresSnow {
    }
}
