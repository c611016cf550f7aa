/*
 * Enumerates five element kinds: wall, column, beam, slab and foundation.
 */
namespace QuaviBex.Geometry;

public enum ConstrKind
{
    Wall,
    Column,
    Beam,
    Slab,
    Foundation,
}
