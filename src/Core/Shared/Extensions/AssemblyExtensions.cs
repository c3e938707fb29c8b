/*
 * Returns the folder an assembly was loaded from, taken from its Location path.
 */
using System.IO;
using System.Reflection;

namespace Core.Shared.Extensions
{
    public static class AssemblyExtensions
    {
        public static string GetDirectory(this Assembly assembly) => Path.GetDirectoryName(assembly.Location);
    }
}
