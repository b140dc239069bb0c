using Obvaro.Desktop.Companion.Utils;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;

namespace Obvaro.Desktop.Companion.IPC;

/// <summary>
/// An IStream implementation that:
///  - lazily opens a GET to the given URL on first Read
///  - sends the Authorization: Bearer header up front
///  - supports only limited seeks: Seek to 0, Seek to the current position,
///    Seek to end (size query).
///
/// The `byte[] pv` buffer passed to Read() belongs to the caller; no
/// reference to it is kept beyond the lifetime of the Read call.
/// </summary>
internal sealed class HttpAuthStream : IStream, IDisposable
{
    /// <summary>
    /// The URL, token and expected size are fixed for the instance's lifetime; Clone reuses all
    /// three.
    /// </summary>
    private readonly string _url;
    private readonly string _token;
    private readonly long _expectedSize;
    private readonly string _displayName;

    // Shared HttpClient — configured to follow redirects.
    private static readonly HttpClient _http = new HttpClient(new HttpClientHandler
    {
        AllowAutoRedirect = true,
        MaxConnectionsPerServer = 8
    })
    {
        // There is no client-wide timeout, so a stalled request ends only when _cts is cancelled:
        // CloseStream does, and Dispose and Seek to 0 do before they wait for a blocked Read.
        Timeout = System.Threading.Timeout.InfiniteTimeSpan
    };

    /// <summary>
    /// These three are set together by EnsureOpenLocked and cleared together by CloseStream; a null
    /// _httpStream means "not open".
    /// </summary>
    private HttpResponseMessage? _response;
    private Stream? _httpStream;
    private CancellationTokenSource? _cts;

    // HRESULT constants
    private const int STG_E_INVALIDFUNCTION = unchecked((int)0x80030001);
    private const int STG_E_ACCESSDENIED = unchecked((int)0x80030005);
    private const int STG_E_READFAULT = unchecked((int)0x8003001E);

    /// <summary>
    /// Guards the stream fields, _position and _disposed across Read, Seek, Clone and Dispose.
    /// </summary>
    private readonly object _lock = new object();

    /// <summary>
    /// Reset to 0 by Seek(SET, 0); _totalDelivered is never reset and is only logged.
    /// _bodyPosition is how far the open body has been read: it differs from _position only
    /// after a size query moved _position to the end.
    /// </summary>
    private long _position;
    private long _bodyPosition;
    private long _totalDelivered;

    /// <summary>
    /// Stays -1 when the response has no Content-Length; it is only logged, and size queries use
    /// _expectedSize.
    /// </summary>
    private long _contentLength = -1;
    private bool _disposed;

    public HttpAuthStream(string url, string token, long expectedSize, string displayName)
    {
        _url = url;
        _token = token;
        _expectedSize = expectedSize;
        _displayName = displayName;
    }

