/*
 * Holds the name, size, map and global named mutex for derived memory maps. It also supplies the
 * reader for their length-prefixed layout. The constructor validates its arguments and registers
 * disposal of the map and the mutex. AcquireMutex wraps each access so that processes take turns.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Utilities.Dispose;

namespace Core.Shared.Utilities.Process;

/// <summary>
/// Shared memory across processes
/// </summary>
public abstract class MemoryMapBase : DisposableObjectBase
{
    protected const int BufferSize = 4096;
    public static int HeaderSize { get; } = sizeof(int);

    private string       MutexName         { get; }
    private Mutex        Mutex             { get; set; }
    protected MemoryMappedFile MemoryMappedFile { get; set; }

    public string MemoryMapName { get; }
    public long Size { get; }

    protected MemoryMapBase(IDisposeStack disposeStack, string memoryMapName, long size) : base(disposeStack)
    {
        // A null or empty name throws here. A name with invalid path characters, or a negative
        // size, also throws; a size of zero is accepted.
        if (string.IsNullOrEmpty(memoryMapName))
        {
            throw new ArgumentNullException(nameof(memoryMapName));
        }

        if (memoryMapName.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            throw new ArgumentException(memoryMapName + " contains invalid characters.");
        }

        if (size < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(size));
        }

        MemoryMapName = memoryMapName;
        Size = size;

        // The Global\ prefix puts the mutex in the kernel namespace shared by all sessions.
        MutexName         = @"Global\" + MemoryMapName;
        
        DisposeStack.Push(new DisposableAction(() => 
        {
            MemoryMappedFile?.Dispose();
            Mutex?.Dispose();
        }));
    }

    protected IDisposable AcquireMutex()
    {
        // When this call creates the mutex, initiallyOwned true means it already owns it, so the
        // wait is skipped. Every other acquisition waits with WaitOne.
        bool createdNew = false;

        if (Mutex == null)
        {
            Mutex = Mutex.TryOpenExisting(MutexName, out var mutex) ? mutex : new Mutex(true, MutexName, out createdNew);
        }

        if (!createdNew)
        {
            Mutex.WaitOne();
        }

        // Disposing the returned object releases the mutex, which must happen on the thread that
        // acquired it.
        return new DisposableAction(() =>
        {
            Mutex.ReleaseMutex();
        });
    }

    //This function is required because stream.Read will not always read all data at once
    protected static byte[] ReadAll(Stream stream)
    {
        using (var memoryStream = new MemoryStream())
        {
            byte[] lengthBuffer = new byte[4];
            if (stream.Read(lengthBuffer, 0, lengthBuffer.Length) != lengthBuffer.Length)
            {
                // A stream shorter than the 4-byte prefix yields an empty array.
                return [];
            };
            int length = BitConverter.ToInt32(lengthBuffer, 0);

            byte[] buffer = new byte[BufferSize];

            int read;
            int toRead = length;
            // Each read asks for at most min(4096, remaining) bytes. A length of 10000 reads 4096,
            // 4096 and then 1808. A length of 0 asks for zero bytes and returns an empty array.
            while ((read = stream.Read(buffer, 0, Math.Min(buffer.Length, toRead))) != 0)
            {
                memoryStream.Write(buffer, 0, read);
                toRead -= read;
                if (toRead == 0)
                {
                    break;
                }
            }

            return memoryStream.ToArray();
        }
    }
}
