/*
 * Reads embedded manifest resources as bytes or text, both through Load. Load builds the resource
 * name, opens the stream, hands it to the reader and disposes it afterwards.
 */
using System;
using System.IO;
using System.Reflection;

namespace Core.Shared.Utilities.Resources
{
    public static class ResourceLoader
    {
        public static byte[] LoadBytes(string name, Assembly assembly = null, string nameSpace = null) => Load(name, assembly, nameSpace, ReadBytes);

        public static string LoadString(string name, Assembly assembly = null, string nameSpace = null) => Load(name, assembly, nameSpace, ReadString);

        private static T Load<T>(string name, Assembly assembly, string nameSpace, Func<Stream, T> loadStreamFunc)
        {
            assembly = assembly ?? Assembly.GetExecutingAssembly();
            // The defaults are the assembly containing this code and this namespace, so
            // LoadString("a.txt") looks for Core.Shared.Utilities.Resources.a.txt.
            nameSpace = nameSpace ?? typeof(ResourceLoader).Namespace;

            // ReSharper disable once AssignNullToNotNullAttribute
            using Stream resource = assembly.GetManifestResourceStream(nameSpace + "." + name);

            // A missing resource yields null rather than an exception.
            return resource == null ? default : loadStreamFunc(resource);
        }

        private static byte[] ReadBytes(Stream stream)
        {
            var data = new byte[stream.Length];
            // A single Read must fill the whole buffer; if it returns fewer bytes, this throws.
            if (stream.Read(data, 0, (int)stream.Length) != stream.Length)
            {
                throw new InvalidOperationException("Can not copy stream");
            }

            return data;
        }

        private static string ReadString(Stream stream)
        {
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }
}
