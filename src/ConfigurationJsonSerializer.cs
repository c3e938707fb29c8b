/*
 * Reads and writes a ConfigurationModel subtype as a JSON file inside a given directory. LoadJson
 * resolves the full file name, deserializes the text and calls OnLoaded with that name. It turns
 * any failure, including a missing file, into a failed Result that carries a message. SaveJson
 * serializes and writes the file, skips the write when the text equals the serialized original,
 * and reports any error as false instead of throwing.
 */
using System;
using System.IO;
using Core.Shared.Interfaces.Configuration;
using Core.Shared.Interfaces.Generics;
using Core.Shared.Translations;
using Core.Shared.Utilities.FileAndDisk;
using Core.Shared.Utilities.Json;

public static class ConfigurationJsonSerializer
{
    public static Result<T> LoadJson<T>(string path, string fileName = "Configuration.json", bool allowMissingMembers = false) where T : ConfigurationModel, new()
    {
        try
        {
            // GetFullPath resolves a relative directory against the current working directory, so
            // OnLoaded always receives an absolute file name.
            var fullFileName = Path.Combine(Path.GetFullPath(path), fileName);
            if (!File.Exists(fullFileName))
                return (Result<T>)Result.Failed(Strings.string_FileNotExist.FormatInvariant(fileName));

            var configuration = JsonUtils.DeserializeFromJson<T>(File.ReadAllText(fullFileName), allowMissingMembers);
            // A null result is turned into an exception so that the catch below reports it as a
            // failed Result with this message.
            if (configuration == null)
                throw new NullReferenceException($"Can not deserialize to {typeof(T)}");

            ((ConfigurationModel)configuration).OnLoaded(fullFileName);
            return Result.OK(configuration);
        }
        catch (Exception e)
        {
            return (Result<T>)Result.Failed(e.Message);
        }
    }

    public static bool SaveJson<T>(this T configuration, string path, T originalConfiguration = null, string fileName = "Configuration.json") where T : ConfigurationModel, new()
    {
        var succeeded = true;
        try
        {
            var content = configuration.SerializeToJson();
            if (originalConfiguration != null)
            {
                // The comparison is on serialized text, so two objects that differ only in members
                // the serializer skips count as equal, and nothing is written.
                if (content == originalConfiguration.SerializeToJson())
                    return true; // No need to write current configuration to disk
            }

            var fullFileName = Path.Combine(Path.GetFullPath(path), fileName);
            // The directory of the combined name is the full form of path itself, unless fileName
            // contains subfolders, in which case that deeper folder is used.
            IOUtils.CreateDirectory(Path.GetDirectoryName(fullFileName), true);
            File.WriteAllText(fullFileName, content);
        }
        catch (Exception)
        {
            // Serialization and IO errors alike end here, and the exception message is dropped.
            succeeded = false;
        }

        return succeeded;
    }
}
