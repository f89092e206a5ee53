/*
 * Enum with seven cases; an unassigned OperandSoort defaults to Getal, its zero value.
 */
namespace TalbeNia.Bewerken
{
    public enum OperandSoort
    {
        Getal,
        Tekst,
        Naam,
        Array,
        Dict,
        Bool,
        Null
    }
}
