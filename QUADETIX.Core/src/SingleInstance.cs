using System.Diagnostics;
using System.Runtime.InteropServices;

namespace QUADETIX.Core;

/// <summary>
/// Makes sure only one QUADETIX tray runs at a time, and makes a NEWER copy win.
///
/// The old process is often hidden with no window (the tray idles that way), so closing it is a
/// WM_CLOSE or a posted WM_QUIT, never a window message the user sees. Two trays can both start at
/// the same moment; the MUTEX closes that race, because only one of them can ever hold it.
/// </summary>
public static class SingleInstance
{
    /// <summary>
    /// _owned is true only while this process holds _mutex. Release resets both.
    /// </summary>
    static Mutex? _mutex;
    static bool _owned;

    /// <summary>
    /// Optional suffix for ALL of this class' IPC names (mutex + upgrade event), so tests can
    /// isolate from the real tray. Real callers leave it null and get the normal names.
    /// </summary>
    public static string? NameSuffixOverride { get; set; }

    static string Named(string name)
    {
        var suffix = NameSuffixOverride;
        // Example: suffix "t1" turns every name into name + ".t1".
        return string.IsNullOrEmpty(suffix) ? name : name + "." + suffix;
    }

    /// <summary>Session-local on purpose. A Global mutex would make one user's tray block every other user's install.</summary>
    public static string MutexName => Named(@"Local\ValtaTo.QUADETIX.Tray");

    /// <summary>
    /// The older Global name. Only CHECKED (never created) so a copy left behind by an old build is
    /// caught instead of silently ignored.
    /// </summary>
    public static string LegacyGlobalMutexName => Named(@"Global\ValtaTo.QUADETIX.Tray");
    public static string UpgradeEventName => Named(@"Local\ValtaTo.QUADETIX.Tray.UpgradeExit");

    /// <summary>
    /// Which outcome the takeover reached, so the caller can act on it.
    /// </summary>
    /// <param name="findCandidates">
    /// Test seam: in production this is null and we enumerate the real tray processes.
    /// </param>
    public static TakeOverOutcome TryTakeOver(TimeSpan wait,
        Func<IReadOnlyList<Process>>? findCandidates = null)
    {
        // Must CREATE (not Try/Open). Otherwise two first-time instances would each see "nothing to
        // signal" and both conclude they are first.
        if (_mutex is null) _mutex = new Mutex(initiallyOwned: true, MutexName, out _owned);

        var find = findCandidates ?? FindCandidateProcesses;
        var candidates = find();
        try
        {
            var legacy = LegacyGlobalHolderExists();
            // Fast path: we hold the mutex, no legacy holder is seen, and no other candidate process
            // is running.
            if (_owned && !legacy && candidates.Count == 0) return TakeOverOutcome.FirstInstance;

            // A candidate whose binary cites a version strictly newer than ours means a NEWER copy is
            // already running, and the right move is to stand down. Unreadable versions are not
            // evidence: such a candidate does not count as newer.
            var newer = NewerCandidate(candidates);
            if (newer is not null)
            {
                // Returning here does not release the mutex handle created above. The caller still has
                // to call Release.
                Log.Warn($"takeover: a NEWER copy is already running (v{newer} against our " +
                         $"v{Version.App}) -- standing down rather than evicting it. " +
                         "An older copy interrupting a newer one mid-install is what left a tester on stale files for two days.");
                return TakeOverOutcome.NewerAlreadyRunning;
            }

            Log.Info($"takeover: older instance detected (mutex held elsewhere={!_owned}, " +
                     $"legacy Global mutex={legacy}, candidate processes={candidates.Count})");

            // Ask the running instance to hand over through the upgrade event, if it exposes one.
            var signalled = false;
            try
            {
                // Only opens, never creates. A missing event means the old copy is not listening, so
                // only the close path below runs.
                if (EventWaitHandle.TryOpenExisting(UpgradeEventName, out var ev))
                {
                    // One Set is enough: the listener created the event as manual-reset, so it stays
                    // signalled.
                    using (ev) ev.Set();
                    signalled = true;
                }
            }
            catch (Exception ex) { Log.Warn("takeover: could not open the upgrade event: " + ex.Message); }

            if (signalled)
            {
                Log.Info("takeover: upgrade event signalled; waiting for the old instance to let go");
                // This waits on the mutex, not the process, because handing over ends when the old
                // copy releases it.
                if (WaitForMutex(wait))
                {
                    Log.Info("takeover: old instance released the mutex; carrying on as the running copy");
                    return TakeOverOutcome.TookOver;
                }
                Log.Warn($"takeover: no release within {(int)wait.TotalMilliseconds} ms; " +
                         $"falling back to a polite close");
            }

            // This runs after a handover that timed out, and also when no upgrade event was found.
            foreach (var p in candidates)
            {
                try
                {
                    if (p.HasExited) continue;
                    Log.Info($"takeover: asking pid {p.Id} ({p.ProcessName}) to close");
                    if (!p.CloseMainWindow())
                    {
                        // The tray has no main window, so CloseMainWindow fails; WM_QUIT posted to its
                        // threads reaches a windowless message loop. The install still only proceeds if
                        // the wait below sees the process gone and the mutex released.
                        var posted = PostQuitToMessageThreads(p);
                        Log.Info($"takeover: pid {p.Id} has no main window; WM_QUIT posted to {posted} thread(s)");
                    }
                    // Each candidate gets the full wait on its own, so three stuck candidates can take
                    // three times wait.
                    if (!p.WaitForExit((int)wait.TotalMilliseconds))
                        Log.Warn($"takeover: pid {p.Id} still running after {(int)wait.TotalMilliseconds} ms");
                }
                catch (Exception ex) { Log.Warn($"takeover: could not close pid {p.Id}: {ex.Message}"); }
            }

            // Every candidate must have exited AND the mutex must actually be free before we carry on.
            var allExited = !candidates.Any(p => { try { return !p.HasExited; } catch { return false; } });
            // Only one more second here, since the per-process waits above used the main budget. A
            // process whose state cannot be read counts as exited.
            if (allExited && WaitForMutex(TimeSpan.FromSeconds(1)))
            {
                if (!LegacyGlobalHolderExists())
                {
                    Log.Info("takeover: old instance gone; this copy now holds the mutex");
                    return TakeOverOutcome.TookOver;
                }
                // No candidate process is left in this session, so a held Global twin belongs to
                // another session.
                Log.Warn("takeover: legacy Global mutex is held but no candidate process is in this " +
                         "session; assuming another user's tray and carrying on");
                return TakeOverOutcome.TookOver;
            }

            Log.Warn("takeover: an older instance is still alive; the user has to close it");
            return TakeOverOutcome.ManualCloseRequired;
        }
        finally
        {
            // The processes found are ours to release on every path, or their handles stay open.
            foreach (var p in candidates) p.Dispose();
        }
    }

