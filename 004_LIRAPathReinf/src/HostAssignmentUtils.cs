/*
 * Assigns each DS in the list a host construct by geometry. It first reads every valid host once
 * and stores its bounding box, its solids and its distinct large planar-face normals. For each DS
 * that has solids, a host becomes a candidate only if the bounding boxes overlap and a Boolean
 * intersection has positive volume. Each candidate is scored as the best absolute dot product
 * between the DS's largest planar-face normal and the host normals, multiplied by a category
 * weight that depends on whether the DS is vertical. The highest score wins, and because only
 * scores above zero count, a DS with no candidates or no usable normal ends with Host set to null.
 * The optional log callback receives a line per candidate, the final choice per DS, and a per-host
 * count summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using LIRA_PathReinf.Models;

namespace LIRA_PathReinf
{
    /// <summary>
    /// Stateless static helper class: AssignDsToHosts is the only public entry point, and every
    /// other member serves it.
    /// </summary>
    internal static class HostAssignmentUtils
    {
        /// <summary>
        /// Назначает каждой ДПУ (DsInfo.DS) конструктивный хост (DsInfo.Host).
        /// Метод ничего не возвращает, но для каждой ДПУ DS в списке dsInfos заполняет свойство Host.
        /// </summary>
        public static void AssignDsToHosts(
            Document doc,
            IList<DsInfo> dsInfos,
            IList<HostConstruct> hosts,
            Action<string> log = null)
        {
            // Null arguments return before any DsInfo is touched, so existing Host values are left
            // as they were.
            if (doc == null || dsInfos == null || hosts == null)
                return;

            // Only hosts that pass the checks below enter this list, so a skipped host can never
            // be assigned.
            List<HostGeomInfo> hostGeom = new List<HostGeomInfo>();

            // 1) Предрасчёт bbox + солидов + "главных" нормалей для хостов
            for (int i = 0; i < hosts.Count; i++)
            {
                HostConstruct hc = hosts[i];
                if (hc == null || hc.Id == null || hc.Id == ElementId.InvalidElementId)
                    continue;

                Element hostElem = doc.GetElement(hc.Id);
                if (hostElem == null)
                    continue;

                // A null box here is kept, but BBoxIntersects then rejects this host for every DS.
                BoundingBoxXYZ bb = GetBBoxSafe(hostElem);
                List<Solid> solids = GetAllSolids(hostElem);
                // The minimum face area of 0.1 is in Revit internal units (square feet), so small
                // edge faces add no normals.
                List<XYZ> mainNormals = GetHostMainNormals(solids, 0.1);

                hostGeom.Add(new HostGeomInfo(hc, bb, solids, mainNormals));
            }

            // 2) Для каждого DS выбираем хост (по bbox + реальному пересечению + бонусу совпадения нормали + весу категории)
            for (int i = 0; i < dsInfos.Count; i++)
            {
                DsInfo dsInfo = dsInfos[i];
                if (dsInfo == null || dsInfo.DS == null)
                    continue;

                BoundingBoxXYZ dsBB = GetBBoxSafe(dsInfo.DS);

                List<Solid> dsSolids = GetAllSolids(dsInfo.DS);
                // Host is overwritten with null here, which clears any value the entry had before.
                if (dsSolids.Count == 0)
                {
                    // если геометрии нет — хост не назначается
                    dsInfo.Host = null;
                    continue;
                }

                XYZ dsNormal = TryGetDsMainNormal(dsSolids); // главная (самая большая) плоская грань DS
                // A normal counts as vertical when |Z| < 0.5, that is, within 30 degrees of the
                // horizontal plane; (0.8, 0, 0.6) gives 0.6, so that DS is horizontal. A null
                // normal is also treated as horizontal.
                bool dsIsVertical = IsDsVertical(dsNormal, 0.5);

                HostConstruct best = null;
                // bestScore starts at zero and the comparison below is strict, so a host needs a
                // positive score to be chosen, and on equal scores the earlier host in the list is
                // kept.
                double bestScore = 0.0;

                for (int h = 0; h < hostGeom.Count; h++)
                {
                    HostGeomInfo hg = hostGeom[h];
                    if (hg == null || hg.Host == null)
                        continue;

                    // The cheap box test runs first so the costly Boolean intersection runs only
                    // on nearby hosts.
                    if (!BBoxIntersects(dsBB, hg.BBox))
                        continue;

                    // The tolerance is a volume in cubic feet, so a pair that only touches, with
                    // zero shared volume, is rejected.
                    if (!AnySolidsIntersect(dsSolids, hg.Solids, volumeTolerance: 1e-6))
                        continue;

                    // Бонус за совпадение нормалей (если можем понять нормаль DS)
                    double normalAlignment = 0.0;
                    if (dsNormal != null && hg.MainNormals.Count > 0)
                    {
                        for (int k = 0; k < hg.MainNormals.Count; k++)
                        {
                            XYZ n = hg.MainNormals[k];
                            // Example: DS normal (0,0,1) against host normals (0,0,1) and (1,0,0)
                            // gives 1.0 and 0.0, so normalAlignment becomes 1.0.
                            double a = AbsDot(dsNormal, n); // 1.0 = параллельны (перпендикулярны поверхностям)
                            if (a > normalAlignment)
                                normalAlignment = a;
                        }
                    }

                    // Тип/категория хостового элемента влияет на вероятность назначения
                    Element hostElem = doc.GetElement(hg.Host.Id);
                    double catWeight = GetCategoryWeight(hostElem, dsIsVertical);

                    // Example: a vertical DS with normal (1,0,0) that meets a wall with normal
                    // (1,0,0) scores 1.0 × 2.0 = 2.0, while a floor whose side face also has that
                    // normal scores 1.0 × 0.5 = 0.5, so the wall wins.
                    double score = normalAlignment * catWeight;

                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = hg.Host;
                    }

                    // A line is logged for every host that passed both geometric filters,
                    // including hosts that are not chosen.
                    if (log != null)
                    {
                        string nm = GetElementName(hostElem);
                        log(string.Format(
                            "DS {0} кандидат хост {1}: AABB=OK, Intersect=YES, maxAlign={2:F3}, catW={3:F2}, score={4:F3}",
                            SafeElemId(dsInfo.DS),
                            nm,
                            normalAlignment,
                            catWeight,
                            score));
                    }
                }

                // Host is always overwritten, so it is set to null when no candidate scored above
                // zero.
                dsInfo.Host = best;

                if (log != null)
                {
                    Element hostElem = null;
                    if (best != null && best.Id != null && best.Id != ElementId.InvalidElementId)
                        hostElem = doc.GetElement(best.Id);

                    string hostName = (hostElem != null) ? GetElementName(hostElem) : "<null>";
                    log(string.Format(
                        "DS {0} → Host = {1}",
                        SafeElemId(dsInfo.DS),
                        hostName));
                }
            }

            // 3) Суммарный лог (какие хосты получили ДПУ и сколько)
            if (log != null)
            {
                // The grouping covers every non-null entry with a Host, including entries the loop
                // skipped, and counts how many DS entries share each host Id.
                var groups = dsInfos
                    .Where(x => x != null && x.Host != null)
                    .GroupBy(x => x.Host.Id);

                foreach (var g in groups)
                {
                    // All entries in a group share the same Id, so the first entry's HostConstruct
                    // stands for the group.
                    HostConstruct hc = g.First().Host;
                    string hostName = GetElementName(doc.GetElement(hc.Id));
                    int count = g.Count();

                    log(string.Format(
                        "Хост {0} ({1}) : DS = {2}",
                        hostName,
                        hc.Id.ValueToLong(),
                        count));
                }
            }
        }

        // ------------------------------------------------------------
        // Внутренние вспомогательные структуры/методы
        // ------------------------------------------------------------

        private class HostGeomInfo
        {
            public HostConstruct Host;
            public BoundingBoxXYZ BBox;
            public List<Solid> Solids;
            public List<XYZ> MainNormals;

            /// <summary>
            /// Null lists are replaced with empty ones, so the scoring loop can read Count and
            /// iterate without null checks.
            /// </summary>
            public HostGeomInfo(HostConstruct host, BoundingBoxXYZ bbox, List<Solid> solids, List<XYZ> normals)
            {
                Host = host;
                BBox = bbox;
                Solids = solids != null ? solids : new List<Solid>();
                MainNormals = normals != null ? normals : new List<XYZ>();
            }
        }

        private static BoundingBoxXYZ GetBBoxSafe(Element e)
        {
            try
            {
                // Passing null requests the model bounding box. Any exception becomes null, which
                // BBoxIntersects treats as no overlap.
                return e.get_BoundingBox(null);
            }
            catch
            {
                return null;
            }
        }

        private static bool BBoxIntersects(BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            if (a == null || b == null) return false;

            XYZ amin = a.Min;
            XYZ amax = a.Max;
            XYZ bmin = b.Min;
            XYZ bmax = b.Max;

            // The comparisons are strict, so boxes that only touch still count as intersecting;
            // for example, amax.X = 5 and bmin.X = 5 give noX = false.
            bool noX = amax.X < bmin.X || bmax.X < amin.X;
            bool noY = amax.Y < bmin.Y || bmax.Y < amin.Y;
            bool noZ = amax.Z < bmin.Z || bmax.Z < amin.Z;

            return !(noX || noY || noZ);
        }

        private static List<Solid> GetAllSolids(Element elem)
        {
            List<Solid> result = new List<Solid>();
            if (elem == null) return result;

            // Fine detail and non-visible objects are requested so the solids match the element's
            // full modelled geometry.
            Options opt = new Options
            {
                DetailLevel = ViewDetailLevel.Fine,
                ComputeReferences = false,
                IncludeNonVisibleObjects = true
            };

            GeometryElement geom = elem.get_Geometry(opt);
            if (geom == null) return result;

            foreach (GeometryObject gObj in geom)
                CollectSolidsRecursive(gObj, result);

            return result;
        }

        private static void CollectSolidsRecursive(GeometryObject gObj, List<Solid> acc)
        {
            if (gObj == null) return;

            Solid s = gObj as Solid;
            if (s != null)
            {
                // Solids with volume at or below 1e-6 are dropped. Objects that are neither solids
                // nor instances, such as curves, are ignored.
                if (s.Volume > 1e-6)
                    acc.Add(s);
                return;
            }

            GeometryInstance gi = gObj as GeometryInstance;
            if (gi != null)
            {
                // GetInstanceGeometry returns the instance geometry already placed in model
                // coordinates, and nested instances are walked by the recursion.
                GeometryElement instGeom = gi.GetInstanceGeometry();
                if (instGeom != null)
                {
                    foreach (GeometryObject subObj in instGeom)
                        CollectSolidsRecursive(subObj, acc);
                }
            }
        }

        private static bool AnySolidsIntersect(List<Solid> solidsA, List<Solid> solidsB, double volumeTolerance)
        {
            for (int i = 0; i < solidsA.Count; i++)
            {
                Solid a = solidsA[i];
                // The method returns true at the first pair whose intersection exceeds the
                // tolerance. A pair whose Boolean operation throws is counted as not intersecting,
                // and the search continues.
                if (a == null || a.Volume <= volumeTolerance) continue;

                for (int j = 0; j < solidsB.Count; j++)
                {
                    Solid b = solidsB[j];
                    if (b == null || b.Volume <= volumeTolerance) continue;

                    try
                    {
                        Solid inter = BooleanOperationsUtils.ExecuteBooleanOperation(
                            a, b, BooleanOperationsType.Intersect);

                        if (inter != null && inter.Volume > volumeTolerance)
                            return true;
                    }
                    catch
                    {
                        // некоторые геометрии могут не пересекаться по Boolean'у корректно — игнорируем и идём дальше
                    }
                }
            }

            return false;
        }

        private static XYZ NormalizeSafe(XYZ v)
        {
            if (v == null) return null;

            double len = v.GetLength();
            // Vectors shorter than 1e-9 return null, so callers treat a degenerate normal as
            // unknown.
            if (len < 1e-9) return null;

            return new XYZ(v.X / len, v.Y / len, v.Z / len);
        }

        private static double AbsDot(XYZ a, XYZ b)
        {
            if (a == null || b == null) return 0.0;
            // The absolute value makes opposite normals count as aligned: the result is 1 for
            // parallel vectors and 0 for perpendicular ones.
            return Math.Abs(a.X * b.X + a.Y * b.Y + a.Z * b.Z);
        }

        /// <summary>
        /// Возвращает главную (по площади) нормаль DS как самой большой плоской грани.
        /// Если определить невозможно — возвращает null.
        /// </summary>
        private static XYZ TryGetDsMainNormal(List<Solid> dsSolids)
        {
            // Planar faces of all DS solids are compared by area; on equal areas the first face
            // found is kept. If there are no planar faces, the result is null.
            PlanarFace best = null;
            double bestArea = 0.0;

            for (int i = 0; i < dsSolids.Count; i++)
            {
                Solid s = dsSolids[i];
                if (s == null) continue;

                FaceArray faces = s.Faces;
                if (faces == null) continue;

                foreach (Face f in faces)
                {
                    PlanarFace pf = f as PlanarFace;
                    if (pf == null) continue;

                    double a = pf.Area;
                    if (a > bestArea)
                    {
                        bestArea = a;
                        best = pf;
                    }
                }
            }

            if (best == null)
                return null;

            return NormalizeSafe(best.FaceNormal);
        }

        /// <summary>
        /// Собирает набор "главных" нормалей плоских граней хоста (площадь >= minArea),
        /// убирая дубликаты (в пределах ~8 градусов).
        /// </summary>
        private static List<XYZ> GetHostMainNormals(List<Solid> hostSolids, double minArea)
        {
            // Collects the normalised normal of every planar face with an area of at least
            // minArea, in the order the faces are enumerated.
            List<XYZ> all = new List<XYZ>();

            for (int i = 0; i < hostSolids.Count; i++)
            {
                Solid s = hostSolids[i];
                if (s == null) continue;

                FaceArray faces = s.Faces;
                if (faces == null) continue;

                foreach (Face f in faces)
                {
                    PlanarFace pf = f as PlanarFace;
                    if (pf == null) continue;
                    if (pf.Area < minArea) continue;

                    XYZ n = NormalizeSafe(pf.FaceNormal);
                    if (n != null)
                        all.Add(n);
                }
            }

            // Дедупликация: если две нормали почти параллельны — считаем одна
            List<XYZ> uniq = new List<XYZ>();
            for (int i = 0; i < all.Count; i++)
            {
                XYZ n = all[i];
                bool exists = false;

                for (int j = 0; j < uniq.Count; j++)
                {
                    double a = AbsDot(uniq[j], n);
                    // A value of 0.99 is the cosine of about 8.1 degrees. Because AbsDot ignores
                    // sign, the top and bottom faces of a slab merge into one normal, and the
                    // first normal seen is the one kept.
                    if (a > 0.99) // ~ 8.1 градуса
                    {
                        exists = true;
                        break;
                    }
                }

                if (!exists)
                    uniq.Add(n);
            }

            return uniq;
        }

        /// <summary>
        /// Признак: ДПУ считаем "вертикальной", если её главная нормаль почти горизонтальная (|nz| < threshold).
        /// </summary>
        private static bool IsDsVertical(XYZ dsNormal, double zThreshold)
        {
            if (dsNormal == null) return false;
            return Math.Abs(dsNormal.Z) < zThreshold;
        }

        /// <summary>
        /// Вес категории хоста с учётом "вертикальности" ДПУ.
        /// Если ДПУ вертикальная — чаще должен быть хост Wall или колонна. Если горизонтальная — чаще Floor или фундамент.
        /// </summary>
        private static double GetCategoryWeight(Element hostElem, bool dsIsVertical)
        {
            if (hostElem == null || hostElem.Category == null)
                return 1.0;

            // The category id is cast to BuiltInCategory, so a category that matches none of the
            // checks below gets weight 1.0.
            BuiltInCategory bic = (BuiltInCategory)hostElem.Category.Id.ValueToLong();

            // Preferred categories get 2.0, structural framing gets 1.5 in both cases, the
            // opposite pair gets 0.5, and all others 1.0; a null element or category also gives
            // 1.0.
            if (dsIsVertical)
            {
                // вертикальный сегмент: лучше стены и колонны, хуже плиты и фундаменты
                if (bic == BuiltInCategory.OST_Walls) return 2.0;
                if (bic == BuiltInCategory.OST_StructuralColumns) return 2.0;
                if (bic == BuiltInCategory.OST_StructuralFraming) return 1.5;
                if (bic == BuiltInCategory.OST_Floors) return 0.5;
                if (bic == BuiltInCategory.OST_StructuralFoundation) return 0.5;
                return 1.0;
            }
            else
            {
                // горизонтальный сегмент: лучше плиты и фундаменты, хуже стены и колонны
                if (bic == BuiltInCategory.OST_Floors) return 2.0;
                if (bic == BuiltInCategory.OST_StructuralFoundation) return 2.0;
                if (bic == BuiltInCategory.OST_StructuralFraming) return 1.5;
                if (bic == BuiltInCategory.OST_Walls) return 0.5;
                if (bic == BuiltInCategory.OST_StructuralColumns) return 0.5;
                return 1.0;
            }
        }

        private static string GetElementName(Element e)
        {
            if (e == null) return "<null>";

            string s = null;

            // ELEM_FAMILY_AND_TYPE_PARAM — удобный вариант для читабельного лога
            Parameter p = e.get_Parameter(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM);
            if (p != null)
                s = p.AsString();

            // When the family-and-type value is missing or blank, the name falls back to Name and
            // then to the .NET type name, so the log never shows an empty label.
            if (!string.IsNullOrWhiteSpace(s))
                return s;

            if (!string.IsNullOrWhiteSpace(e.Name))
                return e.Name;

            return e.GetType().Name;
        }

        private static string SafeElemId(Element e)
        {
            if (e == null) return "<null>";
            // Invariant culture keeps element ids in the log free of culture-specific number
            // formatting.
            return e.Id.ValueToLong().ToString(CultureInfo.InvariantCulture);
        }
    }
}
