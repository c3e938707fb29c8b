/*
 * Base for unhandled-exception handlers. It holds a log created for the concrete subclass type,
 * and ForceExit stops the log generator before ending the process.
 */
using System;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.Log;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Log;

namespace Core.Shared.Utilities.Process;

public abstract class UnhandledExceptionHandlerBase : DisposableObjectBase
{
    private   ILogGenerator LogGenerator { get; }
    protected ILog Log{ get; }

    protected UnhandledExceptionHandlerBase(IDisposeStack disposeStack, ILogGenerator logGenerator) : base(disposeStack)
    {
        LogGenerator = logGenerator;
        Log         = LogFactory.GetLog(GetType());
    }

    protected void ForceExit(object exception)
    {
        LogGenerator.Terminate();
        // Exits with code -1, after LogGenerator.Terminate has run.
        Environment.Exit(-1);
    }
}
