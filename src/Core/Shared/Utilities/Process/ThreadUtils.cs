/*
 * Thread-affinity extension methods that compare the managed thread ids of the current thread and
 * a given thread. The two throwing methods raise InvalidOperationException naming each thread's id
 * and name.
 */
using System;
using System.Threading;

namespace Core.Shared.Utilities.Process;

public static class ThreadUtils
{
    public static bool AmIOnYourThread(this Thread desiredThread)
    {
        return Thread.CurrentThread.ManagedThreadId == desiredThread.ManagedThreadId;
    }

    public static void ThrowWhenIAmNotOnYourThread(this Thread desiredThread)
    {
        Thread currentThread = Thread.CurrentThread;

        if (currentThread.ManagedThreadId == desiredThread.ManagedThreadId)
        {
            return;
        }

        // An example message: "You are on thread (5, Worker) but you should be on thread (1,
        // Main)".
        throw new InvalidOperationException($"You are on thread ({currentThread.ManagedThreadId}, {currentThread.Name}) " +
                                            $"but you should be on thread ({desiredThread.ManagedThreadId}, {desiredThread.Name})");
    }

    public static void ThrowWhenIAmOnYourThread(this Thread desiredThread)
    {
        Thread currentThread = Thread.CurrentThread;

        if (currentThread.ManagedThreadId != desiredThread.ManagedThreadId)
        {
            return;
        }

        // Thrown when the caller is on the very thread it must avoid.
        throw new InvalidOperationException($"You should NOT be on thread ({currentThread.ManagedThreadId}, {currentThread.Name})");
    }
}
