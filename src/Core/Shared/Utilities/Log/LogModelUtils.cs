/*
 * Converts delimited log lines into ILogModel entries, builds CSV headers, and matches entries
 * against filter text. Parse and ParseForPreview read columns through GetString and ParseInteger,
 * where an index of -1 means the column is absent. They turn the date and time text into
 * timestamps through ParseDateTime, and return Empty<LogModel>.Instance on any failure. Evaluate
 * is handed to the expression compiler by CreateExpression, and it uses SplitMatchString to decide
 * whether a filter names a property. The remaining public helpers each strip one marker off a raw
 * message and return what they found along with the remaining text.
 */
namespace Core.Shared.Utilities.Log
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    using Core.Shared.Interfaces.Log;
    using Utilities.Lambdas;

    public class LogModelUtils
    {
        /// <summary>
        /// Columns always come out in this fixed order, whatever order the names are passed in, and
        /// unknown names are ignored. TimeStamp expands to two columns. Example:
        /// GetHeader("Message", "TimeStamp") gives "Date,Time,Message", and no arguments give "".
        /// </summary>
        public static string GetHeader(params string[] properties)
        {
            var headerProperties = new List<string>();

            if (properties.Contains(nameof(ILogModel.TimeStamp)))
            {
                headerProperties.Add("Date,Time");
            }

            if (properties.Contains(nameof(ILogModel.FileName)))
            {
                headerProperties.Add(nameof(ILogModel.FileName));
            }

            if (properties.Contains(nameof(ILogModel.Originator)))
            {
                headerProperties.Add(nameof(ILogModel.Originator));
            }

            if (properties.Contains(nameof(ILogModel.Category)))
            {
                headerProperties.Add(nameof(ILogModel.Category));
            }

            if (properties.Contains(nameof(ILogModel.ClassName)))
            {
                headerProperties.Add(nameof(ILogModel.ClassName));
            }

            if (properties.Contains(nameof(ILogModel.Audience)))
            {
                headerProperties.Add(nameof(ILogModel.Audience));
            }

            if (properties.Contains(nameof(ILogModel.Severity)))
            {
                headerProperties.Add(nameof(ILogModel.Severity));
            }

            if (properties.Contains(nameof(ILogModel.ProcessId)))
            {
                headerProperties.Add(nameof(ILogModel.ProcessId));
            }

            if (properties.Contains(nameof(ILogModel.ThreadId)))
            {
                headerProperties.Add(nameof(ILogModel.ThreadId));
            }

            if (properties.Contains(nameof(ILogModel.Message)))
            {
                headerProperties.Add(nameof(ILogModel.Message));
            }

            return string.Join(",", headerProperties);
        }

        public static Expression<ILogModel> CreateExpression(string rawExpression)
        {
            // Evaluate is supplied as the match callback. The Create call below also receives the
            // assemblies holding LogModel and this class.
            var sourceExpression = Expression<ILogModel>.ConvertToSourceExpression(rawExpression, Evaluate);

            return Expression<ILogModel>.Create(
                rawExpression,
                sourceExpression,
                typeof(LogModel).Assembly,
                typeof(LogModelUtils).Assembly);
        }

        /// <summary>
        /// Example: "[Sev]err" tests Severity.ToString() for "err", ignoring case. Text without a
        /// bracketed prefix, such as "err", searches the whole entry string. The property prefix
        /// may be shortened, and the checks run in this order, so "C" selects ClassName before
        /// Category can match, while "Ca" selects Category. The prefix comparison itself is
        /// case-sensitive.
        /// </summary>
        public static bool Evaluate(ILogModel logModel, string logModelAsString, string matchString)
        {
            var splitMatchResult = SplitMatchString(matchString);
            var (propertyMatchString, stringToMatch) = splitMatchResult;

            // This branch also covers "[]abc", whose empty prefix leaves "abc" as a plain search.
            if (propertyMatchString.IsNullOrEmpty())
            {
                return logModelAsString.ContainsIgnoreCase(stringToMatch);
            }

            if ($"{nameof(ILogModel.Audience)}".StartsWith(propertyMatchString))
            {
                return logModel.Audience.ToString().ContainsIgnoreCase(stringToMatch);
            }

            if ($"{nameof(ILogModel.ClassName)}".StartsWith(propertyMatchString))
            {
                return logModel.ClassName.ContainsIgnoreCase(stringToMatch);
            }

            if ($"{nameof(ILogModel.Category)}".StartsWith(propertyMatchString))
            {
                return logModel.Category.ContainsIgnoreCase(stringToMatch);
            }

            if ($"{nameof(ILogModel.Severity)}".StartsWith(propertyMatchString))
            {
                return logModel.Severity.ToString().ContainsIgnoreCase(stringToMatch);
            }

            if ($"{nameof(ILogModel.Message)}".StartsWith(propertyMatchString))
            {
                return logModel.Message.ContainsIgnoreCase(stringToMatch);
            }

            if ($"{nameof(ILogModel.Originator)}".StartsWith(propertyMatchString))
            {
                return logModel.Originator.ContainsIgnoreCase(stringToMatch);
            }

            if ($"{nameof(ILogModel.ProcessId)}".StartsWith(propertyMatchString))
            {
                // ProcessId and ThreadId need an exact numeric match, not a substring match.
                return logModel.ProcessId == stringToMatch.ToInt();
            }

            if ($"{nameof(ILogModel.ThreadId)}".StartsWith(propertyMatchString))
            {
                return logModel.ThreadId == stringToMatch.ToInt();
            }

            // FileName is the last candidate. A prefix that names no property, such as "[Xyz]a",
            // yields false.
            return $"{nameof(ILogModel.FileName)}".StartsWith(propertyMatchString) 
                   && logModel.FileName.ContainsIgnoreCase(stringToMatch);
        }

        /// <summary>
        /// Reads only the date, time and severity columns, so previews cost less than full parsing.
        /// Any exception, such as a column index past the end or an unknown severity name, yields
        /// the empty instance.
        /// </summary>
        public static ILogModel ParseForPreview(
            IList<string> lineSplit,
            CoreLogFileDetails logDetails,
            Func<(int fileNameIndex, DateTime dateTime), ILogModel> createLogModelFunc)
        {
            ILogModel result;

            try
            {
                var dateString = GetString(lineSplit, logDetails.FileFormat.Date);
                var timeString = GetString(lineSplit, logDetails.FileFormat.Time);
                var severityString = GetString(lineSplit, logDetails.FileFormat.Severity, nameof(Severity.Info));

                var (localDateTime, utcDateTime) = ParseDateTime(dateString, timeString);

                // IgnoreTimeZone picks which of the two parsed values becomes the entry's
                // timestamp. When the time text carries no zone suffix, both values are equal and
                // the flag has no effect.
                result = createLogModelFunc((logDetails.FileNameIndex, logDetails.IgnoreTimeZone ? utcDateTime : localDateTime));
                // Enum.Parse is case-sensitive here and throws on an unknown name, and the catch
                // below handles that throw.
                result.Severity = (Severity)Enum.Parse(typeof(Severity), severityString);
            }
            catch
            {
                result = Empty<LogModel>.Instance;
            }

            return result;
        }

        public static ILogModel Parse(
            IList<string> lineSplit,
            CoreLogFileDetails logDetails,
            Func<(int fileNameIndex, DateTime dateTime), ILogModel> createLogModelFunc)
        {
            try
            {
                var dateString = GetString(lineSplit, logDetails.FileFormat.Date);
                var timeString = GetString(lineSplit, logDetails.FileFormat.Time);
                var originatorString = GetString(lineSplit, logDetails.FileFormat.Originator);
                var classNameString = GetString(lineSplit, logDetails.FileFormat.ClassName);
                var severityString = GetString(lineSplit, logDetails.FileFormat.Severity, nameof(Severity.Info));
                var processId = ParseInteger(lineSplit, logDetails.FileFormat.ProcessId);
                var threadId = ParseInteger(lineSplit, logDetails.FileFormat.ThreadId);
                // Every column from the Message index onward is rejoined with commas. Example:
                // with Message at 3, ["d","t","Info","hello","world"] gives "hello,world". An
                // index past the last column gives an empty message.
                var messageString = string.Join(",", lineSplit.Skip(logDetails.FileFormat.Message));

                if (string.IsNullOrEmpty(messageString))
                {
                    return Empty<LogModel>.Instance;
                }

                // Unlike GetString, this check treats any negative index as absent, and it
                // defaults to Developer.
                var audienceString = logDetails.FileFormat.Audience < 0
                                         ? nameof(Audience.Developer)
                                         : GetString(lineSplit, logDetails.FileFormat.Audience);

                var (localDateTime, utcDateTime) = ParseDateTime(dateString, timeString);

                var result
                    = createLogModelFunc((logDetails.FileNameIndex, logDetails.IgnoreTimeZone ? utcDateTime : localDateTime));

                result.Audience = (Audience)Enum.Parse(typeof(Audience), audienceString);
                result.Severity = (Severity)Enum.Parse(typeof(Severity), severityString);
                result.ProcessId = processId;
                result.ThreadId = threadId;
                result.Originator = originatorString;
                result.ClassName = classNameString;
                // No category column is read, so every parsed entry gets the same placeholder.
                result.Category = Constants.Unknown;
                result.AppendMessage(messageString);

                return result;
            }
            catch
            {
                // Any failure, including a non-numeric id from ParseInteger or a missing column,
                // drops the whole line to the empty instance instead of throwing.
                return Empty<LogModel>.Instance;
            }
        }

        private static (DateTime localTime, DateTime utcTime) ParseDateTime(string date, string time)
        {
            DateTime localTime;
            DateTime utcTime;

            // The zone-aware format is tried first. On success, the second value is parsed from
            // the time text cut to the length of the zone-free time format. Otherwise, both values
            // come from one zone-free parse, and ParseExact throws if that also fails.
            if (DateTime.TryParseExact(date + "," + time, LogModelConstants.LogTimeStampFormatWithTimeZone, CultureInfo.InvariantCulture, DateTimeStyles.None, out utcTime))
            {
                localTime = DateTime.ParseExact(
                    date
                    + ","
                    + time.Left(LogModelConstants.LogTimeFormatWithoutTimeZone.Length),
                    LogModelConstants.LogTimeStampFormatWithoutTimeZone,
                    CultureInfo.InvariantCulture);
            }
            else
            {
                utcTime = DateTime.ParseExact(
                    date + "," + time,
                    LogModelConstants.LogTimeStampFormatWithoutTimeZone,
                    CultureInfo.InvariantCulture);
                localTime = utcTime;
            }

            return (utcTime, localTime);
        }

        /// <summary>
        /// Example: "[Foo] bar" gives ("bar", "Foo"), and "[Foo]" gives ("", "Foo"). The two
        /// characters after ']' are skipped, on the assumption that one space follows. With no
        /// leading '[' or no ']', the class name is Unknown and the message is kept whole. A null
        /// message becomes an empty string.
        /// </summary>
        public static (string message, string className) GetMessageAndClassName(string logMessage)
        {
            var className = Constants.Unknown;
            var messageWithoutClassName = logMessage ?? string.Empty;

            if (messageWithoutClassName.Length != 0 && messageWithoutClassName[0] == '[')
            {
                var indexOfCloseBracket = messageWithoutClassName.IndexOf(']');

                // Index 0 holds '[', so this test simply means a ']' was found. "[]x" gives an
                // empty class name.
                if (indexOfCloseBracket > 0)
                {
                    className = messageWithoutClassName.Substring(1, indexOfCloseBracket - 1);
                    messageWithoutClassName = messageWithoutClassName.Substring(Math.Min(indexOfCloseBracket + 2, messageWithoutClassName.Length));
                }
            }

            return (messageWithoutClassName, className);
        }

        /// <summary>
        /// Example: "(T:12) saved" gives (12, "saved"). Without the "(T:" prefix or a ')', the
        /// thread id is 0 and the message is returned as given. offset is the length of the text
        /// between "(T:" and ')'. int.Parse throws for non-digits there, and this method does not
        /// catch that.
        /// </summary>
        public static (int threadId, string message) GetThreadId(string logMessage)
        {
            if (!logMessage.HasPrefix("(T:"))
            {
                return (0, logMessage);
            }

            int indexOfCloseBracket = logMessage.IndexOf(')');

            if (indexOfCloseBracket == -1)
            {
                return (0, logMessage);
            }

            var offset = indexOfCloseBracket - 3;

            return (int.Parse(logMessage.Substring(3, offset)), logMessage.Substring(indexOfCloseBracket + 1).TrimStart());
        }

        /// <summary>
        /// Example: "&gt;&gt; disk full" gives (Error, "disk full"), "&lt;&lt;" maps to Fatal, and
        /// any other text keeps defaultSeverity and is left untouched.
        /// </summary>
        public static (Severity severity, string message) GetSeverity(string logMessage, Severity defaultSeverity)
        {
            if (logMessage.HasPrefix(">>"))
            {
                return (Severity.Error, logMessage.Substring(2).TrimStart());
            }

            if (logMessage.HasPrefix("<<"))
            {
                return (Severity.Fatal, logMessage.Substring(2).TrimStart());
            }

            return (defaultSeverity, logMessage);
        }

        /// <summary>
        /// A missing column counts as 0. Non-numeric text makes int.Parse throw, which Parse
        /// catches.
        /// </summary>
        private static int ParseInteger(IList<string> lineSplit, int index)
        {
            if (index == -1)
            {
                return 0;
            }

            return int.Parse(lineSplit[index]);
        }

        /// <summary>
        /// Only -1 selects the default. An index past the end of lineSplit throws, and the callers'
        /// catch blocks turn that into the empty instance.
        /// </summary>
        private static string GetString(IList<string> lineSplit, int index, string defaultValue = "")
        {
            if (index != -1)
            {
                return lineSplit[index];
            }

            return defaultValue;
        }

        /// <summary>
        /// "[a]b" is the shortest string that can carry a property, hence the length check.
        /// Example: "[Sev]err" gives ("Sev", "err"). Text after ']' is not trimmed, so "[Sev] err"
        /// searches for " err".
        /// </summary>
        private static (string propertyMatchString, string stringToMatch) SplitMatchString(string matchString)
        {
            if (matchString.Length < 4)
            {
                return (string.Empty, matchString);
            }

            if (matchString[0] != '[')
            {
                return (string.Empty, matchString);
            }

            var indexOfCloseBracket = matchString.IndexOf(']');

            if (indexOfCloseBracket == -1)
            {
                return (string.Empty, matchString);
            }

            var propertyMatchString = matchString.Substring(1, indexOfCloseBracket - 1);

            matchString = matchString.Substring(indexOfCloseBracket + 1);

            return (propertyMatchString, matchString);
        }
    }
}
