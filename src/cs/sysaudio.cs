/*
 * Captures Windows audio through the process-loopback virtual device and writes it to standard
 * output as raw PCM. Main parses the arguments. Run fills unmanaged activation structures and
 * starts an asynchronous activation. Handler receives the result on another thread and signals it
 * through a ManualResetEvent. Run then initializes the resulting IAudioClient with a fixed format,
 * registers an event handle, gets the capture service and starts the stream. After that it drains
 * packets each time the event fires, until writing to standard output fails.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

// Emits a 48 kHz stereo 16-bit stream containing either the target process tree's
// audio ("include") or all audio except it (default), using the documented
// "Process Loopback" capture mode
// (ActivateAudioInterfaceAsync + VAD\Process_Loopback). Windows 10 2004+.
// stdout: raw little-endian PCM. stderr: "ready" once capture has started.
// Usage: sysaudio <pid> [include]
internal static partial class SysAudio {
    /// <summary>
    /// Stream flags combined for Initialize. With EVENTCALLBACK, the engine signals the handle
    /// later passed to SetEventHandle each time a buffer is ready.
    /// </summary>
    const uint AUDCLNT_STREAMFLAGS_LOOPBACK             = 0x00020000;
    const uint AUDCLNT_STREAMFLAGS_EVENTCALLBACK        = 0x00040000;
    const uint AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM       = 0x80000000;
    const uint AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY  = 0x08000000;
    /// <summary>
    /// Packet flag meaning the data should be treated as silence, whatever the buffer holds.
    /// </summary>
    const uint AUDCLNT_BUFFERFLAGS_SILENT               = 0x2;

    /// <summary>
    /// PreserveSig = false turns a failing HRESULT into an exception, which reaches the catch in
    /// Main. The result arrives later through the handler.
    /// </summary>
    [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
    static extern void ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        [In] ref Guid riid, IntPtr activationParams,
        IActivateAudioInterfaceCompletionHandler handler,
        out IActivateAudioInterfaceAsyncOperation operation);

    [DllImport("kernel32.dll")]
    static extern IntPtr CreateEvent(IntPtr attrs, bool manualReset, bool initial, string name);

    [DllImport("kernel32.dll")]
    static extern uint WaitForSingleObject(IntPtr handle, uint ms);

    /// <summary>
    /// Runs in the multithreaded apartment because the completion handler is called on a thread
    /// other than the one that waits in Run.
    /// </summary>
    [MTAThread]
    static int Main(string[] args) {
        uint pid;
        // Exit codes are 2 for bad arguments, 1 for any error and 0 for a clean stop. For example,
        // "sysaudio 1234 include" gives pid 1234 in include mode, and any pid that is not a valid
        // uint is rejected here.
        if (args.Length < 1 || !uint.TryParse(args[0], out pid)) {
            Console.Error.WriteLine("usage: sysaudio <pid>");
            return 2;
        }
        // The comparison is case-sensitive, so any second argument other than exactly "include"
        // selects exclude mode.
        bool include = args.Length > 1 && args[1] == "include";
        try { return Run(pid, include); }
        catch (Exception e) { Console.Error.WriteLine("error: " + e.Message); return 1; }
    }

    /// <summary>
    /// Returns 1 on a setup failure and 0 when the reader goes away; otherwise the capture loop
    /// never exits.
    /// </summary>
    static int Run(uint pid, bool include) {
        // AUDIOCLIENT_ACTIVATION_PARAMS: ActivationType(u32)=1 (process loopback), then ProcessLoopbackParams {pid, mode}.
        IntPtr pActiv = Marshal.AllocHGlobal(12);
        // Layout of the 12-byte block: offset 0 holds the activation type, offset 4 the pid and
        // offset 8 the loopback mode.
        Marshal.WriteInt32(pActiv, 0, 1);
        Marshal.WriteInt32(pActiv, 4, (int)pid);
        Marshal.WriteInt32(pActiv, 8, include ? 0 /*INCLUDE*/ : 1 /*EXCLUDE*/);
        // PROPVARIANT holding a blob: vt at offset 0, cbSize at 8 and the data pointer at 16.
        // These offsets follow the 64-bit layout.
        IntPtr pProp = Marshal.AllocHGlobal(24);
        // Zeroes the whole structure so that every field not written below reads as zero.
        for (int i = 0; i < 24; i++) Marshal.WriteByte(pProp, i, 0);
        Marshal.WriteInt16(pProp, 0, 0x41); // VT_BLOB
        Marshal.WriteInt32(pProp, 8, 12);
        Marshal.WriteIntPtr(pProp, 16, pActiv);

        // Takes the IID from the Guid attribute on the ComImport interface declared below.
        Guid iidClient = typeof(IAudioClient).GUID;
        Handler h = new Handler();
        IActivateAudioInterfaceAsyncOperation op;
        // Returns at once; the activated object or its failure code is delivered to
        // h.ActivateCompleted.
        ActivateAudioInterfaceAsync("VAD\\Process_Loopback", ref iidClient, pProp, h, out op);
        // Done is set even when GetActivateResult throws, so a failed activation shows up as an
        // HRESULT rather than as this 5-second timeout.
        if (!h.Done.WaitOne(5000)) { Console.Error.WriteLine("error: activate timeout"); return 1; }
        if (h.Hr != 0 || h.Client == null) {
            Console.Error.WriteLine("error: activate 0x" + h.Hr.ToString("x8"));
            return 1;
        }
        IAudioClient client = (IAudioClient)h.Client;

        // fixed format: 48k stereo 16-bit; AUTOCONVERTPCM lets WASAPI resample each
        // stream to this regardless of actual mix format
        IntPtr pFmt = Marshal.AllocHGlobal(18);
        // An 18-byte WAVEFORMATEX. The average byte rate of 192000 is 48000 frames times the block
        // align of 4, which is 2 channels of 2 bytes each. A trailing cbSize of 0 means no extra
        // bytes follow.
        Marshal.WriteInt16(pFmt, 0, 1);          // WAVE_FORMAT_PCM
        Marshal.WriteInt16(pFmt, 2, 2);          // channels
        Marshal.WriteInt32(pFmt, 4, 48000);
        Marshal.WriteInt32(pFmt, 8, 192000);
        Marshal.WriteInt16(pFmt, 12, 4);         // block align
        Marshal.WriteInt16(pFmt, 14, 16);        // bits
        Marshal.WriteInt16(pFmt, 16, 0);

        // The buffer duration is given in 100-ns units, so 200000 is 20 ms. Periodicity is 0 for
        // shared mode.
        int hr = client.Initialize(0 /*SHARED*/,
            AUDCLNT_STREAMFLAGS_LOOPBACK | AUDCLNT_STREAMFLAGS_EVENTCALLBACK |
            AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM | AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY,
            200000L, 0, pFmt, IntPtr.Zero);
        if (hr != 0) { Console.Error.WriteLine("error: initialize 0x" + hr.ToString("x8")); return 1; }

        // Auto-reset, unnamed and initially unsignalled, so each signal wakes a single wait.
        IntPtr evt = CreateEvent(IntPtr.Zero, false, false, null);
        client.SetEventHandle(evt);

        Guid iidCapture = typeof(IAudioCaptureClient).GUID;
        object svc;
        hr = client.GetService(ref iidCapture, out svc);
        if (hr != 0) { Console.Error.WriteLine("error: service 0x" + hr.ToString("x8")); return 1; }
        IAudioCaptureClient capture = (IAudioCaptureClient)svc;

        // "ready" is printed only after Start succeeds, so a reader can wait for it before
        // expecting data.
        hr = client.Start();
        if (hr != 0) { Console.Error.WriteLine("error: start 0x" + hr.ToString("x8")); return 1; }
        Console.Error.WriteLine("ready");

        Stream stdout = Console.OpenStandardOutput();
        // The buffer is grown below if a packet ever exceeds it.
        byte[] buf = new byte[192000]; // ~1s of 48k stereo 16-bit

        // Packets are written as they arrive; anything captured before the grace
        // deadline is dropped. A failed write means the reader went away, which
        // ends capture cleanly.
        DateTime grace = DateTime.UtcNow.AddMilliseconds(600);

        while (true) {
            // The 100 ms timeout makes the loop poll for packets even when no event arrives; the
            // wait result is ignored.
            WaitForSingleObject(evt, 100);
            uint frames;
            // Drains every queued packet per wake-up. The loop stops on a failing HRESULT or when
            // no frames remain.
            while (capture.GetNextPacketSize(out frames) == 0 && frames > 0) {
                IntPtr data;
                uint dataFrames, dataFlags;
                ulong devPos, qpcPos;
                if (capture.GetBuffer(out data, out dataFrames, out dataFlags, out devPos, out qpcPos) != 0)
                    break;
                // Each frame is 4 bytes. For example, 480 frames (10 ms) gives 1920 bytes.
                int bytes = (int)dataFrames * 4;
                if (bytes > buf.Length) buf = new byte[bytes];
                if ((dataFlags & AUDCLNT_BUFFERFLAGS_SILENT) != 0)
                    Array.Clear(buf, 0, bytes);
                else
                    Marshal.Copy(data, buf, 0, bytes);
                // The data pointer is invalid after the release, which is why the packet is copied
                // or cleared first.
                capture.ReleaseBuffer(dataFrames);

                // During the first 600 ms, packets are still fetched and released, so the engine
                // buffer keeps draining; they are only not written.
                if (DateTime.UtcNow < grace) continue; // skip output during the startup grace period

                // Flushes each packet so the reader receives audio with minimal delay.
                try { stdout.Write(buf, 0, bytes); stdout.Flush(); }
                catch (IOException) { return 0; } // reader disconnected — clean stop
            }
        }
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
     Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D")]
    interface IActivateAudioInterfaceAsyncOperation {
        void GetActivateResult(out int hr,
            [MarshalAs(UnmanagedType.IUnknown)] out object activated);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
     Guid("41D949AB-9862-444A-80F6-C261334DA5EB")]
    interface IActivateAudioInterfaceCompletionHandler {
        void ActivateCompleted(IActivateAudioInterfaceAsyncOperation op);
    }

    /// <summary>
    /// Marks Handler as callable from any thread without marshalling, because the activation
    /// completes on a system thread.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
     Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90")]
    interface IAgileObject {
    }

    /// <summary>
    /// Shares its result with Run through public fields. Run reads them only after Done is set.
    /// </summary>
    class Handler : IActivateAudioInterfaceCompletionHandler, IAgileObject {
        public int Hr;
        public object Client;
        public readonly ManualResetEvent Done = new ManualResetEvent(false);
        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation op) {
            // The out hr carries the activation's own result; a failure of the call itself becomes
            // Hr through the catch.
            try { op.GetActivateResult(out Hr, out Client); }
            catch (Exception e) { Hr = Marshal.GetHRForException(e); }
            Done.Set();
        }
    }

    // vtable order matters: IUnknown occupies slots 0..2, these follow at slots 3..14
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
     Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2")]
    interface IAudioClient {
        /// <summary>
        /// PreserveSig makes each method return its HRESULT instead of throwing, and Run compares
        /// each one against 0. The unused methods must stay so that the later slots line up.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Initialize(int shareMode, uint streamFlags,
            long hnsBufferDuration, long hnsPeriodicity,
            IntPtr pFormat, IntPtr audioSessionGuid);              // 3
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetBufferSize(out uint size);                             // 4
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetStreamLatency(out long latency);                       // 5
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetCurrentPadding(out uint padding);                      // 6
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int IsFormatSupported(int shareMode, IntPtr pFormat, out IntPtr closest); // 7
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetMixFormat(out IntPtr format);                          // 8
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetDevicePeriod(out long def, out long min);              // 9
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Start();                                                  // 10
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Stop();                                                   // 11
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Reset();                                                  // 12
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetEventHandle(IntPtr handle);                            // 13
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetService([In] ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object service); // 14
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
     Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317")]
    interface IAudioCaptureClient {
        /// <summary>
        /// The slot order after IUnknown is GetBuffer, ReleaseBuffer and then GetNextPacketSize;
        /// reordering these would call the wrong native method.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetBuffer(out IntPtr data, out uint frames, out uint flags, out ulong devicePosition, out ulong qpcPosition);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int ReleaseBuffer(uint frames);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetNextPacketSize(out uint frames);
    }
}
