/*
 * Computes section crop boxes that enclose a set of world-space points. Both builders move the
 * points into the frame's local axes and take their extents. They grow the half-sizes by padding
 * and raise them to a minimum of 800 mm across and 600 mm in depth, held in feet. Each box shares
 * the frame's axes. BuildBoxFromVertices centres on the points or on the frame origin and lets
 * depth be set symmetrically or per side; BuildHorizontalBoxFromVertices sits on the frame origin
 * with depth taken from a given total. ApplySideOffsets then widens either box in X and Y.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;

namespace CreateSections
{
    internal static class SectionBoxFitter
    {
        /// <summary>
        /// Feet per millimetre, because Revit stores lengths internally in feet; 800 * mm ≈ 2.625
        /// ft.
        /// </summary>
        const double mm = 1.0 / 304.8;

        /// <summary>
        /// Padding is zero by default, so unless it is overridden the box hugs the points until the
        /// minimums take over.
        /// </summary>
        public static readonly XYZ DefaultPadding = new XYZ(0, 0, 0);


        /// <summary>
        /// Минимальные полуразмеры рамки: 800 мм по X и Y, 600 мм по Z.
        /// </summary>
        public static readonly XYZ MinHalfSizes = new XYZ(
            800 * mm,
            800 * mm,
            600 * mm
        );

        /// <summary>
        /// Строит рамку frame для набора вершин.
        /// Центр рамки = центр AABB в локах секции (или origin секции если lockCutAtOrigin = true).
        /// </summary>
        public static BoundingBoxXYZ BuildBoxFromVertices(
            IList<XYZ> worldVerts,
            Transform sectionFrame,
            XYZ? paddingOverride = null,
            XYZ? minHalfSizesOverride = null,
            bool lockCutAtOrigin = false,
            double? overrideHalfAlongView = null,
            double? overrideBackAlongView = null,
            double? overrideFrontAlongView = null,
            SectionOffsetSettings? offsets = null)
        {
            // Empty input throws instead of producing a degenerate box.
            if (worldVerts is null || worldVerts.Count == 0)
                throw new InvalidOperationException("Нет вершин для расчёта рамки.");

            XYZ pad = paddingOverride ?? DefaultPadding;
            XYZ minHalf = minHalfSizesOverride ?? MinHalfSizes;

            // В локальные координаты секции
            Transform inv = sectionFrame.Inverse;

            // The ±1e300 sentinels are replaced by the first point's coordinates.
            double minX = 1e300, minY = 1e300, minZ = 1e300;
            double maxX = -1e300, maxY = -1e300, maxZ = -1e300;

            var localVerts = new XYZ[worldVerts.Count];
            for (int i = 0; i < worldVerts.Count; i++)
            {
                XYZ pLoc = inv.OfPoint(worldVerts[i]);
                localVerts[i] = pLoc;

                if (pLoc.X < minX) minX = pLoc.X;
                if (pLoc.X > maxX) maxX = pLoc.X;
                if (pLoc.Y < minY) minY = pLoc.Y;
                if (pLoc.Y > maxY) maxY = pLoc.Y;
                if (pLoc.Z < minZ) minZ = pLoc.Z;
                if (pLoc.Z > maxZ) maxZ = pLoc.Z;
            }

            // Центр в локах секции
            XYZ center;
            // Under the lock, center is the frame origin mapped through its own inverse, which is
            // local (0,0,0), so half-sizes are measured from the origin: local X from 1 to 3 ft
            // gives hx 3 instead of 1.
            if (lockCutAtOrigin)
            {
                // Центр совпадает с origin секции
                center = inv.OfPoint(sectionFrame.Origin);
            }
            else
            {
                center = new XYZ(
                    0.5 * (minX + maxX),
                    0.5 * (minY + maxY),
                    0.5 * (minZ + maxZ)
                );
            }

            // Наибольшие отклонения вершин от центра
            double hx = 0, hy = 0, hz = 0;
            // Each half-size is the largest distance from center on that axis; when centred on the
            // midpoint, this equals half the extent.
            for (int i = 0; i < localVerts.Length; i++)
            {
                XYZ q = localVerts[i];
                double dx = Math.Abs(q.X - center.X);
                double dy = Math.Abs(q.Y - center.Y);
                double dz = Math.Abs(q.Z - center.Z);
                if (dx > hx) hx = dx;
                if (dy > hy) hy = dy;
                if (dz > hz) hz = dz;
            }

            // Полуразмеры по X/Y с padding, не меньше минимальных.
            hx = Math.Max(hx + pad.X, minHalf.X);
            hy = Math.Max(hy + pad.Y, minHalf.Y);

            double back, front;
            // Setting either per-side value switches to asymmetric depth, and an unset side takes
            // the padded computed depth. Every depth is still clamped, so an override below 600 mm
            // is raised to it.
            if (overrideBackAlongView.HasValue || overrideFrontAlongView.HasValue)
            {
                // Асимметричная глубина по оси Z вида: назад и вперёд задаются отдельно.
                double fallback = Math.Max(hz + pad.Z, minHalf.Z);
                back = Math.Max(overrideBackAlongView.GetValueOrDefault(fallback), minHalf.Z);
                front = Math.Max(overrideFrontAlongView.GetValueOrDefault(fallback), minHalf.Z);
            }
            else if (overrideHalfAlongView.HasValue)
            {
                // Симметричная глубина, заданная явно.
                back = front = Math.Max(overrideHalfAlongView.Value, minHalf.Z);
            }
            else
            {
                // Общий случай: глубина по габариту с padding по Z.
                back = front = Math.Max(hz + pad.Z, minHalf.Z);
            }

            // Copies the frame's axes so the box has the section's orientation; Min and Max below
            // are local to this transform.
            Transform bbTr = Transform.Identity;
            bbTr.BasisX = sectionFrame.BasisX;
            bbTr.BasisY = sectionFrame.BasisY;
            bbTr.BasisZ = sectionFrame.BasisZ;
            bbTr.Origin = lockCutAtOrigin
                    ? sectionFrame.Origin          // <— рамка стоит на origin секции
                    : sectionFrame.OfPoint(center); // <— центр элемента

            // Local Z runs from -back to front, so back extends along negative BasisZ.
            return ApplySideOffsets(new BoundingBoxXYZ
            {
                Transform = bbTr,
                Min = new XYZ(-hx, -hy, -back),
                Max = new XYZ(hx, hy, front)
            }, offsets);
        }

        public static BoundingBoxXYZ BuildHorizontalBoxFromVertices(
            IList<XYZ> worldVerts,
            Transform frame,
            double padX,
            double padY,
            double totalZDepth,
            bool lockCutAtOrigin = true,
            SectionOffsetSettings? offsets = null)
        {
            if (worldVerts is null || worldVerts.Count == 0)
                throw new InvalidOperationException("Нет вершин для расчёта рамки.");

            Transform inv = frame.Inverse;

            double minX = 1e300;
            double minY = 1e300;
            double maxX = -1e300;
            double maxY = -1e300;

            foreach (var wp in worldVerts)
            {
                XYZ lp = inv.OfPoint(wp);

                if (lp.X < minX) minX = lp.X;
                if (lp.X > maxX) maxX = lp.X;
                if (lp.Y < minY) minY = lp.Y;
                if (lp.Y > maxY) maxY = lp.Y;
            }

            // Полуразмеры по X/Y от габаритов с padding, не меньше минимальных.
            double hx = Math.Max((maxX - minX) * 0.5 + padX, MinHalfSizes.X);
            double hy = Math.Max((maxY - minY) * 0.5 + padY, MinHalfSizes.Y);
            // Половина заданной полной глубины по Z.
            double hz = Math.Max(totalZDepth * 0.5, MinHalfSizes.Z);

            Transform bbTr = Transform.Identity;
            bbTr.BasisX = frame.BasisX;
            bbTr.BasisY = frame.BasisY;
            bbTr.BasisZ = frame.BasisZ;
            bbTr.Origin = frame.Origin;

            return ApplySideOffsets(new BoundingBoxXYZ
            {
                Transform = bbTr,
                Min = new XYZ(-hx, -hy, -hz),
                Max = new XYZ(hx, hy, hz)
            }, offsets);
        }
        /// <summary>
        /// Offsets widen only X and Y and leave depth untouched; a null box or null offsets returns
        /// the input unchanged. Example: X ±2.625 with Left 0.5 and Right 0 gives Min.X -3.125 and
        /// Max.X 2.625. Negative values shrink that side.
        /// </summary>
        private static BoundingBoxXYZ? ApplySideOffsets(BoundingBoxXYZ? box, SectionOffsetSettings? offsets)
        {
            if (box is null || offsets is null)
                return box;

            var min = new XYZ(box.Min.X - offsets.Left, box.Min.Y - offsets.Bottom, box.Min.Z);
            var max = new XYZ(box.Max.X + offsets.Right, box.Max.Y + offsets.Top, box.Max.Z);

            return new BoundingBoxXYZ
            {
                Transform = box.Transform,
                Min = min,
                Max = max
            };
        }
    }
}
