/*
 * Static checks of the hosting environment. They give a degree of parallelism, detect XAML
 * designer processes, look for virtual hardware through WMI, and read WPF's remote-session flags.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Windows;
using Core.Shared.Extensions;

namespace Core.Shared.Utilities.Process;

public static class HostingEnvironment
{
    /// <summary>
    /// One less than the processor count, but never below 1: 8 processors give 7, and 1 gives 1.
    /// </summary>
    public static int MaxDegreeOfParallelism => Math.Max(1, System.Environment.ProcessorCount - 1);

    public static bool RunningInDesigner()
    {
        using (System.Diagnostics.Process currentProcess = System.Diagnostics.Process.GetCurrentProcess())
        {
            return currentProcess.ProcessName.ContainsIgnoreCase("XDesProc") ||
                   currentProcess.ProcessName.ContainsIgnoreCase("WPFSurface");
        }
    }

    public static (bool isRunningVirtual, string reason) RunningVirtual()
    {
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from Win32_ComputerSystem"))
        {
            using (ManagementObjectCollection collection = searcher.Get())
            {
                foreach (ManagementBaseObject moItem in collection)
                {
                    // The first Win32_ComputerSystem entry whose manufacturer and model text
                    // contains "Virtual" or "VMWare" counts as virtual. That text is returned as
                    // the reason.
                    var text = $"{moItem["Manufacturer"]} {moItem["Model"]}";

                    if (text.ContainsIgnoreCase("Virtual") || text.ContainsIgnoreCase("VMWare"))
                    {
                        return (true, text);
                    }
                }
            }
        }

        return (false, string.Empty);
    }

    public static bool RunningRemote()
    {
        return SystemParameters.IsRemoteSession || SystemParameters.IsRemotelyControlled;
    }
}
