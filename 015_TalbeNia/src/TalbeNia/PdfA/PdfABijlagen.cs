/*
 * Three-way setting; an unassigned PdfABijlagen defaults to Behouden, its zero member.
 */
namespace TalbeNia.PdfA
{
    public enum PdfABijlagen
    {
        Behouden,
        Verwijderen,
        Weigeren
    }
}
