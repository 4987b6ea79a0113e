using System;
using System.Linq;

namespace PSSCommon
{
    public class CollisionUtils
    {
        // Call this with a line segment starting at start, finishing at end.  Returns the fraction of the segment where the intersection takes place - between 0 (at start) and 1 (at end).
        // or if there isn't an intersection, -1.0.
        public static float TestRayWithAABB(Sce.PlayStation.Core.Vector3 start, Sce.PlayStation.Core.Vector3 end, Sce.PlayStation.Core.Vector3 aabb_min, Sce.PlayStation.Core.Vector3 aabb_max)
        {
            // Slab method: [near_t, far_t] starts as the whole segment and each axis narrows it. A
            // segment from (-2,0,0) to (2,0,0) against a box from -1 to 1 gets X clipped to [0.25,
            // 0.75] while Y and Z leave it alone, so 0.25 is returned; a start inside the box
            // returns 0.
            float near_t = 0.0f;
            float far_t = 1.0f;

            ClipLineAxisToAABB(aabb_min.X, aabb_max.X, start.X, end.X, ref near_t, ref far_t);
            // An empty interval on any axis means a miss, so the remaining axes are skipped.
            if (far_t < near_t)
                return -1.0f;

            ClipLineAxisToAABB(aabb_min.Y, aabb_max.Y, start.Y, end.Y, ref near_t, ref far_t);
            if (far_t < near_t)
                return -1.0f;

            ClipLineAxisToAABB(aabb_min.Z, aabb_max.Z, start.Z, end.Z, ref near_t, ref far_t);
            if (far_t < near_t)
                return -1.0f;

            return near_t;
        }

        // Helper function for TestRayWithAABB.
        static void ClipLineAxisToAABB(float axis_min, float axis_max, float line_start, float line_end, ref float near_t, ref float far_t)
        {
            float dir = line_end - line_start;
            // Movement along this axis is too small to divide by: the segment either lies within
            // the slab for its whole length or misses it entirely.
            if (dir > -0.0000001f && dir < 0.0000001f)
            {
                if (line_start < axis_min || line_start > axis_max)
                {
                    // near_t = 1 and far_t = 0 is the empty-interval marker the caller tests with
                    // far_t < near_t.
                    near_t = 1.0f;
                    far_t = 0.0f;
                }
            }
            else
            {
                float dir_inv = 1.0f / dir;
                // Parameters where the segment crosses the min and max planes of this axis; they
                // come out in reverse order when the segment runs toward decreasing values.
                float near = (axis_min - line_start) * dir_inv;
                float far = (axis_max - line_start) * dir_inv;
                if (near > far)
                {
                    float tmp = near;
                    near = far;
                    far = tmp;
                }
                // This axis's crossing interval does not overlap what is left, so the result is
                // marked empty.
                if (near > far_t || far < near_t)
                {
                    near_t = 1.0f;
                    far_t = 0.0f;
                }
                else
                {
                    // Keep only the overlap of the two intervals.
                    near_t = Math.Max(near_t, near);
                    far_t = Math.Min(far_t, far);
                }
            }
        }

        // Separating axis theorem-based test to see if one oriented bounding box intersects another.
        // See http://www.gamasutra.com/view/feature/3383/simple_intersection_tests_for_games.php?page=3
        //     "Real-Time Rendering" by Akenine-Möller

