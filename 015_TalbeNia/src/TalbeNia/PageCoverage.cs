namespace TalbeNia
{
    /// <summary>
    /// Characterization of a page. Multiple flags may combine
    /// (e.g. a page can have both a white fill AND a full-page image).
    /// </summary>
    [System.Flags]
    public enum PageCoverage
    {
        /// <summary>
        /// Zero holds no bits, so HasFlag(None) returns true for every value.
        /// </summary>
        None           = 0,
        WhiteFill      = 1,
        FullPageImage  = 2,
    }
}
