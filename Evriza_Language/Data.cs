namespace Evriza_Language
{
    public static class Data
    {
        public static readonly string[] Alldata =
        {
        };
    }
}
