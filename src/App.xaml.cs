using System.Windows;
using BetterAutoBackup.Services;

namespace BetterAutoBackup;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Whatever escapes is written to the dated crash log before the process goes down.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            AppPaths.WriteCrashLog("Unhandled exception", args.ExceptionObject as Exception);
        DispatcherUnhandledException += (_, args) => AppPaths.WriteCrashLog("Unhandled UI exception", args.Exception);
        base.OnStartup(e);
    }
}
