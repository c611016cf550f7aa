/*
 * Tells the two kinds of host construction apart: slab or wall.
 */
namespace LIRA_PathReinf.Models
{
    public enum HostKind { Slab, Wall }
}
