/*
 * Wraps a System.Diagnostics.Process and registers the process and its Exited handler on the
 * dispose stack. Name, session and id are captured at construction. A process exit is relayed as a
 * notification carrying the id, name and exit code. Activate brings the main window to the
 * foreground.
 */
using System;
using System.Diagnostics;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Lambdas;
using Core.Shared.Utilities.Native;
using Core.Shared.Utilities.Notifications;
using Core.Shared.Utilities.Tasks;

namespace Core.Shared.Utilities.Process;

public sealed class ProcessEx : DisposableObjectBase
{
    private static readonly TimeSpan ThreeSeconds = TimeSpan.FromSeconds(3);
    private System.Diagnostics.Process RawProcess { get; }

    public Notification<(int processId, string processNameWithoutExe, int exitCode)> Exited { get; } = new("Exited");

    public string ProcessNameWithoutExe { get; }

    public int SessionId { get; }

    public int ProcessId { get; }

    public int ExitCode { get; private set; }

    /// <summary>
    /// Sets no process, so every property keeps its default.
    /// </summary>
    public ProcessEx()
    {

    }

    public ProcessEx(IDisposeStack disposeStack, System.Diagnostics.Process rawProcess) : base(disposeStack)
    {
        RawProcess = DisposeStack.Push(rawProcess);
        DisposeStack.Push(new DisposableAction(() => RawProcess.Exited += OnExited, () => RawProcess.Exited -= OnExited));
               
        ProcessNameWithoutExe = RawProcess.ProcessName;
        SessionId = RawProcess.SessionId;
        ProcessId = rawProcess.Id;

        // Process raises Exited only when EnableRaisingEvents is true.
        RawProcess.EnableRaisingEvents = true;
    }

    public bool Activate()
    {
        try
        {
            // Gives the process up to three seconds to have a main window. If it never gets one,
            // nothing is activated.
            if (!Retry.RetryUntil(RawProcess, x => x.MainWindowHandle != IntPtr.Zero, ThreeSeconds))
            {
                return false;
            }

            NativeMethods.SimulateKeyboardEvent(0, 0, 0, IntPtr.Zero);
            NativeMethods.SetForegroundWindow(RawProcess.MainWindowHandle);
            return true;
        }
        catch (Exception)
        {
            // Any exception, including one from the retry, makes Activate return false.
            return false;
        }
    }

    private void OnExited(object sender, EventArgs eventArgs)
    {
        // Runs on whatever thread Process raises Exited on, which is a thread-pool thread unless a
        // SynchronizingObject is set.
        ExitCode = RawProcess.ExitCode;
        Exited.RaiseNotificationItf.Raise((ProcessId, ProcessNameWithoutExe, ExitCode), FunctionPresets.NoStop);
    }
}
