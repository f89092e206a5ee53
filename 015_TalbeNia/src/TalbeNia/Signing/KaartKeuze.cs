/*
 * Two-way choice; an unassigned KaartKeuze defaults to OpnieuwZoeken, its zero member.
 */
namespace TalbeNia.Signing
{
    public enum KaartKeuze
    {
        OpnieuwZoeken,
        DoorgaanZonder
    }
}
