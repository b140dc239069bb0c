/*
 * Declares endpoint kinds, a window-showing and handle-returning app contract, and a COM
 * drag-source interface whose methods return raw status codes.
 */
using System.Runtime.InteropServices;

namespace Obvaro.Desktop.Companion.IPC;

public enum EndPointType
{
    Get,
    Post,
    WebSocket
}


public interface IApp
{
    void ShowWindow();
    nint GetMainWindowHandle();
}

[ComImport]
[Guid("00000121-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IDropSource
{
    /// <summary>
    /// PreserveSig hands back the HRESULT as an int rather than converting failure codes into
    /// exceptions.
    /// </summary>
    [PreserveSig]
    int QueryContinueDrag(
        int fEscapePressed,
        uint grfKeyState);

    [PreserveSig]
    int GiveFeedback(uint dwEffect);
}
