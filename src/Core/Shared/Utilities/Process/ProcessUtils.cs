/*
 * Helpers for the current process: reading its name and id, bringing it to the foreground, and
 * checking by name that it runs alone.
 */
using Core.Shared.Utilities.Dispose;

namespace Core.Shared.Utilities.Process;

public static class ProcessUtils
{
    public static string GetProcessName()
    {
        using (System.Diagnostics.Process process = System.Diagnostics.Process.GetCurrentProcess())
        {
            return process.ProcessName;
        }
    }

    public static int GetProcessId()
    {
        using (System.Diagnostics.Process process = System.Diagnostics.Process.GetCurrentProcess())
        {
            return process.Id;
        }
    }

    public static void ActivateMe()
    {
        // A short-lived dispose stack owns the wrapper and the Process for this one call.
        using (DisposeStack disposeStack = new DisposeStack())
        using (ProcessEx process = new ProcessEx(disposeStack, System.Diagnostics.Process.GetCurrentProcess()))
        {
            process.Activate();
        }
    }

    public static bool SingleInstanceRunning()
    {
        System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName(GetProcessName());
        System.Array.ForEach(processes, process => process.Dispose());
        // The current process is included in the count, so a length of 1 means no other process
        // shares the name.
        return processes.Length == 1;
    }
}
