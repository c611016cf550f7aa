/*
 * A PatchKey names a host, a level and a direction; a DsPatch gathers the DsInfo records under one
 * such key with an approximate area in square metres.
 */
using QuaviBex.RevitCommon;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace LIRA_PathReinf.Models
{
    /// <summary>
    /// Neither Equals nor GetHashCode is overridden, so dictionaries and GroupBy treat two keys as
    /// equal only when they are the same object.
    /// </summary>
    public class PatchKey
    {
        public string Direction { get; set; }
        public string Level { get; set; }
        public HostConstruct Host { get; set; }

        /// <summary>
        /// Example: a Wall host with id 42, Level "Top" and Direction "X" prints "Wall#42 Top по
        /// X". With no host, both parts before "#" are empty.
        /// </summary>
        public override string ToString()
            => $"{Host?.Kind}#{Host?.Id.ValueToLong()} {Level} по {Direction}";
    }

    public class DsPatch
    {
        public PatchKey Key { get; set; }
        public List<DsInfo> Members { get; } = new List<DsInfo>();
        public double ApproxAreaM2 { get; set; }

        public DsPatch() { }                                           // пустой
        public DsPatch(PatchKey key, IEnumerable<DsInfo> members, double approxAreaM2 = 0.0)
        {
            Key = key;
            // Copies the members into a new list; a null sequence gives an empty list.
            Members = new List<DsInfo>(members ?? System.Linq.Enumerable.Empty<DsInfo>());
            ApproxAreaM2 = approxAreaM2;
        }
    }


}
