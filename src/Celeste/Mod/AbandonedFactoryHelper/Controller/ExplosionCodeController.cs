/*
 * Tracks a sequence of explosion directions and, once the last twelve received equal a fixed
 * twelve-step code, spawns a heart-appear cutscene at the controller's position. Explosions report
 * their direction through UpdateExplosionDirection. That method reduces the vector to one of four
 * directions and keeps only the longest tail of the input history that still starts the code. On
 * Awake a session flag decides whether the puzzle begins solved, and every heart gem in the scene
 * is shown or hidden to match.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.AbandonedFactoryHelper.Entities;
using Celeste.Mod.Entities;

namespace Celeste.Mod.AbandonedFactoryHelper.Controller
{
    [Tracked]
    [CustomEntity("SolvovanHelper/ExplosionCodeController")]
    public class ExplosionCodeController : Entity
    {
        public const string SolvedFlag = "sitm_puzzle_solved";
        enum ExplosionDirection
        {
            Up = 0,
            Right = 1,
            Down = 2,
            Left = 3
        }

        private bool solved;
        private readonly List<ExplosionDirection> currentDirections = new List<ExplosionDirection>();
        /// <summary>
        /// The code in order; index i of currentDirections is compared with index i here, and its
        /// length of twelve is the count that triggers Solve.
        /// </summary>
        private static readonly List<ExplosionDirection> solution = new List<ExplosionDirection>
        {
            ExplosionDirection.Up,
            ExplosionDirection.Left,
            ExplosionDirection.Up,
            ExplosionDirection.Right,
            ExplosionDirection.Right,
            ExplosionDirection.Right,
            ExplosionDirection.Left,
            ExplosionDirection.Right,
            ExplosionDirection.Down,
            ExplosionDirection.Up,
            ExplosionDirection.Left,
            ExplosionDirection.Right
        };

        public ExplosionCodeController(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
        }

        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            // Read once here, so a flag set later in the same room does not change solved; with
            // the flag set, hearts are shown and later explosions are ignored.
            solved = SceneAs<Level>().Session.GetFlag(SolvedFlag);
            SetHeartsVisible(Scene, solved);
        }

        public void UpdateExplosionDirection(Vector2 dir)
{
    if (solved) return;

    // Example with the code starting Up, Left, Up: history [Up, Left] plus Up gives [Up, Left,
    // Up], still a prefix; plus Left instead gives [Up, Left, Left], which is trimmed to [Left,
    // Left], [Left], then [] before the loop stops.
    currentDirections.Add(ToDirection(dir));

    // Dropping the oldest entries until the rest starts the code keeps the longest usable tail;
    // the empty list always passes, so the loop ends. Because the list is cleared on reaching full
    // length, it never grows past the code and solution[i] stays in range.
    while (!IsPrefixOfSolution())
        currentDirections.RemoveAt(0);

    if (currentDirections.Count == solution.Count)
    {
        currentDirections.Clear();
        // Cleared and marked solved before Solve, so no later explosion can start a second heart
        // cutscene.
        solved = true;
        Solve();
    }
}

private bool IsPrefixOfSolution()
{
    for (int i = 0; i < currentDirections.Count; i++)
    {
        if (currentDirections[i] != solution[i])
            return false;
    }
    return true;
}

        private void Solve()
        {
            Scene.Add(new CS_HeartAppear(Position));
        }

        /// <summary>
        /// Enables, disables, shows or hides all heart gems in the scene
        /// </summary>
        public static void SetHeartsVisible(Scene scene, bool visible)
        {
            // Turns off collision and updates as well as drawing, and also hides bloom and light
            // components, so a hidden heart neither glows nor can be touched.
            foreach (Entity entity in scene.Entities)
                if (entity is HeartGem heart)
                {
                    heart.Visible = visible;
                    heart.Collidable = visible;
                    heart.Active = visible;

                    foreach (Component component in heart.Components)
                    {
                        if (component is BloomPoint)
                            component.Visible = visible;

                        if (component is VertexLight)
                            component.Visible = visible;
                    }
                }
        }

        private static ExplosionDirection ToDirection(Vector2 dir)
        {
            // The larger axis wins; a tie or a zero vector takes the vertical branch, and zero Y
            // counts as Up. Positive Y is down, so (3, -5) gives Up and (-4, 2) gives Left.
            return Math.Abs(dir.X) > Math.Abs(dir.Y) ? dir.X > 0 ? ExplosionDirection.Right : ExplosionDirection.Left
                : dir.Y > 0 ? ExplosionDirection.Down : ExplosionDirection.Up;
        }
    }
}
