/*
 * Data-contract shapes for serialising a scale: a list of rows, each with its terms, ARGB bytes,
 * an area and an overflow flag. Each term stores the integers S and D, like ScaleTerm.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LiraResultsViewer
{
    [DataContract]
    public class ScaleDto
    {
        [DataMember] public List<ScaleRowDto> Rows { get; set; }
    }

    [DataContract]
    public class ScaleRowDto
    {
        [DataMember] public List<ScaleTermDto> Terms { get; set; }
        [DataMember] public byte A { get; set; }
        [DataMember] public byte R { get; set; }
        [DataMember] public byte G { get; set; }
        [DataMember] public byte B { get; set; }
        [DataMember] public double Area { get; set; }
        [DataMember] public bool IsOverflow { get; set; }
    }

    [DataContract]
    public class ScaleTermDto
    {
        [DataMember] public int S { get; set; }
        [DataMember] public int D { get; set; }
    }
}
