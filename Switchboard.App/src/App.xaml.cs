/*
 * Runs the application's startup. It rejects any command-line arguments and lets only one process
 * continue, forwarding a second launch to the existing window and exiting. The primary instance
 * switches to explicit shutdown and creates the tray controller. When the app is not packaged, it
 * shows a modal startup update gate that can end startup. It then builds the engine-backed core,
 * shows the main window, displays any pending update result, and tells the single-instance
 * coordinator the window is ready. Any startup exception is logged and ends the process with code
 * 1. OnExit releases the tray, the core adapter and the coordinator, in that order.
 */
using System;
using System.Windows;
using Switchboard.Core;

namespace Switchboard.App
{
    public partial class App : Application
    {
        private readonly bool _isolatedHost;
        private SingleInstanceCoordinator? _instance;
        private IDisposable? _coreLifetime;
        internal TrayController? Tray { get; private set; }

        public App() { }

        /// <summary>Headless XAML 测试宿主。调用 Run()，跳过生命周期任务和全部用户确认弹窗。</summary>
        internal App(bool isolatedHost) { _isolatedHost = isolatedHost; }

        protected override void OnStartup(StartupEventArgs e)
        {
            // base.OnStartup is skipped as well, so Startup event handlers never run for the test
            // host.
            if (_isolatedHost) return;
            base.OnStartup(e);
            StartupDiagnostics.Write("app.startup");
            DispatcherUnhandledException += (_, args) =>
            {
                StartupDiagnostics.Write("dispatcher.unhandled", args.Exception);
            };
            try
            {
                if (e.Args.Length != 0)
                {
                    MessageBox.Show("演示启动参数已移除。请直接打开 CodexSwitchboard.exe，程序只使用本机真实 Codex 文件。", "启动参数无效", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Exit code 2 keeps rejected arguments apart from the code 1 used for startup
                    // failures.
                    Shutdown(2);
                    return;
                }

                _instance = new SingleInstanceCoordinator(this);
                if (!_instance.IsPrimary)
                {
                    // Wait for the already-running process to show its own window. Otherwise a user
                    // who clicked again has reason to wonder whether the application exited.
                    try
                    {
                        // This blocks the UI thread until forwarding completes, and GetResult
                        // rethrows the original exception rather than an AggregateException.
                        _instance.ActivateExistingAsync().GetAwaiter().GetResult();
                        StartupDiagnostics.Write("instance.forwarded");
                        Shutdown();
                    }
                    catch (Exception forwardError)
                    {
                        StartupDiagnostics.Write("instance.forward.failed", forwardError);
                        MessageBox.Show("SwitchDeck 已在运行，但暂时无法唤出窗口。请从托盘或任务栏打开已有窗口后重试。", "SwitchDeck", MessageBoxButton.OK, MessageBoxImage.Information);
                        Shutdown(1);
                    }
                    return;
                }
                // Without this, closing the update gate dialog could end the application before
                // the main window exists; only Shutdown calls end it now.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                Tray = new TrayController(this);
                // When the Windows session ends, the tray is prepared for shutdown before the
                // process is torn down.
                SessionEnding += (_, _) => Tray.PrepareForShutdown();

                string? startupUpdateNotice = null;
                if (!WindowsPackageIdentity.IsPackaged)
                {
                    using (var startupUpdate = new ApplicationUpdate(UpdateEdition.Desktop, global::Switchboard.App.MainWindow.ApplicationVersion))
                    {
                        // The notice is read before the gate is shown and displayed only once the
                        // main window is up.
                        startupUpdateNotice = startupUpdate.ConsumeOutcome();
                        var updateGate = new StartupUpdateGate(startupUpdate, global::Switchboard.App.MainWindow.ApplicationVersion);
                        MainWindow = updateGate;
                        Tray.SetWindow(updateGate);
                        // The gate can be the first window shown, so readiness is signalled while
                        // it is up, not only after the main window appears.
                        updateGate.Loaded += (_, _) => _instance.WindowReady();
                        // Any result other than true stops startup, and the using block disposes
                        // the update object on both paths.
                        if (updateGate.ShowDialog() != true) { StartupDiagnostics.Write("update.startup.blocked"); Shutdown(); return; }
                    }
                }
                else StartupDiagnostics.Write("update.package.managed");

                StartupDiagnostics.Write("real.create.begin");
                var core = new EngineSwitchboardCoreAdapter(SwitchboardEngine.CreateDefault());
                // Kept so the adapter can be released on exit.
                _coreLifetime = core;
                StartupDiagnostics.Write("core.ready");
                // This replaces the gate as both MainWindow and the tray's window.
                MainWindow = new MainWindow(core);
                Tray.SetWindow(MainWindow);
                StartupDiagnostics.Write("window.created");
                MainWindow.Show();
                if (startupUpdateNotice is not null) NoticeDialog.Show(MainWindow, "更新结果", startupUpdateNotice);
                StartupDiagnostics.Write("window.shown");
                _instance.WindowReady();
            }
            catch (Exception error)
            {
                StartupDiagnostics.Write("app.startup.failed", error);
                MessageBox.Show("启动未完成。已记录启动阶段，请退出后重试。\n\n记录位置：" + StartupDiagnostics.LogPath, "SwitchDeck · 启动失败", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // This may run a second time if the session-ending handler already ran it.
            Tray?.PrepareForShutdown();
            _coreLifetime?.Dispose();
            _instance?.Dispose();
            base.OnExit(e);
        }
    }
}
