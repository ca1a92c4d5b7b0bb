/*
 * Keeps one primary process per Windows user and session: the first launch owns a named mutex and
 * serves a named pipe, and later launches connect to that pipe to bring the primary's window
 * forward. Both ends derive the same names from a hash of the user SID and session id, so
 * different users or sessions never share them. The client checks the pipe owner, reads the
 * primary's process id, grants it foreground rights, then sends "activate" and waits for
 * "accepted". On the primary, the request is marshalled to the UI dispatcher, and if no window is
 * visible yet it is held until WindowReady is called.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Interop;

namespace Switchboard.App
{
    /// <summary>One packaged per-user app instance; later launches ask the first to activate.</summary>
    internal sealed class SingleInstanceCoordinator : IDisposable
    {
        /// <summary>
        /// Its name is the pipe name with a Local\ prefix, which scopes it to the current session;
        /// owning it decides IsPrimary.
        /// </summary>
        private readonly System.Threading.Mutex _mutex;
        private readonly string _pipeName;
        private readonly SecurityIdentifier _user;
        private readonly Application _app;
        private readonly CancellationTokenSource _stop = new();
        /// <summary>
        /// Set when an activation arrived before any visible window existed; WindowReady replays it
        /// and a successful ActivateWindow clears it.
        /// </summary>
        private bool _pendingActivation;

        public bool IsPrimary { get; }

        public SingleInstanceCoordinator(Application app)
            : this(app, null) { }
        /// <summary>
        /// A non-null fixtureScope is folded into the key, so fixture instances get their own mutex
        /// and pipe instead of meeting a running app.
        /// </summary>
        internal SingleInstanceCoordinator(Application app, string? fixtureScope)
        {
            _app = app;
            using var current = WindowsIdentity.GetCurrent();
            _user = current.User ?? throw new InvalidOperationException("Windows user unavailable");
            // The identity string is SID, colon and session id, plus an optional ":fixture:" part;
            // hashing gives a fixed 64 hex character name whatever the SID length.
            var key = InstanceKey(
                _user.Value + ":" + Process.GetCurrentProcess().SessionId + (fixtureScope is null ? "" : ":fixture:" + fixtureScope));
            _pipeName = "SwitchDeck-" + key;
            _mutex = new Mutex(false, "Local\\" + _pipeName);
            // WaitOne(0) tests without blocking. An abandoned mutex means the previous owner
            // exited without releasing it; the wait still grants ownership, so this process
            // becomes primary.
            try { IsPrimary = _mutex.WaitOne(0); }
            catch (AbandonedMutexException) { IsPrimary = true; }
            // Only the primary listens; the loop runs on the thread pool until Dispose cancels
            // _stop.
            if (IsPrimary) _ = Task.Run(ListenAsync);
        }

        private static string InstanceKey(string identity)
        {
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(identity)))
                    .Replace("-", "");
            }
        }

        public async Task ActivateExistingAsync()
        {
            using var pipe = new NamedPipeClientStream(
                ".", _pipeName, PipeAccessRights.ReadWrite, PipeOptions.Asynchronous,
                TokenImpersonationLevel.Identification, HandleInheritability.None);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await pipe.ConnectAsync(5000, timeout.Token).ConfigureAwait(false);
            // Only a pipe owned by this same user is accepted; the listener sets the owner to its
            // _user when it creates the pipe.
            if (!pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)).Equals(_user))
                throw new UnauthorizedAccessException("Instance owner mismatch");
            // The same 5 second budget then covers the handshake: on expiry the pipe is disposed,
            // which ends any pending read or write with an exception.
            using var cancellation = timeout.Token.Register(pipe.Dispose);
            using var reader = new StreamReader(pipe, Encoding.UTF8, true, 1024, true);
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, true) { AutoFlush = true };
            if (!uint.TryParse(await reader.ReadLineAsync().ConfigureAwait(false), out var primary))
                throw new IOException("Invalid instance response");
            // The primary's process id arrives first, so this launch can let that process take the
            // foreground before asking it to activate.
            AllowSetForegroundWindow(primary);
            await writer.WriteLineAsync("activate").ConfigureAwait(false);
            if (await reader.ReadLineAsync().ConfigureAwait(false) != "accepted")
                throw new IOException("Activation not accepted");
        }

        private async Task ListenAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    // Rebuilt for every connection: inherited rules are dropped and only the
                    // current user gets access.
                    var pipeSecurity = new PipeSecurity();
                    pipeSecurity.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                    pipeSecurity.SetOwner(_user);
                    pipeSecurity.AddAccessRule(new PipeAccessRule(
                        _user, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                    // At most one server instance exists at a time, so each loop pass serves one
                    // client.
                    using var pipe = NamedPipeServerStreamAcl.Create(
                        _pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1024, 1024, pipeSecurity);
                    await pipe.WaitForConnectionAsync(_stop.Token);
                    using var handshake = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                    // A client that connects but stalls is cut off after 5 seconds by disposing
                    // the pipe; the linked token also fires on shutdown.
                    handshake.CancelAfter(TimeSpan.FromSeconds(5));
                    using var cancellation = handshake.Token.Register(pipe.Dispose);
                    using var reader = new StreamReader(pipe, Encoding.UTF8, true, 1024, true);
                    using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, true) { AutoFlush = true };
                    await writer.WriteLineAsync(Environment.ProcessId.ToString());
                    // Any other line ends this connection; continue disposes the pipe and the next
                    // pass creates a fresh one.
                    if (await reader.ReadLineAsync() != "activate") continue;
                    await _app.Dispatcher.InvokeAsync(ActivateWindow);
                    await writer.WriteLineAsync("accepted");
                }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested) { break; }
                catch (ObjectDisposedException) when (_stop.IsCancellationRequested) { break; }
                catch (Exception error) when (error is IOException or OperationCanceledException or ObjectDisposedException)
                { StartupDiagnostics.Write("instance.activation.retry", error); }
                catch (Exception error) { StartupDiagnostics.Write("instance.activation.failed", error); break; }
            }
        }

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(uint processId);
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr window);

        /// <summary>Activates only after lifecycle readiness: splash/update/renewal windows are not admin ownership.</summary>
        public void WindowReady()
        {if (_pendingActivation) ActivateWindow();}

        /// <summary>
        /// Runs on the UI thread. The tray path is tried first; when it restores nothing, the main
        /// window is used, and if that is missing or hidden the request is parked in
        /// _pendingActivation.
        /// </summary>
        private void ActivateWindow()
        {
            if (_app is App switchboard && switchboard.Tray?.RestoreWindow() == true) {_pendingActivation = false; StartupDiagnostics.Write("instance.activated"); return;}
            var window = _app.MainWindow;
            if (window is null || !window.IsVisible) {_pendingActivation = true; return;} _pendingActivation = false;
            // Dialogs and update gates own the admin lifecycle. Forward to the newest visible one; launches never create a third admin surface.
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            while (window.OwnedWindows.Cast<Window>().LastOrDefault(w => w.IsVisible) is Window owned) window = owned;
            // The owned window chosen above may itself be minimized.
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
            var handle = new WindowInteropHelper(window).Handle;
            if (handle != IntPtr.Zero) SetForegroundWindow(handle);
            StartupDiagnostics.Write("instance.activated");
        }

        public void Dispose()
        {
            _stop.Cancel();
            // Only the primary holds the mutex; a secondary never acquired it and has nothing to
            // release.
            if (IsPrimary) _mutex.ReleaseMutex();
            _mutex.Dispose();
        }
    }
}
