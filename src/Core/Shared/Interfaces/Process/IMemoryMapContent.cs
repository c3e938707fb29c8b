namespace Core.Shared.Interfaces.Process
{
    /// <summary>
    /// Content that a memory map shares between processes as bytes.
    /// </summary>
    public interface IMemoryMapContent
    {
        byte[] Serialize();
        void DeSerialize(byte[] content);
    }
}
