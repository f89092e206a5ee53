/*
 * Mutable value type grouping three int fields; assignment copies it, so changing a copy leaves
 * the original unchanged.
 */
namespace TalbeNia.Bewerken
{
    public struct Code
    {
        public int Waarde;
        public int Offset;
        public int Lengte;
    }
}
