/*
 * Uses a global named mutex as a cross-process flag. The first process registers by creating the
 * mutex and later ones attach to it. A process that holds it is read by the others as a stop
 * request. Register or Attach must run first.
 */
using System;
using System.Threading;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Utilities.Dispose;

namespace Core.Shared.Utilities.Process;

public class SingleInstance : DisposableObjectBase
{
    private Mutex Mutex { get; set; }

    public string Id { get; }

    public SingleInstance(IDisposeStack disposeStack, string id) : base(disposeStack)
    {
        Id = id;
    }

    public bool Register()
    {
        return CreateMutex(Id);
    }

    public bool Attach()
    {
        return !CreateMutex(Id);
    }

    public bool StopRequested()
    {
        try
        {
            // Failing to take the mutex within 1 ms means another process holds it, which counts
            // as a stop request.
            if (!Mutex.WaitOne(TimeSpan.FromMilliseconds(1)))
            {
                return true;
            }

            Mutex.ReleaseMutex();
            return false;
        }
        catch
        {
            return false;
        }
    }

    public bool RequestToStop()
    {
        return Mutex.WaitOne(TimeSpan.FromMilliseconds(100));
    }

    private bool CreateMutex(string name)
    {
        Mutex = DisposeStack.Push(new Mutex(false, "Global\\" + name, out bool infoMilestoneCreated));

        return infoMilestoneCreated;
    }
}
