/*
 * Wraps a native screen-capture library, bound by export ordinal, in one service that initializes
 * it lazily, tries a ranked series of capture methods, and keeps the resulting frame bytes, packet
 * kind and error text on the instance. CaptureStreamingPacket is the main entry: it ensures
 * initialization, attaches to the input desktop, then walks EcoDX, the secure-desktop paths, DX,
 * GDI and Magnification until one reports success. Each Try method runs a native capture under the
 * static NativeCaptureLock and then copies the native buffer out through a NoLock helper in the
 * same hold. Callers read GetLastCaptureData, LastPacketKind and LastError after a capture.
 * ResetNative and Dispose shut the native side down and clear state, and the next capture
 * re-initializes.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using elmetix;

namespace pl.elmetix.eViewCore
{
    public sealed class ScreenCaptureService : IDisposable
    {
        private static readonly string elogPrefix = "ScreenCaptureService.cs";
        /// <summary>
        /// These flags are consulted only partly: useEcoDX and useDX matter only after a successful
        /// init, the init-failure fallback checks only useGDI and useMagnification, and the
        /// secure-desktop branch tries Magnification, GDI and secure capture regardless of any
        /// flag.
        /// </summary>
        public bool useEcoDX = true;
        public bool useDX = true;
        public bool useGDI = true;
        public bool useMagnification = true;

        /// <summary>
        /// Used only to build DllFullPath for the existence check in Initialize; each DllImport
        /// attribute repeats the same file name as a literal.
        /// </summary>
        public const string DllPath = "eViewDX.dll";
        /// <summary>
        /// Set by Initialize and cleared by ResetNative and Dispose; EnsureInitialized reads it to
        /// skip repeated native init calls.
        /// </summary>
        private bool _initialized = false;
        /// <summary>
        /// Static so that every instance and the static copy-out methods serialize on one object; a
        /// capture and the size/copy pair that reads its result run inside one hold, so another
        /// thread cannot replace the native frame in between.
        /// </summary>
        private static readonly object NativeCaptureLock = new();

        /// <summary>
        /// Never null: every reset assigns Array.Empty, and every capture path replaces the array
        /// rather than writing into it.
        /// </summary>
        private byte[] _lastCaptureData = Array.Empty<byte>();
        private string _lastError = string.Empty;

        private ScreenCapturePacketKind _lastPacketKind = ScreenCapturePacketKind.None;
        /// <summary>
        /// Incremented on each streaming call that detects the secure desktop and reset only by a
        /// successful EcoDX capture or ResetNative; here it feeds only the log message.
        /// </summary>
        private int _secureDesktopFailCount = 0;
        /// <summary>
        /// An int rather than a bool so Volatile.Read and Interlocked.Exchange can be used; once
        /// set to 1 it is never cleared, which disables CaptureDxFullJpeg for every instance in the
        /// process.
        /// </summary>
        private static int _nativeJpegApiUnavailable;

        /// <summary>
        /// All imports bind by export ordinal rather than by name with StdCall; a bool return
        /// marshals as a 4-byte Win32 BOOL by default.
        /// </summary>
        [DllImport("eViewDX.dll", EntryPoint = "#1", CallingConvention = CallingConvention.StdCall)]
        private static extern bool DX_Init();

        [DllImport("eViewDX.dll", EntryPoint = "#2", CallingConvention = CallingConvention.StdCall)]
        private static extern void DX_Shutdown();

        [DllImport("eViewDX.dll", EntryPoint = "#7", CallingConvention = CallingConvention.StdCall)]
        private static extern bool DX_CaptureEcoDxToMemory();

        [DllImport("eViewDX.dll", EntryPoint = "#4", CallingConvention = CallingConvention.StdCall)]
        private static extern bool DX_CaptureToMemory();

        [DllImport("eViewDX.dll", EntryPoint = "#14", CallingConvention = CallingConvention.StdCall)]
        private static extern bool DX_CaptureToMemoryGdi();

        [DllImport("eViewDX.dll", EntryPoint = "#13", CallingConvention = CallingConvention.StdCall)]
        private static extern bool DX_CaptureToMemoryMagnification();

        [DllImport("eViewDX.dll", EntryPoint = "#17", CallingConvention = CallingConvention.StdCall)]
        private static extern bool DX_CaptureSecureDesktopToMemory();

        [DllImport("eViewDX.dll", EntryPoint = "#5", CallingConvention = CallingConvention.StdCall)]
        private static extern int DX_GetLastFrameSize();

        /// <summary>
        /// Returns the number of bytes written; the NoLock helpers treat zero or a negative value
        /// as no data.
        /// </summary>
        [DllImport("eViewDX.dll", EntryPoint = "#6", CallingConvention = CallingConvention.StdCall)]
        private static extern int DX_CopyLastFrameData(byte[] buffer, int bufferSize);

        [DllImport("eViewDX.dll", EntryPoint = "#8", CallingConvention = CallingConvention.StdCall)]
        private static extern int DX_GetLastEcoDxSize();

        [DllImport("eViewDX.dll", EntryPoint = "#9", CallingConvention = CallingConvention.StdCall)]
        private static extern int DX_CopyLastEcoDxData(byte[] buffer, int bufferSize);

        /// <summary>
        /// Returns a pointer to a native string that this class reads in GetNativeErrorOrDefault
        /// and never frees.
        /// </summary>
        [DllImport("eViewDX.dll", EntryPoint = "#15", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr DX_GetLastError();

        [DllImport("eViewDX.dll", EntryPoint = "#16", CallingConvention = CallingConvention.StdCall)]
        private static extern bool DX_IsSecureDesktop();

        [DllImport("eViewDX.dll", EntryPoint = "#18", CallingConvention = CallingConvention.StdCall)]
        private static extern bool DX_AttachToInputDesktop();

        [DllImport("eViewDX.dll", EntryPoint = "#20", CallingConvention = CallingConvention.StdCall)]
        private static extern bool DX_CaptureToMemoryJpeg(int quality);

        /// <summary>
        /// Resolved against AppContext.BaseDirectory, so the check in Initialize looks beside the
        /// application, while the DllImport load itself uses the runtime's own search order.
        /// </summary>
        public static string DllFullPath => Path.Combine(AppContext.BaseDirectory, DllPath);

        public ScreenCapturePacketKind LastPacketKind => _lastPacketKind;
        public string LastError => _lastError;
        public bool IsInitialized => _initialized;

        /// <summary>
        /// Returns true at once when already initialized. A missing library file is reported as
        /// Error without touching native code, which avoids a DllNotFoundException. On success
        /// _lastError is cleared but _lastPacketKind is left as it was. CallerMemberName fills from
        /// with the calling member for the log.
        /// </summary>
        public bool Initialize([System.Runtime.CompilerServices.CallerMemberName] string from = "")
        {
            if (_initialized) return true;

            if (!File.Exists(DllFullPath))
            {
                _lastPacketKind = ScreenCapturePacketKind.Error;
                _lastError = "Missing native dll: " + DllFullPath;
                elog.log(elogPrefix, from, "DX_Init skipped: " + _lastError);
                return false;
            }

            try
            {
                lock (NativeCaptureLock)
                {
                    _initialized = DX_Init();
                }

                // DX_Init's result is stored directly in _initialized, so a false return leaves
                // the service uninitialized and the next EnsureInitialized retries.
                if (!_initialized)
                {
                    _lastPacketKind = ScreenCapturePacketKind.Error;
                    _lastError = GetNativeErrorOrDefault("DX_Init returned false");
                    elog.log(elogPrefix, from, "DX_Init failed: " + _lastError);
                    return false;
                }

                _lastError = string.Empty;
                elog.log(elogPrefix, from, "DX_Init OK");
                return true;
            }
            catch (Exception ex)
            {
                _initialized = false;
                _lastPacketKind = ScreenCapturePacketKind.Error;
                _lastError = ex.GetType().Name + ": " + ex.Message;
                elog.log(elogPrefix, from, "DX_Init exception: " + _lastError);
                return false;
            }
        }

        /// <summary>
        /// Force next client capture attempt to re-initialize GDI/DXGI session after desktop/input switch.
        /// </summary>
        public void ResetNative([System.Runtime.CompilerServices.CallerMemberName] string from = "")
        {
            try
            {
                if (_initialized)
                {
                    lock (NativeCaptureLock)
                    {
                        DX_Shutdown();
                    }
                }
            }
            catch
            {
            }

            _initialized = false;
            _secureDesktopFailCount = 0;
            _lastCaptureData = Array.Empty<byte>();
            _lastPacketKind = ScreenCapturePacketKind.None;
            _lastError = "Native capture reset requested";
            elog.log(elogPrefix, from, _lastError);
        }

        /// <summary>
        /// Outputs are cleared first so a failed call never leaves the previous frame visible. A
        /// true result means _lastCaptureData and _lastPacketKind describe the new frame; EcoDX may
        /// report success with an empty array.
        /// </summary>
        public bool CaptureStreamingPacket([System.Runtime.CompilerServices.CallerMemberName] string from = "")
        {
            _lastCaptureData = Array.Empty<byte>();
            _lastPacketKind = ScreenCapturePacketKind.None;
            _lastError = string.Empty;

            if (!EnsureInitialized(from))
            {
                // Saved because each fallback below overwrites _lastError.
                string initError = _lastError;
                elog.log(elogPrefix, from, "DX init failed, trying non-DX fallback: " + initError);

                // If DX_Init failed but modular fallback methods (GDI/Magnification) are enabled,
                // still try to provide a visible frame instead of returning Error immediately.
                if (useGDI && TryCaptureGdi(from))
                {
                    return true;
                }

                if (useMagnification && TryCaptureMagnification(from))
                {
                    return true;
                }

                // Tried with no flag check, as the last fallback when init failed.
                if (TryCaptureSecure(from))
                {
                    return true;
                }

                // The Try methods never set a packet kind on failure, so it is still None here and
                // becomes Error. The message from the last failed fallback wins; initError is used
                // only when every fallback left _lastError blank.
                if (_lastPacketKind == ScreenCapturePacketKind.None)
                {
                    _lastPacketKind = ScreenCapturePacketKind.Error;
                }
                if (string.IsNullOrWhiteSpace(_lastError))
                {
                    _lastError = string.IsNullOrWhiteSpace(initError) ? "EnsureInitialized failed" : initError;
                }

                return false;
            }

            try
            {
                // The attach result is only logged and capture continues either way; this call is
                // made outside NativeCaptureLock.
                if (!DX_AttachToInputDesktop())
                {
                    elog.log(elogPrefix, from, "DX_AttachToInputDesktop returned false");
                }
            }
            catch (Exception ex)
            {
                elog.log(elogPrefix, from, "DX_AttachToInputDesktop exception: " + ex.Message);
            }

            // -------------------------------------------------------
            // Capture path priority (ECODX > DX > GDI > Magnification)
            // -------------------------------------------------------

            // 1) Try EcoDX first
            if (useEcoDX)
            {
                // Success depends only on the native call returning true: with an empty copy the
                // kind becomes GdiFullFrame and the data stays empty. A failed EcoDX attempt
                // leaves _lastError unchanged.
                if (TryCaptureEcoDx())
                {
                    return true;
                }
            }

            // 2) On the secure desktop try the secure-capable paths
            bool secureDesktop = false;
            // A detection failure leaves secureDesktop false, so the normal paths run.
            try
            {
                secureDesktop = DX_IsSecureDesktop();
            }
            catch
            {
                // ignore secure desktop detection failures in service context
            }

            if (secureDesktop)
            {
                _secureDesktopFailCount++;
                elog.log(elogPrefix, from, $"Secure/SwitchUser mode detected (fail count: {_secureDesktopFailCount})");

                // Try Magnification first
                if (TryCaptureMagnification(from))
                {
                    return true;
                }

                // Fallback to GDI
                if (TryCaptureGdi(from))
                {
                    return true;
                }

                // Secure desktop capture as last resort
                if (TryCaptureSecure(from))
                {
                    return true;
                }
            }

            // 3) Try DX full-frame capture if enabled
            if (useDX)
            {
                if (TryCaptureDxFull(from))
                {
                    return true;
                }
            }

            // 4) Try GDI capture
            if (useGDI)
            {
                if (TryCaptureGdi(from))
                {
                    return true;
                }
            }

            // 5) Try Magnification as last fallback
            if (useMagnification)
            {
                if (TryCaptureMagnification(from))
                {
                    return true;
                }
            }

            // Replaces any message a Try method recorded, using the native error text when
            // available.
            _lastPacketKind = ScreenCapturePacketKind.Error;
            _lastError = GetNativeErrorOrDefault("All capture methods failed");
            return false;
        }

        /// <summary>
        /// Reads from the EcoDX buffer rather than the ordinary frame buffer and clears the
        /// secure-desktop fail count on success. Exceptions are swallowed without recording an
        /// error.
        /// </summary>
        private bool TryCaptureEcoDx()
        {
            try
            {
                lock (NativeCaptureLock)
                {
                    if (DX_CaptureEcoDxToMemory())
                    {
                        _lastCaptureData = GetLastEcoDxDataNoLock();
                        _lastPacketKind = _lastCaptureData.Length != 0
                            ? ScreenCapturePacketKind.EcoDxFullFirstFrame
                            : ScreenCapturePacketKind.GdiFullFrame;
                        _secureDesktopFailCount = 0;
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Magnification, GDI and DX full capture share one pattern: a true native result with a
        /// non-empty copy is success; a true result with no data logs and records a message; a
        /// false result records the native error text; an exception records its type name and
        /// message. None of them sets a packet kind on failure.
        /// </summary>
        private bool TryCaptureMagnification([System.Runtime.CompilerServices.CallerMemberName] string from = "")
        {
            try
            {
                lock (NativeCaptureLock)
                {
                    if (DX_CaptureToMemoryMagnification())
                    {
                        _lastCaptureData = GetLastFrameDataNoLock();
                        if (_lastCaptureData.Length != 0)
                        {
                            _lastPacketKind = ScreenCapturePacketKind.MagnificationFullFrame;
                            _lastError = string.Empty;
                            return true;
                        }
                        _lastError = "Magnification capture returned empty frame";
                        elog.log(elogPrefix, from, _lastError);
                    }
                    else
                    {
                        _lastError = GetNativeErrorOrDefault("Magnification capture failed");
                    }
                }
            }
            catch (Exception ex)
            {
                _lastError = ex.GetType().Name + ": " + ex.Message;
            }
            return false;
        }

        private bool TryCaptureGdi([System.Runtime.CompilerServices.CallerMemberName] string from = "")
        {
            try
            {
                lock (NativeCaptureLock)
                {
                    if (DX_CaptureToMemoryGdi())
                    {
                        _lastCaptureData = GetLastFrameDataNoLock();
                        if (_lastCaptureData.Length != 0)
                        {
                            _lastPacketKind = ScreenCapturePacketKind.GdiFullFrame;
                            _lastError = string.Empty;
                            return true;
                        }
                        _lastError = "GDI capture returned empty frame";
                        elog.log(elogPrefix, from, _lastError);
                    }
                    else
                    {
                        _lastError = GetNativeErrorOrDefault("GDI capture failed");
                    }
                }
            }
            catch (Exception ex)
            {
                _lastError = ex.GetType().Name + ": " + ex.Message;
            }
            return false;
        }

        /// <summary>
        /// The packet kind depends on size: a 12000-byte frame is labeled SecureFullFrame, while an
        /// 8000-byte frame, or any frame of 10000 bytes or fewer, is labeled GdiFullFrame.
        /// </summary>
        private bool TryCaptureSecure([System.Runtime.CompilerServices.CallerMemberName] string from = "")
        {
            try
            {
                lock (NativeCaptureLock)
                {
                    if (DX_CaptureSecureDesktopToMemory())
                    {
                        _lastCaptureData = GetLastFrameDataNoLock();
                        if (_lastCaptureData.Length != 0)
                        {
                            _lastPacketKind = _lastCaptureData.Length > 10000 ? ScreenCapturePacketKind.SecureFullFrame : ScreenCapturePacketKind.GdiFullFrame;
                            _lastError = string.Empty;
                            return true;
                        }
                        _lastError = "Secure capture returned empty frame";
                        elog.log(elogPrefix, from, _lastError);
                    }
                    else
                    {
                        _lastError = GetNativeErrorOrDefault("Secure capture failed");
                    }
                }
            }
            catch (Exception ex)
            {
                _lastError = ex.GetType().Name + ": " + ex.Message;
            }
            return false;
        }

        /// <summary>
        /// A separate entry point that CaptureStreamingPacket does not call. It does not clear
        /// outputs first, so on failure the previous frame and kind remain. Quality is clamped to
        /// 5–95, so 100 becomes 95 and 0 becomes 5. The result is read through the ordinary frame
        /// accessors and labeled DxFullFrame.
        /// </summary>
        public bool CaptureDxFullJpeg(int jpegQuality, [System.Runtime.CompilerServices.CallerMemberName] string from = "")
        {
            // Once the JPEG entry point is known to be missing, every later call returns false
            // here without touching _lastError.
            if (Volatile.Read(ref _nativeJpegApiUnavailable) != 0) return false;
            if (!EnsureInitialized(from)) return false;

            try
            {
                try
                {
                    DX_AttachToInputDesktop();
                }
                catch { }

                jpegQuality = Math.Clamp(jpegQuality, 5, 95);

                lock (NativeCaptureLock)
                {
                    if (!DX_CaptureToMemoryJpeg(jpegQuality))
                    {
                        _lastError = GetNativeErrorOrDefault("Native JPEG DX capture failed");
                        return false;
                    }

                    _lastCaptureData = GetLastFrameDataNoLock();
                    if (_lastCaptureData.Length == 0)
                    {
                        _lastError = "Native JPEG DX capture returned empty frame";
                        return false;
                    }

                    _lastPacketKind = ScreenCapturePacketKind.DxFullFrame;
                    _lastError = string.Empty;
                    return true;
                }
            }
            catch (EntryPointNotFoundException)
            {
                // Exchange returns the previous value, so only the first thread that finds the
                // export missing writes the log line.
                if (Interlocked.Exchange(ref _nativeJpegApiUnavailable, 1) == 0)
                {
                    elog.log(elogPrefix, from, "eViewDX ordinal #20 is unavailable; using legacy full-frame path");
                }
                return false;
            }
            catch (Exception ex)
            {
                _lastError = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        private bool TryCaptureDxFull([System.Runtime.CompilerServices.CallerMemberName] string from = "")
        {
            try
            {
                lock (NativeCaptureLock)
                {
                    if (DX_CaptureToMemory())
                    {
                        _lastCaptureData = GetLastFrameDataNoLock();
                        if (_lastCaptureData.Length != 0)
                        {
                            _lastPacketKind = ScreenCapturePacketKind.DxFullFrame;
                            _lastError = string.Empty;
                            return true;
                        }
                        _lastError = "DX full capture returned empty frame";
                        elog.log(elogPrefix, from, _lastError);
                    }
                    else
                    {
                        _lastError = GetNativeErrorOrDefault("DX full capture failed");
                    }
                }
            }
            catch (Exception ex)
            {
                _lastError = ex.GetType().Name + ": " + ex.Message;
            }
            return false;
        }

        /// <summary>
        /// Returns the internal array itself, so changes a caller makes to it show up in later
        /// calls until the next capture replaces it.
        /// </summary>
        public byte[] GetLastCaptureData()
        {
            return _lastCaptureData;
        }

        /// <summary>
        /// Each static accessor takes the lock on its own. Calling a size method and then a copy
        /// method uses two separate holds, so a capture can run in between; GetLastFrameData and
        /// GetLastEcoDxData do both steps under one hold.
        /// </summary>
        public static int GetLastFrameSize()
        {
            lock (NativeCaptureLock)
            {
                return DX_GetLastFrameSize();
            }
        }

        public static int GetLastEcoDxSize()
        {
            lock (NativeCaptureLock)
            {
                return DX_GetLastEcoDxSize();
            }
        }

        /// <summary>
        /// A null buffer throws NullReferenceException on buffer.Length before the native call
        /// runs.
        /// </summary>
        public static int CopyLastFrameData(byte[] buffer)
        {
            lock (NativeCaptureLock)
            {
                return DX_CopyLastFrameData(buffer, buffer.Length);
            }
        }

        public static int CopyLastEcoDxData(byte[] buffer)
        {
            lock (NativeCaptureLock)
            {
                return DX_CopyLastEcoDxData(buffer, buffer.Length);
            }
        }

        public static byte[] GetLastFrameData()
        {
            lock (NativeCaptureLock)
            {
                return GetLastFrameDataNoLock();
            }
        }

        public static byte[] GetLastEcoDxData()
        {
            lock (NativeCaptureLock)
            {
                return GetLastEcoDxDataNoLock();
            }
        }

        /// <summary>
        /// Must be called with NativeCaptureLock held. It sizes the buffer from the native size and
        /// then trims it to the count actually copied: for example, size 500 with 480 copied gives
        /// a 480-byte array, and a size or copy count of zero or less gives an empty array.
        /// </summary>
        private static byte[] GetLastFrameDataNoLock()
        {
            int size = DX_GetLastFrameSize();
            if (size <= 0)
            {
                return Array.Empty<byte>();
            }

            byte[] buffer = new byte[size];
            int copied = DX_CopyLastFrameData(buffer, buffer.Length);
            if (copied <= 0)
            {
                return Array.Empty<byte>();
            }

            if (copied != size)
            {
                Array.Resize(ref buffer, copied);
            }
            return buffer;
        }

        /// <summary>
        /// The same size-then-copy sequence as GetLastFrameDataNoLock, applied to the EcoDX buffer,
        /// and it likewise needs the lock held.
        /// </summary>
        private static byte[] GetLastEcoDxDataNoLock()
        {
            int size = DX_GetLastEcoDxSize();
            if (size <= 0)
            {
                return Array.Empty<byte>();
            }

            byte[] buffer = new byte[size];
            int copied = DX_CopyLastEcoDxData(buffer, buffer.Length);
            if (copied <= 0)
            {
                return Array.Empty<byte>();
            }

            if (copied != size)
            {
                Array.Resize(ref buffer, copied);
            }
            return buffer;
        }

        /// <summary>
        /// Shuts down only when initialized and swallows any exception. It clears the initialized
        /// flag and the frame but leaves LastError, LastPacketKind and the fail count as they were.
        /// A later capture call re-initializes through EnsureInitialized, and a repeat Dispose does
        /// not shut down a second time.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_initialized)
                {
                    lock (NativeCaptureLock)
                    {
                        DX_Shutdown();
                    }
                }
            }
            catch { }
            _initialized = false;
            _lastCaptureData = Array.Empty<byte>();
        }

        /// <summary>
        /// Capture paths go through this so init is attempted at most once per call, and a failed
        /// init is retried on the next call.
        /// </summary>
        private bool EnsureInitialized([System.Runtime.CompilerServices.CallerMemberName] string from = "")
        {
            if (_initialized) return true;
            return Initialize(from);
        }

        /// <summary>
        /// Reads the same pointer as UTF-8 first and then as ANSI, and falls back when both give
        /// null or whitespace. Any exception, including a missing export, also yields the fallback.
        /// The Try methods call this inside the lock, while Initialize calls it outside.
        /// </summary>
        private static string GetNativeErrorOrDefault(string fallback)
        {
            try
            {
                IntPtr ptr = DX_GetLastError();
                if (ptr != IntPtr.Zero)
                {
                    string? utf8 = Marshal.PtrToStringUTF8(ptr);
                    if (!string.IsNullOrWhiteSpace(utf8)) return utf8;

                    string? ansi = Marshal.PtrToStringAnsi(ptr);
                    if (!string.IsNullOrWhiteSpace(ansi)) return ansi;
                }
            }
            catch { }

            return fallback;
        }
    }
}
