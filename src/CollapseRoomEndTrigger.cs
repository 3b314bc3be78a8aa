/*
 * Plays a one-time end-of-room scene when the player enters. On entry the bulb stops following and
 * is lit. Oshiro is made non-collidable and, if he is already at his last waypoint, plays his
 * refill. A coroutine then forces Oshiro to that waypoint if needed, makes Edwin snap, drags the
 * bulb to its node and fake-explodes it, destroys every CollapseRoomEndBarrier, sends Oshiro off
 * to the left and makes Edwin vanish. ConsumeRefillAndGlow is shared by OnEnter and Sequence, so
 * the refill plays either on entry or after the forced move.
 */
using System.Collections;
using System.Collections.Generic;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities;

[CustomEntity("SolvovanHelper/CollapseRoomEndTrigger")]
public class CollapseRoomEndTrigger : Trigger {
    /// <summary>
    /// Pixels per second, scaled by Engine.DeltaTime each frame, so at 60 fps the bulb moves about
    /// 4.3 px per frame.
    /// </summary>
    private const float LightbulbMoveSpeed = 260f;

    public Sprite   EdwinSprite;
    public Vector2  EdwinNodePos, LightbulbNodePos;

    private bool triggered;

    public CollapseRoomEndTrigger(EntityData data, Vector2 offset) : base(data, offset) {
        // Needs at least two nodes: the first places Edwin and the second is where the bulb is
        // dragged.
        Vector2[] nodes  = data.NodesOffset(offset);
        EdwinNodePos     = nodes[0];
        LightbulbNodePos = nodes[1];

        Depth            = -100;
        Visible          = true;
        Add(EdwinSprite  = AbandonedFactoryHelperModule.SpriteBank.Create("edwin"));
        // Sprite positions are relative to the entity, so subtracting Position puts Edwin on his
        // node; Scale.X of -1 mirrors him horizontally.
        EdwinSprite.Position = EdwinNodePos - Position;
        EdwinSprite.Scale.X  = -1f;
        EdwinSprite.Play("idle", false, false);
    }

    public override void OnEnter(Player player) {
        base.OnEnter(player);
        // OnEnter fires on every entry, so this flag limits the scene to once per instance.
        if (triggered) {
            return;
        }
        triggered    = true;
        Level level  = SceneAs<Level>();
        RechargeOshiro oshiro  = level.Tracker.GetEntity<RechargeOshiro>();
        LightbulbFollower  bulb    = level.Tracker.GetEntity<LightbulbFollower> ();
        if (bulb != null) {
            bulb.StopFollowing();
            if (!bulb.IsActivated) {
                bulb.Activate();
            }
            Audio.Play("event:/BZFR/SFX/lightbulbAppearFast", bulb.Position);
        }
        if (oshiro != null) {
            oshiro.Collidable = false;
            // Only a refill at the last waypoint plays here; otherwise Sequence moves Oshiro there
            // first and plays it afterwards.
            if (oshiro.IsAtLastWaypoint) {
                ConsumeRefillAndGlow(oshiro, bulb);
            }
        }
        Add(new Coroutine(Sequence(), true));
    }

    private void ConsumeRefillAndGlow(RechargeOshiro oshiro, LightbulbFollower lb) {
        oshiro.PlayRefillImpact();
        oshiro.FadeOutGlow();
        if (lb != null) {
            Scene.Add(new LightbulbLightningEffect(oshiro.Center, lb.Center));
        }
    }

    private IEnumerator Sequence() {
        Level level     = SceneAs<Level>();
        RechargeOshiro oshiro = level.Tracker.GetEntity<RechargeOshiro>();
        if (oshiro != null) {
            oshiro.LockFacingTowards(EdwinNodePos);

            if (!oshiro.IsAtLastWaypoint) {
                oshiro.ForceToLastWaypoint();
                // Waits for the forced move to finish, so the facing and the lightning effect use
                // Oshiro's final position.
                while (oshiro.IsMoving) {
                    yield return null;
                }
                oshiro.LockFacingTowards(EdwinNodePos);

                ConsumeRefillAndGlow(oshiro, level.Tracker.GetEntity<LightbulbFollower>());
            }

            // A float yielded from a Monocle coroutine waits that many seconds before the next
            // step.
            yield return 0.25f;
        }
		  EdwinSprite.Play("snap", false, false);
        Audio.Play("event:/BZFR/SFX/snap", EdwinNodePos);
        yield return 0.5f;

        LightbulbFollower bulb = level.Tracker.GetEntity<LightbulbFollower>();
        if (bulb != null) {
            EdwinSprite.Play("point", false, false);
            // Calc.Approach never overshoots, so the bulb reaches the node and the loop ends once
            // it is within 0.1 px.
            while (Vector2.Distance(LightbulbNodePos, bulb.Position) > 0.1f) {
                bulb.Position = Calc.Approach(bulb.Position, LightbulbNodePos, Engine.DeltaTime * LightbulbMoveSpeed);
                yield return null;
            }
            yield return 0.3f;

            bulb.FakeExplode(true);
            Input.Rumble(RumbleStrength.Strong, RumbleLength.Long);
            level.DirectionalShake(Vector2.UnitX);

            // Every barrier in the level is destroyed here, whatever its group.
            foreach (CollapseRoomEndBarrier b in level.Tracker.GetEntities<CollapseRoomEndBarrier>()) {
                b.Destroy();
            }

            if (oshiro != null) {
                // Aims Oshiro at a point 64 px past the room's left edge, at his current height.
                oshiro.ZoomAway(new Vector2(level.Bounds.Left - 64, oshiro.Y), 0.8f);
            }

            yield return 0.3f;
            bulb.RemoveSelf();
        }
        // Runs whether or not a bulb was found; Edwin is hidden after the 0.7 s wait.
        EdwinSprite.Play("disappear", false, false);
        Audio.Play("event:/BZFR/SFX/edwinDisappear", EdwinNodePos);
        yield return 0.7f;
        EdwinSprite.Visible = false;
    }
}