        // Matrix transforms each box from local to world space.
        // Both boxes are defined in local space between their min_bounds and max_bounds.
        // Returns true if they intersect, false if they don't.
        public static bool TestOOBBWithOOBB(Sce.PlayStation.Core.Matrix4 a_matrix, Sce.PlayStation.Core.Vector3 a_min_bounds, Sce.PlayStation.Core.Vector3 a_max_bounds,
                                            Sce.PlayStation.Core.Matrix4 b_matrix, Sce.PlayStation.Core.Vector3 b_min_bounds, Sce.PlayStation.Core.Vector3 b_max_bounds)
        {
            // Find world-space centre point and half-diagonal of each bounding box.
            Sce.PlayStation.Core.Vector3 a_centre = a_matrix.TransformPoint((a_min_bounds + a_max_bounds) * 0.5f);
            Sce.PlayStation.Core.Vector3 b_centre = b_matrix.TransformPoint((b_min_bounds + b_max_bounds) * 0.5f);
            // Extents below come from the local bounds, so the axis rows read from these matrices
            // must be unit length for extents and projections to share units.
            a_matrix = a_matrix.Transpose(); b_matrix = b_matrix.Transpose();    // so that the rows read below are each box's axes

            float[] a_extents = new float[3];
            float[] b_extents = new float[3];
            // Half-sizes in local units; bounds from -1 to 3 give extent 2 around a centre of 1.
            a_extents[0] = (a_max_bounds.X - a_min_bounds.X) * 0.5f;
            a_extents[1] = (a_max_bounds.Y - a_min_bounds.Y) * 0.5f;
            a_extents[2] = (a_max_bounds.Z - a_min_bounds.Z) * 0.5f;
            b_extents[0] = (b_max_bounds.X - b_min_bounds.X) * 0.5f;
            b_extents[1] = (b_max_bounds.Y - b_min_bounds.Y) * 0.5f;
            b_extents[2] = (b_max_bounds.Z - b_min_bounds.Z) * 0.5f;

            // Axes to be tested are a 0, a 1, a 2, b 0, b 1, b 2, and cross products.  Extra 9 are the axes to test for cross product axes.

            // Cosine matrix.
            float[,] mtx_cos = new float[3, 3];
            // Absolute cosine matrix.  With an epsilon as it doesn't like parallel axes.
            float[,] mtx_abs_cos = new float[3, 3];

            // Compute rotation matrix expressing b in a's coordinate frame.
            mtx_cos[0, 0] = Sce.PlayStation.Core.Vector3.Dot(a_matrix.RowX.Xyz, b_matrix.RowX.Xyz);
            mtx_cos[0, 1] = Sce.PlayStation.Core.Vector3.Dot(a_matrix.RowX.Xyz, b_matrix.RowY.Xyz);
            mtx_cos[0, 2] = Sce.PlayStation.Core.Vector3.Dot(a_matrix.RowX.Xyz, b_matrix.RowZ.Xyz);
            mtx_cos[1, 0] = Sce.PlayStation.Core.Vector3.Dot(a_matrix.RowY.Xyz, b_matrix.RowX.Xyz);
            mtx_cos[1, 1] = Sce.PlayStation.Core.Vector3.Dot(a_matrix.RowY.Xyz, b_matrix.RowY.Xyz);
            mtx_cos[1, 2] = Sce.PlayStation.Core.Vector3.Dot(a_matrix.RowY.Xyz, b_matrix.RowZ.Xyz);
            mtx_cos[2, 0] = Sce.PlayStation.Core.Vector3.Dot(a_matrix.RowZ.Xyz, b_matrix.RowX.Xyz);
            mtx_cos[2, 1] = Sce.PlayStation.Core.Vector3.Dot(a_matrix.RowZ.Xyz, b_matrix.RowY.Xyz);
            mtx_cos[2, 2] = Sce.PlayStation.Core.Vector3.Dot(a_matrix.RowZ.Xyz, b_matrix.RowZ.Xyz);

            // Vector between centres, then its components along A's axes, so later tests work in
            // A's frame.
            Sce.PlayStation.Core.Vector3 t = b_centre - a_centre;
            float[] t_comps = new float[3];
            t_comps[0] = Sce.PlayStation.Core.Vector3.Dot(t, a_matrix.RowX.Xyz);
            t_comps[1] = Sce.PlayStation.Core.Vector3.Dot(t, a_matrix.RowY.Xyz);
            t_comps[2] = Sce.PlayStation.Core.Vector3.Dot(t, a_matrix.RowZ.Xyz);

            // Compute common subexpressions.  Add in an epsilon term to counter arithmetic errors when a and b are parallel.
            for (int ii = 0; ii < 3; ++ii)
            {
                for (int jj = 0; jj < 3; ++jj)
                    mtx_abs_cos[ii, jj] = Math.Abs(mtx_cos[ii, jj]) + 0.00001f;
            }

            // Each test projects both boxes onto an axis L: rad_a and rad_b are the half-widths of
            // their shadows, and the centre distance is projected too. If that distance exceeds
            // rad_a + rad_b, L separates them and the boxes cannot touch. For the cross-product
            // axes the extents along the two crossed axes drop out, since they project to zero.
            // Those axes are not normalised, but both sides of the comparison scale by the same
            // length, so the result is unchanged.
            float rad_b;
            float rad_a;

            // Test axes L = A0, L = A1, L = A2
            for (int ii = 0; ii < 3; ++ii)
            {
                rad_a = a_extents[ii];
                rad_b = b_extents[0] * mtx_abs_cos[ii, 0] + b_extents[1] * mtx_abs_cos[ii, 1] + b_extents[2] * mtx_abs_cos[ii, 2];
                // Face axes of A: t_comps already holds the centre distance along them.
                if (Math.Abs(t_comps[ii]) > rad_a + rad_b)
                    return false;
            }

            // Test axes L = B0, L = B1, L = B2
            for (int ii = 0; ii < 3; ++ii)
            {
                rad_a = a_extents[0] * mtx_abs_cos[0, ii] + a_extents[1] * mtx_abs_cos[1, ii] + a_extents[2] * mtx_abs_cos[2, ii];
                rad_b = b_extents[ii];
                // Face axes of B: the centre offset is carried into B's frame through column ii of
                // the cosine matrix.
                if (Math.Abs(t_comps[0] * mtx_cos[0, ii] + t_comps[1] * mtx_cos[1, ii] + t_comps[2] * mtx_cos[2, ii]) > rad_a + rad_b)
                    return false;
            }

            // Test axis L = A0 x B0
            rad_a = a_extents[1] * mtx_abs_cos[2, 0] + a_extents[2] * mtx_abs_cos[1, 0];
            rad_b = b_extents[1] * mtx_abs_cos[0, 2] + b_extents[2] * mtx_abs_cos[0, 1];
            if (Math.Abs(t_comps[2] * mtx_cos[1, 0] - t_comps[1] * mtx_cos[2, 0]) > rad_a + rad_b)
                return false;

            // Test axis L = A0 x B1
            rad_a = a_extents[1] * mtx_abs_cos[2, 1] + a_extents[2] * mtx_abs_cos[1, 1];
            rad_b = b_extents[0] * mtx_abs_cos[0, 2] + b_extents[2] * mtx_abs_cos[0, 0];
            if (Math.Abs(t_comps[2] * mtx_cos[1, 1] - t_comps[1] * mtx_cos[2, 1]) > rad_a + rad_b)
                return false;

            // Test axis L = A0 x B2
            rad_a = a_extents[1] * mtx_abs_cos[2, 2] + a_extents[2] * mtx_abs_cos[1, 2];
            rad_b = b_extents[0] * mtx_abs_cos[0, 1] + b_extents[1] * mtx_abs_cos[0, 0];
            if (Math.Abs(t_comps[2] * mtx_cos[1, 2] - t_comps[1] * mtx_cos[2, 2]) > rad_a + rad_b)
                return false;

            // Test axis L = A1 x B0
            rad_a = a_extents[0] * mtx_abs_cos[2, 0] + a_extents[2] * mtx_abs_cos[0, 0];
            rad_b = b_extents[1] * mtx_abs_cos[1, 2] + b_extents[2] * mtx_abs_cos[1, 1];
            if (Math.Abs(t_comps[0] * mtx_cos[2, 0] - t_comps[2] * mtx_cos[0, 0]) > rad_a + rad_b)
                return false;

            // Test axis L = A1 x B1
            rad_a = a_extents[0] * mtx_abs_cos[2, 1] + a_extents[2] * mtx_abs_cos[0, 1];
            rad_b = b_extents[0] * mtx_abs_cos[1, 2] + b_extents[2] * mtx_abs_cos[1, 0];
            if (Math.Abs(t_comps[0] * mtx_cos[2, 1] - t_comps[2] * mtx_cos[0, 1]) > rad_a + rad_b)
                return false;

            // Test axis L = A1 x B2
            rad_a = a_extents[0] * mtx_abs_cos[2, 2] + a_extents[2] * mtx_abs_cos[0, 2];
            rad_b = b_extents[0] * mtx_abs_cos[1, 1] + b_extents[1] * mtx_abs_cos[1, 0];
            if (Math.Abs(t_comps[0] * mtx_cos[2, 2] - t_comps[2] * mtx_cos[0, 2]) > rad_a + rad_b)
                return false;

            // Test axis L = A2 x B0
            rad_a = a_extents[0] * mtx_abs_cos[1, 0] + a_extents[1] * mtx_abs_cos[0, 0];
            rad_b = b_extents[1] * mtx_abs_cos[2, 2] + b_extents[2] * mtx_abs_cos[2, 1];
            if (Math.Abs(t_comps[1] * mtx_cos[0, 0] - t_comps[0] * mtx_cos[1, 0]) > rad_a + rad_b)
                return false;

            // Test axis L = A2 x B1
            rad_a = a_extents[0] * mtx_abs_cos[1, 1] + a_extents[1] * mtx_abs_cos[0, 1];
            rad_b = b_extents[0] * mtx_abs_cos[2, 2] + b_extents[2] * mtx_abs_cos[2, 0];
            if (Math.Abs(t_comps[1] * mtx_cos[0, 1] - t_comps[0] * mtx_cos[1, 1]) > rad_a + rad_b)
                return false;

            // Test axis L = A2 x B2
            rad_a = a_extents[0] * mtx_abs_cos[1, 2] + a_extents[1] * mtx_abs_cos[0, 2];
            rad_b = b_extents[0] * mtx_abs_cos[2, 1] + b_extents[1] * mtx_abs_cos[2, 0];
            if (Math.Abs(t_comps[1] * mtx_cos[0, 2] - t_comps[0] * mtx_cos[1, 2]) > rad_a + rad_b)
                return false;

            // No separating axis found - intersection.
            return true;
        }