    /// <summary>
    /// The running instance watches this event and calls <paramref name="handOver"/> when it fires,
    /// so a newer instance can take over without waiting.
    /// </summary>
    public static void ListenForUpgrade(Action handOver)
    {
        // Repeat calls are ignored. Only the first handOver is ever registered.
        if (_upgradeEvent is not null) return;
        // Opens the event if it already exists. Manual reset means a Set that arrives before the
        // wait is registered still fires it.
        _upgradeEvent = new EventWaitHandle(false, EventResetMode.ManualReset, UpgradeEventName);
        // handOver runs at most once, on a thread-pool thread, not the caller's thread.
        _upgradeWait = ThreadPool.RegisterWaitForSingleObject(_upgradeEvent, (_, _) =>
        {
            Log.Info("takeover: a newer instance signalled the upgrade event; handing over");
            handOver();
        }, null, Timeout.Infinite, executeOnlyOnce: true);
    }

    static EventWaitHandle? _upgradeEvent;
    static RegisteredWaitHandle? _upgradeWait;

    /// <summary>
    /// Release the mutex and fully dispose both it and the upgrade-event listener.
    ///
    /// Dispose the WAIT REGISTRATION FIRST so no callback can fire onto a disposed event; then the
    /// event; then the mutex.
    /// </summary>
    public static void Release()
    {
        // Unregister(null) does not wait for a callback that is already running.
        try { _upgradeWait?.Unregister(null); } catch { /* already unregistered */ }
        _upgradeWait = null;
        try { _upgradeEvent?.Dispose(); } catch { /* disposing twice is a no-op */ }
        _upgradeEvent = null;

        // ReleaseMutex must run on the thread that acquired the mutex. From any other thread it
        // throws, and the throw is swallowed here.
        try { if (_owned) _mutex?.ReleaseMutex(); } catch { /* not the owner after a handoff race */ }
        try { _mutex?.Dispose(); } catch { /* nothing more to release */ }
        _mutex = null;
        _owned = false;
    }

