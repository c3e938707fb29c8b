/*
 * Tracks which log files are being written by live processes, as a list that is stored in a shared
 * memory map through IMemoryMapContent. Add records the calling process's id and name with the
 * path; Remove drops the first entry with that path. Purge discards entries whose process is gone
 * or whose id now belongs to a differently named process, and GetFiles purges before returning the
 * paths. Serialize drops the oldest entries in groups of ten until the JSON fits the map.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Core.Shared.Interfaces.Process;
using Core.Shared.Utilities.Process;
using Newtonsoft.Json;

namespace Core.Shared.Utilities.Log
{
    public sealed class ActiveLogFiles : IMemoryMapContent
    {
        public List<ActiveLogFile> Items { get; set; } = new List<ActiveLogFile>();

        public static string Id => "CoreActiveLogFiles";

        /// <summary>
        /// 256 KiB in total; Serialize subtracts MemoryMapBase.HeaderSize from this before
        /// comparing against the JSON size.
        /// </summary>
        public static long MaximumSize => 256 * 1024;

        public string[] GetFiles()
        {
            Purge();

            return Items.Select(x => x.LogFile).ToArray();
        }

        public void Add(string logFile, bool purge)
        {
            using (var currentProcess = System.Diagnostics.Process.GetCurrentProcess())
            {
                Items.Add((currentProcess.Id, currentProcess.ProcessName, logFile));
            }

            if (purge)
            {
                Purge();
            }
        }

        public void Remove(string logFile, bool purge)
        {
            // Only the first entry with this path is removed; if the same path was added twice,
            // the other entry stays.
            var logFileToDelete = Items.FirstOrEmpty(x => x.LogFile == logFile);
            if (logFileToDelete.IsEmpty == false)
            {
                Items.Remove(logFileToDelete);
            }

            if (purge)
            {
                Purge();
            }
        }

        public void Purge()
        {
            var itemsToDelete = new List<ActiveLogFile>();
            // Comparing the name as well as the id catches an id that was reused by another
            // program; any exception from the lookup, such as no process with that id, also marks
            // the entry for removal.
            foreach (var item in Items)
            {
                try
                {
                    using (var process = System.Diagnostics.Process.GetProcessById(item.ProcessId))
                    {
                        if (process.ProcessName != item.ProcessName)
                        {
                            itemsToDelete.Add(item);
                        }
                    }
                }
                catch
                {
                    itemsToDelete.Add(item);
                }
            }

            // Removal happens after the scan because changing a List while a foreach walks it
            // throws.
            foreach (var item in itemsToDelete)
            {
                Items.Remove(item);
            }
        }

        byte[] IMemoryMapContent.Serialize()
        {
            var maxMemoryMapSize = MaximumSize - MemoryMapBase.HeaderSize;
            // Each pass serializes the whole object again and drops up to ten entries from the
            // front, which are the earliest added; for example 25 entries that are too large
            // shrink to 15, then 5, then 0.
            while (true)
            {
                var content = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this));

                if (content.Length <= maxMemoryMapSize)
                {
                    return content;
                }

                Items.RemoveRange(0, Math.Min(10, Items.Count));
            }
        }

        /// <summary>
        /// Items keeps its list instance; only its contents are replaced by the deserialized
        /// entries.
        /// </summary>
        void IMemoryMapContent.DeSerialize(byte[] content)
        {
            var activeLogFiles = JsonConvert.DeserializeObject<ActiveLogFiles>(Encoding.UTF8.GetString(content));
            Items.Clear();
            Items.AddRange(activeLogFiles.Items);
        }
    }
}
