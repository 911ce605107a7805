/*
 * Holds a mutable integer grid point that round-trips through an "X,Y" text form and compares
 * points by squared distance.
 */
using System;

namespace ZalviRen.Redbox.Application.Models
{
    public class GridCoordinates
    {
        public int X { get; set; }
        public int Y { get; set; }

        public GridCoordinates(int x, int y)
        {
            X = x;
            Y = y;
        }

        public override string ToString()
        {
            return $"{X},{Y}";
        }

        /// <summary>
        /// Parses the form ToString writes, e.g. "3,-4" gives X=3, Y=-4; null input yields null.
        /// </summary>
        public static GridCoordinates FromString(string s)
        {
            if (s == null)
                return null;

            var values = s.Split(',');
            var x = int.Parse(values[0]);
            var y = int.Parse(values[1]);
            return new GridCoordinates(x, y);
        }

        public int SquareDistanceTo(GridCoordinates coordinates)
        {
            var dx = X - coordinates.X;
            var dy = Y - coordinates.Y;
            // Squared distance without a square root, e.g. (1,2) to (4,6) gives 9+16=25, which is
            // enough to rank points by nearness.
            return (dx * dx) + (dy * dy);
        }
    }
}
