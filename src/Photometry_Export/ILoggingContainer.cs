namespace PhotometryExport
{
    /// <summary>
    /// Interface to allow strings to be written somewhere, like the console or a file.
    /// </summary>
    public interface ILoggingContainer
    {
        void AddString(string line);
        void Clear();
    }
}
