namespace Obvaro.Desktop.Companion.Utils
{
    /// <summary>
    /// Ordered from least to most severe: Logger drops a message whose level is below its Level.
    /// </summary>
    public enum LogLevel
    {
        Verbose,
        Info,
        Warning,
        Error
    }
}
