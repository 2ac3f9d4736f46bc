/*
 * Lays equal-size RGBA tiles into one square byte atlas. SideFor picks the smallest power-of-two
 * side, starting at 16, whose grid of gutter-padded cells holds every tile. Pack then fills that
 * grid row by row and records each tile's top-left pixel. Gutter pixels and unused cells stay
 * zero.
 */
using System;
using System.Collections.Generic;

namespace MutagenicWilds
{
    // Pure packing arithmetic kept separate from Unity textures and host-asset file I/O.
    public static class AtlasPacker
    {
        public struct Cell { public int x; public int y; }

        public static int SideFor(int count, int tile, int gutter)
        {
            int cell = tile + gutter * 2;
            int side = 16;
            // With tile 32 and gutter 2 a cell is 36 pixels: side 64 fits 1 cell and side 128 fits
            // 3 x 3 = 9, so five tiles get 128. A count of zero returns 16.
            while ((side / cell) * (side / cell) < count)
                side *= 2;
            return side;
        }

        public static byte[] Pack(IList<byte[]> tiles, int tile, int gutter,
            out int side, out Cell[] cells)
        {
            side = SideFor(tiles.Count, tile, gutter);
            var atlas = new byte[side * side * 4];
            cells = new Cell[tiles.Count];
            int cell = tile + gutter * 2, cols = side / cell;
            for (int i = 0; i < tiles.Count; i++)
            {
                var t = tiles[i];
                if (t == null || t.Length != tile * tile * 4)
                    throw new ArgumentException("tile " + i + " is not " + tile + " x " + tile + " RGBA");
                // Tile i goes to column i % cols and row i / cols, and is inset by the gutter
                // inside its cell.
                int x = (i % cols) * cell + gutter, y = (i / cols) * cell + gutter;
                cells[i].x = x;
                cells[i].y = y;
                // Atlas rows are side pixels wide, so the tile is copied one row of tile * 4 bytes
                // at a time.
                for (int j = 0; j < tile; j++)
                    Buffer.BlockCopy(t, j * tile * 4, atlas, ((y + j) * side + x) * 4, tile * 4);
            }
            return atlas;
        }
    }
}