    /// <summary>
    /// Caller must hold _lock. Opening is a no-op when already open; each open issues a fresh GET
    /// with no range, so the body always starts at byte 0.
    /// </summary>
    private void EnsureOpenLocked()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(HttpAuthStream));
        if (_httpStream != null) return;

        // A new token source per open, so CloseStream can cancel this request alone.
        _cts = new CancellationTokenSource();
        using var req = new HttpRequestMessage(HttpMethod.Get, _url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);

        HttpResponseMessage resp;
        try
        {
            // ResponseHeadersRead returns once headers arrive, so the body is streamed rather than
            // buffered in memory.
            resp = _http.Send(req, HttpCompletionOption.ResponseHeadersRead, _cts.Token);
        }
        catch (Exception ex)
        {
            Logger.Log.Error($"HttpAuthStream: GET failed for '{_displayName}': {ex.Message}", ex);
            throw;
        }

        if (!resp.IsSuccessStatusCode)
        {
            var status = (int)resp.StatusCode;
            resp.Dispose();
            Logger.Log.Error($"HttpAuthStream: GET '{_displayName}' returned {status} (url={_url}, finalUrl={resp.RequestMessage?.RequestUri})");
            // Surface as COM failure. 401/403 → ACCESS_DENIED;
            // everything else → READFAULT.
            var hr = status == 401 || status == 403
                ? STG_E_ACCESSDENIED
                : STG_E_READFAULT;
            throw Marshal.GetExceptionForHR(hr)!;
        }

        // The response is kept so CloseStream can dispose it together with the body stream.
        _response = resp;
        // ReadAsStream gives us a forward-only stream over the response body.
        _httpStream = resp.Content.ReadAsStream(_cts.Token);
        _contentLength = resp.Content.Headers.ContentLength ?? -1L;
        Logger.Log.Info($"HttpAuthStream: opened '{_displayName}' status={(int)resp.StatusCode} Content-Length={_contentLength} expected={_expectedSize} finalUrl={resp.RequestMessage?.RequestUri}");
    }

    private void CloseStream()
    {
        try { _httpStream?.Dispose(); } catch { }
        _httpStream = null;
        try { _response?.Dispose(); } catch { }
        _response = null;
        try { _cts?.Cancel(); } catch { }
        try { _cts?.Dispose(); } catch { }
        _cts = null;
        _bodyPosition = 0;
    }

    /// <summary>
    /// Cancels the open request without the lock, so a Read blocked on a stalled body while it
    /// holds the lock ends and lets the caller in.
    /// </summary>
    private void CancelTransfer()
    {
        try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
    }

    // IStream interface ------------------------------------------------------

    public void Read(byte[] pv, int cb, nint pcbRead)
    {
        // A zero or negative count reports 0 bytes without opening a connection.
        if (cb <= 0)
        {
            if (pcbRead != IntPtr.Zero)
                Marshal.WriteInt32(pcbRead, 0);
            return;
        }

        Exception? err = null;
        int totalRead = 0;
        lock (_lock)
        {
            // This happens after Seek(END), whether the body is open or not. A GET here would
            // deliver bytes from 0, and the open body bytes from where it stands, so Read reports
            // end of stream instead.
            if (_position != _bodyPosition && _expectedSize > 0 && _position >= _expectedSize)
            {
                // Fast-path: the position is past EOF. Avoid re-open.
                if (pcbRead != IntPtr.Zero)
                    Marshal.WriteInt32(pcbRead, 0);
                return;
            }
            // Open failures propagate as thrown by EnsureOpenLocked, not mapped to STG_E_READFAULT
            // below.
            EnsureOpenLocked();
            try
            {
                // Loops until the buffer is full; only the end of the body gives a short count.
                // Example: cb=65536 with 16384-byte network chunks takes four reads.
                while (totalRead < cb)
                {
                    var n = _httpStream!.ReadAsync(pv, totalRead, cb - totalRead, _cts!.Token).GetAwaiter().GetResult();
                    if (n <= 0) break;
                    totalRead += n;
                }
            }
            catch (Exception ex)
            {
                err = ex;
                Logger.Log.Error($"HttpAuthStream.Read('{_displayName}', want={cb}, got={totalRead}): {ex.Message}", ex);
            }
            finally
            {
                // Runs on failure too, so pcbRead reports the bytes that already landed in pv
                // before the error.
                _position += totalRead;
                _bodyPosition += totalRead;
                _totalDelivered += totalRead;
                if (pcbRead != IntPtr.Zero)
                    Marshal.WriteInt32(pcbRead, totalRead);
            }
        }
        // Thrown outside the lock; the original exception is only logged.
        if (err != null) throw Marshal.GetExceptionForHR(STG_E_READFAULT)!;
    }

    public void Write(byte[] pv, int cb, nint pcbWritten)
    {
        // Read-only stream.
        throw Marshal.GetExceptionForHR(STG_E_INVALIDFUNCTION)!;
    }

    /// <summary>
    /// Only four moves are supported: back to 0 (which reopens), staying in place, a size query
    /// via END with a zero offset, and back to where the open body stands after that query.
    /// </summary>
    public void Seek(long dlibMove, int dwOrigin, nint plibNewPosition)
    {
        long newPos;
        if (dwOrigin == 0 && dlibMove == 0)
        {
            CancelTransfer();
        }
        lock (_lock)
        {
            switch (dwOrigin)
            {
                case 0: // STREAM_SEEK_SET
                    if (dlibMove == 0)
                    {
                        CloseStream(); // close so the next Read re-opens from byte 0
                        _position = 0;
                        newPos = 0;
                    }
                    else if (dlibMove == _position || dlibMove == _bodyPosition)
                    {
                        // Seeking to the current position, or back to the body's after a size
                        // query, needs no new request.
                        _position = dlibMove;
                        newPos = dlibMove;
                    }
                    else
                    {
                        // Seeking to an arbitrary offset is not supported over HTTP.
                        throw Marshal.GetExceptionForHR(STG_E_INVALIDFUNCTION)!;
                    }
                    break;
                case 1: // STREAM_SEEK_CUR
                    if (dlibMove != 0) throw Marshal.GetExceptionForHR(STG_E_INVALIDFUNCTION)!;
                    newPos = _position;
                    break;
                case 2: // STREAM_SEEK_END
                    if (dlibMove != 0) throw Marshal.GetExceptionForHR(STG_E_INVALIDFUNCTION)!;
                    // Reports _expectedSize, not Content-Length, and leaves any open body stream
                    // where it is.
                    _position = _expectedSize;
                    newPos = _expectedSize;
                    break;
                default:
                    throw Marshal.GetExceptionForHR(STG_E_INVALIDFUNCTION)!;
            }
        }
        // newPos is a local, so the write happens after the lock is released.
        if (plibNewPosition != IntPtr.Zero)
            Marshal.WriteInt64(plibNewPosition, newPos);
    }

    public void SetSize(long libNewSize)
    {
        throw Marshal.GetExceptionForHR(STG_E_INVALIDFUNCTION)!;
    }

    /// <summary>
    /// Copies through Read in 64 KiB chunks and stops early at end of body. If Read throws, the
    /// output counts are not written.
    /// </summary>
    public void CopyTo(IStream pstm, long cb, nint pcbRead, nint pcbWritten)
    {
        var buf = new byte[65536];
        long totalRead = 0;
        long totalWritten = 0;
        while (totalRead < cb)
        {
            var want = (int)Math.Min(buf.Length, cb - totalRead);
            // Read reports its count through a native pointer, so a 4-byte HGlobal stands in for
            // pcbRead and is freed every iteration.
            var readPtr = Marshal.AllocHGlobal(4);
            try
            {
                Read(buf, want, readPtr);
                var n = Marshal.ReadInt32(readPtr);
                if (n <= 0) break;
                totalRead += n;

                var writtenPtr = Marshal.AllocHGlobal(4);
                try
                {
                    pstm.Write(buf, n, writtenPtr);
                    totalWritten += Marshal.ReadInt32(writtenPtr);
                }
                finally
                {
                    Marshal.FreeHGlobal(writtenPtr);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(readPtr);
            }
        }
        if (pcbRead != IntPtr.Zero) Marshal.WriteInt64(pcbRead, totalRead);
        if (pcbWritten != IntPtr.Zero) Marshal.WriteInt64(pcbWritten, totalWritten);
    }

    public void Commit(int grfCommitFlags)
    {
        // No-op for read-only stream.
    }

    public void Revert()
    {
        // No-op.
    }

    public void LockRegion(long libOffset, long cb, int dwLockType)
    {
        throw Marshal.GetExceptionForHR(STG_E_INVALIDFUNCTION)!;
    }

    public void UnlockRegion(long libOffset, long cb, int dwLockType)
    {
        throw Marshal.GetExceptionForHR(STG_E_INVALIDFUNCTION)!;
    }

    /// <summary>
    /// Bit 1 of grfStatFlag is STATFLAG_NONAME, which leaves the name null.
    /// </summary>
    public void Stat(out STATSTG pstatstg, int grfStatFlag)
    {
        pstatstg = new STATSTG
        {
            pwcsName = (grfStatFlag & 1) == 0 ? _displayName : null,
            type = 2, // STGTY_STREAM
            cbSize = _expectedSize,
            grfMode = 0,
            clsid = Guid.Empty
        };
    }

    /// <summary>
    /// The clone shares no open connection or position; its first Read issues its own GET.
    /// </summary>
    public void Clone(out IStream ppstm)
    {
        lock (_lock)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(HttpAuthStream));

            // The clone is a fresh stream that opens the HTTP GET lazily on
            // first Read, so it always starts at position 0.
            if (_position != 0)
            {
                Logger.Log.Warning($"HttpAuthStream.Clone '{_displayName}' at non-zero position {_position} — copy starts at 0");
            }
            ppstm = new HttpAuthStream(_url, _token, _expectedSize, _displayName);
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The finalizer path skips the lock and the log. _disposed makes CloseStream run once per
    /// path, and Dispose suppresses finalization.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (disposing)
        {
            CancelTransfer();
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
                Logger.Log.Info($"HttpAuthStream: dispose '{_displayName}' delivered={_totalDelivered} contentLength={_contentLength} expected={_expectedSize}");
                CloseStream();
            }
        }
        else
        {
            if (_disposed) return;
            _disposed = true;
            CloseStream();
        }
    }

    ~HttpAuthStream() => Dispose(false);
}
