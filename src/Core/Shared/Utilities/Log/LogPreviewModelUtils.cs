/*
 * Builds a one-line description of a preview: item count with first and last logging times, then
 * counts of warnings, errors and fatals, each only when above zero, ending with a period. An empty
 * preview gives the no-content string instead. For example 120 items with 3 errors and no warnings
 * or fatals gives "120 items, first - last, 3 errors.", using the translated words.
 */
using System.Text;
using Core.Shared.Interfaces.Log;
using Core.Shared.Translations;

namespace Core.Shared.Utilities.Log
{
    public static class LogPreviewModelUtils
    {
        public static string GetDescription(LogPreviewModel logPreviewModel)
        {
            if (logPreviewModel.NrOfLogModels == 0)
            {
                return Strings.string_NoContent;
            }

            var builder = new StringBuilder();

            // string.Format uses the current culture, so the two times appear in its date format.
            builder.Append(string.Format("{0} {1}, {2} - {3}", logPreviewModel.NrOfLogModels, Strings.string_Items, logPreviewModel.FirstLogging, logPreviewModel.LastLogging));

            if (logPreviewModel.NrOfWarnings > 0)
            {
                builder.Append(string.Format(", {0} {1}", logPreviewModel.NrOfWarnings, Strings.string_Warnings));
            }

            if (logPreviewModel.NrOfErrors > 0)
            {
                builder.Append(string.Format(", {0} {1}", logPreviewModel.NrOfErrors, Strings.string_Errors));
            }

            if (logPreviewModel.NrOfFatals > 0)
            {
                builder.Append(string.Format(", {0} {1}", logPreviewModel.NrOfFatals, Strings.string_Fatals));
            }

            builder.Append(".");
            return builder.ToString();
        }
    }
}
