/*
 * Plain data shapes for a clipboard read result: the operation, an origin string that defaults to
 * "none", optional internal JSON, and optional external file entries with local and relative
 * paths, a nullable size and a directory flag.
 */
using System.Collections.Generic;

namespace Obvaro.Desktop.Companion.IPC
{
    internal class ClipboardReadResponse
    {
        public string? Operation { get; set; }

        public string Origin { get; set; } = "none";

        public string? InternalJson { get; set; }

        public List<ClipboardExternalFile>? ExternalFiles { get; set; }
    }

    internal class ClipboardExternalFile
    {
        public string Name { get; set; } = string.Empty;
        public string LocalPath { get; set; } = string.Empty;
        public string RelativePath { get; set; } = string.Empty;
        public long? Size { get; set; }
        public bool IsDirectory { get; set; }
    }
}
