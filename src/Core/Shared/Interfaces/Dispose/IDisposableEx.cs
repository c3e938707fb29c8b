/*
 * A marker interface that adds no members to IDisposable.
 */
using System;

namespace Core.Shared.Interfaces.Dispose
{
    public interface IDisposableEx : IDisposable
    {
    }
}
