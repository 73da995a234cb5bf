namespace PhotometryExport
{
    /// <summary>
    /// Specifies the type of photometry data that should be output.
    /// </summary>
    public enum PhotometryType
    {
        LDT,
        IES,
        TM14,
        LTLI,
        /// <summary>
        /// Selects no photometry type for output.
        /// </summary>
        NONE
    }
}
