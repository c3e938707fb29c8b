using System.Linq;

namespace Core.Shared.Interfaces.MediaService.Models
{
    /// <summary>
    /// Where a favourite looks for its files, read from JSON: directories relative to a root
    /// (a '?' in one asks for a looser match), and name patterns that a file name must end with.
    /// </summary>
    public class FileSearchDetailsModel
    {
        public string[] Paths { get; set; } = [];
        public string[] SearchPatterns { get; set; } = [];

        public string[] GetPaths() => WithoutBlanks(Paths);

        public string[] GetSearchPatterns() => WithoutBlanks(SearchPatterns);

        private static string[] WithoutBlanks(string[] values) =>
            (values ?? []).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
    }
}