        // This triangle can be at any angle; formula adapted from Eberly's book.
        public static bool TestSphereWithTriangle(Sce.PlayStation.Core.Vector3 posA, Sce.PlayStation.Core.Vector3 posB, Sce.PlayStation.Core.Vector3 posC, Sce.PlayStation.Core.Vector3 centre, float radius)
        {
            // Translate so that sphere is at origin.
            posA -= centre;
            posB -= centre;
            posC -= centre;

            // With the sphere centre at the origin, each vertex dotted with itself is its squared
            // distance from the centre, which the tests below compare with radius2.
            float radius2 = radius * radius;

            // Plane contains triangle; plane defined as normal dot point = dist_to_origin where normal is the normal of the plane and point is a point on the plane.
            Sce.PlayStation.Core.Vector3 normal = (posB - posA).Cross(posC - posA);
            float plane_dist_to_origin = normal.Dot(posA);
            float normal_len_sqr = normal.Dot(normal);
            // Signed plane distance is plane_dist_to_origin / |normal|; squaring both sides
            // compares it with radius without a square root or division. A degenerate triangle has
            // a zero normal, so this test never rejects it.
            if (plane_dist_to_origin * plane_dist_to_origin > radius2 * normal_len_sqr)
                return false; // Sphere further from plane than radius; no intersect.

            // Now test whether the closest point on the triangle plane to the sphere centre is in the triangle.

            float a00 = posA.Dot(posA);
            float a01 = posA.Dot(posB);
            float a02 = posA.Dot(posC);
            float a11 = posB.Dot(posB);
            float a12 = posB.Dot(posC);
            float a22 = posC.Dot(posC);

            // a01 > a00 means (B - A)·(-A) < 0, i.e. edge AB leads away from the centre at A; with
            // AC doing the same and A out of reach, the centre sits in A's corner region.
            if (a00 > radius2 && a01 > a00 && a02 > a00)
                return false; // Sphere further than radius beyond vertex A; no intersect.
            if (a11 > radius2 && a01 > a11 && a12 > a11)
                return false; // Sphere further than radius beyond vertex B; no intersect.
            if (a22 > radius2 && a02 > a22 && a12 > a22)
                return false; // Sphere further than radius beyond vertex C; no intersect.

            Sce.PlayStation.Core.Vector3 e_00 = posB - posA;
            Sce.PlayStation.Core.Vector3 e_11 = posC - posB;
            Sce.PlayStation.Core.Vector3 e_22 = posA - posC;
            // Each d is an edge's start vertex dotted with that edge: A·(B - A) = a01 - a00, and
            // likewise for the other two edges.
            float d_00 = a01 - a00;
            float d_11 = a12 - a11;
            float d_22 = a02 - a22;

            float e_00_len = e_00.Dot(e_00);
            float e_11_len = e_11.Dot(e_11);
            float e_22_len = e_22.Dot(e_22);
            // r_00 is |AB|^2 times the foot of the perpendicular from the centre onto line AB,
            // which avoids a division; comparing its square with radius2 * |AB|^4 tests that
            // perpendicular distance against radius.
            Sce.PlayStation.Core.Vector3 r_00 = posA * e_00_len - d_00 * e_00;
            Sce.PlayStation.Core.Vector3 r_11 = posB * e_11_len - d_11 * e_11;
            Sce.PlayStation.Core.Vector3 r_22 = posC * e_22_len - d_22 * e_22;
            // r_33 is |AB|^2 times the vector from that foot to C; a positive dot with r_00 puts C
            // on the far side of line AB from the centre, so the centre lies outside the triangle
            // across that edge.
            Sce.PlayStation.Core.Vector3 r_33 = posC * e_00_len - r_00;
            Sce.PlayStation.Core.Vector3 r_44 = posA * e_11_len - r_11;
            Sce.PlayStation.Core.Vector3 r_55 = posB * e_22_len - r_22;

            if (r_00.Dot(r_00) > radius2 * e_00_len * e_00_len && r_00.Dot(r_33) > 0.0f)
                return false; // Sphere is further than radius beyond edge AB; no intersect.
            if (r_11.Dot(r_11) > radius2 * e_11_len * e_11_len && r_11.Dot(r_44) > 0.0f)
                return false; // Sphere is further than radius beyond edge BC; no intersect.
            if (r_22.Dot(r_22) > radius2 * e_22_len * e_22_len && r_22.Dot(r_55) > 0.0f)
                return false; // Sphere is further than radius beyond edge CA; no intersect.

            return true; // Sphere is within radius of the triangle; intersect.
        }

