using System;
using System.Collections.Concurrent;
using System.Runtime;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using SIPSorceryMedia.FFmpeg;

namespace RTC;

public static class QsvRuntime
{
    static readonly object _lock = new();
    static unsafe delegate* unmanaged[Cdecl]<nint, uint*, int> _mfxQueryVersion;
    static bool _resolved;

    public static bool SupportsDynamicPool((int Major, int Minor) ver)
        => ver.Major > 2 || (ver.Major == 2 && ver.Minor >= 9);

    // Resolve MFXQueryVersion once.
    static unsafe delegate* unmanaged[Cdecl]<nint, uint*, int> Resolve()
    {
        lock (_lock)
        {
            if (_resolved)
                return _mfxQueryVersion;

            _resolved = true;
            string root = ffmpeg.RootPath;
            nint h = nint.Zero;
            // Prefer the libvpl shipped under the FFmpeg root, then the system one.
            if (!string.IsNullOrEmpty(root))
                NativeLibrary.TryLoad(System.IO.Path.Combine(root, "libvpl.dll"), out h);
            if (h == nint.Zero)
                NativeLibrary.TryLoad("libvpl.dll", out h);
            nint ep;
            if (h != nint.Zero && NativeLibrary.TryGetExport(h, "MFXQueryVersion", out ep))
                _mfxQueryVersion = (delegate* unmanaged[Cdecl]<nint, uint*, int>)ep;
            return _mfxQueryVersion;
        }
    }
}

public static class GPUSetup
{
    // Set once dynamic frame pools proved unusable; only cleared on process restart.
    static volatile bool _dynamicPoolRejected;

    public static void RejectDynamicPool()
    {
        _dynamicPoolRejected = true;
    }
}
