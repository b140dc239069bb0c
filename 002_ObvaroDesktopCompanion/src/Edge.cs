namespace Obvaro.Desktop.Companion;

/// <summary>
/// Where the main window sits: free-floating, or docked as an app bar on a screen edge.
/// </summary>
public enum Edge
{
    Undocked,
    Left,
    Right
}