        public static bool TestSphereWithTriangle(Sce.PlayStation.Core.Vector3 posA, Sce.PlayStation.Core.Vector3 posB, Sce.PlayStation.Core.Vector3 posC, Sce.PlayStation.Core.Vector3 centre, float radius, out Sce.PlayStation.Core.Vector3 intersectionPoint, out Sce.PlayStation.Core.Vector2 intersectionUV, out float interpenetration)
        {
            // Translate so sphere is at the origin.
            Sce.PlayStation.Core.Vector3 V = posA - centre;

            // Vertices forming edges.
            Sce.PlayStation.Core.Vector3 TriEdge0 = posB - posA;
            Sce.PlayStation.Core.Vector3 TriEdge1 = posC - posA;

            // Triangle points are posA + s*TriEdge0 + t*TriEdge1 with s, t >= 0 and s + t <= 1.
            // Their squared distance from the centre is Q(s,t) = fA00 s^2 + 2 fA01 s t + fA11 t^2
            // + 2 fB0 s + 2 fB1 t + fC, and the branches below find its minimum over the triangle.
            float fA00 = TriEdge0.LengthSquared();
            float fA01 = TriEdge0.Dot(TriEdge1);
            float fA11 = TriEdge1.LengthSquared();
            float fB0 = V.Dot(TriEdge0);
            float fB1 = V.Dot(TriEdge1);
            float fC = V.LengthSquared();
            float fDet = Math.Abs(fA00 * fA11 - fA01 * fA01);
            // fS and fT are the unconstrained minimum of Q scaled by fDet; keeping them scaled
            // lets s + t <= 1 be tested as fS + fT <= fDet without dividing. Region numbers name
            // where that point falls, with 0 inside the triangle.
            float fS = fA01 * fB1 - fA11 * fB0;
            float fT = fA01 * fB0 - fA00 * fB1;
            float fSqrDistance;

            // Figure out whether the centre is closest to the plane we're in; an edge; or a point.
            
            if (fS + fT <= fDet)
            {
                if (fS < 0f)
                {
                    if (fT < 0f)  // Region 4
                    {
                        // Region 4 is past vertex A: the sign of fB0 picks whether the minimum
                        // lies on the t = 0 edge or the s = 0 edge.
                        if (fB0 < 0f)
                        {
                            fT = 0f;
                            // On the edge t = 0, Q is smallest at s = -fB0 / fA00, clamped to 1
                            // here.
                            if (-fB0 >= fA00)
                            {
                                fS = 1.0f;
                                // Q(1,0) = fA00 + 2 fB0 + fC, the squared distance to vertex B.
                                fSqrDistance = fA00 + (2.0f) * fB0 + fC;
                            }
                            else
                            {
                                fS = -fB0 / fA00;
                                // With s = -fB0/fA00, fA00 s^2 equals -fB0 s, so Q(s,0) reduces to
                                // fB0 s + fC.
                                fSqrDistance = fB0 * fS + fC;
                            }
                        }
                        else
                        {
                            fS = 0.0f;
                            if (fB1 >= 0.0f)
                            {
                                fT = 0.0f;
                                fSqrDistance = fC;
                            }
                            else if (-fB1 >= fA11)
                            {
                                fT = 1.0f;
                                fSqrDistance = fA11 + 2.0f * fB1 + fC;
                            }
                            else
                            {
                                fT = -fB1 / fA11;
                                fSqrDistance = fB1 * fT + fC;
                            }
                        }
                    }
                    else  // Region 3
                    {
                        // The closest point is on the s = 0 edge from A to C, at t = -fB1/fA11
                        // clamped to [0, 1].
                        fS = 0.0f;
                        if (fB1 >= 0.0f)
                        {
                            fT = 0.0f;
                            fSqrDistance = fC;
                        }
                        else if (-fB1 >= fA11)
                        {
                            fT = 1.0f;
                            fSqrDistance = fA11 + 2.0f * fB1 + fC;
                        }
                        else
                        {
                            fT = -fB1 / fA11;
                            fSqrDistance = fB1 * fT + fC;
                        }
                    }
                }
                else if (fT < 0.0f)  // Region 5
                {
                    // Mirrors region 3 on the t = 0 edge from A to B.
                    fT = 0.0f;
                    if (fB0 >= 0.0f)
                    {
                        fS = 0.0f;
                        fSqrDistance = fC;
                    }
                    else if (-fB0 >= fA00)
                    {
                        fS = 1.0f;
                        fSqrDistance = fA00 + 2.0f * fB0 + fC;
                    }
                    else
                    {
                        fS = -fB0 / fA00;
                        fSqrDistance = fB0 * fS + fC;
                    }
                }
                else  // Region 0
                {
                    // Minimum at interior point.
                    float fInvDet = 1.0f / fDet;
                    // Inside the triangle the scaled values only need dividing by fDet to give the
                    // true s and t.
                    fS *= fInvDet;
                    fT *= fInvDet;
                    fSqrDistance = fS * (fA00 * fS + fA01 * fT + 2.0f * fB0) +
                        fT * (fA01 * fS + fA11 * fT + 2.0f * fB1) + fC;
                }
            }
            else
            {
                float fTmp0, fTmp1, fNumer, fDenom;

                if (fS < 0.0f)  // Region 2
                {
                    // fTmp0 and fTmp1 are half the partial derivatives of Q in s and in t at
                    // vertex C (s = 0, t = 1). When Q grows faster in t, moving along edge BC
                    // toward B lowers it, so the minimum is on that edge; otherwise it is on edge
                    // AC.
                    fTmp0 = fA01 + fB0;
                    fTmp1 = fA11 + fB1;
                    if (fTmp1 > fTmp0)
                    {
                        fNumer = fTmp1 - fTmp0;
                        // fDenom is |TriEdge0 - TriEdge1|^2, the squared length of edge BC; s
                        // along that edge is fNumer / fDenom, clamped at 1 (vertex B).
                        fDenom = fA00 - 2.0f * fA01 + fA11;
                        if (fNumer >= fDenom)
                        {
                            fS = 1.0f;
                            fT = 0.0f;
                            fSqrDistance = fA00 + 2.0f * fB0 + fC;
                        }
                        else
                        {
                            fS = fNumer / fDenom;
                            fT = 1.0f - fS;
                            fSqrDistance = fS * (fA00 * fS + fA01 * fT + 2.0f * fB0) +
                                fT * (fA01 * fS + fA11 * fT + 2.0f * fB1) + fC;
                        }
                    }
                    else
                    {
                        fS = 0.0f;
                        // On edge AC: fTmp1 <= 0 means Q still falls at t = 1, so C is closest.
                        if (fTmp1 <= 0.0f)
                        {
                            fT = 1.0f;
                            fSqrDistance = fA11 + 2.0f * fB1 + fC;
                        }
                        else if (fB1 >= 0.0f)
                        {
                            fT = 0.0f;
                            fSqrDistance = fC;
                        }
                        else
                        {
                            fT = -fB1 / fA11;
                            fSqrDistance = fB1 * fT + fC;
                        }
                    }
                }
                else if (fT < 0.0f)  // Region 6
                {
                    // Mirrors region 2 with s and t swapped: the derivatives are taken at vertex B
                    // (s = 1, t = 0).
                    fTmp0 = fA01 + fB1;
                    fTmp1 = fA00 + fB0;
                    if (fTmp1 > fTmp0)
                    {
                        fNumer = fTmp1 - fTmp0;
                        fDenom = fA00 - 2.0f * fA01 + fA11;
                        if (fNumer >= fDenom)
                        {
                            fT = 1.0f;
                            fS = 0.0f;
                            fSqrDistance = fA11 + 2.0f * fB1 + fC;
                        }
                        else
                        {
                            fT = fNumer / fDenom;
                            fS = 1.0f - fT;
                            fSqrDistance = fS * (fA00 * fS + fA01 * fT + 2.0f * fB0) +
                                fT * (fA01 * fS + fA11 * fT + 2.0f * fB1) + fC;
                        }
                    }
                    else
                    {
                        fT = 0.0f;
                        if (fTmp1 <= 0.0f)
                        {
                            fS = 1.0f;
                            fSqrDistance = fA00 + 2.0f * fB0 + fC;
                        }
                        else if (fB0 >= 0.0f)
                        {
                            fS = 0.0f;
                            fSqrDistance = fC;
                        }
                        else
                        {
                            fS = -fB0 / fA00;
                            fSqrDistance = fB0 * fS + fC;
                        }
                    }
                }
                else  // Region 1
                {
                    // Beyond edge BC: with t = 1 - s, the minimum on that edge is at s = fNumer /
                    // fDenom, clamped to [0, 1].
                    fNumer = fA11 + fB1 - fA01 - fB0;
                    if (fNumer <= 0.0f)
                    {
                        fS = 0.0f;
                        fT = 1.0f;
                        fSqrDistance = fA11 + 2.0f * fB1 + fC;
                    }
                    else
                    {
                        fDenom = fA00 - 2.0f * fA01 + fA11;
                        if (fNumer >= fDenom)
                        {
                            fS = 1.0f;
                            fT = 0.0f;
                            fSqrDistance = fA00 + 2.0f * fB0 + fC;
                        }
                        else
                        {
                            fS = fNumer / fDenom;
                            fT = 1.0f - fS;
                            fSqrDistance = fS * (fA00 * fS + fA01 * fT + 2.0f * fB0) +
                                fT * (fA01 * fS + fA11 * fT + 2.0f * fB1) + fC;
                        }
                    }
                }
            }

            // Is it actually in a place that intersects the sphere?
            if (fSqrDistance > radius * radius)
            {
                // Misses return zeroed outputs, since out parameters must be assigned.
                intersectionPoint = Sce.PlayStation.Core.Vector3.Zero;
                intersectionUV = Sce.PlayStation.Core.Vector2.Zero;
                interpenetration = 0.0f;
                return false;
            }

            // The closest point on the triangle, with its weights along AB and AC as UV.
            intersectionPoint = posA + fS * TriEdge0 + fT * TriEdge1;
            intersectionUV = new Sce.PlayStation.Core.Vector2(fS, fT);
            // A centre lying on the triangle counts as full-radius penetration; rounding can also
            // leave fSqrDistance slightly below zero, where Math.Sqrt would return NaN.
            if (fSqrDistance <= 0.00001f)
            {
                interpenetration = radius;
            }
            else
            {
                // Depth is radius minus the distance to the closest point: radius 2 at squared
                // distance 1 gives 1.
                interpenetration = radius - (float)Math.Sqrt(fSqrDistance);
            }
            return true; // Yes!
        }


