/*
 * Stores one serializable object in a named memory-mapped file shared between processes. Get and
 * Modify hold the named mutex for their whole run, so a Modify's load, update and save cannot
 * interleave with another process's access. The section holds a 4-byte length followed by the
 * serialized bytes.
 */
using System;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.Process;

namespace Core.Shared.Utilities.Process;

/// <summary>
/// Shared memory across processes
/// </summary>
public sealed class MemoryMap<T> : MemoryMapBase where T : IMemoryMapContent, new()
{
    public MemoryMap(IDisposeStack disposeStack, string memoryMapName, long size) : base(disposeStack, memoryMapName, size)
    {
    }

    public T Get()
    {
        using(AcquireMutex())
        {
            return Load();
        }
    }

    public void Modify(Action<T> updateAction)
    {
        using (AcquireMutex())
        {
            T data = Load();
            updateAction(data);
            Save(data);
        }
    }

    private T Load()
    {
        try
        {
            // The map is opened lazily and kept. While no process has created it, opening fails
            // and the catch returns a freshly constructed T.
            if (MemoryMappedFile == null)
            {
                MemoryMappedFile = System.IO.MemoryMappedFiles.MemoryMappedFile.OpenExisting(MemoryMapName);
            }

            using (System.IO.MemoryMappedFiles.MemoryMappedViewStream stream = MemoryMappedFile.CreateViewStream())
            {
                T result = new T();
                result.DeSerialize(ReadAll(stream));
                return result;
            }
        }
        catch
        {
            // Any failure, including a failed DeSerialize, yields a new T instead of an exception.
            return new T();
        }
    }

    private void Save(T data)
    {
        byte[] binaryObject = data.Serialize();

        if (MemoryMappedFile == null)
        {
            MemoryMappedFile = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateOrOpen(MemoryMapName, Size);
        }

        using (System.IO.MemoryMappedFiles.MemoryMappedViewStream stream = MemoryMappedFile.CreateViewStream())
        {
            // A 10-byte payload writes 14 bytes: the length 10 as four bytes, then the payload,
            // which is the layout ReadAll expects.
            stream.Write(BitConverter.GetBytes(binaryObject.Length), 0, 4);
            stream.Write(binaryObject, 0, binaryObject.Length);
        }
    }
}
