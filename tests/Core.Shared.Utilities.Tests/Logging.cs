using System;
using System.IO;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Log;

namespace Core.Shared.Utilities.Tests
{
    /// <summary>
    /// Logging is initialised once for the whole run, into a temporary folder, before anything that
    /// takes a log is created; every test class calls Ensure first.
    /// </summary>
    public static class Logging
    {
        private static readonly Lazy<string> folder = new(() =>
        {
            var path = Path.Combine(Path.GetTempPath(), "Core.Shared.Utilities.Tests", Guid.NewGuid().ToString("N"));
            LogFactory.Initialize<DefaultLogGenerator>(new DisposeStack(), "Tests", path);
            return path;
        });

        public static string Folder => folder.Value;

        public static void Ensure() => _ = folder.Value;
    }
}
