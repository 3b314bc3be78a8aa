// Stand-in for Celeste's SolidTiles: the room's solid tiles as a Solid with an 8x8 Grid collider.
using System;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public class SolidTiles : Solid {
        public Grid Grid;

        public SolidTiles(Vector2 position, LevelData data) : base(position, data.Bounds.Width, data.Bounds.Height, true) {
            int cellsX = (data.Bounds.Width + 7) / 8, cellsY = (data.Bounds.Height + 7) / 8;
            Grid = new Grid(cellsX, cellsY, 8f, 8f);
            // Marks every cell a rectangle touches; the game builds this grid from the room's tile
            // characters.
            foreach (Rectangle r in data.Solids) {
                int x0 = Math.Max(0, r.Left / 8), y0 = Math.Max(0, r.Top / 8);
                int x1 = Math.Min(cellsX, (r.Right + 7) / 8), y1 = Math.Min(cellsY, (r.Bottom + 7) / 8);
                for (int x = x0; x < x1; x++)
                    for (int y = y0; y < y1; y++)
                        Grid[x, y] = true;
            }
            Collider = Grid;
        }
    }
}
