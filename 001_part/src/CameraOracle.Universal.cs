/*
 * Records Unity camera state once per late-update frame as newline-delimited JSON while an
 * external flag file names this process, calling IL2CPP getter methods that are looked up once at
 * startup. The game thread checks two flag files about once a second, picks a camera, builds one
 * record in a shared builder and queues it. A background writer thread drains health rows, then
 * replayed rows, then live rows into a dump file and flushes in batches. Writer faults and
 * frame-harvest faults are counted on the WriterState and reported in health rows and in each new
 * dump's header. A failed writer retries with growing back-off into a fresh file and rewrites the
 * lines it had not yet flushed.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using MelonLoader;
using MelonLoader.Utils;
using Il2CppInterop.Runtime;
using static SybeTo.Il2CppInvoke;

[assembly: MelonInfo(typeof(SybeTo.CameraOracleUniversal), "CameraOracleUniversal", "3.0.0", "SybeTo")]
[assembly: MelonGame(null, null)]

namespace SybeTo
{
    public partial class CameraOracleUniversal : MelonMod
    {
        // ---- resolved reflection method pointers (0 = unresolved) ----
        private nint _cameraClass, _transformClass, _timeClass;
        /// <summary>
        /// Each is looked up once in ResolveReflection by name with zero arguments; only
        /// _mAllCameras and _mW2C are required for the oracle to arm.
        /// </summary>
        private nint _mAllCameras, _mMain, _mW2C, _mC2W, _mProj, _mFov, _mAspect, _mNear, _mFar;
        private nint _mTransform, _mPosition, _mRotation;
        /// <summary>
        /// Left zero when the Time class is not found; frame numbering then falls back to
        /// _fallbackFrame.
        /// </summary>
        private nint _mTimeFrameCount, _mTimeRealtimeSinceStartup;
        /// <summary>
        /// Counts harvested frames only when Time.frameCount is unavailable, so that numbering
        /// starts at 1 on the first captured frame rather than at game start.
        /// </summary>
        private int _fallbackFrame;
        /// <summary>
        /// Set only after reflection resolves and the output folder exists; cleared on quit so no
        /// late frame starts a writer during shutdown.
        /// </summary>
        private bool _enabled;
        /// <summary>
        /// Set before the check runs, so a failing check is logged once and not repeated every
        /// frame.
        /// </summary>
        private bool _selfCheckDone;
        /// <summary>
        /// Counter ticks per second; it goes into every dump header so readers can turn qpc stamps
        /// into seconds.
        /// </summary>
        private long _qpf;
        private string _outputDir;
        private string _flagPath;
        private string _sessionFlagPath;
        /// <summary>
        /// Session named by the last successful marker read; empty while capture is inactive, which
        /// keeps EnsureWriter from opening a dump.
        /// </summary>
        private string _captureSessionId = "";
        private int _processId;
        /// <summary>
        /// int.MinValue means never checked; OnLateUpdate tests it explicitly because TickCount
        /// minus int.MinValue wraps around and can come out negative.
        /// </summary>
        private int _lastFlagCheckMs = int.MinValue;
        private bool _captureActive;
        /// <summary>
        /// Owned by the game thread; StopWriter detaches it before signalling the writer thread, so
        /// later frames cannot enqueue into a state that is shutting down.
        /// </summary>
        private WriterState _writerState;
        /// <summary>
        /// Camera picked on an earlier frame, kept so a reordered allCameras array does not switch
        /// viewpoints; reset to zero when a capture ends.
        /// </summary>
        private nint _selectedCamera = nint.Zero;
        /// <summary>
        /// Reused for every record to avoid a per-frame allocation; it is touched only on the game
        /// thread.
        /// </summary>
        private readonly StringBuilder _sb = new StringBuilder(2048);
        /// <summary>
        /// IL2CPP array elements start after a header of four pointer-sized words: 4 × 8 = 32 bytes
        /// on 64-bit, 4 × 4 = 16 bytes on 32-bit.
        /// </summary>
        private static readonly int ArrayDataOffset = IntPtr.Size == 8 ? 32 : 16;
        private const string FlagName = "capture_active.flag";
        private const string SessionFlagName = "capture_session.flag";
        /// <summary>
        /// Heartbeat age limit: a flag whose parsed timestamp and whose file write time are both
        /// more than 30 s old counts as no capture.
        /// </summary>
        private const long FlagStaleSeconds = 30;
        /// <summary>
        /// Cap on live camera lines waiting for the writer; beyond it the oldest lines are
        /// discarded and counted, and the newest are kept.
        /// </summary>
        private const int MaxQueuedLines = 8192;
        /// <summary>
        /// Health rows have their own cap and drop their oldest without adding to
        /// DroppedRecordCount.
        /// </summary>
        private const int MaxQueuedHealthLines = 64;
        // The UnityEngine facade may forward some APIs, but one of these
        // assemblies owns the implementation.
        private static readonly string[] UnityAssemblyNames =
        {
            "UnityEngine.CoreModule",
            "UnityEngine",
            "UnityEngine.CoreModule.dll",
            "UnityEngine.dll",
        };
        /// <summary>
        /// Null until a probe succeeds; probing stops after MaxActionProbeAttempts failed attempts.
        /// </summary>
        private Il2CppActionHarvester _actions;
        private int _actionWarmupFrames = 0;
        private int _actionProbeAttempts = 0;
        /// <summary>
        /// The first probe happens on the 120th active frame; with retries 300 frames apart, the
        /// three attempts land on frames 120, 420 and 720 of capture.
        /// </summary>
        private int _nextActionProbeFrame = ActionProbeWarmupFrames;
        private const int ActionProbeWarmupFrames = 120;
        private const int ActionProbeRetryFrames = 300;
        private const int MaxActionProbeAttempts = 3;
        /// <summary>
        /// Probed once, on the same warmup frame as the first action probe; a null result is not
        /// retried.
        /// </summary>
        private SonsEquipmentSampler _equipment;
        private int _equipmentWarmupFrames;
        private bool _equipmentProbeDone;
        /// <summary>
        /// Everything one capture session's dump needs: the stream, its thread, three line queues
        /// and fault counters that outlive writer restarts, so a recovered dump's header continues
        /// the failed one's counts.
        /// </summary>
        private sealed class WriterState
        {
            /// <summary>
            /// Fixed for the state's lifetime; EnsureWriter makes a new state when the marker names
            /// a different session.
            /// </summary>
            public readonly string SessionId;
            public StreamWriter Stream;
            public Thread Thread;
            /// <summary>
            /// Number of lines in Queue, updated with Interlocked on every enqueue and dequeue and
            /// compared against MaxQueuedLines.
            /// </summary>
            public int QueuedLines;
            /// <summary>
            /// Volatile because the game thread sets these while the writer thread polls them in
            /// its loop.
            /// </summary>
            public volatile bool StopRequested;
            public volatile bool Failed;
            public bool QuitRetryUsed; // a stopped writer's one recovery attempt is spent
            /// <summary>
            /// Consecutive failures since the last successful start; it drives the back-off and
            /// StartWriter resets it to zero.
            /// </summary>
            public int FailureCount;
            /// <summary>
            /// Lifetime failure count for the session, saturating at int.MaxValue.
            /// </summary>
            public int WriterRetryTotal;
            public int WriterFailureEpisodeCount;
            public int RecoveryCount;
            /// <summary>
            /// Running total of lines lost to the queue cap or to discards; stamped into later
            /// records and into headers.
            /// </summary>
            public int DroppedRecordCount;
            public long WriterFaultStateQpc;
            public int FrameHarvestFailureCount;
            public int FrameHarvestFailureTotal;
            public int FrameHarvestFailureEpisodeCount;
            public int FrameHarvestRecoveryCount;
            /// <summary>
            /// Copy of FrameHarvestFailureTotal taken at the latest failure, reported in
            /// frame-harvest health rows.
            /// </summary>
            public int LastFrameHarvestFailureCount;
            public bool FrameHarvestRecoveryPending;
            public bool FrameHarvestFaultActive;
            public long FrameHarvestFaultStateQpc;
            public long LastHealthEventQpc;
            /// <summary>
            /// Live camera lines from the game thread; the only one of the three queues read
            /// without ReplayGate.
            /// </summary>
            public readonly System.Collections.Concurrent.ConcurrentQueue<string> Queue =
                new System.Collections.Concurrent.ConcurrentQueue<string>();
            /// <summary>
            /// Lines already written but not yet flushed when a write or flush failed; a restarted
            /// writer writes them before any live line.
            /// </summary>
            public readonly System.Collections.Generic.Queue<string> ReplayQueue =
                new System.Collections.Generic.Queue<string>();
            public readonly System.Collections.Generic.Queue<string> HealthQueue =
                new System.Collections.Generic.Queue<string>();
            /// <summary>
            /// Guards ReplayQueue and HealthQueue, which are plain Queue instances touched from
            /// both threads.
            /// </summary>
            public readonly object ReplayGate = new object();
            /// <summary>
            /// TickCount at which a failed writer may start again; int.MinValue when no wait is
            /// set.
            /// </summary>
            public int RetryAtMs = int.MinValue;
            public string LastFailureOperation = "";
            public int FrameHarvestRetryAtMs = int.MinValue;
            public string LastFrameHarvestFailureClass = "";
            public string LastHealthEvent = "";
            /// <summary>
            /// A null session id becomes empty, so the ordinal comparisons in EnsureWriter never
            /// see null.
            /// </summary>
            public WriterState(string sessionId) { SessionId = sessionId ?? ""; }
        }

        // ---- QPC (shared timebase with the ReShade capture) ----
        [DllImport("kernel32.dll")]
        private static extern bool QueryPerformanceCounter(out long c);
        /// <summary>
        /// Read once during init; the value is written into every header as qpf.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(out long f);

        // ====================================================================
        // Init: resolve Camera + Transform + Time reflection up front. If the
        // game or a specific camera lacks a method, that field is just omitted
        // for that sample (each field checks for IntPtr.Zero).
        // ====================================================================
        public override void OnInitializeMelon()
        {
            // Any exception here leaves _enabled false, so OnLateUpdate returns at once for the
            // rest of the run.
            try
            {
                QueryPerformanceFrequency(out _qpf);
                bool ok = ResolveReflection();
                // Logged before the verdict so that a disabled oracle still shows which lookups
                // were missing.
                LogResolution();
                if (!ok)
                {
                    LoggerInstance.Warning("[SybeToOracle] camera reflection unavailable on this game; " +
                                      "oracle disabled (ReShade fallback active).");
                    return;
                }

                // Resolved once here; every dump of this run goes to this folder.
                _outputDir = ResolveOutputDir();
                Directory.CreateDirectory(_outputDir);
                _flagPath = Path.Combine(_outputDir, FlagName);
                _sessionFlagPath = Path.Combine(_outputDir, SessionFlagName);
                // Compared with the process id in the session marker, so a marker naming another
                // process never activates capture here.
                _processId = Process.GetCurrentProcess().Id;
                // Armed but idle: nothing is written until the flag files report an active capture
                // for this process.
                _enabled = true;
                LoggerInstance.Msg($"[SybeToOracle] universal reflection oracle armed idle; waiting for {FlagName} in {_outputDir}  qpf={_qpf}");
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("[SybeToOracle] init failed, oracle disabled: " + e.Message);
                _enabled = false;
            }
        }

        // ---- il2cpp_class_get_method_from_name -----------------------------
        private static nint Method(nint klass, string name, int argc)
        {
            // Lets callers pass a class that failed to resolve; every method on it then reads as
            // missing instead of calling IL2CPP with a zero class.
            if (klass == nint.Zero) return nint.Zero;
            return IL2CPP.il2cpp_class_get_method_from_name(klass, name, argc);
        }

        private bool ResolveReflection()
        {
            // Each class keeps the first assembly that yields it; later names are only tried for
            // classes still missing.
            foreach (string asm in UnityAssemblyNames)
            {
                if (_cameraClass == nint.Zero) _cameraClass = IL2CPP.GetIl2CppClass(asm, "UnityEngine", "Camera");
                if (_transformClass == nint.Zero) _transformClass = IL2CPP.GetIl2CppClass(asm, "UnityEngine", "Transform");
                if (_timeClass == nint.Zero) _timeClass = IL2CPP.GetIl2CppClass(asm, "UnityEngine", "Time");
            }
            // Argument count 0 selects the property getter by name.
            _mAllCameras = Method(_cameraClass, "get_allCameras", 0);
            _mMain = Method(_cameraClass, "get_main", 0);
            _mW2C = Method(_cameraClass, "get_worldToCameraMatrix", 0);
            _mC2W = Method(_cameraClass, "get_cameraToWorldMatrix", 0);
            _mProj = Method(_cameraClass, "get_projectionMatrix", 0);
            _mFov = Method(_cameraClass, "get_fieldOfView", 0);
            _mAspect = Method(_cameraClass, "get_aspect", 0);
            _mNear = Method(_cameraClass, "get_nearClipPlane", 0);
            _mFar = Method(_cameraClass, "get_farClipPlane", 0);
            _mTransform = Method(_cameraClass, "get_transform", 0);
            _mPosition = Method(_transformClass, "get_position", 0);
            _mRotation = Method(_transformClass, "get_rotation", 0);
            _mTimeFrameCount = Method(_timeClass, "get_frameCount", 0);
            _mTimeRealtimeSinceStartup = Method(_timeClass, "get_realtimeSinceStartup", 0);
            // Only the Camera class, allCameras and worldToCameraMatrix are required; any other
            // missing method only leaves its field out of records.
            return _cameraClass != nint.Zero && _mAllCameras != nint.Zero && _mW2C != nint.Zero;
        }

        private static string Found(nint p) => p != nint.Zero ? "ok" : "MISSING";

        private void LogResolution()
        {
            LoggerInstance.Msg("[SybeToOracle] reflection resolution:");
            LoggerInstance.Msg($"   Camera={Found(_cameraClass)} Transform={Found(_transformClass)} Time={Found(_timeClass)}");
            LoggerInstance.Msg($"   allCameras={Found(_mAllCameras)} main={Found(_mMain)} worldToCamera={Found(_mW2C)} " +
                          $"cameraToWorld={Found(_mC2W)} projection={Found(_mProj)}");
            LoggerInstance.Msg($"   fov={Found(_mFov)} aspect={Found(_mAspect)} near={Found(_mNear)} far={Found(_mFar)} " +
                          $"transform={Found(_mTransform)} pos={Found(_mPosition)} rot={Found(_mRotation)}");
            LoggerInstance.Msg($"   frameCount={Found(_mTimeFrameCount)} realtimeSinceStartup={Found(_mTimeRealtimeSinceStartup)}");
        }

        // Round-trip self-check on the first cameras-present tick so GhostVault
        // never trusts output that was never validated on a populated scene.
        private void SelfCheck(uint count, nint cam)
        {
            _selfCheckDone = true;
            // Reads the same matrix the record will carry, from the camera that was actually
            // selected.
            var mv = InvokeMatrix(_mW2C, cam);
            if (mv == null)
            {
                LoggerInstance.Warning($"[SybeToOracle] SELF-CHECK: {count} camera(s) but worldToCameraMatrix read FAILED — " +
                                  "likely a bad method/unbox path. Falling back.");
                return;
            }
            bool finite = true, nonZero = false;
            // Both tests are needed: all-zero data passes the finite test, and a single NaN passes
            // the non-zero test.
            for (int i = 0; i < 16; i++)
            {
                if (float.IsNaN(mv[i]) || float.IsInfinity(mv[i])) finite = false;
                if (mv[i] != 0f) nonZero = true;
            }
            var sb = new StringBuilder();
            for (int i = 0; i < 16; i++) { if (i > 0) sb.Append(','); sb.Append(F(mv[i])); }
            // Index 15 is the last element, m33 under the column-major order named in the header;
            // an affine view matrix carries 1 there.
            LoggerInstance.Msg($"[SybeToOracle] SELF-CHECK: cameras={count} finite={finite} nonZero={nonZero} " +
                          $"m33={F(mv[15])} (expect≈1) raw[m00,m10,m20,m30,m01..]=[{sb}]");
            if (!finite || !nonZero)
                LoggerInstance.Warning("[SybeToOracle] SELF-CHECK FAILED: matrix is not sane (NaN/Inf or all-zero) — " +
                                  "reflection/unbox path is wrong. Treat oracle output as unverified until fixed.");
            else
                LoggerInstance.Msg("[SybeToOracle] SELF-CHECK PASSED: a finite, non-zero view matrix was read via " +
                              "raw reflection. ✓");
        }

        // ====================================================================
        // Per-frame harvest: invoke accessors → build a JSON record.
        // ====================================================================
        public override void OnLateUpdate()
        {
            if (!_enabled) return;
            int flagNow = Environment.TickCount;
            // Flag files are read at most about once per second; the MinValue test forces a read
            // on the first frame.
            if (flagNow - _lastFlagCheckMs >= 1000 || _lastFlagCheckMs == int.MinValue)
            {
                _lastFlagCheckMs = flagNow;
                UpdateCaptureActive();
            }
            if (!_captureActive) return;

            // EnsureWriter can decline when there is no session id, a back-off is running or an
            // earlier thread is still alive; those frames are not harvested at all.
            EnsureWriter();
            if (_writerState == null) return;

            try
            {
                QueryPerformanceCounter(out long qpc);
                // Uses the game's frame counter when it resolved; otherwise counts harvested
                // frames from 1.
                int frame = _mTimeFrameCount != nint.Zero ? InvokeInt(_mTimeFrameCount, nint.Zero) : ++_fallbackFrame;

                // Probe the action lanes over a short bounded window, so a
                // bridge that comes up late is still found.
                if (_actions == null && _actionProbeAttempts < MaxActionProbeAttempts &&
                    ++_actionWarmupFrames >= _nextActionProbeFrame)
                {
                    // Counted before the call, so an attempt is spent even when no harvester comes
                    // back.
                    _actionProbeAttempts++;
                    _actions = Il2CppActionHarvester.TryCreate(LoggerInstance);
                    // Schedules the next probe 300 active frames later; a failure on frame 120
                    // moves the next probe to frame 420.
                    if (_actions == null) _nextActionProbeFrame = _actionWarmupFrames + ActionProbeRetryFrames;
                }
                // Pumped on every active frame, including frames that later return without a
                // camera.
                _actions?.Pump();
                // Equipment is probed once, on the 120th active frame; the flag is set first so a
                // failed probe is never repeated.
                if (!_equipmentProbeDone && ++_equipmentWarmupFrames >= ActionProbeWarmupFrames)
                {
                    _equipmentProbeDone = true;
                    _equipment = SonsEquipmentSampler.TryCreate(LoggerInstance);
                }
                _equipment?.Sample();

                // allCameras is a static property, so no instance is passed; a null or empty array
                // means nothing is recorded this frame.
                nint cams = InvokeRef(_mAllCameras, nint.Zero);
                uint count = cams == nint.Zero ? 0 : IL2CPP.il2cpp_array_length(cams);
                if (count == 0) return;
                // Zero when no camera is tagged main; selection then falls back to the earlier or
                // first listed camera.
                nint main = InvokeRef(_mMain, nint.Zero);
                nint cam = SelectGameplayCamera(cams, count, main);
                if (cam == nint.Zero) return;
                if (!_selfCheckDone) SelfCheck(count, cam);

                _sb.Clear();
                // Fields are appended in a fixed order, and each optional field is omitted
                // entirely rather than written as null, so readers must test for presence.
                _sb.Append("{\"type\":\"camera\",\"qpc\":").Append(qpc);
                _sb.Append(",\"frame\":").Append(frame);
                // InvokeFloat returns NaN when the value cannot be read, which leaves the t field
                // out.
                float t = InvokeFloat(_mTimeRealtimeSinceStartup, nint.Zero);
                if (!float.IsNaN(t)) _sb.Append(",\"t\":").Append(F(t));
                // Pointer equality with the main camera; false when main is zero and a fallback
                // camera was chosen.
                _sb.Append(",\"is_main\":").Append(cam == main ? "true" : "false");
                AppendFloat(",\"fov_v_deg\":", _mFov, cam);
                AppendFloat(",\"aspect\":", _mAspect, cam);
                AppendFloat(",\"near\":", _mNear, cam);
                AppendFloat(",\"far\":", _mFar, cam);
                nint transform = InvokeRef(_mTransform, cam);
                // Position and rotation both need the transform; when get_transform yields zero,
                // both fields are left out.
                float[] pos = transform == nint.Zero ? null : InvokeFloats(_mPosition, transform, 3);
                // A read with the wrong length or any NaN or infinity drops the whole field.
                if (FiniteArray(pos, 3)) AppendArr(",\"pos\":", pos);
                float[] rot = transform == nint.Zero ? null : InvokeFloats(_mRotation, transform, 4);
                if (FiniteArray(rot, 4)) AppendArr(",\"rot_xyzw\":", rot);
                float[] w2c = InvokeMatrix(_mW2C, cam);
                if (FiniteArray(w2c, 16)) AppendArr(",\"world_to_camera\":", w2c);
                float[] c2w = InvokeMatrix(_mC2W, cam);
                if (FiniteArray(c2w, 16)) AppendArr(",\"camera_to_world\":", c2w);
                float[] proj = InvokeMatrix(_mProj, cam);
                if (FiniteArray(proj, 16)) AppendArr(",\"projection\":", proj);
                // The action and equipment samplers append their own fields to the same builder,
                // after the camera fields and before the closing brace.
                _actions?.AppendActions(_sb);
                _equipment?.AppendEquipment(_sb);
                _sb.Append('}');
                // Only a fully built record counts as recovery; a frame that returned early above
                // leaves a pending frame-harvest fault open.
                RecordFrameHarvestRecovery(qpc);
                EnqueueLine(_sb.ToString());
            }
            catch (Exception e)
            {
                // A frame that throws queues no camera row; only the first failure of a run also
                // adds a health row.
                RecordFrameHarvestFailure(FrameHarvestFailureClass(e));
                LoggerInstance.Warning("[SybeToOracle] frame harvest error: " + e.Message);
            }
        }

        private bool IsCaptureActive()
        {
            try
            {
                if (string.IsNullOrEmpty(_flagPath)) return false;
                var flag = new FileInfo(_flagPath);
                if (!flag.Exists) return false;

                // Content that is no timestamp (empty, half-written) falls to the file's own age.
                if (long.TryParse(ReadFlagTextShared(_flagPath), out long startedUnix) &&
                    DateTimeOffset.UtcNow.ToUnixTimeSeconds() - startedUnix <= FlagStaleSeconds) return true;

                // Falls back to the file's last write time: with content T and now T+25 the flag
                // is fresh, while with now T+40 the answer depends on how recently the file was
                // written.
                return (DateTime.UtcNow - flag.LastWriteTimeUtc).TotalSeconds <= FlagStaleSeconds;
            }
            catch
            {
                // An I/O error keeps the previous answer, so a momentary read failure neither
                // starts nor stops capture.
                return _captureActive;
            }
        }

        /// <summary>
        /// Maps exceptions to a small fixed set of class names for health rows; any type not listed
        /// becomes reflection_failure.
        /// </summary>
        private static string FrameHarvestFailureClass(Exception error)
        {
            if (error is InvalidOperationException) return "invalid_operation";
            if (error is AccessViolationException) return "access_violation";
            if (error is SEHException) return "native_interop";
            return "reflection_failure";
        }

        private static bool CameraInArray(nint arr, uint len, nint target)
        {
            if (arr == nint.Zero || target == nint.Zero) return false;
            for (uint i = 0; i < len; i++)
            {
                // Elements are raw object pointers read straight from the array's data area; len
                // comes from il2cpp_array_length.
                nint element = Marshal.ReadIntPtr(arr, ArrayDataOffset + (int)i * IntPtr.Size);
                if (element == target) return true;
            }
            return false;
        }

        /// <summary>
        /// Skips null slots; returns zero only when every slot is null or len is 0.
        /// </summary>
        private static nint FirstCameraInArray(nint arr, uint len)
        {
            for (uint i = 0; i < len; i++)
            {
                nint element = Marshal.ReadIntPtr(arr, ArrayDataOffset + (int)i * IntPtr.Size);
                if (element != nint.Zero) return element;
            }
            return nint.Zero;
        }

        private nint SelectGameplayCamera(nint arr, uint len, nint mainCam)
        {
            // Keep an active renderer stable.  Unity may return the same set in
            // a different order; switching to allCameras[0] on every sample can
            // silently describe a different viewpoint from the one rendering.
            if (CameraInArray(arr, len, mainCam))
            {
                // Main wins whenever it is listed, and it becomes the remembered camera.
                _selectedCamera = mainCam;
                return mainCam;
            }
            // Without main, the earlier pick is kept for as long as it is still listed.
            if (CameraInArray(arr, len, _selectedCamera))
                return _selectedCamera;

            _selectedCamera = FirstCameraInArray(arr, len);
            return _selectedCamera;
        }

        /// <summary>
        /// Opens a new dump for the state, writes and flushes a header with the state's accumulated
        /// counters, then starts a writer thread; on failure it records a start fault and returns
        /// false.
        /// </summary>
        private bool StartWriter(WriterState state)
        {
            // Read before any reset, so the header reports the failure history that led to this
            // start.
            int priorFailures = Volatile.Read(ref state.FailureCount);
            int priorWriterRetries = Volatile.Read(ref state.WriterRetryTotal);
            // Either value marks this start as a recovery: Failed for a broken writer,
            // FailureCount for an earlier start that failed.
            bool recovered = state.Failed || priorFailures > 0;
            int recoveryCount = state.RecoveryCount + (recovered ? 1 : 0);
            long faultStateQpc = state.WriterFaultStateQpc;
            string latestHealthEvent = state.LastHealthEvent;
            long latestHealthEventQpc = state.LastHealthEventQpc;
            // A fresh fault-state time is stamped on a first start with no earlier value, or on a
            // recovery; otherwise the earlier time is kept.
            if (faultStateQpc <= 0L || recovered)
                QueryPerformanceCounter(out faultStateQpc);
            if (recovered)
            {
                latestHealthEvent = "writer_recovered";
                latestHealthEventQpc = faultStateQpc;
            }

            try
            {
                Directory.CreateDirectory(_outputDir);
                // A UTC timestamp plus a GUID gives each start, including retries in the same
                // millisecond, a distinct file.
                string path = Path.Combine(_outputDir,
                    $"camera_oracle_{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid():N}.ndjson");
                // FileShare.Read lets readers open the dump while it is written; AutoFlush is off
                // because WriterLoop flushes in batches.
                state.Stream = new StreamWriter(
                    new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read)) { AutoFlush = false };

                // Header: lets GhostVault confirm matrix layout + units before
                // it ingests, and records exactly which methods resolved.
                state.Stream.WriteLine(
                    $"{{\"type\":\"header\",\"schema\":\"sybeto.camera_oracle.v1\",\"engine\":\"unity\"," +
                    $"\"build\":\"universal_reflection\",\"capture_session_id\":\"{EscapeJson(state.SessionId)}\",\"capture_process_id\":{_processId},\"qpf\":{_qpf}," +
                    $"\"writer_recovered\":{(recovered ? "true" : "false")}," +
                    $"\"writer_fault_active\":false,\"writer_fault_state_qpc\":{faultStateQpc}," +
                    $"\"writer_failure_episode_count\":{state.WriterFailureEpisodeCount}," +
                    $"\"writer_recovery_count\":{recoveryCount},\"writer_retry_count\":{priorWriterRetries}," +
                    $"\"writer_consecutive_retry_count\":{priorFailures}," +
                    $"\"writer_failure_operation\":\"{EscapeJson(state.LastFailureOperation)}\"," +
                    $"\"writer_replay_record_count\":{ReplayCount(state)}," +
                    $"\"producer_queue_overflow_dropped_total\":{Volatile.Read(ref state.DroppedRecordCount)}," +
                    $"\"frame_harvest_fault_active\":{(state.FrameHarvestFaultActive ? "true" : "false")}," +
                    $"\"frame_harvest_fault_state_qpc\":{state.FrameHarvestFaultStateQpc}," +
                    $"\"frame_harvest_failure_episode_count\":{state.FrameHarvestFailureEpisodeCount}," +
                    $"\"frame_harvest_recovery_count\":{state.FrameHarvestRecoveryCount}," +
                    $"\"frame_harvest_failure_count\":{state.FrameHarvestFailureTotal}," +
                    $"\"frame_harvest_failure_class\":\"{EscapeJson(state.LastFrameHarvestFailureClass)}\"," +
                    $"\"latest_health_event\":\"{EscapeJson(latestHealthEvent)}\"," +
                    $"\"latest_health_event_qpc\":{latestHealthEventQpc}," +
                    $"\"matrix_layout\":\"column_major_raw_m00,m10,m20,m30,m01..\",\"world\":\"unity_lh_yup_zforward_metres\"," +
                    $"\"view\":\"unity_rh_negz\",\"angles\":\"deg\",\"proj\":\"unity_projectionMatrix_gl_clip\"}}");
                // Flushed at once so the header reaches disk even if no camera row ever follows.
                state.Stream.Flush();
                // State is updated only after the header succeeded, so a failed start leaves the
                // earlier fault record in place.
                state.RecoveryCount = recoveryCount;
                state.Failed = false;
                state.WriterFaultStateQpc = faultStateQpc;
                state.LastHealthEvent = latestHealthEvent;
                state.LastHealthEventQpc = latestHealthEventQpc;
                state.RetryAtMs = int.MinValue;
                Interlocked.Exchange(ref state.FailureCount, 0);
                // Cleared before the thread starts; callers that only want a drain set it back to
                // true afterwards.
                state.StopRequested = false;
                // The recovery row goes on HealthQueue, so the new thread writes it before any
                // replayed or live line.
                if (recovered)
                    EnqueueHealthLine(state, WriterHealthLine(
                        state, faultStateQpc, false, recoveryCount, priorWriterRetries, "writer_recovered"));
                // A background thread, so it does not keep the process alive on its own.
                state.Thread = new Thread(() => WriterLoop(state))
                {
                    IsBackground = true,
                    Name = "SybeToOracleWriter",
                };
                state.Thread.Start();
                LoggerInstance.Msg($"[SybeToOracle] capture heartbeat fresh; writing -> {path}");
                if (recovered)
                    LoggerInstance.Msg("[SybeToOracle] writer recovered; camera stream resumed in a new dump.");
                return true;
            }
            catch (Exception error)
            {
                MarkWriterFailure(state, "start", error);
                return false;
            }
        }

        /// <summary>
        /// Opens with ReadWrite and Delete sharing so another process updating or removing the flag
        /// does not make the read fail; the content is trimmed of whitespace and newlines.
        /// </summary>
        private static string ReadFlagTextShared(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd().Trim();
        }

        /// <summary>
        /// Capture counts as active only when the heartbeat is fresh and the session marker names
        /// this process id.
        /// </summary>
        private void UpdateCaptureActive()
        {
            bool wasActive = _captureActive;
            bool heartbeatActive = IsCaptureActive();
            int markerProcessId = 0;
            string markerSessionId = "";
            // The marker is read only while the heartbeat is fresh.
            bool markerPresent = heartbeatActive &&
                TryReadCaptureSessionMarker(out markerSessionId, out markerProcessId);
            _captureActive = markerPresent && markerProcessId == _processId;
            // An inactive capture always carries an empty session id, which keeps EnsureWriter
            // from opening a dump.
            if (!_captureActive) markerSessionId = "";

            // A marker naming a new session while capture is active closes the current dump, so
            // the next frame starts one for the new session.
            bool captureSessionChanged = _captureActive && _writerState != null &&
                !string.IsNullOrEmpty(markerSessionId) &&
                !string.Equals(markerSessionId, _writerState.SessionId, StringComparison.Ordinal);
            if ((wasActive && !_captureActive) || captureSessionChanged)
            {
                // Queued rows are kept; the stopping writer drains them into the old session's
                // file.
                StopWriter(dropQueued: false);
                _selectedCamera = nint.Zero;
            }
            _captureSessionId = markerSessionId;
        }

        // ReShade owns the capture heartbeat; this file only supplies the
        // process/session identity used to keep concurrent dumps unambiguous.
        private bool TryReadCaptureSessionMarker(
            out string sessionId, out int targetProcessId)
        {
            sessionId = "";
            targetProcessId = 0;
            try
            {
                if (string.IsNullOrEmpty(_sessionFlagPath) ||
                    !File.Exists(_sessionFlagPath)) return false;

                string text = ReadFlagTextShared(_sessionFlagPath);
                // The marker text is a session id, a '|', then a process id; splitting at the last
                // '|' lets the session id itself contain '|'. For example, abc|42 gives session
                // abc and process 42.
                int separator = text.LastIndexOf('|');
                // A separator at index 0 means an empty session id, and −1 means there is no
                // separator; both reject the marker.
                if (separator <= 0) return false;
                sessionId = text.Substring(0, separator).Trim();
                // A process id that does not parse, or is not positive, rejects the marker.
                if (!int.TryParse(text.Substring(separator + 1),
                    out targetProcessId) || targetProcessId <= 0)
                    return false;
                return !string.IsNullOrEmpty(sessionId);
            }
            catch
            {
                // On an I/O error the last known session is assumed to still belong to this
                // process, so a read glitch does not end an active capture.
                sessionId = _captureSessionId;
                targetProcessId = _processId;
                return !string.IsNullOrEmpty(sessionId);
            }
        }

        /// <summary>
        /// Escapes only backslash and double quote; a null or empty value becomes an empty string.
        /// </summary>
        private static string EscapeJson(string value)
        {
            return string.IsNullOrEmpty(value)
                ? ""
                : value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private void EnqueueLine(string line)
        {
            EnqueueLine(_writerState, line);
        }

        /// <summary>
        /// Admits one line to the live queue, discarding the oldest lines while the count is at
        /// MaxQueuedLines, and stamps the line with the running loss total once any loss has
        /// happened.
        /// </summary>
        private void EnqueueLine(WriterState state, string line)
        {
            if (state == null || string.IsNullOrEmpty(line)) return;

            int droppedNow = 0;
            // At 8192 queued, one oldest line is removed and the count drops to 8191; the new line
            // then brings it back to 8192.
            while (Volatile.Read(ref state.QueuedLines) >= MaxQueuedLines &&
                   state.Queue.TryDequeue(out _))
            {
                Interlocked.Decrement(ref state.QueuedLines);
                droppedNow++;
            }
            // Account displacement on the camera writer that is actually
            // flushing.  During recovery the accounted writer can be the
            // target; attributing drops from the retired writer's count would
            // leave those rows invisible to dump quality grading.
            if (droppedNow > 0)
                Interlocked.Add(ref state.DroppedRecordCount, droppedNow);
            // The total is cumulative, so every later record carries it, not only the first one
            // after a drop.
            int droppedTotal = Volatile.Read(ref state.DroppedRecordCount);
            if (droppedTotal > 0)
                line = StampDroppedBeforeThisRecord(line, droppedTotal);
            state.Queue.Enqueue(line);
            Interlocked.Increment(ref state.QueuedLines);
        }

        private static string StampDroppedBeforeThisRecord(string line, int droppedTotal)
        {
            // Records are compact JSON objects with no nested objects, so the
            // final brace is the object terminator. This adds no latency or
            // reflection work to the game thread and updates only surviving
            // rows, making producer loss observable without rewriting history.
            int terminator = line.LastIndexOf('}');
            // For example, {"a":1} with a total of 3 becomes
            // {"a":1,"dropped_before_this_record":3}; a line with no closing brace is returned
            // unchanged.
            return terminator < 0
                ? line
                : $"{line.Substring(0, terminator)},\"dropped_before_this_record\":{droppedTotal}{line.Substring(terminator)}";
        }

        /// <summary>
        /// Keeps at most 64 health rows; the oldest are dropped without adding to
        /// DroppedRecordCount.
        /// </summary>
        private static void EnqueueHealthLine(WriterState state, string line)
        {
            if (state == null || string.IsNullOrEmpty(line)) return;
            lock (state.ReplayGate)
            {
                while (state.HealthQueue.Count >= MaxQueuedHealthLines)
                    state.HealthQueue.Dequeue();
                state.HealthQueue.Enqueue(line);
            }
        }
        /// <summary>
        /// Called from OnLateUpdate's catch; it does nothing while no writer exists, since the
        /// counters live on the WriterState.
        /// </summary>
        private void RecordFrameHarvestFailure(string failureClass)
        {
            WriterState state = _writerState;
            if (state == null) return;
            QueryPerformanceCounter(out long now);
            // A fault episode begins on the first failure after a success; later failures in the
            // same run do not start another.
            if (!state.FrameHarvestFaultActive)
            {
                state.FrameHarvestFaultActive = true;
                state.FrameHarvestFaultStateQpc = now;
                if (state.FrameHarvestFailureEpisodeCount < int.MaxValue)
                    state.FrameHarvestFailureEpisodeCount++;
            }
            // Saturates at int.MaxValue instead of wrapping negative.
            int consecutive = state.FrameHarvestFailureCount == int.MaxValue
                ? int.MaxValue
                : state.FrameHarvestFailureCount + 1;
            state.FrameHarvestFailureCount = consecutive;
            if (state.FrameHarvestFailureTotal < int.MaxValue)
                state.FrameHarvestFailureTotal++;
            state.LastFrameHarvestFailureCount = state.FrameHarvestFailureTotal;
            state.LastFrameHarvestFailureClass = failureClass;
            state.FrameHarvestRecoveryPending = true;
            // Only the first failure of a run queues a health row; later ones only update counters
            // that the recovery row will report.
            if (consecutive == 1)
                EnqueueFrameHarvestHealth(state, now, false);
        }

        /// <summary>
        /// Called after every completed record, but it acts only when a failure is pending.
        /// </summary>
        private void RecordFrameHarvestRecovery(long qpc)
        {
            WriterState state = _writerState;
            if (state == null || !state.FrameHarvestRecoveryPending) return;
            state.FrameHarvestRecoveryPending = false;
            state.FrameHarvestFaultActive = false;
            state.FrameHarvestFaultStateQpc = qpc;
            state.FrameHarvestRecoveryCount++;
            // The recovery row is queued before the consecutive count is reset, so it reports the
            // length of the run that just ended.
            EnqueueFrameHarvestHealth(state, qpc, true);
            state.FrameHarvestFailureCount = 0;
        }

        private void EnqueueFrameHarvestHealth(WriterState state, long qpc, bool recovered)
        {
            // States that are no longer current are skipped, so a detached writer gains no rows.
            if (!ReferenceEquals(state, _writerState)) return;
            string healthEvent = recovered ? "frame_harvest_recovered" : "frame_harvest_failure";
            state.LastHealthEvent = healthEvent;
            state.LastHealthEventQpc = qpc;
            EnqueueHealthLine(state,
                $"{{\"type\":\"health\",\"qpc\":{qpc}," +
                $"\"health_event\":\"{healthEvent}\"," +
                $"\"writer_fault_active\":{(state.Failed ? "true" : "false")}," +
                $"\"writer_fault_state_qpc\":{state.WriterFaultStateQpc}," +
                $"\"writer_failure_episode_count\":{state.WriterFailureEpisodeCount}," +
                $"\"writer_recovery_count\":{state.RecoveryCount}," +
                $"\"writer_retry_count\":{state.WriterRetryTotal}," +
                $"\"writer_failure_operation\":\"{EscapeJson(state.LastFailureOperation)}\"," +
                $"\"frame_harvest_fault_active\":{(state.FrameHarvestFaultActive ? "true" : "false")}," +
                $"\"frame_harvest_fault_state_qpc\":{state.FrameHarvestFaultStateQpc}," +
                $"\"frame_harvest_failure_episode_count\":{state.FrameHarvestFailureEpisodeCount}," +
                $"\"frame_harvest_recovered\":{(recovered ? "true" : "false")}," +
                $"\"frame_harvest_recovery_count\":{state.FrameHarvestRecoveryCount}," +
                $"\"frame_harvest_failure_count\":{state.LastFrameHarvestFailureCount}," +
                $"\"frame_harvest_consecutive_failure_count\":{state.FrameHarvestFailureCount}," +
                $"\"frame_harvest_failure_class\":\"{EscapeJson(state.LastFrameHarvestFailureClass)}\"," +
                $"\"latest_health_event\":\"{healthEvent}\"," +
                $"\"latest_health_event_qpc\":{qpc}}}");
        }

        /// <summary>
        /// Empties all three queues and adds the live and replay lines to DroppedRecordCount;
        /// health rows are cleared but not counted. Returns the counted number.
        /// </summary>
        private int DiscardQueuedRecords(WriterState state)
        {
            int discarded = 0;
            while (state.Queue.TryDequeue(out _)) discarded++;
            Interlocked.Exchange(ref state.QueuedLines, 0);
            lock (state.ReplayGate)
            {
                discarded += state.ReplayQueue.Count;
                state.ReplayQueue.Clear();
                state.HealthQueue.Clear();
            }
            if (discarded > 0)
                Interlocked.Add(ref state.DroppedRecordCount, discarded);
            return discarded;
        }

        // Lifecycle boundaries own the one real writer thread and its unambiguous owner.
        // Normal handoff never drops already-admitted cameras.
        private void StopWriter(bool dropQueued, bool waitForDrain = false)
        {
            WriterState state = _writerState;
            // Cleared first so frames after this point no longer enqueue into the stopping state.
            _writerState = null;
            if (state == null) return;
            if (dropQueued) DiscardQueuedRecords(state);
            state.StopRequested = true;
            Thread writerThread = state.Thread;
            try
            {
                if (waitForDrain && writerThread != null &&
                    writerThread.IsAlive)
                {
                    // Bounded wait; a thread still alive afterwards keeps ownership and cleans up
                    // in its own finally block.
                    writerThread.Join(1000);
                }
            }
            catch { }

            // A live thread is left to drain and close the stream itself.
            if (writerThread != null && writerThread.IsAlive) return;

            // A re-arm may abandon a failed writer. Keep the owner reference so
            // its finally block can still retain cameras for the original
            // session instead of discarding rows under an unknown producer
            // pause. Only explicit quit/cancel may discard accounted loss.
            if (state.Failed && !dropQueued && HasQueuedRecords(state))
            {
                // Closes the broken stream before a replacement opens a new file for the leftover
                // lines.
                FinishWriterCleanup(state);
                state.RetryAtMs = int.MinValue;
                // Marks the single recovery attempt as spent, so the writer loop's own retry will
                // not repeat it.
                state.QuitRetryUsed = true;
                if (StartWriter(state))
                {
                    // The replacement thread only drains; with StopRequested set it exits once
                    // every queue is empty.
                    state.StopRequested = true;
                    writerThread = state.Thread;
                    try
                    {
                        if (waitForDrain && writerThread != null &&
                            writerThread.IsAlive)
                        {
                            writerThread.Join(1000);
                        }
                    }
                    catch { }
                }
                else
                {
                    // Recovery already emitted its own writer_failure health
                    // row before unwinding. Do not add a duplicate failure;
                    // discard the queued rows as accounted loss.
                    FinishWriterCleanup(state);
                    int discarded = DiscardQueuedRecords(state);
                    LoggerInstance.Warning(
                        $"[SybeToOracle] writer could not recover during stop; discarded {discarded} accounted camera row(s).");
                }
            }

            // Runs when no thread remains; a live replacement thread owns the stream and closes it
            // when it exits.
            if (state.Thread == null || !state.Thread.IsAlive) FinishWriterCleanup(state);
        }

        // Only the owner-created writer may request this cleanup.  A detached
        // predecessor can be joined on a later StopWriter call, but it has no
        // authority to close the replacement writer's stream.
        private void FinishWriterCleanup(WriterState state)
        {
            // The stream is flushed only when the state is not marked failed, then disposed and
            // nulled; calling this again on a nulled stream does nothing.
            try
            {
                if (state.Stream != null && !state.Failed)
                    state.Stream.Flush();
            }
            catch (Exception error)
            {
                LoggerInstance.Warning("[SybeToOracle] writer cleanup flush failed: " + error.Message);
            }
            try { state.Stream?.Dispose(); }
            catch (Exception error)
            {
                LoggerInstance.Warning("[SybeToOracle] writer cleanup dispose failed: " + error.Message);
            }
            // EnsureWriter treats a null stream as having no usable writer.
            state.Stream = null;
        }

        /// <summary>
        /// Checks the lock-free queue first and takes ReplayGate only for the two plain queues.
        /// </summary>
        private static bool HasQueuedRecords(WriterState state)
        {
            if (!state.Queue.IsEmpty) return true;
            lock (state.ReplayGate)
                return state.HealthQueue.Count > 0 || state.ReplayQueue.Count > 0;
        }

        /// <summary>
        /// Returns true only when a running writer for the current session exists; otherwise it may
        /// create a state, wait, or start a writer, and returns whether that start succeeded.
        /// </summary>
        private bool EnsureWriter()
        {
            if (string.IsNullOrEmpty(_captureSessionId)) return false;

            WriterState state = _writerState;
            // A session change replaces the state, so counters and queues start over for the new
            // session; the old state is stopped without dropping its lines.
            if (state == null || !string.Equals(state.SessionId, _captureSessionId, StringComparison.Ordinal))
            {
                if (state != null) StopWriter(false);
                state = new WriterState(_captureSessionId);
                _writerState = state;
            }
            if (state.Stream != null && !state.StopRequested && !state.Failed) return true;

            Thread detachedOwner = state.Thread;
            // Wait while an earlier thread on this state is still alive; it owns the stream until
            // it exits.
            if (detachedOwner != null && detachedOwner.IsAlive)
                return false;

            // A failed writer releases ownership only after it has retained its
            // accounted cameras and closed its own stream. Dump creation failures
            // use the same path so recovery is one-shot and never self-adopts a
            // still-live foreign thread from this retirement state.
            if (state.Failed && Environment.TickCount - state.RetryAtMs < 0)
                return false;

            // No fault is pending or the back-off has passed: close any leftover stream and open a
            // new dump on the same state, carrying over its counters and replay lines.
            FinishWriterCleanup(state);
            return StartWriter(state);
        }

        /// <summary>
        /// Records a failed operation on the state. The first failure of an episode stamps the
        /// fault time, counts the episode, queues one health row and logs; every failure raises the
        /// counts and pushes RetryAtMs out.
        /// </summary>
        private void MarkWriterFailure(WriterState state, string operation, Exception error)
        {
            bool firstFailure = !state.Failed;
            QueryPerformanceCounter(out long qpc);
            state.LastFailureOperation = WriterFailureOperation(operation);
            if (firstFailure)
            {
                if (state.WriterFailureEpisodeCount < int.MaxValue)
                    state.WriterFailureEpisodeCount++;
                state.WriterFaultStateQpc = qpc;
            }
            state.Failed = true;
            int attempt = Interlocked.Increment(ref state.FailureCount);
            int writerRetryTotal = state.WriterRetryTotal == int.MaxValue
                ? int.MaxValue
                : Interlocked.Increment(ref state.WriterRetryTotal);
            // The back-off doubles with each consecutive attempt: 1000, 2000, 4000 and 8000 ms,
            // then 16000 ms from the fifth attempt on, because the shift stops at 4.
            int delayMs = Math.Min(30000, 1000 << Math.Min(4, Math.Max(0, attempt - 1)));
            // EnsureWriter compares this by subtraction, so TickCount wrap-around still orders
            // correctly.
            state.RetryAtMs = Environment.TickCount + delayMs;
            if (firstFailure)
            {
                state.LastHealthEvent = "writer_failure";
                state.LastHealthEventQpc = qpc;
                EnqueueHealthLine(state, WriterHealthLine(
                    state, qpc, true, state.RecoveryCount, writerRetryTotal, "writer_failure"));
            }
            if (firstFailure)
                LoggerInstance.Warning(
                    $"[SybeToOracle] writer {operation} failed; retrying in {delayMs}ms with a new dump: {error.Message}");
        }

        /// <summary>
        /// While a fault is active the row reports when it began; a recovery row reports its own
        /// time as the new fault-state time.
        /// </summary>
        private static string WriterHealthLine(WriterState state, long qpc, bool faultActive,
            int recoveryCount, int retryCount, string healthEvent)
        {
            return $"{{\"type\":\"health\",\"qpc\":{qpc}," +
                $"\"health_event\":\"{healthEvent}\"," +
                $"\"writer_fault_active\":{(faultActive ? "true" : "false")}," +
                $"\"writer_fault_state_qpc\":{(faultActive ? state.WriterFaultStateQpc : qpc)}," +
                $"\"writer_failure_episode_count\":{state.WriterFailureEpisodeCount}," +
                $"\"writer_recovery_count\":{recoveryCount}," +
                $"\"writer_retry_count\":{retryCount}," +
                $"\"writer_failure_operation\":\"{EscapeJson(state.LastFailureOperation)}\"," +
                $"\"writer_replay_record_count\":{ReplayCount(state)}," +
                $"\"frame_harvest_fault_active\":{(state.FrameHarvestFaultActive ? "true" : "false")}," +
                $"\"frame_harvest_fault_state_qpc\":{state.FrameHarvestFaultStateQpc}," +
                $"\"frame_harvest_failure_episode_count\":{state.FrameHarvestFailureEpisodeCount}," +
                $"\"frame_harvest_recovery_count\":{state.FrameHarvestRecoveryCount}," +
                $"\"frame_harvest_failure_count\":{state.FrameHarvestFailureTotal}," +
                $"\"frame_harvest_failure_class\":\"{EscapeJson(state.LastFrameHarvestFailureClass)}\"," +
                $"\"latest_health_event\":\"{healthEvent}\"," +
                $"\"latest_health_event_qpc\":{qpc}}}";
        }

        /// <summary>
        /// Any name outside the five known operations is reported as unknown, which keeps the field
        /// to a closed set of values.
        /// </summary>
        private static string WriterFailureOperation(string operation)
        {
            return operation == "start" || operation == "write" ||
                operation == "batch_flush" || operation == "idle_flush" ||
                operation == "final_flush"
                ? operation : "unknown";
        }

        private bool TryFlushWriter(WriterState state, string operation)
        {
            try
            {
                state.Stream.Flush();
                return true;
            }
            catch (Exception error)
            {
                MarkWriterFailure(state, operation, error);
                return false;
            }
        }

        private static int ReplayCount(WriterState state)
        {
            lock (state.ReplayGate) return state.ReplayQueue.Count;
        }

        /// <summary>
        /// Priority order is health rows, then replayed lines, then live lines; only live lines
        /// change QueuedLines.
        /// </summary>
        private static bool TryTakeWriterLine(WriterState state, out string line)
        {
            lock (state.ReplayGate)
            {
                if (state.HealthQueue.Count > 0)
                {
                    line = state.HealthQueue.Dequeue();
                    return true;
                }
                if (state.ReplayQueue.Count > 0)
                {
                    line = state.ReplayQueue.Dequeue();
                    return true;
                }
            }
            if (state.Queue.TryDequeue(out line))
            {
                Interlocked.Decrement(ref state.QueuedLines);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Puts lines ahead of any replay already queued and keeps the order within each; replay
        /// [c] plus lines [a,b] becomes [a,b,c].
        /// </summary>
        private static void PrependReplay(WriterState state, System.Collections.Generic.List<string> lines)
        {
            if (lines == null || lines.Count == 0) return;
            lock (state.ReplayGate)
            {
                string[] current = state.ReplayQueue.ToArray();
                state.ReplayQueue.Clear();
                foreach (string replayed in lines) state.ReplayQueue.Enqueue(replayed);
                foreach (string pending in current) state.ReplayQueue.Enqueue(pending);
            }
        }

        /// <summary>
        /// Runs on the writer thread. It writes lines one at a time, keeps each written line in
        /// replay until a flush succeeds, and flushes every 512 lines or when idle. It exits when
        /// stopped with nothing queued, or on the first write or flush failure.
        /// </summary>
        private void WriterLoop(WriterState state)
        {
            int pending = 0;
            const int MaxBatchRecords = 512;
            System.Collections.Generic.List<string> replay =
                new System.Collections.Generic.List<string>(MaxBatchRecords);
            try
            {
                // Keeps going after a stop request until every queue is empty, so a normal stop
                // loses nothing already admitted.
                while (!state.StopRequested || HasQueuedRecords(state))
                {
                    if (TryTakeWriterLine(state, out string line))
                    {
                        try
                        {
                            state.Stream.WriteLine(line);
                            // Held until the next successful flush, because a later flush failure
                            // would otherwise lose it.
                            replay.Add(line);
                        }
                        catch (Exception error)
                        {
                            // The failed line goes to replay too, so the next dump starts with
                            // every unflushed line in order.
                            replay.Add(line);
                            PrependReplay(state, replay);
                            replay.Clear();
                            MarkWriterFailure(state, "write", error);
                            break;
                        }
                        if (++pending >= MaxBatchRecords)
                        {
                            if (!TryFlushWriter(state, "batch_flush"))
                            {
                                PrependReplay(state, replay);
                                replay.Clear();
                                break;
                            }
                            replay.Clear();
                            pending = 0;
                        }
                        continue;
                    }

                    // The queue is empty, so flush what was written; rows then reach disk within
                    // about one sleep interval.
                    if (pending > 0)
                    {
                        if (!TryFlushWriter(state, "idle_flush"))
                        {
                            PrependReplay(state, replay);
                            replay.Clear();
                            break;
                        }
                        replay.Clear();
                        pending = 0;
                    }
                    // Checked after the idle flush, so the loop ends only when nothing is queued
                    // and all writes are flushed.
                    if (state.StopRequested) break;
                    Thread.Sleep(10);
                }
            }
            finally
            {
                // Replay is non-empty here only if the loop left without flushing; a failed final
                // flush saves the lines for a later writer.
                if (!state.Failed && replay.Count > 0 && !TryFlushWriter(state, "final_flush"))
                    PrependReplay(state, replay);
                // Immediate recovery applies only to a failed writer that was already told to stop
                // and still holds lines; a failed writer with no stop request waits for
                // EnsureWriter's back-off instead.
                bool recoverImmediately = state.Failed && state.StopRequested &&
                    HasQueuedRecords(state);
                FinishWriterCleanup(state);
                if (recoverImmediately)
                {
                    // Fast re-arm may already be waiting for this retiring
                    // writer. Try once immediately rather than making admitted
                    // cameras wait through the ordinary retry interval or
                    // until the next DLL tick after the active flag returns.
                    state.RetryAtMs = int.MinValue;
                    // One try per state: QuitRetryUsed is shared with StopWriter's recovery path.
                    bool retry = !state.QuitRetryUsed;
                    state.QuitRetryUsed = true;
                    // The replacement only drains; StopRequested makes it exit once the queues are
                    // empty.
                    if (retry && StartWriter(state)) state.StopRequested = true;
                    else
                    {
                        FinishWriterCleanup(state);
                        int discarded = DiscardQueuedRecords(state);
                        LoggerInstance.Warning($"[SybeToOracle] detached writer could not recover; discarded {discarded} accounted camera row(s).");
                    }
                }
            }
        }

        // ---- helpers ------------------------------------------------------
        private static bool FiniteArray(float[] values, int length)
        {
            // Rejects null, a wrong length, and any NaN or infinity.
            if (values == null || values.Length != length) return false;
            for (int i = 0; i < values.Length; i++)
                if (float.IsNaN(values[i]) || float.IsInfinity(values[i])) return false;
            return true;
        }

        private static float[] InvokeMatrix(nint method, nint instance)
        {
            // Sixteen floats, in the order the header describes as column-major.
            return InvokeFloats(method, instance, 16);
        }

        private static float InvokeFloat(nint method, nint instance)
        {
            var v = InvokeFloats(method, instance, 1);
            // NaN stands for a failed read; callers test for it with float.IsNaN.
            return v == null ? float.NaN : v[0];
        }

        private void AppendFloat(string key, nint method, nint cam)
        {
            var v = InvokeFloats(method, cam, 1);
            // A missing method or a failed read leaves the key out entirely.
            if (v != null) _sb.Append(key).Append(F(v[0]));
        }

        private void AppendArr(string key, float[] a)
        {
            _sb.Append(key).Append('[');
            for (int i = 0; i < a.Length; i++) { if (i > 0) _sb.Append(','); _sb.Append(F(a[i])); }
            _sb.Append(']');
        }

        private static string F(double v)
        {
            // "R" with the invariant culture gives a round-trip string with '.' as the decimal
            // point on any system locale; floats are widened to double first, so they print the
            // double's digits.
            return v.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Picks the dump folder: the first non-blank line of the sidecar file, then the
        /// environment variable, then a folder under MelonLoader's UserData.
        /// </summary>
        private static string ResolveOutputDir()
        {
            // 1) sidecar config next to the DLL (plugin→DLL fallback source)
            try
            {
                string cfg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sybeto_oracle.cfg");
                if (File.Exists(cfg))
                {
                    foreach (string raw in File.ReadAllLines(cfg))
                    {
                        string line = raw.Trim();
                        // Only the first non-blank line is used; a file holding only blank lines
                        // falls through to the next source.
                        if (line.Length > 0) return line;
                    }
                }
            }
            catch { }

            // 2) environment override
            string env = Environment.GetEnvironmentVariable("SYBETO_ORACLE_DIR");
            if (!string.IsNullOrEmpty(env)) return env;

            // 3) fallback to game UserData
            return Path.Combine(MelonEnvironment.UserDataDirectory, "sybeto");
        }

        // ---- lifecycle ----------------------------------------------------
        public override void OnApplicationQuit()
        {
            // Cleared first so no frame can start a new writer while shutdown runs.
            _enabled = false;
            // Keeps queued rows and waits up to one second for them to drain.
            StopWriter(false, true);
            // Disposal errors are ignored so that one sampler's failure does not skip the other.
            try { _actions?.Dispose(); }
            catch { }
            try { _equipment?.Dispose(); }
            catch { }
        }
    }
}