        // Helper method; given 2 points defining a ray (defined as the segment between these 2 points)
        // and 3 points defining a triangle, determines whether the ray intersects or not.
        // If it does, returns the float fraction along the ray of the intersection
        // (if intersection is at rayStart, returns 0; if at rayEnd, returns 1; if halfway between, returns 0.5.)
        public static float TestRayWithTriangle(Sce.PlayStation.Core.Vector3 rayStart, Sce.PlayStation.Core.Vector3 rayEnd, Sce.PlayStation.Core.Vector3 posA, Sce.PlayStation.Core.Vector3 posB, Sce.PlayStation.Core.Vector3 posC, Sce.PlayStation.Core.Vector3 normal, out Sce.PlayStation.Core.Vector3 intersectionPoint, out Sce.PlayStation.Core.Vector2 intersectionUV)
        {
            Sce.PlayStation.Core.Vector3 rayDirection = rayEnd - rayStart;
            // normal is taken as given, not derived from the vertices; it need not be unit length,
            // since amount is a ratio of two dot products with it.
            float rHS = (rayStart - posA).Dot(normal);
            // The 0.0001 parallel threshold below applies to this raw dot product, so it depends
            // on both the segment length and the length of normal.
            float lHS = rayDirection.Dot(normal);
            // Ray parallel to plane - can't intersect.
            if (Math.Abs(lHS) < 0.0001f)
            {
                intersectionPoint = Sce.PlayStation.Core.Vector3.Zero;
                intersectionUV = Sce.PlayStation.Core.Vector2.Zero;
                return -1.0f;
            }

            // If ray plane is between start and end, collide happens, else not.
            // x = rayStart + rayDirection * amount
            // ( x - posA ).normal == 0
            // ( rayStart + rayDirection * amount - posA ).normal == 0
            // rHS + lHS * amount == 0
            float amount = -(rHS / lHS);
            // Only the segment counts: a start 2 units above the plane along a unit normal, with a
            // direction of -4 along it, gives amount 0.5; crossings before rayStart or past rayEnd
            // are rejected.
            if (amount < 0.0f || amount > 1.0f)
            {
                intersectionPoint = Sce.PlayStation.Core.Vector3.Zero;
                intersectionUV = Sce.PlayStation.Core.Vector2.Zero;
                return -1.0f;
            }
            intersectionPoint = rayStart + rayDirection * amount;

            // Find the intersection points' UV coordinates by finding out what vectors represent the triangle edges, and weighting each by how close to each the point is.
            Sce.PlayStation.Core.Vector3 edge1 = posB - posA;
            Sce.PlayStation.Core.Vector3 edge2 = posC - posA;
            Sce.PlayStation.Core.Vector3 intersectPointDir = intersectionPoint - posA;
            // Solves intersectPointDir = u*edge1 + v*edge2 in 2D by Cramer's rule, dropping the
            // coordinate where normal is largest; the triangle's projection onto the other two
            // axes is then least squashed, keeping the denominators away from zero.
            if (Math.Abs(normal.X) > Math.Abs(normal.Y) && Math.Abs(normal.X) > Math.Abs(normal.Z))
            {
                intersectionUV.X = (intersectPointDir.Z * edge2.Y - intersectPointDir.Y * edge2.Z) / (edge1.Z * edge2.Y - edge1.Y * edge2.Z);
                intersectionUV.Y = (intersectPointDir.Z * edge1.Y - intersectPointDir.Y * edge1.Z) / (edge2.Z * edge1.Y - edge2.Y * edge1.Z);
            }
            else if (Math.Abs(normal.Y) > Math.Abs(normal.Z))
            {
                intersectionUV.X = (intersectPointDir.Z * edge2.X - intersectPointDir.X * edge2.Z) / (edge1.Z * edge2.X - edge1.X * edge2.Z);
                intersectionUV.Y = (intersectPointDir.Z * edge1.X - intersectPointDir.X * edge1.Z) / (edge2.Z * edge1.X - edge2.X * edge1.Z);
            }
            else
            {
                intersectionUV.X = (intersectPointDir.Y * edge2.X - intersectPointDir.X * edge2.Y) / (edge1.Y * edge2.X - edge1.X * edge2.Y);
                intersectionUV.Y = (intersectPointDir.Y * edge1.X - intersectPointDir.X * edge1.Y) / (edge2.Y * edge1.X - edge2.X * edge1.Y);
            }

            // Reject points that lie outside the triangle.
            if (intersectionUV.X < 0f || intersectionUV.Y < 0f || intersectionUV.X + intersectionUV.Y >= 1f)
            {
                intersectionPoint = Sce.PlayStation.Core.Vector3.Zero;
                intersectionUV = Sce.PlayStation.Core.Vector2.Zero;
                return -1.0f;
            }

            return amount;
        }
    }
}
