/*
 * Turns a list of shapes into a grid of coverage margins and the contour where the margin crosses
 * zero. Compute sizes the grid from the shapes' XZ boxes and fills each cell with the largest
 * Value of any shape, optionally at the terrain height; Trace then walks the cells and writes
 * outline segments into Edges. Values and the cached heights are reused between calls and only
 * grow, so they may be longer than W*H, and every reader indexes with W and H. Ground3D reads
 * Values, HeightAt and Edges after Compute.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BaseCoverage
{
    /// <summary>
    /// The coverage margin sampled on a regular grid over the shapes' bounds, with its outline traced as line
    /// segments (marching squares).
    /// </summary>
    internal sealed class Field
    {
        /// <summary>
        /// Starting value of every cell and the result for points outside the grid; any sampled
        /// margin above it replaces it.
        /// </summary>
        internal const float Outside = -1000f;

        /// <summary>Most cells a grid may have; the step is doubled until it fits.</summary>
        private const int MaxCells = 1048576;

        internal float X0;
        internal float Z0;
        internal float Step;
        internal int W;
        internal int H;
        internal float[] Values = Array.Empty<float>();
        private float[] _heights = Array.Empty<float>();

        /// <summary>Pairs of points, each pair one segment of the outline.</summary>
        internal readonly List<Vector2> Edges = new List<Vector2>();

        internal bool Empty => W == 0;

        /// <summary>
        /// Samples every shape on the grid and keeps the largest margin per cell. At ground level each cell is
        /// tested at the terrain height there (cells without terrain are skipped); otherwise at the shape's
        /// own height.
        /// </summary>
        internal void Compute(List<Shape> shapes, float step, bool atGround)
        {
            Edges.Clear();
            W = H = 0;
            if (shapes.Count == 0)
                return;

            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minZ = float.MaxValue;
            float maxZ = float.MinValue;
            foreach (Shape shape in shapes)
            {
                minX = Mathf.Min(minX, shape.MinX);
                maxX = Mathf.Max(maxX, shape.MaxX);
                minZ = Mathf.Min(minZ, shape.MinZ);
                maxZ = Mathf.Max(maxZ, shape.MaxZ);
            }

            // Example: bounds of 2000 by 2000 m at step 1 give 4,000,000 cells, which is over the
            // limit; step 2 gives 1,000,000, which fits.
            while ((maxX - minX) / step * ((maxZ - minZ) / step) > MaxCells)
                step *= 2f;

            Step = step;
            // The origin is snapped to a multiple of the step and pulled back one cell, and W and
            // H add two more. The outermost row and column on every side are therefore never in
            // any shape's sample range and stay Outside, so contours always close inside the grid.
            X0 = Mathf.Floor(minX / step) * step - step;
            Z0 = Mathf.Floor(minZ / step) * step - step;
            W = Mathf.CeilToInt((maxX - X0) / step) + 2;
            H = Mathf.CeilToInt((maxZ - Z0) / step) + 2;

            int count = W * H;
            // Buffers only grow; a smaller grid reuses the larger arrays.
            if (Values.Length < count)
            {
                Values = new float[count];
                _heights = new float[count];
            }

            for (int k = 0; k < count; k++)
            {
                Values[k] = Outside;
                // NaN marks a height not looked up yet; the cache is shared across shapes, so each
                // cell queries the terrain at most once.
                _heights[k] = float.NaN;
            }

            foreach (Shape shape in shapes)
            {
                // Each shape is sampled only over the cells its XZ box touches, clamped to the
                // grid.
                int c0 = Mathf.Max(0, Mathf.FloorToInt((shape.MinX - X0) / step));
                int c1 = Mathf.Min(W - 1, Mathf.CeilToInt((shape.MaxX - X0) / step));
                int r0 = Mathf.Max(0, Mathf.FloorToInt((shape.MinZ - Z0) / step));
                int r1 = Mathf.Min(H - 1, Mathf.CeilToInt((shape.MaxZ - Z0) / step));

                for (int row = r0; row <= r1; row++)
                {
                    for (int col = c0; col <= c1; col++)
                    {
                        int k = row * W + col;
                        float y;
                        if (atGround)
                        {
                            y = _heights[k];
                            if (float.IsNaN(y))
                            {
                                y = Ground.Height(X0 + col * step, Z0 + row * step, out float gh)
                                    ? gh
                                    : float.PositiveInfinity;
                                _heights[k] = y;
                            }

                            if (float.IsPositiveInfinity(y))
                                continue;
                        }
                        else
                        {
                            // Off the ground each shape is tested at the height of its A point.
                            y = shape.A.y;
                        }

                        float v = shape.Value(new Vector3(X0 + col * step, y, Z0 + row * step));
                        // Overlapping shapes combine as a union: the cell keeps the deepest
                        // margin.
                        if (v > Values[k])
                            Values[k] = v;
                    }
                }
            }

            Trace();
        }

        internal float HeightAt(int i, int j)
        {
            // Gives NaN for cells never sampled and positive infinity where no terrain was found.
            return _heights[j * W + i];
        }

        /// <summary>The margin at a point, interpolated between the four cells around it.</summary>
        internal float Sample(float x, float z)
        {
            if (W < 2)
                return Outside;

            // Example: Step 2, X0 0 and x 3 give fx 1.5, column 1 and tx 0.5, halfway between
            // columns 1 and 2.
            float fx = (x - X0) / Step;
            float fz = (z - Z0) / Step;
            int col = Mathf.FloorToInt(fx);
            int row = Mathf.FloorToInt(fz);
            // The last row and column have no neighbour to blend with, so points there count as
            // outside.
            if (col < 0 || row < 0 || col >= W - 1 || row >= H - 1)
                return Outside;

            float tx = fx - col;
            float tz = fz - row;
            int k = row * W + col;
            float near = Mathf.Lerp(Values[k], Values[k + 1], tx);
            float far = Mathf.Lerp(Values[k + W], Values[k + W + 1], tx);
            return Mathf.Lerp(near, far, tz);
        }

        private void Trace()
        {
            for (int row = 0; row < H - 1; row++)
            {
                for (int col = 0; col < W - 1; col++)
                {
                    int k = row * W + col;
                    float v00 = Values[k];
                    float v10 = Values[k + 1];
                    float v01 = Values[k + W];
                    float v11 = Values[k + W + 1];
                    // Bit 1 is the near-left corner, 2 near-right, 4 far-right and 8 far-left; a
                    // corner is inside only when its margin is strictly positive.
                    int mask = (v00 > 0f ? 1 : 0) | (v10 > 0f ? 2 : 0) | (v11 > 0f ? 4 : 0) | (v01 > 0f ? 8 : 0);
                    if (mask == 0 || mask == 15)
                        continue;

                    float x = X0 + col * Step;
                    float z = Z0 + row * Step;
                    // Each edge point sits where the margin crosses zero along that side of the
                    // cell.
                    Vector2 bottom = new Vector2(x + Cross(v00, v10) * Step, z);
                    Vector2 right = new Vector2(x + Step, z + Cross(v10, v11) * Step);
                    Vector2 top = new Vector2(x + Cross(v01, v11) * Step, z + Step);
                    Vector2 left = new Vector2(x, z + Cross(v00, v01) * Step);

                    switch (mask)
                    {
                        // A mask and its complement cut the same two sides, so they share a
                        // segment.
                        case 1:
                        case 14:
                            Add(left, bottom);
                            break;
                        case 2:
                        case 13:
                            Add(bottom, right);
                            break;
                        case 3:
                        case 12:
                            Add(left, right);
                            break;
                        case 4:
                        case 11:
                            Add(right, top);
                            break;
                        case 6:
                        case 9:
                            Add(bottom, top);
                            break;
                        case 7:
                        case 8:
                            Add(left, top);
                            break;
                        case 5:
                        case 10:
                        {
                            // Saddle: the cell's mean decides which corners are joined.
                            bool centreInside = (v00 + v10 + v01 + v11) * 0.25f > 0f;
                            // For mask 5 with the centre inside, the segments cut off the two
                            // outside corners and leave the inside ones joined through the middle;
                            // the other branch cuts off the inside corners instead.
                            if ((mask == 5) == centreInside)
                            {
                                Add(left, top);
                                Add(bottom, right);
                            }
                            else
                            {
                                Add(left, bottom);
                                Add(right, top);
                            }

                            break;
                        }
                    }
                }
            }
        }

        /// <summary>Where between two samples the margin crosses zero, as a fraction from the first.</summary>
        private static float Cross(float a, float b)
        {
            // The zero of the line through a and b is a/(a-b); e.g. a 3 and b -1 give 0.75 of the
            // way. Nearly equal values give the midpoint, and the clamp keeps the point on the
            // cell side.
            float d = a - b;
            return Mathf.Abs(d) < 1e-6f ? 0.5f : Mathf.Clamp01(a / d);
        }

        private void Add(Vector2 a, Vector2 b)
        {
            Edges.Add(a);
            Edges.Add(b);
        }
    }
}
