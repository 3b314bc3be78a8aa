/*
 * Shows a BlackBars intro the first time the player enters, using the dialog title, display time
 * and alpha from the entity data. It is skipped if the session flag for this trigger is already
 * set, if a golden berry was grabbed, or if any follower is a CollabUtils2 speed berry. Setting
 * the flag before adding the bars makes the intro play only once per session.
 */
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.AbandonedFactoryHelper.Cutscenes;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities;

[CustomEntity("SolvovanHelper/CinematicIntroTrigger")]
public class CinematicIntroTrigger : Trigger {
    private string title, flag;
    private float showTime, alpha;
    private BlackBars blackbars;
    public CinematicIntroTrigger(EntityData data, Vector2 offset, EntityID id) : base(data, offset) {
        title      = data.Attr("dialogID", "");
        // The flag name embeds the EntityID, so each placed trigger keeps its own shown state.
        flag       = $"BZFR_intro_{id}";
        showTime = data.Float("showTime", 3);
        alpha    = data.Float("alpha",    1);
        Tag      = Tags.HUD;
    }

    public override void OnEnter(Player player) {
        base.OnEnter(player);
        // Every condition is read on each entry; only the first qualifying entry sets the flag and
        // shows the bars.
        if (!((SceneAs<Level>().Session.GetFlag(flag) || SceneAs<Level>().Session.GrabbedGolden)                  // Check for the flag and a golden. If any are true...
        || FollowersContainSpeedBerry(player.Leader.Followers))) {
            SceneAs<Level>().Session.SetFlag(flag);                                                   // Set the flag from the trigger
            SceneAs<Level>().Add(blackbars = new BlackBars(title, showTime, alpha));                  // Add the blackbars
        }
    }
    /// <summary>
    /// Matches on the full type name as a string, so this assembly needs no compile-time reference
    /// to CollabUtils2.
    /// </summary>
    private bool FollowersContainSpeedBerry(List<Follower> followers) => followers.Any(follower => follower.Entity.GetType().FullName == "Celeste.Mod.CollabUtils2.Entities.SpeedBerry");
}
