/*
 * Map trigger that starts a cutscene chosen by its integer scene setting: 0 adds the drive-intro
 * cutscene to the level, while 1 and any other value do nothing. Nothing stops it from firing
 * again, so each entry with scene 0 adds a new cutscene.
 */
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.Entities;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    [CustomEntity("SolvovanHelper/FactoryCutsceneTrigger")]
    public class FactoryCutsceneTrigger : Trigger
    {
        int scene;

        public FactoryCutsceneTrigger(EntityData data, Vector2 offset)
            : base(data, offset)
        {
            scene = data.Int("scene", 0);
        }

        public override void Awake(Scene scene)
        {
            base.Awake(scene);
        }

        public override void OnEnter(Player player)
        {
            base.OnEnter(player);

            switch (scene)
            {
                case 0:
                    SceneAs<Level>().Add(new CS_DriveIntro());
                    break;
                case 1:
                    break;
            }
        }
    }
}
