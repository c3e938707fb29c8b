/*
 * Captures OutputDebugString text by acting as the reader side of the Windows DBWIN protocol. It
 * creates the DBWIN_BUFFER_READY and DBWIN_DATA_READY events and the DBWIN_BUFFER section. A
 * background thread then loops: it signals the buffer free, waits for data, and raises each
 * process id and message with a timestamp. Start and Stop keep a reference count under one lock,
 * so the first start launches the thread and the stop that reaches zero joins it. Native handles
 * are opened and closed on the monitor thread.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.Notifications;
using Core.Shared.Interfaces.Process;
using Core.Shared.Utilities.DateTimeZone;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Lambdas;
using Core.Shared.Utilities.Notifications;

namespace Core.Shared.Utilities.Process;

public sealed class DebugMonitor : DisposableObjectBase, IDebugMonitor, IDebugMonitorNotifications
{
    #region Nested

    /// <summary>
    /// Mirrors the Win32 SECURITY_ATTRIBUTES struct, with sequential layout so the marshaller
    /// passes the fields in declared order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct SECURITY_ATTRIBUTES
    {
        public int nLength;

        // IntPtr is 32-bits on a 32-bit platform and 64-bit on a 64-bit platform.
        // I.e. use "pointer-sized."
        public IntPtr lpSecurityDescriptor;

        public int bInheritHandle;
    }

    /// <summary>
    /// Mirrors the Win32 SECURITY_DESCRIPTOR struct; InitializeSecurityDescriptor and
    /// SetSecurityDescriptorDacl fill it in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SECURITY_DESCRIPTOR
    {
        public byte  revision;
        public byte  size;
        public short control;
        public IntPtr owner;
        public IntPtr group;
        public IntPtr sacl;
        public IntPtr dacl;
    }

    [Flags]
    private enum PageProtection : uint
    {
        NoAccess         = 0x01,
        Readonly         = 0x02,
        ReadWrite        = 0x04,
        WriteCopy        = 0x08,
        Execute          = 0x10,
        ExecuteRead      = 0x20,
        ExecuteReadWrite = 0x40,
        ExecuteWriteCopy = 0x80,
        Guard            = 0x100,
        NoCache          = 0x200,
        WriteCombine     = 0x400,
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject, uint dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow, uint dwNumberOfBytesToMap);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool InitializeSecurityDescriptor(ref SECURITY_DESCRIPTOR sd, uint dwRevision);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetSecurityDescriptorDacl(ref SECURITY_DESCRIPTOR sd, bool daclPresent, IntPtr dacl, bool daclDefaulted);

    [DllImport("kernel32.dll")]
    private static extern IntPtr CreateEvent(ref SECURITY_ATTRIBUTES sa, bool bManualReset, bool bInitialState, string lpName);

    [DllImport("kernel32.dll")]
    private static extern bool PulseEvent(IntPtr hEvent);

    [DllImport("kernel32.dll")]
    private static extern bool SetEvent(IntPtr hEvent);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateFileMapping(IntPtr hFile, ref SECURITY_ATTRIBUTES lpFileMappingAttributes, PageProtection flProtect, uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr hHandle);

    [DllImport("kernel32", SetLastError = true, ExactSpelling = true)]
    private static extern Int32 WaitForSingleObject(IntPtr handle, UInt32 milliseconds);

    #endregion

    /// <summary>
    /// WaitForSingleObject returns WAIT_OBJECT_0 (0) once the waited handle is signalled.
    /// </summary>
    private const  int  WAIT_OBJECT_0           = 0;
    private const uint INFINITE                 = 0xFFFFFFFF;
    private const  int  ERROR_ALREADY_EXISTS    = 183;
    private const uint SECURITY_DESCRIPTOR_REVISION = 1;

    private const uint SECTION_MAP_READ = 0x4;

    /// <summary>
    /// Non-null while a monitor thread exists. Start uses it to avoid launching a second thread,
    /// and StopMonitor uses it to avoid joining none.
    /// </summary>
    private Thread   MonitorThread { get; set; }
    /// <summary>
    /// Set by StopMonitor. The monitor loop checks it after every wait, and the waits are at most
    /// 100 ms long.
    /// </summary>
    private bool     StopMonitoring{ get; set; }
    /// <summary>
    /// Counts Start calls not yet matched by Stop; it is changed only under Synchronization.
    /// </summary>
    private int      ReferenceCount{ get; set; }
    /// <summary>
    /// These four handles are set by Initialize and reset to zero by Terminate; a zero handle means
    /// not open.
    /// </summary>
    private IntPtr   AckEvent      { get; set; } = IntPtr.Zero;
    private IntPtr   ReadyEvent    { get; set; } = IntPtr.Zero;
    private IntPtr   SharedFile    { get; set; } = IntPtr.Zero;
    private IntPtr   SharedMem     { get; set; } = IntPtr.Zero;

    private Notification<(DateTime timestamp, int processId, string message)> OnOutputDebugString { get; } = new(nameof(OnOutputDebugString));
    private object Synchronization { get; } = new();

    public DebugMonitor(IDisposeStack disposeStack) : base(disposeStack)
    {
        // When the stack is disposed, this joins the monitor thread whatever the reference count.
        DisposeStack.Push(new DisposableAction(StopMonitor));
    }

    /// <summary>
    /// Disposal counts as one Stop, so the thread ends here only if that brings the count to zero.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (IsDisposed)
        {
            return;
        }

        if (disposing)
        {
            Stop();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// For example, Start, Start, Stop leaves the count at 1 with the thread running; a second Stop
    /// joins it.
    /// </summary>
    private void Start()
    {
        lock (Synchronization)
        {
            ReferenceCount++;

            if (ReferenceCount != 1 || MonitorThread != null)
            {
                return;
            }

            StartMonitor();
        }
    }

    private void Stop()
    {
        lock (Synchronization)
        {
            ReferenceCount--;

            if (ReferenceCount != 0 || MonitorThread == null)
            {
                return;
            }

            StopMonitor();
        }
    }

    /// <summary>
    /// The flag is cleared before the thread starts, so an earlier stop request cannot end the new
    /// loop at once. As a background thread, it does not keep the process alive.
    /// </summary>
    private void StartMonitor()
    {
        StopMonitoring = false;
        MonitorThread = new Thread(Monitor)
        {
            Name         = "Debug Output Monitor",
            IsBackground = true
        };
        MonitorThread.Start();
    }

    /// <summary>
    /// When called from Stop this runs under Synchronization, so Start blocks until the join
    /// finishes. The join takes at most one 100 ms wait plus any handler already running.
    /// </summary>
    private void StopMonitor()
    {
        if (MonitorThread == null)
        {
            return;
        }

        StopMonitoring = true;
        MonitorThread.Join();
        MonitorThread = null;
    }

    private void Monitor()
    {
        if (!Initialize())
        {
            Terminate();
            return;
        }

        // The buffer holds a 4-byte process id followed by the null-terminated ANSI text.
        IntPtr stringData = IntPtr.Add(SharedMem, 4);

        while (!StopMonitoring)
        {
            // Signals writers that the buffer is free. A writer then fills the buffer and sets
            // DBWIN_DATA_READY.
            SetEvent(AckEvent);

            while (true)
            {
                // The 100 ms timeout lets the loop notice StopMonitoring even when no process
                // writes anything.
                int ret = WaitForSingleObject(ReadyEvent, 100);

                if (StopMonitoring)
                {
                    break;
                }

                if (ret != WAIT_OBJECT_0)
                {
                    continue;
                }

                // Extract the process ID
                int    processId = Marshal.ReadInt32(SharedMem);
                string message   = Marshal.PtrToStringAnsi(stringData);

                OnOutputDebugString.RaiseNotificationItf.Raise((HighResolutionDateTime.Now, processId, message), FunctionPresets.NoStop);
                // Leaving the inner loop makes the outer loop signal the buffer free for the next
                // writer.
                break;
            }
        }

        // Handles are closed on the monitor thread; after a failed Initialize that created only
        // some of them, they are closed above.
        Terminate();
    }

    /// <summary>
    /// Returns false at the first failing step and leaves the handles already created for Terminate
    /// to close.
    /// </summary>
    private bool Initialize()
    {
        // First, Create the security descriptor that will be used for the objects when we're sure they don't exist.
        SECURITY_DESCRIPTOR secutiryDescriptor = new SECURITY_DESCRIPTOR();

        if (!InitializeSecurityDescriptor(ref secutiryDescriptor, SECURITY_DESCRIPTOR_REVISION))
        {
            return false;
        }

        if (!SetSecurityDescriptorDacl(ref secutiryDescriptor, true, IntPtr.Zero, false))
        {
            return false;
        }

        SECURITY_ATTRIBUTES securityAttributes = new SECURITY_ATTRIBUTES();

        // Create ack event.
        AckEvent = CreateEvent(ref securityAttributes, false, false, "DBWIN_BUFFER_READY");

        if (AckEvent == IntPtr.Zero)
        {
            return false;
        }

        // Create ready event
        ReadyEvent = CreateEvent(ref securityAttributes, false, false, "DBWIN_DATA_READY");

        if (ReadyEvent == IntPtr.Zero)
        {
            return false;
        }

        // Create the shared memory section.
        SharedFile = CreateFileMapping(new IntPtr(-1), ref securityAttributes, PageProtection.ReadWrite, 0, 4096, "DBWIN_BUFFER");

        if (SharedFile == IntPtr.Zero)
        {
            return false;
        }

        // Memory map the section.
        SharedMem = MapViewOfFile(SharedFile, SECTION_MAP_READ, 0, 0, 512);

        if (SharedMem == IntPtr.Zero)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Each handle is closed only when non-zero and then zeroed, so a second call does nothing.
    /// </summary>
    private void Terminate()
    {
        // Cleanup Ack Event.
        if (AckEvent != IntPtr.Zero)
        {
            CloseHandle(AckEvent);
            AckEvent = IntPtr.Zero;
        }

        // Cleanup Ready Event.
        if (ReadyEvent != IntPtr.Zero)
        {
            CloseHandle(ReadyEvent);
            ReadyEvent = IntPtr.Zero;
        }

        // Cleanup Shared File.
        if (SharedFile != IntPtr.Zero)
        {
            CloseHandle(SharedFile);
            SharedFile = IntPtr.Zero;
        }

        // Cleanup Shared memory.
        if (SharedMem != IntPtr.Zero)
        {
            UnmapViewOfFile(SharedMem);
            SharedMem = IntPtr.Zero;
        }
    }

    #region Interface

    INotification<(DateTime timestamp, int processId, string message)> IDebugMonitorNotifications.OnOutputDebugString => OnOutputDebugString;
    IDebugMonitorNotifications IDebugMonitor.Notifications => this;

    void IDebugMonitor.Start()
    {
        Start();
    }

    void IDebugMonitor.Stop()
    {
        Stop();
    }

    #endregion
}
