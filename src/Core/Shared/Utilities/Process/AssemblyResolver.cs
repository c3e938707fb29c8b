/*
 * Resolves assemblies the runtime cannot find by probing a list of folders for a matching DLL. The
 * constructor expands environment variables in each folder and ties the AssemblyResolve
 * subscription to the dispose stack. The handler tries the folders in the given order and returns
 * the first assembly that loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Utilities.Dispose;

namespace Core.Shared.Utilities.Process;

/// <summary>
/// Usage: new AssemblyResolver(disposeStack, "location1", "location2")
/// </summary>
public sealed class AssemblyResolver : DisposableObjectBase
{
    private IList<string> SearchLocations { get; } = new List<string>();
    public AssemblyResolver(IDisposeStack disposeStack, params string[] searchLocations) : base(disposeStack)
    {
        foreach(var searchLocation in searchLocations)
        {
            SearchLocations.Add(Environment.ExpandEnvironmentVariables(searchLocation));
        }

        // The first action adds the handler and the second removes it, so the subscription lasts
        // as long as the dispose stack holds it.
        DisposeStack.Push(new DisposableAction(() => AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve,
                                               () => AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve));
    }

    /// <summary>
    /// <see cref="AppDomain.AssemblyResolve"/>
    /// </summary>
    public Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
    {
        string name = args.Name.Split(',')[0];

        foreach (string location in SearchLocations)
        {
            string dllPath = location + Path.DirectorySeparatorChar + name;

            if (!dllPath.EndsWith(".dll"))
            {
                dllPath += ".dll";
            }

            if (!File.Exists(dllPath))
            {
                continue;
            }

            Assembly result;

            try
            {
                // A bad image is rethrown to the caller. Any other load failure leaves result
                // null, and the next folder is tried.
                result = Assembly.LoadFile(dllPath);
            }
            catch (BadImageFormatException)
            {
                // Can throw BadImageFormatException, OutOfMemoryException, ArgumentNullException
                // ArgumentException, PathTooLongException, FileNotFoundException or SecurityException
                throw;
            }
            catch (Exception)
            {
                result = null;
            }

            if (result != null)
            {
                return result;
            }
        }

        // Null tells the runtime that this handler could not resolve the name.
        return null;
    }
}
