/*
 * Allows one GUI copy per user session, using a named mutex to elect the primary and a named
 * auto-reset event through which later launches wake it. The primary creates the event. Once its
 * form exists, a listener thread waits on the event and asks the form to restore itself, while
 * secondaries only set the event. Dispose stops the listener and then frees the event and the
 * mutex.
 */
using System;
using System.Threading;

namespace D2RMMVanillaRefManager
{
    internal sealed class SingleInstanceController : IDisposable
    {
        private const string MutexName = @"Local\ZaldeTix_D2RMMVanillaRefManager_SingleInstance";
        private const string ActivateEventName = @"Local\ZaldeTix_D2RMMVanillaRefManager_Activate";

        private readonly Mutex _mutex;
        private readonly bool _ownsMutex;
        private EventWaitHandle? _activateEvent;
        private CancellationTokenSource? _listenerCts;
        private Thread? _listenerThread;

        public bool IsPrimary => _ownsMutex;

        public SingleInstanceController()
        {
            // With initial ownership requested, only the process that actually created the mutex
            // owns it, and created reports whether that was this one.
            _mutex = new Mutex(true, MutexName, out bool created);
            _ownsMutex = created;
            if (_ownsMutex)
            {
                // If the event cannot be created, the primary still runs, only without activation
                // from later launches.
                try { _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName); }
                catch { _activateEvent = null; }
            }
        }

        public void SignalPrimaryInstance()
        {
            if (_ownsMutex) return;
            // Up to 12 tries 50 ms apart (about 0.6 s) cover the gap between the primary creating
            // the mutex and creating the event; any other error stops the retries.
            for (int attempt = 0; attempt < 12; attempt++)
            {
                try
                {
                    using EventWaitHandle signal = EventWaitHandle.OpenExisting(ActivateEventName);
                    signal.Set();
                    break;
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    Thread.Sleep(50);
                }
                catch
                {
                    break;
                }
            }
        }

        public void StartActivationListener(MainForm form)
        {
            if (!_ownsMutex || _activateEvent == null) return;
            // Reading Handle forces the form's window handle to exist before the listener can call
            // BeginInvoke on it.
            IntPtr handle = form.Handle;
            _listenerCts = new CancellationTokenSource();
            CancellationToken token = _listenerCts.Token;
            var signal = _activateEvent;
            _listenerThread = new Thread(() =>
            {
                WaitHandle[] waitHandles = new WaitHandle[] { signal, token.WaitHandle };
                while (!token.IsCancellationRequested)
                {
                    int waitResult = WaitHandle.WaitAny(waitHandles);
                    // Index 1 is the cancellation handle, so any result other than the event ends
                    // the loop.
                    if (waitResult != 0 || token.IsCancellationRequested) break;
                    try
                    {
                        if (!form.IsDisposed && form.IsHandleCreated)
                            form.BeginInvoke(new Action(form.RestoreAndActivateFromSecondInstance));
                    }
                    catch { }
                }
            })
            {
                IsBackground = true,
                Name = "D2RMMVanillaRefManager.SingleInstance"
            };
            _listenerThread.Start();
        }

        public void Dispose()
        {
            try { _listenerCts?.Cancel(); } catch { }
            // Setting the event also wakes a listener blocked in WaitAny, which then sees the
            // cancellation and exits; Join waits at most 300 ms for that.
            try { _activateEvent?.Set(); } catch { }
            try
            {
                Thread? thread = _listenerThread;
                if (thread != null && thread.IsAlive)
                {
                    thread.Join(300);
                }
            }
            catch { }
            _listenerCts?.Dispose();
            _activateEvent?.Dispose();
            if (_ownsMutex)
            {
                // ReleaseMutex succeeds only on the owning thread, the one that ran the
                // constructor; an error is ignored so the handle is still disposed.
                try { _mutex.ReleaseMutex(); } catch { }
            }
            _mutex.Dispose();
        }
    }
}