    static bool WaitForMutex(TimeSpan wait)
    {
        if (_owned) return true;
        // Mutex ownership belongs to the calling thread, so Release has to run on this same
        // thread.
        try { _owned = _mutex!.WaitOne(wait); }
        // A killed holder leaves the mutex abandoned, and that still means it is free to take.
        catch (AbandonedMutexException) { _owned = true; }
        return _owned;
    }

    /// <summary>WATCH-ONLY: can we TELL that a legacy Global holder exists. Never create or own.</summary>
    static bool LegacyGlobalHolderExists()
    {
        try
        {
            // The handle is disposed at once, so this process never helps keep the legacy mutex
            // alive.
            if (Mutex.TryOpenExisting(LegacyGlobalMutexName, out var m)) { m.Dispose(); return true; }
            return false;
        }
        catch (UnauthorizedAccessException) { return true; } // cannot look = treat as held, fail safe
    }

    /// <summary>
    /// The highest file version among candidates that is strictly NEWER than ours, or null if no
    /// candidate is provably newer. A candidate whose module or version cannot be read is skipped.
    /// </summary>
    static string? NewerCandidate(IReadOnlyList<Process> candidates)
    {
        string? best = null;
        foreach (var p in candidates)
        {
            try
            {
                // MainModule can throw for a process of another bitness or without access. The
                // catch below handles that.
                var exe = p.MainModule?.FileName;
                if (string.IsNullOrEmpty(exe)) continue;
                var v = FileVersionInfo.GetVersionInfo(exe).FileVersion;
                if (string.IsNullOrWhiteSpace(v)) continue;
                // Equal or older versions are skipped. Among the newer ones, the highest is kept.
                if (UpdateChecker.CompareVersions(v, Version.App) <= 0) continue;
                if (best is null || UpdateChecker.CompareVersions(v, best) > 0) best = v;
            }
            catch (Exception ex)
            {
                // Not provable: this candidate neither wins nor blocks the takeover.
                Log.Info($"takeover: could not read the version of pid {p.Id}: {ex.Message}");
            }
        }
        return best;
    }

    /// <summary>
    /// Tray processes in this session: those whose name starts with "QUADETIX" or "HMD", or whose
    /// image is the installed EXE. A process we cannot read is skipped, not counted as a candidate.
    /// </summary>
    static IReadOnlyList<Process> FindCandidateProcesses()
    {
        var found = new List<Process>();
        int mySession;
        using (var self = Process.GetCurrentProcess()) mySession = self.SessionId;
        foreach (var p in Process.GetProcesses())
        {
            var dispose = true;
            try
            {
                // One user per desktop. Without this a mutex one user held would hang every
                // OTHER user's install.
                if (p.Id == Environment.ProcessId || p.SessionId != mySession) continue;
                // || stops early, so MainModule is only read when neither name prefix matches. A
                // throw there skips the process.
                var isOurs = p.ProcessName.StartsWith("QUADETIX", StringComparison.OrdinalIgnoreCase)
                          || p.ProcessName.StartsWith("HMD", StringComparison.OrdinalIgnoreCase)
                          || string.Equals(p.MainModule?.FileName, AppInstall.InstalledExe,
                                           StringComparison.OrdinalIgnoreCase);
                // Matched processes are returned undisposed and the caller owns them. Every other
                // process is disposed in finally.
                if (isOurs) { found.Add(p); dispose = false; }
            }
            catch (Exception)
            {
                // A process we cannot open is not one of our candidates.
            }
            finally { if (dispose) p.Dispose(); }
        }
        return found;
    }

    /// <summary>
    /// Post WM_QUIT to every thread the process owns, so a windowless message loop sees quit.
    /// </summary>
    static int PostQuitToMessageThreads(Process p)
    {
        var posted = 0;
        foreach (ProcessThread t in p.Threads)
        {
            // PostThreadMessage fails for threads without a message queue, so posted counts only
            // the threads that accepted it.
            if (NativeMethods.PostThreadMessage((uint)t.Id, NativeMethods.WM_QUIT, UIntPtr.Zero, IntPtr.Zero)) posted++;
        }
        return posted;
    }

    static class NativeMethods
    {
        public const uint WM_QUIT = 0x0012;

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool PostThreadMessage(uint idThread, uint msg, UIntPtr wParam, IntPtr lParam);
    }
}
