/*
 * A lightning sprite that travels from its start toward the lightbulb nearest the target it was
 * given, pointing at that bulb and stretching with its speed. It removes itself once within 8
 * pixels.
 */
using Microsoft.Xna.Framework;
using Monocle;
using System.Diagnostics.CodeAnalysis;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities;

public class LightbulbLightningEffect : Entity {
    Sprite sprite;
    Level level;
    Vector2 target;
    LightbulbFollower lightbulb;
    public LightbulbLightningEffect(Vector2 position, Vector2 target) : base(position) {
        Depth = 101;
        Add(sprite = AbandonedFactoryHelperModule.SpriteBank.Create("bulbLightning"));
        this.target = target;
        sprite.Rotation = Calc.Angle(Position, target);
    }

    public override void Awake(Scene scene) {
        base.Awake(scene);
        level = SceneAs<Level>();
        // The bulb it was sent to is the one nearest the target it was given.
        foreach (LightbulbFollower bulb in level.Tracker.GetEntities<LightbulbFollower>())
            if (lightbulb == null || Vector2.Distance(bulb.Center, target) < Vector2.Distance(lightbulb.Center, target)) lightbulb = bulb;
    }

    /// <summary>
    /// The distance check uses the previous frame's target, and a bulb must have been found in
    /// Awake. Each frame covers 20*DeltaTime of the gap, and the sprite stretches by 0.1 per pixel
    /// moved, so moving 10 pixels gives a horizontal scale of 2.
    /// </summary>
    public override void Update() {
        base.Update();
        if (Vector2.Distance(Position, target) < 8) {
            RemoveSelf();
        }
        // Retargets its bulb every frame, so a moving bulb is followed.
        target = lightbulb.Center;
        sprite.Rotation = Calc.Angle(Position, target);
        Vector2 prev = Position;
        Position = Vector2.Lerp(Position, target, Engine.DeltaTime * 20);
        sprite.Scale.X = 1 + 0.1f * Vector2.Distance(prev, Position);
    }
}
