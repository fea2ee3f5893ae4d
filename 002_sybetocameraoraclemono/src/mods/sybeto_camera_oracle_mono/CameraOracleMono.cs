/*
 * Records the on-screen gameplay camera as newline-delimited JSON, but only while an external
 * capture heartbeat in the output directory is fresh and names this process. Once a second,
 * LateUpdate checks two flag files; when capture is active it builds a per-session writer whose
 * background thread drains queues into a new dump file. Camera rows come from a render callback
 * (built-in pre-cull or the scriptable pipeline's begin-camera-rendering event). Otherwise a
 * LateUpdate fallback row, held until the next frame, stands in, so each frame yields at most one
 * row. The main thread fills a bounded concurrent queue, and the writer thread takes health lines
 * first, then replayed lines, then fresh rows; after an I/O failure it keeps unflushed lines and a
 * later start, delayed by backoff, rewrites them into a new file. On quit the callbacks are
 * unhooked, the pending row is queued and the writer is stopped with a bounded wait.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using MelonLoader;

[assembly: MelonInfo(typeof(SybeTo.CameraOracleMono), "PelriVan", "3.0.0", "SybeTo")]
[assembly: MelonGame(null, null)]

namespace SybeTo
{
    /// <summary>
    /// Uses three MelonMod hooks: initialization arms the camera callbacks, LateUpdate drives
    /// heartbeat checks, writer upkeep and the fallback harvest, and quit tears everything down.
    /// Fields below are main-thread state; everything the writer thread touches lives in
    /// WriterState.
    /// </summary>
    public class CameraOracleMono : MelonMod
    {
        /// <summary>
        /// Row and header timestamps are raw performance-counter ticks from the Windows kernel; the
        /// header's qpf lets a reader turn tick differences into seconds.
        /// </summary>
        [DllImport("kernel32.dll")] static extern bool QueryPerformanceCounter(out long c);
        [DllImport("kernel32.dll")] static extern bool QueryPerformanceFrequency(out long f);

        /// <summary>
        /// Ticks per second, read once at initialization and copied into every dump header.
        /// </summary>
        long _qpf;
        /// <summary>
        /// Heartbeat file whose text is a Unix-seconds stamp; fresh for FlagStaleSeconds after that
        /// stamp.
        /// </summary>
        const string FlagName = "capture_active.flag";
        /// <summary>
        /// Session marker file holding "sessionId|processId"; capture is active only when its
        /// process id equals this process.
        /// </summary>
        const string SessionFlagName = "capture_session.flag";
        /// <summary>
        /// A stamp S counts as fresh while now is at most S + 30: at S + 30 capture stays active,
        /// at S + 31 it stops.
        /// </summary>
        const long FlagStaleSeconds = 30;
        /// <summary>
        /// Upper bound on fresh camera rows waiting for the writer; past it the oldest rows are
        /// dropped and counted.
        /// </summary>
        const int MaxQueuedLines = 8192;
        /// <summary>
        /// Upper bound on pending health lines; the oldest are dropped silently, without touching
        /// DroppedRecordCount.
        /// </summary>
        const int MaxQueuedHealthLines = 64;
        /// <summary>
        /// Empty means no capture session, and EnsureWriter then refuses to create a writer.
        /// </summary>
        string _captureSessionId = "";
        bool _selfCheckDone;
        string _outputDir;
        string _flagPath;
        string _sessionFlagPath;
        int _processId;
        bool _captureActive;
        /// <summary>
        /// int.MinValue forces a flag check on the first LateUpdate without relying on the tick
        /// subtraction.
        /// </summary>
        int _lastFlagCheckMs = int.MinValue;
        /// <summary>
        /// Reused by SerializeCamera and its helpers, so a row must be finished and turned into a
        /// string before the next row is built.
        /// </summary>
        readonly StringBuilder _sb = new StringBuilder(2048);
        Camera _selectedCamera;
        /// <summary>
        /// The live session's writer, or null; StopWriter detaches it first so main-thread
        /// producers stop feeding it while its thread drains.
        /// </summary>
        WriterState _writerState;
        /// <summary>
        /// LateUpdate's row for the current frame, enqueued only if no render callback produces a
        /// row for that frame.
        /// </summary>
        string _pendingFallbackLine;
        /// <summary>
        /// Frame number of the pending fallback row; int.MinValue when none is pending.
        /// </summary>
        int _pendingFallbackFrame = int.MinValue;
        /// <summary>
        /// Frame of the last render-callback row, used to emit at most one such row per frame.
        /// </summary>
        int _lastRenderObservationFrame = int.MinValue;
        /// <summary>
        /// Kept so OnApplicationQuit can remove the reflected pipeline handler from the same event.
        /// </summary>
        System.Reflection.EventInfo _srpBeginCameraRenderingEvent;
        Delegate _srpBeginCameraRenderingHandler;
        /// <summary>
        /// Lowercase hints matched with ContainsAny: needles of two characters or fewer must stand
        /// as whole words, longer ones match as substrings.
        /// </summary>
        static readonly string[] GameplayCameraNames = { "main", "player", "gameplay", "follow", "free", "orbit", "thirdperson", "firstperson" };
        /// <summary>
        /// With the word rule, "ui_camera" matches "ui" but "UICamera" does not; "MapCamera"
        /// matches "map" by substring.
        /// </summary>
        static readonly string[] NonGameplayCameraNames = { "ui", "hud", "overlay", "canvas", "menu", "setup", "loading", "splash", "title", "cutscene", "cinematic", "preview", "thumbnail", "minimap", "map" };
        /// <summary>
        /// Matched against the active scene name; "MainMenu" lowercases to "mainmenu" and matches
        /// "menu".
        /// </summary>
        static readonly string[] NonGameplaySceneNames = { "menu", "mainmenu", "main menu", "title", "loading", "load", "splash", "intro", "outro", "cutscene", "cinematic", "credits", "lobby", "logbook" };

        /// <summary>
        /// Resolves and creates the output directory, derives both flag paths, then attaches the
        /// render hooks. A failure before the flag paths are set leaves them null, so
        /// IsCaptureActive keeps reporting false and the mod stays idle.
        /// </summary>
        public override void OnInitializeMelon()
        {
            try
            {
                QueryPerformanceFrequency(out _qpf);
                _outputDir = ResolveOutputDir();
                // Created up front so the external tool has a directory in which to place its flag
                // files.
                Directory.CreateDirectory(_outputDir);
                _flagPath = Path.Combine(_outputDir, FlagName);
                _sessionFlagPath = Path.Combine(_outputDir, SessionFlagName);
                // Compared with the session marker's process id so that only the captured process
                // writes dumps.
                _processId = System.Diagnostics.Process.GetCurrentProcess().Id;

                // Pre-cull fires under the built-in pipeline; scriptable pipelines are covered by
                // the reflected event below.
                Camera.onPreCull += OnCameraPreCull;
                TrySubscribeRenderPipelineCallback();
                LoggerInstance.Msg("[SybeToOracle] mono oracle armed idle; waiting for "
                                   + FlagName + " in " + _outputDir + "  qpf=" + _qpf);
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("[SybeToOracle] init failed, oracle disabled: " + e.Message);
            }
        }

        /// <summary>
        /// Per-session state shared by the main thread and one writer thread. A state object may
        /// pass through several writer threads and dump files after failures, while its counters
        /// keep accumulating for the header and health lines.
        /// </summary>
        sealed class WriterState
        {
            public readonly string SessionId;
            /// <summary>
            /// Fresh camera rows: the main thread enqueues and the writer thread dequeues, with
            /// QueuedLines tracking the count through Interlocked.
            /// </summary>
            public readonly ConcurrentQueue<string> Queue = new ConcurrentQueue<string>();
            /// <summary>
            /// Lines already handed to the stream but not confirmed by a flush when a write or
            /// flush failed; they are rewritten at the front of the next dump. Guarded by
            /// ReplayGate.
            /// </summary>
            public readonly System.Collections.Generic.Queue<string> ReplayQueue = new System.Collections.Generic.Queue<string>();
            /// <summary>
            /// Health lines waiting for the writer, which takes them ahead of every other line.
            /// Guarded by ReplayGate.
            /// </summary>
            public readonly System.Collections.Generic.Queue<string> HealthQueue = new System.Collections.Generic.Queue<string>();
            public readonly object ReplayGate = new object();
            public StreamWriter Stream;
            public Thread Thread;
            /// <summary>
            /// Count of entries in Queue, changed only with Interlocked or Volatile so both threads
            /// see one figure.
            /// </summary>
            public int QueuedLines;
            /// <summary>
            /// Polled by the writer loop from its own thread; once set, the loop drains whatever is
            /// queued and then exits.
            /// </summary>
            public volatile bool StopRequested;
            public volatile bool Failed;
            public bool QuitRetryUsed; // a stopped writer's one recovery attempt is spent
            /// <summary>
            /// Consecutive failures since the last successful start; it picks the backoff exponent
            /// and StartWriter resets it to zero.
            /// </summary>
            public int FailureCount;
            public int RetryAtMs = int.MinValue;
            /// <summary>
            /// All writer failures across the session, saturating at int.MaxValue.
            /// </summary>
            public int WriterRetryTotal;
            /// <summary>
            /// Incremented only when a healthy writer first fails, so repeated failed restarts stay
            /// in one episode.
            /// </summary>
            public int WriterFailureEpisodeCount;
            public int RecoveryCount;
            /// <summary>
            /// Cumulative rows lost to overflow or discard; every later row is stamped with this
            /// total.
            /// </summary>
            public int DroppedRecordCount;
            public string LastFailureOperation = "";
            /// <summary>
            /// Counter reading taken when the writer last entered a fault or last started.
            /// </summary>
            public long WriterFaultStateQpc;
            /// <summary>
            /// Consecutive frame-harvest failures; reset once a recovery line has been queued.
            /// </summary>
            public int FrameHarvestFailureCount;
            public int FrameHarvestFailureTotal;
            public int FrameHarvestFailureEpisodeCount;
            public int FrameHarvestRecoveryCount;
            /// <summary>
            /// Mirror of FrameHarvestFailureTotal at the last failure, which is what the harvest
            /// health line reports.
            /// </summary>
            public int LastFrameHarvestFailureCount;
            /// <summary>
            /// Set by each harvest failure so that the next successful harvest records exactly one
            /// recovery.
            /// </summary>
            public bool FrameHarvestRecoveryPending;
            public bool FrameHarvestFaultActive;
            public string LastFrameHarvestFailureClass = "";
            public long FrameHarvestFaultStateQpc;
            public string LastHealthEvent = "";
            public long LastHealthEventQpc;

            public WriterState(string sessionId)
            {
                // A null id is stored as empty so the ordinal comparisons in UpdateCaptureActive
                // and EnsureWriter never see null.
                SessionId = sessionId ?? "";
            }
        }

        /// <summary>
        /// Opens a new dump, writes and flushes its header, and only then commits the recovery
        /// counters and starts a writer thread. The header and any recovery health line are built
        /// from local snapshots, so a start that throws leaves RecoveryCount unchanged and only
        /// MarkWriterFailure's counters move. Returns false on any failure.
        /// </summary>
        bool StartWriter(WriterState state)
        {
            int sourceFailures = Volatile.Read(ref state.FailureCount);
            int sourceRetries = Volatile.Read(ref state.WriterRetryTotal);
            bool wasFaulted = state.Failed || sourceFailures > 0;
            // Example: RecoveryCount 2 with Failed set gives 3, which is committed only after the
            // header reaches the file.
            int nextRecoveryCount = state.RecoveryCount + (wasFaulted ? 1 : 0);
            long faultStateQpc = state.WriterFaultStateQpc;
            string healthEvent = state.LastHealthEvent;
            long healthEventQpc = state.LastHealthEventQpc;
            // The fault-state stamp is taken on the very first start (still zero) and on each
            // recovery; otherwise the earlier stamp is carried into the header.
            if (faultStateQpc <= 0 || wasFaulted)
            {
                QueryPerformanceCounter(out faultStateQpc);
            }

            if (wasFaulted)
            {
                healthEvent = "writer_recovered";
                healthEventQpc = faultStateQpc;
            }

            try
            {
                Directory.CreateDirectory(_outputDir);
                // UTC time plus a fresh GUID gives each start or retry a distinct file, so
                // FileMode.Create never replaces an earlier dump.
                string file = Path.Combine(
                    _outputDir,
                    "camera_oracle_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff")
                    + "_" + Guid.NewGuid().ToString("N") + ".ndjson");
                // One-megabyte buffer; FileShare.Read lets other processes read the dump while it
                // grows. With AutoFlush off, data reaches the file only through the explicit
                // flushes in WriterLoop.
                state.Stream = new StreamWriter(
                    new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 20))
                {
                    AutoFlush = false
                };
                // Header written as the file's first line: the session and process ids, qpf, a
                // snapshot of the writer and harvest health counters, and the coordinate
                // conventions a reader needs to interpret the camera rows. The fault flag is
                // written as false because a header is only written by an open that has succeeded.
                state.Stream.WriteLine(
                    "{\"type\":\"header\",\"schema\":\"sybeto.camera_oracle.v1\"," +
                    "\"engine\":\"unity\",\"build\":\"mono_typed\"," +
                    "\"capture_session_id\":\"" + Esc(state.SessionId) + "\"," +
                    "\"capture_process_id\":" + _processId +
                    ",\"qpf\":" + _qpf +
                    ",\"writer_recovered\":" + (wasFaulted ? "true" : "false") +
                    ",\"writer_fault_active\":false" +
                    ",\"writer_fault_state_qpc\":" + faultStateQpc +
                    ",\"writer_failure_episode_count\":" + state.WriterFailureEpisodeCount +
                    ",\"writer_recovery_count\":" + nextRecoveryCount +
                    ",\"writer_retry_count\":" + sourceRetries +
                    ",\"writer_consecutive_retry_count\":" + sourceFailures +
                    ",\"writer_failure_operation\":\"" + Esc(state.LastFailureOperation) + "\"" +
                    ",\"writer_replay_record_count\":" + ReplayCount(state) +
                    ",\"producer_queue_overflow_dropped_total\":" + Volatile.Read(ref state.DroppedRecordCount) +
                    ",\"frame_harvest_fault_active\":" + (state.FrameHarvestFaultActive ? "true" : "false") +
                    ",\"frame_harvest_fault_state_qpc\":" + state.FrameHarvestFaultStateQpc +
                    ",\"frame_harvest_failure_episode_count\":" + state.FrameHarvestFailureEpisodeCount +
                    ",\"frame_harvest_recovery_count\":" + state.FrameHarvestRecoveryCount +
                    ",\"frame_harvest_failure_count\":" + state.FrameHarvestFailureTotal +
                    ",\"frame_harvest_failure_class\":\"" + Esc(state.LastFrameHarvestFailureClass) + "\"" +
                    ",\"latest_health_event\":\"" + Esc(healthEvent) + "\"" +
                    ",\"latest_health_event_qpc\":" + healthEventQpc +
                    ",\"matrix_layout\":\"row_major_elems_m00..m33\"" +
                    ",\"world\":\"unity_lh_yup_zforward_metres\"" +
                    ",\"view\":\"unity_rh_negz\",\"angles\":\"deg\"" +
                    ",\"proj\":\"unity_projectionMatrix_gl_clip\"}");
                // Flushed at once so that a file that cannot be written fails here as a start
                // failure, before any state is committed.
                state.Stream.Flush();

                state.RecoveryCount = nextRecoveryCount;
                state.Failed = false;
                state.WriterFaultStateQpc = faultStateQpc;
                state.LastHealthEvent = healthEvent;
                state.LastHealthEventQpc = healthEventQpc;
                state.RetryAtMs = int.MinValue;
                // Resets the consecutive count so that the next failure's backoff starts again at
                // one second.
                Interlocked.Exchange(ref state.FailureCount, 0);
                // Cleared because the quit paths reuse this state; they set it again right after a
                // successful start.
                state.StopRequested = false;
                if (wasFaulted)
                {
                    // Queued before the thread starts, and health lines are taken first, so the
                    // recovery line lands right after the header and ahead of replayed rows.
                    EnqueueHealthLine(state, WriterHealthLine(
                        state, faultStateQpc, false, nextRecoveryCount, sourceRetries,
                        "writer_recovered"));
                }
                // A background thread, so it cannot keep the process alive at exit.
                state.Thread = new Thread(() => WriterLoop(state))
                {
                    IsBackground = true,
                    Name = "SybeToOracleWriter"
                };
                state.Thread.Start();
                LoggerInstance.Msg("[SybeToOracle] capture heartbeat fresh; writing -> " + file);
                if (wasFaulted)
                {
                    LoggerInstance.Msg("[SybeToOracle] writer recovered; camera stream resumed in a new dump.");
                }
                return true;
            }
            catch (Exception e)
            {
                MarkWriterFailure(state, "start", e);
                return false;
            }
        }

        /// <summary>
        /// Reads the heartbeat: a missing file means inactive; a parsable stamp decides freshness
        /// by Unix seconds, and an unparsable one by the file's write time. Any exception returns
        /// the previous state, so a sharing violation while the tool rewrites the file does not
        /// toggle capture.
        /// </summary>
        bool IsCaptureActive()
        {
            try
            {
                if (string.IsNullOrEmpty(_flagPath) || !File.Exists(_flagPath))
                {
                    return false;
                }

                string raw = ReadFlagTextShared(_flagPath);
                long stamp;
                if (!long.TryParse(raw, out stamp))
                {
                    // No timestamp (empty, half-written): the file's own age decides.
                    return (DateTime.UtcNow - File.GetLastWriteTimeUtc(_flagPath)).TotalSeconds <= FlagStaleSeconds;
                }

                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // A stamp in the future gives a negative difference and so counts as fresh.
                return (now - stamp) <= FlagStaleSeconds;
            }
            catch
            {
                return _captureActive;
            }
        }

        /// <summary>
        /// Called at most once a second. Capture is active only if the heartbeat is fresh, the
        /// marker parses and its process id is this one. Leaving capture or switching to a new
        /// session id first queues the pending fallback row into the old writer and then stops that
        /// writer without discarding its queue.
        /// </summary>
        void UpdateCaptureActive()
        {
            bool wasActive = _captureActive;
            bool heartbeatActive = IsCaptureActive();
            int targetPid = 0;
            string sessionId = "";
            bool markerValid = heartbeatActive &&
                               TryReadCaptureSessionMarker(out sessionId, out targetPid);
            // A marker naming another process leaves this one idle even while the heartbeat is
            // fresh.
            _captureActive = markerValid && targetPid == _processId;
            if (!_captureActive)
            {
                sessionId = "";
            }
            // A new session is recognized only when a writer exists and the id differs by ordinal
            // comparison; the first session creates its writer in EnsureWriter.
            bool newSession = _captureActive
                              && _writerState != null
                              && !string.IsNullOrEmpty(sessionId)
                              && !string.Equals(sessionId, _writerState.SessionId, StringComparison.Ordinal);
            if ((wasActive && !_captureActive) || newSession)
            {
                FlushPendingFallback();
                StopWriter(false);
            }

            // Updated after the stop, so EnsureWriter sees the new id and builds a fresh
            // WriterState for it.
            _captureSessionId = sessionId;
        }

        /// <summary>
        /// Parses "sessionId|pid", splitting at the last '|', so the session id may itself contain
        /// '|'. "abc|1234" gives "abc" and 1234; "|1234" fails because the split sits at index 0;
        /// "abc|x" and "abc|0" fail the process-id check. On a read exception it returns the
        /// current session and this process id, keeping an established session running; with no
        /// session yet it returns false.
        /// </summary>
        bool TryReadCaptureSessionMarker(out string sessionId, out int targetProcessId)
        {
            sessionId = "";
            targetProcessId = 0;
            try
            {
                if (string.IsNullOrEmpty(_sessionFlagPath) || !File.Exists(_sessionFlagPath))
                {
                    return false;
                }
                string text = ReadFlagTextShared(_sessionFlagPath);
                int split = text.LastIndexOf('|');
                if (split <= 0)
                {
                    return false;
                }
                sessionId = text.Substring(0, split).Trim();
                if (!int.TryParse(text.Substring(split + 1), out targetProcessId) || targetProcessId <= 0)
                {
                    return false;
                }
                return !string.IsNullOrEmpty(sessionId);
            }
            catch
            {
                sessionId = _captureSessionId;
                targetProcessId = _processId;
                return !string.IsNullOrEmpty(sessionId);
            }
        }

        /// <summary>
        /// Opens with read, write and delete sharing so the external tool can rewrite or remove the
        /// flag while it is being read; the text is trimmed of surrounding whitespace and newlines.
        /// </summary>
        static string ReadFlagTextShared(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete))
            using (StreamReader reader = new StreamReader(fs))
            {
                return reader.ReadToEnd().Trim();
            }
        }

        /// <summary>
        /// Main-thread shorthand that targets the current writer; with none, the line is ignored.
        /// </summary>
        void EnqueueLine(string line)
        {
            EnqueueLine(_writerState, line);
        }

        /// <summary>
        /// Bounded enqueue that drops the oldest rows. Example: with QueuedLines at 8192, one row
        /// is dequeued (8191), DroppedRecordCount rises by one, and the new row carries the
        /// cumulative total. The loop also ends if the writer thread empties the queue first.
        /// </summary>
        void EnqueueLine(WriterState state, string line)
        {
            if (state == null || string.IsNullOrEmpty(line))
            {
                return;
            }

            int droppedNow = 0;
            string discard;
            while (Volatile.Read(ref state.QueuedLines) >= MaxQueuedLines
                   && state.Queue.TryDequeue(out discard))
            {
                Interlocked.Decrement(ref state.QueuedLines);
                droppedNow++;
            }
            if (droppedNow > 0)
            {
                Interlocked.Add(ref state.DroppedRecordCount, droppedNow);
            }

            // Stamped with the running total, not this call's drops, so once any row is lost every
            // later row carries the count.
            int droppedSnapshot = Volatile.Read(ref state.DroppedRecordCount);
            if (droppedSnapshot > 0)
            {
                line = StampDroppedBeforeThisRecord(line, droppedSnapshot);
            }
            state.Queue.Enqueue(line);
            Interlocked.Increment(ref state.QueuedLines);
        }

        /// <summary>
        /// Inserts the field before the last '}': {"type":"camera",...} becomes
        /// {"type":"camera",...,"dropped_before_this_record":3}. A line with no '}' is returned
        /// unchanged.
        /// </summary>
        static string StampDroppedBeforeThisRecord(string line, int droppedTotal)
        {
            int closing = line.LastIndexOf('}');
            if (closing < 0)
            {
                return line;
            }
            return line.Substring(0, closing)
                   + ",\"dropped_before_this_record\":" + droppedTotal + line.Substring(closing);
        }

        /// <summary>
        /// Shares ReplayGate with the replay queue so the writer's priority check and dequeue see
        /// both queues consistently.
        /// </summary>
        static void EnqueueHealthLine(WriterState state, string line)
        {
            if (state == null || string.IsNullOrEmpty(line))
            {
                return;
            }

            lock (state.ReplayGate)
            {
                while (state.HealthQueue.Count >= MaxQueuedHealthLines)
                {
                    state.HealthQueue.Dequeue();
                }
                state.HealthQueue.Enqueue(line);
            }
        }

        /// <summary>
        /// Main-thread bookkeeping for a failed camera harvest. The first failure after a healthy
        /// stretch opens an episode and queues one health line; later consecutive failures only
        /// raise counters, so a failure on every frame yields a single line per episode. All
        /// counters saturate at int.MaxValue.
        /// </summary>
        void RecordFrameHarvestFailure(string failureClass)
        {
            WriterState state = _writerState;
            if (state == null)
            {
                return;
            }

            long now;
            QueryPerformanceCounter(out now);
            if (!state.FrameHarvestFaultActive)
            {
                state.FrameHarvestFaultActive = true;
                state.FrameHarvestFaultStateQpc = now;
                if (state.FrameHarvestFailureEpisodeCount < int.MaxValue)
                {
                    state.FrameHarvestFailureEpisodeCount++;
                }
            }
            // Saturating increment: at int.MaxValue the count stays there instead of wrapping
            // negative.
            int consecutive = state.FrameHarvestFailureCount == int.MaxValue
                ? int.MaxValue
                : state.FrameHarvestFailureCount + 1;
            state.FrameHarvestFailureCount = consecutive;
            if (state.FrameHarvestFailureTotal < int.MaxValue)
            {
                state.FrameHarvestFailureTotal++;
            }

            state.LastFrameHarvestFailureCount = state.FrameHarvestFailureTotal;
            state.LastFrameHarvestFailureClass = failureClass;
            state.FrameHarvestRecoveryPending = true;
            if (consecutive == 1)
            {
                EnqueueFrameHarvestHealth(state, now, false);
            }
        }

        /// <summary>
        /// Called after every successful harvest and a no-op unless a failure is pending. The
        /// recovery line is queued before the consecutive count is cleared, so it reports the run
        /// length: five failures followed by a success give a line with consecutive count 5, and
        /// then the count drops to 0.
        /// </summary>
        void RecordFrameHarvestRecovery(long qpc)
        {
            WriterState state = _writerState;
            if (state == null || !state.FrameHarvestRecoveryPending)
            {
                return;
            }

            state.FrameHarvestRecoveryPending = false;
            state.FrameHarvestFaultActive = false;
            state.FrameHarvestFaultStateQpc = qpc;
            state.FrameHarvestRecoveryCount++;
            EnqueueFrameHarvestHealth(state, qpc, true);
            state.FrameHarvestFailureCount = 0;
        }

        /// <summary>
        /// Lines for a state that is no longer the current writer are skipped, so a detached
        /// session receives no new harvest health.
        /// </summary>
        void EnqueueFrameHarvestHealth(WriterState state, long qpc, bool recovered)
        {
            if (!ReferenceEquals(state, _writerState))
            {
                return;
            }
            string healthEvent = recovered
                ? "frame_harvest_recovered"
                : "frame_harvest_failure";
            state.LastHealthEvent = healthEvent;
            state.LastHealthEventQpc = qpc;
            EnqueueHealthLine(state,
                "{\"type\":\"health\",\"qpc\":" + qpc +
                ",\"health_event\":\"" + healthEvent + "\"" +
                ",\"writer_fault_active\":" + (state.Failed ? "true" : "false") +
                ",\"writer_fault_state_qpc\":" + state.WriterFaultStateQpc +
                ",\"writer_failure_episode_count\":" + state.WriterFailureEpisodeCount +
                ",\"writer_recovery_count\":" + state.RecoveryCount +
                ",\"writer_retry_count\":" + state.WriterRetryTotal +
                ",\"writer_failure_operation\":\"" + Esc(state.LastFailureOperation) + "\"" +
                ",\"frame_harvest_fault_active\":" + (state.FrameHarvestFaultActive ? "true" : "false") +
                ",\"frame_harvest_fault_state_qpc\":" + state.FrameHarvestFaultStateQpc +
                ",\"frame_harvest_failure_episode_count\":" + state.FrameHarvestFailureEpisodeCount +
                ",\"frame_harvest_recovered\":" + (recovered ? "true" : "false") +
                ",\"frame_harvest_recovery_count\":" + state.FrameHarvestRecoveryCount +
                ",\"frame_harvest_failure_count\":" + state.LastFrameHarvestFailureCount +
                ",\"frame_harvest_consecutive_failure_count\":" + state.FrameHarvestFailureCount +
                ",\"frame_harvest_failure_class\":\"" + Esc(state.LastFrameHarvestFailureClass) + "\"" +
                ",\"latest_health_event\":\"" + healthEvent + "\"" +
                ",\"latest_health_event_qpc\":" + qpc + "}");
        }

        /// <summary>
        /// Empties all three queues and returns how many fresh and replay lines were lost, adding
        /// them to DroppedRecordCount; health lines are cleared without being counted.
        /// </summary>
        int DiscardQueuedRecords(WriterState state)
        {
            int discarded = 0;
            string discard;
            while (state.Queue.TryDequeue(out discard))
            {
                discarded++;
            }
            Interlocked.Exchange(ref state.QueuedLines, 0);

            lock (state.ReplayGate)
            {
                discarded += state.ReplayQueue.Count;
                state.ReplayQueue.Clear();
                state.HealthQueue.Clear();
            }

            if (discarded > 0)
            {
                Interlocked.Add(ref state.DroppedRecordCount, discarded);
            }
            return discarded;
        }

        /// <summary>
        /// Detaches the current writer and asks its thread to drain and exit. When waitForDrain is
        /// set (quit), it joins for up to one second. A thread that is still alive keeps ownership
        /// of the stream and cleans up in its own finally block. A dead, failed writer that still
        /// holds lines gets one immediate restart; if that fails, its lines are discarded and
        /// counted.
        /// </summary>
        void StopWriter(bool dropQueued, bool waitForDrain = false)
        {
            WriterState state = _writerState;
            _writerState = null;
            if (state == null)
            {
                return;
            }

            if (dropQueued)
            {
                DiscardQueuedRecords(state);
            }
            state.StopRequested = true;
            Thread thread = state.Thread;
            try
            {
                if (waitForDrain && thread != null && thread.IsAlive)
                {
                    thread.Join(1000);
                }
            }
            catch
            {
            }
            // Still running: the thread's finally block disposes the stream and handles any
            // recovery.
            if (thread != null && thread.IsAlive)
            {
                return;
            }

            // The detached writer may permit one final recovery attempt while
            // preserving its queue. If that recovery cannot proceed before the
            // plugin quits, account for retained camera rows honestly; never
            // mark them persisted. Keep the stop bounded and leave no orphan
            // thread writing through a detached session reference.
            if (state.Failed && !dropQueued && HasQueuedRecords(state))
            {
                // The old stream is closed before StartWriter opens a new file, so two streams are
                // never open for one state.
                FinishWriterCleanup(state);
                state.RetryAtMs = int.MinValue; // One bounded quit readiness probe.
                state.QuitRetryUsed = true;
                if (StartWriter(state))
                {
                    // The restarted thread drains the retained lines and exits instead of waiting
                    // for new rows.
                    state.StopRequested = true;
                    thread = state.Thread;
                    try
                    {
                        if (waitForDrain && thread != null && thread.IsAlive)
                        {
                            thread.Join(1000);
                        }
                    }
                    catch
                    {
                    }
                }
                else
                {
                    FinishWriterCleanup(state);
                    int discarded = DiscardQueuedRecords(state);
                    LoggerInstance.Warning("[SybeToOracle] writer could not recover during stop; discarded "
                                           + discarded + " accounted camera row(s).");
                }
            }

            // Disposes the stream here only when no thread can still be writing to it.
            if (state.Thread == null || !state.Thread.IsAlive)
            {
                FinishWriterCleanup(state);
            }
        }

        /// <summary>
        /// The concurrent queue is checked without the lock; the other two are checked under
        /// ReplayGate.
        /// </summary>
        static bool HasQueuedRecords(WriterState state)
        {
            if (!state.Queue.IsEmpty)
            {
                return true;
            }
            lock (state.ReplayGate)
            {
                return state.HealthQueue.Count > 0 || state.ReplayQueue.Count > 0;
            }
        }

        /// <summary>
        /// Flushes only a healthy stream, then disposes it and clears the reference. Errors are
        /// logged rather than thrown, and a second call is a no-op because Stream is already null.
        /// </summary>
        void FinishWriterCleanup(WriterState state)
        {
            try
            {
                if (state.Stream != null && !state.Failed) state.Stream.Flush();
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("[SybeToOracle] writer cleanup flush failed: " + e.Message);
            }
            try
            {
                if (state.Stream != null) state.Stream.Dispose();
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("[SybeToOracle] writer cleanup dispose failed: " + e.Message);
            }
            state.Stream = null;
        }

        /// <summary>
        /// Runs each active LateUpdate. It returns true only for a healthy open stream, and
        /// replaces the state when the session id has changed. It never starts a second thread
        /// while the previous one is alive, and it waits out the failure backoff before calling
        /// StartWriter. While it returns false, rows keep collecting in the bounded queue for the
        /// next dump.
        /// </summary>
        bool EnsureWriter()
        {
            if (string.IsNullOrEmpty(_captureSessionId))
            {
                return false;
            }

            WriterState state = _writerState;
            if (state == null || !string.Equals(state.SessionId, _captureSessionId, StringComparison.Ordinal))
            {
                if (state != null)
                {
                    StopWriter(false);
                }
                state = new WriterState(_captureSessionId);
                _writerState = state;
            }

            if (state.Stream != null && !state.StopRequested && !state.Failed)
            {
                return true;
            }

            Thread thread = state.Thread;
            if (thread != null && thread.IsAlive)
            {
                // Wait for the old writer thread to finish. Never open
                // concurrent streams.
                return false;
            }
            // The unchecked difference keeps working across tick-count wraparound: with RetryAtMs
            // = now + 4000, one second later the difference is -3000, so it keeps waiting.
            if (state.Failed && unchecked(Environment.TickCount - state.RetryAtMs) < 0)
            {
                return false;
            }

            FinishWriterCleanup(state);
            return StartWriter(state);
        }

        /// <summary>
        /// Called from the main thread for start failures and from the writer thread for write and
        /// flush failures. Every call marks the writer failed, raises the consecutive and total
        /// counts and sets the next retry time; only the first failure of an episode stamps the
        /// fault time, queues a health line and logs.
        /// </summary>
        void MarkWriterFailure(WriterState state, string operation, Exception error)
        {
            bool firstFailure = !state.Failed;
            long now;
            QueryPerformanceCounter(out now);
            state.LastFailureOperation = WriterFailureOperation(operation);
            if (firstFailure)
            {
                if (state.WriterFailureEpisodeCount < int.MaxValue)
                {
                    state.WriterFailureEpisodeCount++;
                }
                state.WriterFaultStateQpc = now;
            }
            state.Failed = true;
            int consecutive = Interlocked.Increment(ref state.FailureCount);
            int totalRetries = state.WriterRetryTotal == int.MaxValue
                ? int.MaxValue
                : Interlocked.Increment(ref state.WriterRetryTotal);
            // Exponent is consecutive - 1, capped at 4: delays of 1, 2, 4 and 8 seconds, then 16
            // seconds for every later failure.
            int exponent = Math.Min(4, Math.Max(0, consecutive - 1));
            int delayMs = Math.Min(30000, 1000 << exponent);
            state.RetryAtMs = Environment.TickCount + delayMs;
            if (firstFailure)
            {
                state.LastHealthEvent = "writer_failure";
                state.LastHealthEventQpc = now;
                EnqueueHealthLine(state, WriterHealthLine(
                    state, now, true, state.RecoveryCount, totalRetries, "writer_failure"));
            }
            if (firstFailure)
            {
                LoggerInstance.Warning("[SybeToOracle] writer " + operation
                                       + " failed; retrying in " + delayMs
                                       + "ms with a new dump: " + error.Message);
            }
        }

        /// <summary>
        /// Builds a writer health line. While a fault is active it reports the stored fault time;
        /// on recovery it reports the event's own counter reading as the new fault-state time.
        /// </summary>
        static string WriterHealthLine(
            WriterState state, long qpc, bool faultActive, int recoveryCount,
            int retryCount, string healthEvent)
        {
            return "{\"type\":\"health\",\"qpc\":" + qpc +
                   ",\"health_event\":\"" + healthEvent + "\"" +
                   ",\"writer_fault_active\":" + (faultActive ? "true" : "false") +
                   ",\"writer_fault_state_qpc\":" + (faultActive ? state.WriterFaultStateQpc : qpc) +
                   ",\"writer_failure_episode_count\":" + state.WriterFailureEpisodeCount +
                   ",\"writer_recovery_count\":" + recoveryCount +
                   ",\"writer_retry_count\":" + retryCount +
                   ",\"writer_failure_operation\":\"" + Esc(state.LastFailureOperation) + "\"" +
                   ",\"writer_replay_record_count\":" + ReplayCount(state) +
                   ",\"frame_harvest_fault_active\":" + (state.FrameHarvestFaultActive ? "true" : "false") +
                   ",\"frame_harvest_fault_state_qpc\":" + state.FrameHarvestFaultStateQpc +
                   ",\"frame_harvest_failure_episode_count\":" + state.FrameHarvestFailureEpisodeCount +
                   ",\"frame_harvest_recovery_count\":" + state.FrameHarvestRecoveryCount +
                   ",\"frame_harvest_failure_count\":" + state.FrameHarvestFailureTotal +
                   ",\"frame_harvest_failure_class\":\"" + Esc(state.LastFrameHarvestFailureClass) + "\"" +
                   ",\"latest_health_event\":\"" + healthEvent + "\"" +
                   ",\"latest_health_event_qpc\":" + qpc + "}";
        }

        /// <summary>
        /// Keeps the failure-operation field to a fixed set of names; any other string is reported
        /// as "unknown".
        /// </summary>
        static string WriterFailureOperation(string operation)
        {
            return operation == "start" || operation == "write"
                   || operation == "batch_flush" || operation == "idle_flush"
                   || operation == "final_flush"
                ? operation : "unknown";
        }

        /// <summary>
        /// Returns false after recording the failure, so callers only need to hand the unflushed
        /// lines back for replay.
        /// </summary>
        bool TryFlushWriter(WriterState state, string operation)
        {
            try
            {
                state.Stream.Flush();
                return true;
            }
            catch (Exception e)
            {
                MarkWriterFailure(state, operation, e);
                return false;
            }
        }

        static int ReplayCount(WriterState state)
        {
            lock (state.ReplayGate)
            {
                return state.ReplayQueue.Count;
            }
        }

        /// <summary>
        /// Priority order: health lines, then replayed lines, then fresh rows. For example, a
        /// recovery line queued at start precedes rows replayed from the failed dump, and those
        /// precede new camera rows.
        /// </summary>
        static bool TryTakeWriterLine(WriterState state, out string line)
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
        /// Puts lines that have not been confirmed ahead of whatever replay lines remain, keeping
        /// their original order. Example: replay holds R1, R2, R3; the writer takes R1 and R2 and
        /// fails; [R1, R2] prepended to [R3] gives R1, R2, R3 again.
        /// </summary>
        static void PrependReplay(WriterState state, System.Collections.Generic.List<string> lines)
        {
            if (lines == null || lines.Count == 0)
            {
                return;
            }
            lock (state.ReplayGate)
            {
                string[] existing = state.ReplayQueue.ToArray();
                state.ReplayQueue.Clear();
                for (int i = 0; i < lines.Count; i++)
                {
                    state.ReplayQueue.Enqueue(lines[i]);
                }
                for (int i = 0; i < existing.Length; i++)
                {
                    state.ReplayQueue.Enqueue(existing[i]);
                }
            }
        }

        /// <summary>
        /// Writer-thread body. Each written line stays in a local list until a flush confirms it,
        /// with a flush every 512 lines or whenever the queues run empty. On a write or flush
        /// failure the unconfirmed lines go back to ReplayQueue and the thread ends, leaving the
        /// main thread to restart it after backoff. After a stop request it keeps going until every
        /// queue is empty.
        /// </summary>
        void WriterLoop(WriterState state)
        {
            int unflushed = 0;
            var replay = new System.Collections.Generic.List<string>(512);
            try
            {
                while (!state.StopRequested || HasQueuedRecords(state))
                {
                    string line;
                    if (TryTakeWriterLine(state, out line))
                    {
                        try
                        {
                            state.Stream.WriteLine(line);
                            // Written but not yet durable: the line is held until the next
                            // successful flush.
                            replay.Add(line);
                        }
                        catch (Exception e)
                        {
                            // The line that threw is kept as well, so the next dump rewrites it.
                            replay.Add(line);
                            PrependReplay(state, replay);
                            replay.Clear();
                            MarkWriterFailure(state, "write", e);
                            return;
                        }

                        unflushed++;
                        if (unflushed >= 512)
                        {
                            if (!TryFlushWriter(state, "batch_flush"))
                            {
                                PrependReplay(state, replay);
                                replay.Clear();
                                return;
                            }
                            replay.Clear();
                            unflushed = 0;
                        }
                    }
                    else
                    {
                        if (unflushed > 0)
                        {
                            if (!TryFlushWriter(state, "idle_flush"))
                            {
                                PrependReplay(state, replay);
                                replay.Clear();
                                return;
                            }
                            replay.Clear();
                            unflushed = 0;
                        }

                        if (state.StopRequested)
                        {
                            break;
                        }
                        // An idle poll of 10 ms bounds the latency between a row being queued and
                        // being written.
                        Thread.Sleep(10);
                    }
                }
            }
            finally
            {
                // Runs on every exit. A healthy writer gets a final flush. A failed writer that
                // was asked to stop but still holds lines gets one immediate restart;
                // QuitRetryUsed is shared with StopWriter, so the two together make at most one
                // such attempt. If the restart cannot run, the lines are discarded and counted.
                bool retainForRecovery = false;
                if (!state.Failed && replay.Count > 0 && !TryFlushWriter(state, "final_flush"))
                {
                    PrependReplay(state, replay);
                }
                retainForRecovery = state.Failed && state.StopRequested && HasQueuedRecords(state);
                FinishWriterCleanup(state);
                if (retainForRecovery)
                {
                    // Bounded quit recovery: a single immediate retry.
                    state.RetryAtMs = int.MinValue;
                    bool retry = !state.QuitRetryUsed;
                    state.QuitRetryUsed = true;
                    if (retry && StartWriter(state))
                    {
                        state.StopRequested = true;
                    }
                    else
                    {
                        FinishWriterCleanup(state);
                        int discarded = DiscardQueuedRecords(state);
                        LoggerInstance.Warning("[SybeToOracle] detached writer could not recover; discarded "
                                               + discarded + " accounted camera row(s).");
                    }
                }
            }
        }

        /// <summary>
        /// Main-thread frame step: a heartbeat check at most once a second, writer upkeep, queueing
        /// of the previous frame's fallback row, action-bridge probing and then selection and
        /// serialization of this frame's fallback row. Harvest continues while the writer is in
        /// backoff because the state object still exists.
        /// </summary>
        public override void OnLateUpdate()
        {
            int flagNow = Environment.TickCount;
            // Tick subtraction wraps, so the one-second interval holds across tick-count
            // wraparound; the explicit sentinel test covers the first call.
            if ((flagNow - _lastFlagCheckMs) >= 1000
                || _lastFlagCheckMs == int.MinValue)
            {
                _lastFlagCheckMs = flagNow;
                UpdateCaptureActive();
            }
            if (!_captureActive)
            {
                return;
            }

            EnsureWriter();
            if (_writerState == null)
            {
                return;
            }

            try
            {
                long qpc;
                QueryPerformanceCounter(out qpc);
                int frame = Time.frameCount;
                float realtime = Time.realtimeSinceStartup;

                // The previous frame's fallback row is queued only now, because a render callback
                // in that frame would already have cleared it.
                FlushPendingFallbackBeforeFrame(frame);

                // Action inputs read on the main thread, attached here so
                // every camera row carries the actions held this frame.
                // Probe bridges over a short bounded window, not just once
                // at load, so a bridge that comes up late is still found.
                if (_actions == null
                    && _actionProbeAttempts < MaxActionProbeAttempts)
                {
                    // Counts only frames with active capture and a writer state. Probes run at the
                    // 120th such frame and, after failures, at the 420th and 720th; after the
                    // third attempt no more are made.
                    _actionWarmupFrames++;
                    if (_actionWarmupFrames >= _nextActionProbeFrame)
                    {
                        _actionProbeAttempts++;
                        _actions = ActionHarvester.TryCreate(LoggerInstance);
                        if (_actions == null)
                        {
                            _nextActionProbeFrame = _actionWarmupFrames
                                                    + ActionProbeRetryFrames;
                        }
                    }
                }
                // Pumped every harvested frame so the actions attached to rows reflect this frame.
                if (_actions != null) _actions.Pump();

                Camera[] cams = Camera.allCameras;
                if (cams == null)
                {
                    return;
                }

                // One-time log: a rigid view matrix has a bottom row of 0, 0, 0, 1, so m33 near 1
                // indicates a well-formed first camera.
                if (!_selfCheckDone)
                {
                    _selfCheckDone = true;
                    Matrix4x4 m = cams.Length > 0 ? cams[0].worldToCameraMatrix : Matrix4x4.identity;
                    bool finite = !float.IsNaN(m.m33) && !float.IsInfinity(m.m00);
                    LoggerInstance.Msg("[SybeToOracle] SELF-CHECK mono: cameras=" + cams.Length
                                       + " main=" + (Camera.main != null)
                                       + " finite=" + finite
                                       + " m33=" + F(m.m33) + " (expect~1)");
                }

                Camera cam = SelectGameplayCamera(cams, Camera.main);
                if (!ReferenceEquals(cam, _selectedCamera))
                {
                    _selectedCamera = cam;
                }
                if (cam != null)
                {
                    // Held rather than queued: a render callback later in this frame replaces it,
                    // otherwise the next frame queues it.
                    _pendingFallbackLine = SerializeCamera(
                        cam, qpc, frame, realtime, ReferenceEquals(cam, Camera.main),
                        true, "unity_late_update_fallback");
                    _pendingFallbackFrame = frame;
                    // A successful harvest closes any open harvest-failure episode.
                    RecordFrameHarvestRecovery(qpc);
                }
            }
            catch (Exception e)
            {
                RecordFrameHarvestFailure("mono_late_update");
                LoggerInstance.Warning("[SybeToOracle] frame harvest error: " + e.Message);
            }
        }

        void FlushPendingFallbackBeforeFrame(int frame)
        {
            if (_pendingFallbackLine != null && _pendingFallbackFrame != frame)
            {
                FlushPendingFallback();
            }
        }

        void FlushPendingFallback()
        {
            string line = _pendingFallbackLine;
            _pendingFallbackLine = null;
            _pendingFallbackFrame = int.MinValue;
            if (line != null)
            {
                EnqueueLine(line);
            }
        }

        void OnCameraPreCull(Camera cam)
        {
            ObserveRenderCamera(cam, "unity_builtin_on_precull");
        }

        /// <summary>
        /// Finds the scriptable pipeline's static begin-camera-rendering event by reflection and
        /// compiles a lambda of the event's exact delegate type. The lambda ignores the context
        /// argument and forwards the camera to OnBeginCameraRendering. Without the manager type or
        /// a matching two-parameter signature it returns quietly and leaves only the pre-cull hook.
        /// The callback is looked up by name, so renaming OnBeginCameraRendering silently disables
        /// this hook.
        /// </summary>
        void TrySubscribeRenderPipelineCallback()
        {
            // Subscribe to the SRP manager event through reflection so
            // projects without it still retain the built-in OnPreCull hook.
            try
            {
                Type manager = typeof(Camera).Assembly.GetType(
                    "UnityEngine.Rendering.RenderPipelineManager", false);
                if (manager == null)
                {
                    return;
                }
                System.Reflection.EventInfo evt = manager.GetEvent(
                    "beginCameraRendering",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                Type delegateType = evt == null ? null : evt.EventHandlerType;
                System.Reflection.MethodInfo invoke = delegateType == null
                    ? null : delegateType.GetMethod("Invoke");
                System.Reflection.ParameterInfo[] parameters = invoke == null
                    ? null : invoke.GetParameters();
                if (parameters == null || parameters.Length != 2
                    || !typeof(Camera).IsAssignableFrom(parameters[1].ParameterType))
                {
                    return;
                }

                var context = System.Linq.Expressions.Expression.Parameter(
                    parameters[0].ParameterType, "context");
                var camera = System.Linq.Expressions.Expression.Parameter(
                    parameters[1].ParameterType, "camera");
                System.Reflection.MethodInfo callback = typeof(CameraOracleMono).GetMethod(
                    "OnBeginCameraRendering",
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.NonPublic);
                if (callback == null)
                {
                    return;
                }
                var body = System.Linq.Expressions.Expression.Call(
                    System.Linq.Expressions.Expression.Constant(this),
                    callback,
                    System.Linq.Expressions.Expression.Convert(
                        camera, typeof(Camera)));
                Delegate handler = System.Linq.Expressions.Expression.Lambda(
                    delegateType, body, context, camera).Compile();
                // Static event, so the target object is null.
                evt.AddEventHandler(null, handler);
                _srpBeginCameraRenderingEvent = evt;
                _srpBeginCameraRenderingHandler = handler;
                LoggerInstance.Msg("[SybeToOracle] scriptable render-pipeline callback armed");
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("[SybeToOracle] SRP render callback unavailable; built-in callback remains armed: " + e.Message);
            }
        }

        void OnBeginCameraRendering(Camera cam)
        {
            ObserveRenderCamera(cam, "unity_srp_begin_camera_rendering");
        }

        /// <summary>
        /// Render-time harvest. It accepts only the selected camera, or a selectable, non-auxiliary
        /// Camera.main that it adopts as the selection. The first accepted callback in a frame
        /// writes the row and cancels that frame's fallback; later callbacks in the same frame are
        /// ignored. A writer that is stopping receives nothing.
        /// </summary>
        void ObserveRenderCamera(Camera cam, string source)
        {
            WriterState state = _writerState;
            if (!_captureActive || state == null || state.StopRequested || cam == null)
            {
                return;
            }

            if (!ReferenceEquals(cam, _selectedCamera))
            {
                // The selection made in LateUpdate defines the selected
                // camera; a render-time callback may only adopt a selectable,
                // non-auxiliary Camera.main.
                Camera main = Camera.main;
                if (!ReferenceEquals(cam, main) || !IsSelectableCamera(cam)
                    || IsUiOrAuxiliaryCamera(cam))
                {
                    return;
                }
                _selectedCamera = cam;
            }

            try
            {
                long qpc;
                QueryPerformanceCounter(out qpc);
                int frame = Time.frameCount;
                if (_lastRenderObservationFrame == frame)
                {
                    return;
                }
                string line = SerializeCamera(
                    cam, qpc, frame, Time.realtimeSinceStartup, ReferenceEquals(cam, Camera.main),
                    true, source);
                // Set only after serialization succeeds, so a throwing callback leaves the frame
                // open for another attempt.
                _lastRenderObservationFrame = frame;
                if (_pendingFallbackFrame == frame)
                {
                    // The render event supersedes the LateUpdate fallback for
                    // this exact frame so a row is emitted only once.
                    _pendingFallbackLine = null;
                    _pendingFallbackFrame = int.MinValue;
                }
                RecordFrameHarvestRecovery(qpc);
                EnqueueLine(line);
            }
            catch (Exception e)
            {
                RecordFrameHarvestFailure("mono_render_callback");
                LoggerInstance.Warning("[SybeToOracle] render-callback harvest error: " + e.Message);
            }
        }

        /// <summary>
        /// Three tiers: a usable, non-auxiliary Camera.main; else the previously selected camera if
        /// it is still usable and listed; else the best-scoring usable, non-auxiliary camera. Last
        /// of all comes Camera.main even if its name looks auxiliary, provided it is active and on
        /// screen.
        /// </summary>
        Camera SelectGameplayCamera(Camera[] cams, Camera main)
        {
            // A selectable Camera.main must not be discarded merely because
            // Unity lists more than one camera.
            if (IsSelectableCamera(main) && !IsUiOrAuxiliaryCamera(main))
            {
                return main;
            }

            // If a render callback selected a current non-main gameplay
            // camera, keep that identity stable when Camera.main is
            // temporarily unusable.
            if (IsSelectableCamera(_selectedCamera)
                && !IsUiOrAuxiliaryCamera(_selectedCamera)
                && CameraArrayContains(cams, _selectedCamera))
            {
                return _selectedCamera;
            }

            Camera best = null;
            float bestScore = float.NegativeInfinity;
            for (int i = 0; i < cams.Length; i++)
            {
                Camera candidate = cams[i];
                if (!IsSelectableCamera(candidate) || IsUiOrAuxiliaryCamera(candidate))
                {
                    continue;
                }

                // The score starts at depth and adds 1000 for the MainCamera tag and 100 for a
                // gameplay name or tag hint. Example: "PlayerCam" at depth 0 scores 100 and beats
                // "Camera" at depth 5, which scores 5. With the strict comparison, the earlier
                // camera in the array wins ties.
                float score = candidate.depth;
                string name = candidate.name ?? "";
                string tag = SafeTag(candidate);
                if (ReferenceEquals(candidate, main))
                {
                    score += 10000.0f;
                }
                if (string.Equals(tag, "MainCamera", StringComparison.OrdinalIgnoreCase))
                {
                    score += 1000.0f;
                }
                if (ContainsAny(name, GameplayCameraNames) || ContainsAny(tag, GameplayCameraNames))
                {
                    score += 100.0f;
                }
                if (score > bestScore)
                {
                    best = candidate;
                    bestScore = score;
                }
            }

            return best ?? (IsSelectableCamera(main) ? main : null);
        }

        /// <summary>
        /// Usable means active, enabled and drawing to the screen rather than into a render
        /// texture.
        /// </summary>
        static bool IsSelectableCamera(Camera cam)
        {
            return cam != null && cam.isActiveAndEnabled && cam.targetTexture == null;
        }

        static bool IsUiOrAuxiliaryCamera(Camera cam)
        {
            if (cam == null)
            {
                return false;
            }
            return ContainsAny(cam.name ?? "", NonGameplayCameraNames)
                   || ContainsAny(SafeTag(cam), NonGameplayCameraNames);
        }

        /// <summary>
        /// Compares identity rather than Unity's overloaded equality, matching the reference checks
        /// elsewhere.
        /// </summary>
        static bool CameraArrayContains(Camera[] cams, Camera expected)
        {
            if (cams == null || expected == null)
            {
                return false;
            }
            for (int i = 0; i < cams.Length; i++)
            {
                if (ReferenceEquals(cams[i], expected))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds one camera row in the shared builder: identity and timing, lens values, gameplay
        /// classification, pose vectors and three 4x4 matrices, plus any action fields, then a
        /// closing brace. Both callers pass isSelected as true.
        /// </summary>
        string SerializeCamera(Camera cam, long qpc, int frame, float realtime,
                               bool isMain, bool isSelected, string source)
        {
            // The view matrix follows the convention the header calls unity_rh_negz: the camera
            // looks down negative Z in view space, while world space is Unity's left-handed Y-up
            // frame.
            Matrix4x4 w2c = cam.worldToCameraMatrix;
            Matrix4x4 c2w = cam.cameraToWorldMatrix;
            Matrix4x4 proj = cam.projectionMatrix;
            Transform t = cam.transform;
            Vector3 p = t.position;
            Vector3 f = t.forward, u = t.up, rt = t.right;
            Quaternion rq = t.rotation;

            // Clears the shared builder; it must not be in use by another row.
            _sb.Length = 0;
            _sb.Append("{\"type\":\"camera\",\"qpc\":").Append(qpc);
            _sb.Append(",\"frame\":").Append(frame);
            // Instance ids distinguish cameras that share a name.
            _sb.Append(",\"camera_instance_id\":").Append(cam.GetInstanceID());
            _sb.Append(",\"t\":").Append(F(realtime));
            _sb.Append(",\"is_main\":").Append(isMain ? "true" : "false");
            _sb.Append(",\"is_selected\":").Append(isSelected ? "true" : "false");
            _sb.Append(",\"source\":\"").Append(Esc(source)).Append('"');
            _sb.Append(",\"name\":\"").Append(Esc(cam.name)).Append('"');
            _sb.Append(",\"enabled\":").Append(cam.isActiveAndEnabled ? "true" : "false");
            _sb.Append(",\"to_screen\":").Append(cam.targetTexture == null ? "true" : "false");
            _sb.Append(",\"depth\":").Append(F(cam.depth));
            _sb.Append(",\"fov_v_deg\":").Append(F(cam.fieldOfView));
            _sb.Append(",\"aspect\":").Append(F(cam.aspect));
            _sb.Append(",\"near\":").Append(F(cam.nearClipPlane));
            _sb.Append(",\"far\":").Append(F(cam.farClipPlane));
            AppendGameplayState(cam, isMain, isSelected);
            _sb.Append(",\"pos\":[").Append(F(p.x)).Append(',').Append(F(p.y)).Append(',').Append(F(p.z)).Append(']');
            _sb.Append(",\"rot_xyzw\":[").Append(F(rq.x)).Append(',').Append(F(rq.y)).Append(',').Append(F(rq.z)).Append(',').Append(F(rq.w)).Append(']');
            _sb.Append(",\"fwd\":[").Append(F(f.x)).Append(',').Append(F(f.y)).Append(',').Append(F(f.z)).Append(']');
            _sb.Append(",\"up\":[").Append(F(u.x)).Append(',').Append(F(u.y)).Append(',').Append(F(u.z)).Append(']');
            _sb.Append(",\"right\":[").Append(F(rt.x)).Append(',').Append(F(rt.y)).Append(',').Append(F(rt.z)).Append(']');
            AppendMat(",\"world_to_camera\":", w2c);
            AppendMat(",\"camera_to_world\":", c2w);
            AppendMat(",\"projection\":", proj);
            // Action fields are appended before the closing brace, inside the same object.
            if (_actions != null) _actions.AppendActions(_sb);
            _sb.Append('}');
            return _sb.ToString();
        }

        /// <summary>
        /// Classifies the camera; the first matching rule wins: off or offscreen gives unknown; an
        /// auxiliary name or tag gives menu and not eligible; a menu-like scene gives menu but
        /// keeps a selected camera eligible; a main or gameplay hint gives gameplay; any other
        /// selected camera gives unknown and eligible. Example: selected "Main Camera" in scene
        /// "MainMenu" gives menu, eligible, with reason code selected_camera_soft_scene_label.
        /// </summary>
        void AppendGameplayState(Camera cam, bool isMain, bool isSelected)
        {
            string scene = ActiveSceneName();
            string name = cam == null ? "" : (cam.name ?? "");
            string tag = SafeTag(cam);
            string state = "gameplay";
            string reason = "Unity camera is the primary gameplay candidate.";
            string confidence = "heuristic";
            // When no rule matches, these initial values stand; with isSelected false that means
            // gameplay, not eligible, with reason code not_selected.
            bool eligible = isSelected;
            string reasonCode = isSelected ? "selected_onscreen_camera" : "not_selected";

            if (cam == null || !cam.isActiveAndEnabled || cam.targetTexture != null)
            {
                state = "unknown";
                reason = "Unity camera is disabled or not rendering to the screen.";
                eligible = false;
                reasonCode = "inactive_or_offscreen";
            }
            else if (ContainsAny(name, NonGameplayCameraNames) || ContainsAny(tag, NonGameplayCameraNames))
            {
                state = "menu";
                reason = "Camera name/tag looks like a menu, HUD, or auxiliary camera.";
                eligible = false;
                reasonCode = "camera_ui_or_auxiliary";
            }
            else if (ContainsAny(scene, NonGameplaySceneNames))
            {
                state = "menu";
                reason = "Active Unity scene looks like a menu, lobby, loading, or cinematic scene.";
                eligible = isSelected;
                reasonCode = isSelected
                    ? "selected_camera_soft_scene_label"
                    : "not_selected";
            }
            else if (isMain
                     || string.Equals(tag, "MainCamera", StringComparison.OrdinalIgnoreCase)
                     || ContainsAny(name, GameplayCameraNames)
                     || ContainsAny(tag, GameplayCameraNames))
            {
                state = "gameplay";
                reason = "Unity camera is the primary gameplay candidate.";
                eligible = isSelected;
                reasonCode = isSelected
                    ? "selected_primary_camera"
                    : "not_selected";
            }
            else if (isSelected)
            {
                state = "unknown";
                reason = "Selected onscreen Unity camera has no authoritative gameplay label.";
                eligible = true;
                reasonCode = "selected_camera_unknown_state";
            }

            _sb.Append(",\"scene_name\":\"").Append(Esc(scene)).Append('"');
            _sb.Append(",\"gameplay_state\":\"").Append(state).Append('"');
            _sb.Append(",\"gameplay_state_reason\":\"").Append(Esc(reason)).Append('"');
            _sb.Append(",\"gameplay_state_confidence\":\"").Append(confidence).Append('"');
            _sb.Append(",\"camera_gameplay_eligible\":").Append(eligible ? "true" : "false");
            _sb.Append(",\"camera_eligibility_reason_code\":\"")
              .Append(reasonCode).Append('"');
        }

        /// <summary>
        /// Writes 16 values row by row, m00, m01 and so on to m33, matching the header's row_major
        /// layout.
        /// </summary>
        void AppendMat(string key, Matrix4x4 m)
        {
            _sb.Append(key).Append('[');
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    if (r != 0 || c != 0)
                    {
                        _sb.Append(',');
                    }
                    _sb.Append(F(m[r, c]));
                }
            }
            _sb.Append(']');
        }

        /// <summary>
        /// Round-trip format with invariant culture, so the decimal separator is always '.'. Floats
        /// widen to double first: 0.1f prints as 0.10000000149011612.
        /// </summary>
        static string F(double v)
        {
            return v.ToString("R", CultureInfo.InvariantCulture);
        }

        static string Esc(string s)
        {
            string escaped = string.IsNullOrEmpty(s) ? "" : s.Replace("\\", "\\\\").Replace("\"", "\\\"");
            // Control characters (a tab or newline in a camera or scene name) as \u escapes: one record a line.
            return Regex.Replace(escaped, "[\\u0000-\\u001f]", c => "\\u" + ((int)c.Value[0]).ToString("x4"));
        }

        /// <summary>
        /// Frames of active capture to wait before the first action-bridge probe.
        /// </summary>
        const int ActionProbeWarmupFrames = 120;
        const int ActionProbeRetryFrames = 300;
        const int MaxActionProbeAttempts = 3;
        ActionHarvester _actions;
        int _actionWarmupFrames;
        int _actionProbeAttempts;
        /// <summary>
        /// Warmup-frame count at which the next probe runs; it moves forward by
        /// ActionProbeRetryFrames after each failed probe.
        /// </summary>
        int _nextActionProbeFrame = ActionProbeWarmupFrames;

        /// <summary>
        /// An empty name from a failure never matches a scene hint, because ContainsAny rejects
        /// empty input.
        /// </summary>
        static string ActiveSceneName()
        {
            try { Scene s = SceneManager.GetActiveScene(); return s.name ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Any exception from the tag lookup yields an empty tag, which matches nothing.
        /// </summary>
        static string SafeTag(Camera cam)
        {
            try { return cam == null ? "" : (cam.tag ?? ""); }
            catch { return ""; }
        }

        /// <summary>
        /// Case-insensitive hint test. Short needles are matched against a space-padded copy in
        /// which '_', '-', '.' and '/' become spaces, so they must stand as whole words; the only
        /// such needle in the lists here is "ui". Longer needles are plain substrings of the
        /// lowercased value: "ThirdPersonCam" matches "thirdperson", and "Main Menu" matches "main
        /// menu".
        /// </summary>
        static bool ContainsAny(string value, string[] needles)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            string lower = value.ToLowerInvariant();
            string normalized = " " + lower
                .Replace('_', ' ')
                .Replace('-', ' ')
                .Replace('.', ' ')
                .Replace('/', ' ') + " ";
            for (int i = 0; i < needles.Length; i++)
            {
                string needle = needles[i];
                if (needle.Length <= 2)
                {
                    if (normalized.Contains(" " + needle + " "))
                    {
                        return true;
                    }
                    continue;
                }
                if (lower.Contains(needle))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// First non-blank line of sybeto_oracle.cfg beside the base directory; else the
        /// SYBETO_ORACLE_DIR environment variable; else UserData/sybeto under the base directory. A
        /// config file that cannot be read falls through to the next source.
        /// </summary>
        static string ResolveOutputDir()
        {
            try
            {
                string cfg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sybeto_oracle.cfg");
                if (File.Exists(cfg))
                {
                    foreach (string raw in File.ReadAllLines(cfg))
                    {
                        string line = raw.Trim();
                        if (line.Length > 0)
                        {
                            return line;
                        }
                    }
                }
            }
            catch
            {
            }

            string dir = Environment.GetEnvironmentVariable("SYBETO_ORACLE_DIR");
            if (!string.IsNullOrEmpty(dir))
            {
                return dir;
            }
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserData", "sybeto");
        }

        /// <summary>
        /// Unhooks both render callbacks first so no new rows arrive, queues the pending fallback
        /// row, then stops the writer. The stop waits up to one second for the drain, plus up to
        /// one more second if a recovery restart begins. The action harvester is disposed last.
        /// </summary>
        public override void OnApplicationQuit()
        {
            try { Camera.onPreCull -= OnCameraPreCull; }
            catch { }
            try
            {
                if (_srpBeginCameraRenderingEvent != null
                    && _srpBeginCameraRenderingHandler != null)
                {
                    _srpBeginCameraRenderingEvent.RemoveEventHandler(
                        null, _srpBeginCameraRenderingHandler);
                }
            }
            catch { }
            FlushPendingFallback();
            StopWriter(false, true);
            try { if (_actions != null) _actions.Dispose(); } catch { }
        }
    }
}
