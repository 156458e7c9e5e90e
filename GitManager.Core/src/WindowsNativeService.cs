/*
 * Runs the process as a Windows service through the native service control manager API. TryRun
 * passes a dispatch table to StartServiceCtrlDispatcher, which calls ServiceMain on another
 * thread. ServiceMain registers HandlerEx, reports progress through SetStatus and blocks on the
 * worker. The static fields carry the data root from TryRun into ServiceMain, and the cancellation
 * source and status handle from ServiceMain into HandlerEx. A stop or shutdown control cancels the
 * token, the worker returns, and ServiceMain reports Stopped.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace GitManager.Core;

[SupportedOSPlatform("windows")]
internal static class WindowsNativeService
{
    private const int ErrorFailedServiceControllerConnect = 1063;
    private const int ServiceWin32OwnProcess = 0x00000010;
    private const int ServiceStopped = 1;
    private const int ServiceStartPending = 2;
    private const int ServiceStopPending = 3;
    private const int ServiceRunning = 4;
    private const int ServiceAcceptStop = 0x00000001;
    private const int ServiceAcceptShutdown = 0x00000004;
    private const int ServiceControlStop = 0x00000001;
    private const int ServiceControlShutdown = 0x00000005;
    /// <summary>
    /// These delegates are kept in static fields so the ones passed to native code stay reachable
    /// for as long as the dispatcher may call them.
    /// </summary>
    private static readonly ServiceMainDelegate ServiceMainCallback = ServiceMain;
    private static readonly HandlerExDelegate HandlerCallback = HandlerEx;
    private static CancellationTokenSource? _stop;
    private static IntPtr _statusHandle;
    private static string? _dataRoot;

    /// <summary>
    /// Returns 0 once the dispatcher returns after the service has stopped. Returns null when the
    /// process was not launched by the service control manager, so the caller can run some other
    /// way. Any other Win32 error code is returned unchanged.
    /// </summary>
    public static int? TryRun(string dataRoot)
    {
        _dataRoot = dataRoot;
        // The all-null second entry ends the table, as StartServiceCtrlDispatcher requires.
        var table = new[]
        {
            new ServiceTableEntry { ServiceName = "GitManagerService", ServiceProc = ServiceMainCallback },
            new ServiceTableEntry { ServiceName = null, ServiceProc = null }
        };

        // This call blocks until the service has stopped.
        if (StartServiceCtrlDispatcher(table))
        {
            return 0;
        }

        var error = Marshal.GetLastWin32Error();
        return error == ErrorFailedServiceControllerConnect ? null : error;
    }

    [DllImport("advapi32.dll", EntryPoint = "StartServiceCtrlDispatcher", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool StartServiceCtrlDispatcher([In] ServiceTableEntry[] serviceTable);

    [DllImport("advapi32.dll", EntryPoint = "RegisterServiceCtrlHandlerEx", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr RegisterServiceCtrlHandlerEx(string serviceName, HandlerExDelegate handler, IntPtr context);

    [DllImport("advapi32.dll", EntryPoint = "SetServiceStatus", SetLastError = true)]
    private static extern bool SetServiceStatus(IntPtr serviceStatusHandle, ref ServiceStatusNative serviceStatus);

    private static void ServiceMain(int argc, nint argv)
    {
        _statusHandle = RegisterServiceCtrlHandlerEx("GitManagerService", HandlerCallback, IntPtr.Zero);
        // Without a handle no status can be reported, so the service returns at once.
        if (_statusHandle == IntPtr.Zero)
        {
            return;
        }

        _stop = new CancellationTokenSource();
        // The 30000 ms wait hint is how long the manager should allow for the start to progress.
        SetStatus(ServiceStartPending, 0, 30000);
        try
        {
            // The callback is what moves the status to Running and begins accepting stop and
            // shutdown. GetResult blocks this thread until the worker finishes.
            ServiceMode.RunWorkerAsync(_dataRoot, _stop.Token, () => SetStatus(ServiceRunning, ServiceAcceptStop | ServiceAcceptShutdown, 0)).GetAwaiter().GetResult();
            SetStatus(ServiceStopped, 0, 0);
        }
        catch
        {
            // Any exception from the worker is reported as Stopped with exit code 1.
            SetStatus(ServiceStopped, 0, 0, 1);
        }
    }

    private static int HandlerEx(int control, int eventType, IntPtr eventData, IntPtr context)
    {
        // Every other control is ignored and still answered with 0.
        if (control is ServiceControlStop or ServiceControlShutdown)
        {
            SetStatus(ServiceStopPending, 0, 30000);
            _stop?.Cancel();
        }

        return 0;
    }

    private static void SetStatus(int state, int controlsAccepted, int waitHint, int win32ExitCode = 0)
    {
        // If registration has not succeeded, this does nothing.
        if (_statusHandle == IntPtr.Zero)
        {
            return;
        }

        var status = new ServiceStatusNative
        {
            ServiceType = ServiceWin32OwnProcess,
            CurrentState = state,
            ControlsAccepted = controlsAccepted,
            Win32ExitCode = win32ExitCode,
            WaitHint = waitHint
        };
        SetServiceStatus(_statusHandle, ref status);
    }

    private delegate void ServiceMainDelegate(int argc, IntPtr argv);

    private delegate int HandlerExDelegate(int control, int eventType, IntPtr eventData, IntPtr context);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ServiceTableEntry
    {
        public string? ServiceName;
        public ServiceMainDelegate? ServiceProc;
    }

    /// <summary>
    /// Field order follows the native SERVICE_STATUS layout. CheckPoint and ServiceSpecificExitCode
    /// are always left at 0 here.
    /// </summary>
    private struct ServiceStatusNative
    {
        public int ServiceType;
        public int CurrentState;
        public int ControlsAccepted;
        public int Win32ExitCode;
        public int ServiceSpecificExitCode;
        public int CheckPoint;
        public int WaitHint;
    }
}
