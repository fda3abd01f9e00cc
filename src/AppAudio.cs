/*
 * Captures system or per-process audio as 16-bit stereo PCM on a background thread and passes it
 * out as JSON text through the post callback. Start stops any earlier capture, records the target
 * pid and launches Loop. Loop activates a process-loopback audio client through the asynchronous
 * Mmdevapi call, initializes it in event mode, then drains packets into a buffer that is sent as
 * base64 roughly every 20 ms. The run flag and the th field are shared between Start, Stop and the
 * running loop, and a loop keeps going only while both still point to it. Capture state is
 * reported to post as aud-state messages, with ok true or false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

// Win10 2004+ PROCESS_LOOPBACK ile Chatkie uygulaması HARİCİNDE ses.
// ExcludeTargetProcessTree = Chatkie kendi sesini ASLA yakalamaz (arkadaşların sesiyle döngü yok);
// sistem + burada çalan oyunlar/video gider. 16 bit PCM 48k stereo.
internal partial class AppAudio
{
    /// <summary>
    /// Receives two kinds of JSON text: aud-state with ok true or false, and aud carrying base64
    /// PCM in d. It is called from the capture thread, and also from Start when capture is not
    /// supported.
    /// </summary>
    readonly System.Action<string> post;
    volatile bool run;
    /// <summary>
    /// Each loop keeps running only while th still refers to its own thread. Replacing or clearing
    /// th therefore ends an older loop even though Start sets run back to true.
    /// </summary>
    volatile System.Threading.Thread th;
    int target; // 0 = Chatkie hariç tüm sistem, >0 = yalnız bu pid

    public AppAudio(System.Action<string> post) { this.post = post; }

    public static bool Supported
    {
        // The 64-bit check matches the PROPVARIANT offsets below, which assume 8-byte pointers.
        get { return IntPtr.Size == 8 && Environment.OSVersion.Version.Build >= 19041; }
    }

    public void Start(int targetPid = 0)
    {
        // Stopping first keeps at most one capture loop, and target is changed only after the
        // old loop has been told to end.
        Stop();
        target = targetPid;
        // On an unsupported system, failure is reported at once and no thread is started.
        if (!Supported) { post("{\"t\":\"aud-state\",\"ok\":false}"); return; }
        run = true;
        th = new System.Threading.Thread(Loop);
        th.IsBackground = true; th.Name = "paylaşım sesi";
        // Loop blocks on events rather than pumping messages, so the thread joins the
        // multithreaded apartment.
        th.SetApartmentState(System.Threading.ApartmentState.MTA);
        th.Start();
    }

    public void Stop()
    {
        run = false;
        var t = th; th = null;
        // The wait is bounded because the loop rechecks run at least every 50 ms. A thread still
        // waiting for activation (up to 5 s) may outlast it: its loop ends as soon as th is another
        // thread. Joining from the capture thread itself would deadlock, so that case only clears
        // the flag.
        if (t != null && t != System.Threading.Thread.CurrentThread) t.Join(1500);
    }

    // ---- COM ----
    [StructLayout(LayoutKind.Explicit)]
    struct PROPVARIANT
    {
        /// <summary>
        /// Only the blob form is modelled: vt at offset 0, the blob byte count at 8 and its pointer
        /// at 16, which is the 64-bit layout.
        /// </summary>
        [FieldOffset(0)] public ushort vt;
        [FieldOffset(8)] public uint cb;
        [FieldOffset(16)] public IntPtr p;
    }

    [ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IActivateAudioInterfaceAsyncOperation
    { void GetActivateResult(out int hr, [MarshalAs(UnmanagedType.IUnknown)] out object iface); }

    [ComImport, Guid("41D949AB-9862-444A-80F6-C261334DA5EB"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IActivateAudioInterfaceCompletionHandler
    { void ActivateCompleted(IActivateAudioInterfaceAsyncOperation op); }

    [ComImport, Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAudioCaptureClient
    {
        [PreserveSig] int GetBuffer(out IntPtr data, out uint frames, out uint flags, out ulong devPos, out ulong qpc);
        [PreserveSig] int ReleaseBuffer(uint frames);
        [PreserveSig] int GetNextPacketSize(out uint frames);
    }

    [ComImport, Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAudioClient
    {
        [PreserveSig] int Initialize(int shareMode, uint flags, long bufferDuration, long periodicity,
                                      IntPtr format, IntPtr sessionGuid);
        [PreserveSig] int GetBufferSize(out uint n);
        [PreserveSig] int GetStreamLatency(out long l);
        [PreserveSig] int GetCurrentPadding(out uint n);
        [PreserveSig] int IsFormatSupported(int shareMode, IntPtr format, out IntPtr closest);
        [PreserveSig] int GetMixFormat(out IntPtr format);
        [PreserveSig] int GetDevicePeriod(out long def, out long min);
        [PreserveSig] int Start();
        [PreserveSig] int Stop();
        [PreserveSig] int Reset();
        [PreserveSig] int SetEventHandle(IntPtr h);
        [PreserveSig] int GetService([In] ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object o);
    }

    // Windows' COM marker interface: the object may be called from any thread without marshalling.
    [ComImport, Guid("94ea2b94-e9cc-49e0-c0ff-ee64ca8f5b90"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAgileObject { }

    [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
    static extern void ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string path,
        [MarshalAs(UnmanagedType.LPStruct)] Guid iid,
        ref PROPVARIANT prm, IActivateAudioInterfaceCompletionHandler done,
        out IActivateAudioInterfaceAsyncOperation op);

    /// <summary>
    /// The handler only signals Ev, and Loop reads the result from the returned op itself.
    /// IAgileObject lets the system invoke it from its own worker thread.
    /// </summary>
    class Done : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        public readonly System.Threading.ManualResetEvent Ev = new System.Threading.ManualResetEvent(false);
        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation op) { Ev.Set(); }
    }

    [DllImport("kernel32")]
    static extern IntPtr CreateEvent(IntPtr a, bool manual, bool initial, string name);

    [DllImport("kernel32")]
    static extern uint WaitForSingleObject(IntPtr h, uint ms);

    [DllImport("kernel32")]
    static extern bool CloseHandle(IntPtr h);

    void Loop()
    {
        IntPtr pv = IntPtr.Zero, wfx = IntPtr.Zero, evt = IntPtr.Zero;
        IAudioClient client = null;
        try
        {
            // PROCESS_LOOPBACK etkinleştirme parametresi
            // target=0 → Chatkie hariç tüm sistem; target>0 → yalnız o uygulama.
            pv = Marshal.AllocHGlobal(12);
            Marshal.WriteInt32(pv, 0, 1); // LOOPBACK
            // Example: target 0 writes this process's own pid with mode 1, so its own process tree
            // is left out. Target 4321 writes 4321 with mode 0, so only that process tree is
            // captured.
            Marshal.WriteInt32(pv, 4, target > 0 ? target : Process.GetCurrentProcess().Id);
            Marshal.WriteInt32(pv, 8, target > 0 ? 0 : 1); // EXCLUDE self
            var prm = new PROPVARIANT { vt = 65 /*VT_BLOB*/, cb = 12 + 0, p = pv };
            var done = new Done();
            IActivateAudioInterfaceAsyncOperation op;
            ActivateAudioInterfaceAsync("VAD\\Process_Loopback",
                typeof(IAudioClient).GUID, ref prm, done, out op);
            // A timeout goes to the catch block, which reports ok:false.
            if (!done.Ev.WaitOne(5000)) throw new Exception("ses etkinleştirme zaman aşımı");
            int hr; object o;
            op.GetActivateResult(out hr, out o);
            // A failing HRESULT and a missing interface both count as failure. The code is shown
            // as eight hex digits.
            if (hr < 0 || o == null) throw new Exception("ses etkinleştirilemedi 0x" + hr.ToString("x8"));
            client = (IAudioClient)o;

            // WAVEFORMATEX: PCM 16 bit, 48kHz, 2ch
            wfx = Marshal.AllocHGlobal(18);
            Marshal.WriteInt16(wfx, 0, 1);   // FORMAT_PCM
            Marshal.WriteInt16(wfx, 2, 2);   // channels
            // 192000 average bytes per second is 48000 frames times 4 bytes, and the block align
            // of 4 is 2 channels times 2 bytes.
            Marshal.WriteInt32(wfx, 4, 48000);
            Marshal.WriteInt32(wfx, 8, 192000); // avgbytes
            Marshal.WriteInt16(wfx, 12, 4);   // blockalign
            Marshal.WriteInt16(wfx, 14, 16);  // bits
            Marshal.WriteInt16(wfx, 16, 0);   // cbSize
            const uint LOOPBACK = 0x00020000, EVENTCB = 0x00040000, AUTOCONVERT = 0x80000000;
            // Share mode 0 is shared mode. The buffer duration is in 100-ns units, so 2,000,000
            // gives 200 ms. AUTOCONVERT lets the engine convert its mix to the requested format.
            int hr2 = client.Initialize(0, LOOPBACK | EVENTCB | AUTOCONVERT,
                                        2000000 /*200ms*/, 0, wfx, IntPtr.Zero);
            if (hr2 < 0) throw new Exception("ses başlatılamadı 0x" + hr2.ToString("x8"));
            // The engine signals this auto-reset event when data is ready, and each wait consumes
            // one signal.
            evt = CreateEvent(IntPtr.Zero, false, false, null);
            client.SetEventHandle(evt);
            var iid = typeof(IAudioCaptureClient).GUID;
            object co;
            int hr3 = client.GetService(ref iid, out co);
            if (hr3 < 0) throw new Exception("yakalama servisi 0x" + hr3.ToString("x8"));
            var cap = (IAudioCaptureClient)co;
            int hr4 = client.Start();
            if (hr4 < 0) throw new Exception("ses akışı 0x" + hr4.ToString("x8"));
            Diag.Log("paylaşım sesi açıldı (Chatkie hariç)");
            post("{\"t\":\"aud-state\",\"ok\":true}");

            // acc gathers PCM between sends, and sw measures the time since the last send.
            var acc = new MemoryStream();
            var sw = Stopwatch.StartNew();
            while (run && th == System.Threading.Thread.CurrentThread)
            {
                // The 50 ms timeout makes the loop recheck run and th even when no audio arrives,
                // which keeps Stop's Join short.
                WaitForSingleObject(evt, 50);
                uint pkt;
                // All queued packets are drained before a send is considered. A failing
                // GetNextPacketSize ends only this inner drain.
                while (run && th == System.Threading.Thread.CurrentThread && cap.GetNextPacketSize(out pkt) >= 0 && pkt > 0)
                {
                    IntPtr data; uint frames, flags; ulong dpos, qpc;
                    if (cap.GetBuffer(out data, out frames, out flags, out dpos, out qpc) < 0) break;
                    // Each frame is 4 bytes (2 channels × 16 bits), so 480 frames become 1920
                    // bytes.
                    int len = (int)frames * 4;
                    if (len > 0)
                    {
                        var buf = new byte[len];
                        // For silent packets the zero-filled buffer is written, so the stream
                        // keeps its length in time.
                        if ((flags & 2) == 0) Marshal.Copy(data, buf, 0, len); // SILENT değilse kopyala
                        acc.Write(buf, 0, len);
                    }
                    // Each GetBuffer is paired with a ReleaseBuffer of the same frame count before
                    // the next packet is requested.
                    cap.ReleaseBuffer(frames);
                }
                // ~20ms (3840 bayt) veya 40ms'de bir gönder
                if (acc.Length >= 3840 || (acc.Length > 0 && sw.ElapsedMilliseconds >= 40))
                {
                    // 3840 bytes is 960 frames, or 20 ms at 48 kHz. Smaller amounts are still sent
                    // once 40 ms have passed. GetBuffer exposes the stream's backing array, so
                    // only the first Length bytes are encoded. SetLength(0) then reuses the same
                    // capacity.
                    post("{\"t\":\"aud\",\"d\":\"" +
                        Convert.ToBase64String(acc.GetBuffer(), 0, (int)acc.Length) + "\"}");
                    acc.SetLength(0);
                    sw.Restart();
                }
            }
            // This line is reached only on a normal exit; the finally block frees resources on
            // every path.
            client.Stop();
        }
        catch (Exception ex)
        {
            // Any failure, including one during capture, is logged and reported as ok:false.
            Diag.Log("paylaşım sesi açılamadı: " + ex.Message);
            post("{\"t\":\"aud-state\",\"ok\":false}");
        }
        finally
        {
            // Releasing the wrapper drops the COM reference now instead of at finalization. Its
            // errors are ignored so the handle and memory below are still freed.
            if (client != null) { try { Marshal.ReleaseComObject(client); } catch { } }
            if (evt != IntPtr.Zero) CloseHandle(evt);
            if (wfx != IntPtr.Zero) Marshal.FreeHGlobal(wfx);
            if (pv != IntPtr.Zero) Marshal.FreeHGlobal(pv);
        }
    }
}
