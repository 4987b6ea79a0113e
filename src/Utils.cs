/*
 * Converts angles between degrees and radians and handles axis-aligned boxes held as min and max
 * Vector3 pairs, changed in place through ref parameters. Boxes can be grown by a point or another
 * box, clipped to an overlap, tested for overlap, and rebuilt around their image under a matrix;
 * Actor.GetRenderBounds uses the last to turn its local box into world bounds.
 */
using System;
using System.Linq;

namespace PSSCommon
{
    public class Utils
    {    
        public static float Deg2Rad( float degrees )
        {
            // For example 90 degrees gives 90 * 3.14159 / 180, about 1.5708 radians; Rad2Deg
            // applies the inverse factor.
            return degrees * (float)Math.PI / 180.0f;
        }

        public static float Rad2Deg( float radians )
        {
            return radians * 180.0f / (float)Math.PI;
        }

        #region bounds
        // Extends the minBounds and maxBounds to cover point.
        public static void AddPointToBounds(ref Sce.PlayStation.Core.Vector3 minBounds, ref Sce.PlayStation.Core.Vector3 maxBounds, Sce.PlayStation.Core.Vector3 point)
        {
            // Each axis is widened on its own: bounds (0,0,0)-(1,1,1) with point (2,-1,0.5) become
            // (0,-1,0)-(2,1,1).
            minBounds.X = Math.Min(minBounds.X, point.X);
            minBounds.Y = Math.Min(minBounds.Y, point.Y);
            minBounds.Z = Math.Min(minBounds.Z, point.Z);
            maxBounds.X = Math.Max(maxBounds.X, point.X);
            maxBounds.Y = Math.Max(maxBounds.Y, point.Y);
            maxBounds.Z = Math.Max(maxBounds.Z, point.Z);
        }

        // Extends the minBounds and maxBounds to cover other bounds.
        public static void UnionBounds(ref Sce.PlayStation.Core.Vector3 minBounds, ref Sce.PlayStation.Core.Vector3 maxBounds, Sce.PlayStation.Core.Vector3 otherMinBounds, Sce.PlayStation.Core.Vector3 otherMaxBounds)
        {
            // The X test alone gates the merge: a box whose min.X equals its max.X, such as
            // Actor's default bounds, is skipped, but Y and Z of an accepted box are merged
            // unchecked.
            if (otherMaxBounds.X > otherMinBounds.X)
            {
                // If otherMaxBounds is not larger than otherMinBounds on X, there's no useful contribution to make.
                minBounds.X = Math.Min(minBounds.X, otherMinBounds.X);
                minBounds.Y = Math.Min(minBounds.Y, otherMinBounds.Y);
                minBounds.Z = Math.Min(minBounds.Z, otherMinBounds.Z);
                maxBounds.X = Math.Max(maxBounds.X, otherMaxBounds.X);
                maxBounds.Y = Math.Max(maxBounds.Y, otherMaxBounds.Y);
                maxBounds.Z = Math.Max(maxBounds.Z, otherMaxBounds.Z);
            }
        }

        // Clips the area covered by minBounds and maxBounds to only the overlapping area with other bounds.
        public static void ClipBounds(ref Sce.PlayStation.Core.Vector3 minBounds, ref Sce.PlayStation.Core.Vector3 maxBounds, Sce.PlayStation.Core.Vector3 otherMinBounds, Sce.PlayStation.Core.Vector3 otherMaxBounds)
        {
            // When the boxes don't overlap the result comes out inverted, e.g. X ranges [0,1] and
            // [2,3] give min.X 2 and max.X 1, so callers must test before use.
            minBounds.X = Math.Max(minBounds.X, otherMinBounds.X);
            minBounds.Y = Math.Max(minBounds.Y, otherMinBounds.Y);
            minBounds.Z = Math.Max(minBounds.Z, otherMinBounds.Z);
            maxBounds.X = Math.Min(maxBounds.X, otherMaxBounds.X);
            maxBounds.Y = Math.Min(maxBounds.Y, otherMaxBounds.Y);
            maxBounds.Z = Math.Min(maxBounds.Z, otherMaxBounds.Z);
        }

        // Returns whether the minBounds and maxBounds collide or not.
        public static bool DoBoundsIntersect(Sce.PlayStation.Core.Vector3 minBounds, Sce.PlayStation.Core.Vector3 maxBounds, Sce.PlayStation.Core.Vector3 otherMinBounds, Sce.PlayStation.Core.Vector3 otherMaxBounds)
        {
            // Comparisons are strict, so boxes that only share a face don't intersect: X ranges
            // [0,1] and [1,2] fail on maxBounds.X <= otherMinBounds.X.
            if (minBounds.X >= otherMaxBounds.X
                || maxBounds.X <= otherMinBounds.X
                || minBounds.Y >= otherMaxBounds.Y
                || maxBounds.Y <= otherMinBounds.Y
                || minBounds.Z >= otherMaxBounds.Z
                || maxBounds.Z <= otherMinBounds.Z)
            {
                return false;
            }

            return true;
        }

        // Transforms Bounds by mat.
        public static void TransformBounds(ref Sce.PlayStation.Core.Vector3 minBounds, ref Sce.PlayStation.Core.Vector3 maxBounds, ref Sce.PlayStation.Core.Matrix4 mat)
        {
            // All eight corners are transformed because a rotation can move any of them to an
            // extreme; a [-1,1] cube turned 45 degrees about Z yields X and Y ranges of about
            // ±1.414, so the result can be larger than the box it encloses.
            Sce.PlayStation.Core.Vector3[] verts = new Sce.PlayStation.Core.Vector3[8];
            verts[0] = new Sce.PlayStation.Core.Vector3(minBounds.X, minBounds.Y, minBounds.Z);
            verts[1] = new Sce.PlayStation.Core.Vector3(minBounds.X, minBounds.Y, maxBounds.Z);
            verts[2] = new Sce.PlayStation.Core.Vector3(minBounds.X, maxBounds.Y, minBounds.Z);
            verts[3] = new Sce.PlayStation.Core.Vector3(minBounds.X, maxBounds.Y, maxBounds.Z);
            verts[4] = new Sce.PlayStation.Core.Vector3(maxBounds.X, minBounds.Y, minBounds.Z);
            verts[5] = new Sce.PlayStation.Core.Vector3(maxBounds.X, minBounds.Y, maxBounds.Z);
            verts[6] = new Sce.PlayStation.Core.Vector3(maxBounds.X, maxBounds.Y, minBounds.Z);
            verts[7] = new Sce.PlayStation.Core.Vector3(maxBounds.X, maxBounds.Y, maxBounds.Z);

            for (int ii = 0; ii < 8; ++ii)
            {
                verts[ii] = mat.TransformPoint(verts[ii]);
            }

            // Seeding from the first transformed corner, not the incoming bounds, keeps the
            // untransformed box out of the result.
            minBounds = verts[0];
            maxBounds = verts[0];
            for (int ii = 1; ii < 8; ++ii)
            {
                minBounds.X = Math.Min(minBounds.X, verts[ii].X);
                minBounds.Y = Math.Min(minBounds.Y, verts[ii].Y);
                minBounds.Z = Math.Min(minBounds.Z, verts[ii].Z);
                maxBounds.X = Math.Max(maxBounds.X, verts[ii].X);
                maxBounds.Y = Math.Max(maxBounds.Y, verts[ii].Y);
                maxBounds.Z = Math.Max(maxBounds.Z, verts[ii].Z);
            }
        }
        #endregion

    }
}
