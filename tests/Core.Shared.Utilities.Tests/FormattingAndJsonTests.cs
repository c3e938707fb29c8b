/*
 * Tests saving and loading configuration JSON, together with the size, time span, date and enum
 * formatting extensions. Each test instance gets its own folder under the temp path, named by a
 * new GUID. Dispose deletes that GUID folder recursively, and the Configuration subfolder does not
 * exist until a save or a test creates it. The formatting tests switch the thread culture to
 * invariant through the InvariantCulture helper, which fixes the decimal separators and date texts
 * they expect. The using declaration restores the previous culture when the test ends.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using Core.Shared.Interfaces.Configuration;
using Core.Shared.Translations;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Formatters;
using Xunit;

namespace Core.Shared.Utilities.Tests
{
    public enum SampleColor { Red, Green }

    /// <summary>
    /// LoadedFrom has a private setter and is expected not to appear in saved JSON; OnLoaded stores
    /// the full file name that the loader passes.
    /// </summary>
    public class SampleConfiguration : ConfigurationModel
    {
        public string Name { get; set; }
        public SampleColor Color { get; set; }
        public string LoadedFrom { get; private set; }

        public override void OnLoaded(string fullFileName) => LoadedFrom = fullFileName;
    }

    public enum SampleUnit
    {
        /// <summary>
        /// Seconds has a description that is a key in Strings, Unknown has a description that is no
        /// key, and Plain has no description at all, which covers the three lookup outcomes tested
        /// below.
        /// </summary>
        [Description("string_Seconds")] Seconds,
        [Description("no_such_resource")] Unknown,
        Plain
    }

    public class FormattingAndJsonTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps each test's files apart from other tests and earlier runs.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "Core.Shared.Utilities.Tests", Guid.NewGuid().ToString("N"), "Configuration");

        public FormattingAndJsonTests()
        {
            Logging.Ensure();
        }

        public void Dispose()
        {
            // The parent of folder is the GUID directory, so deleting it recursively removes
            // Configuration too. The existence check covers tests that never wrote anything.
            var root = Path.GetDirectoryName(folder);
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        /// <summary>
        /// The file name the serializer is expected to use when a test passes no file name.
        /// </summary>
        private string FileName => Path.Combine(folder, "Configuration.json");

        /// <summary>
        /// Formats with the invariant culture on this thread until disposed.
        /// </summary>
        private sealed class InvariantCulture : IDisposable
        {
            /// <summary>
            /// A field initializer runs before the constructor body, so this captures the culture
            /// before the invariant culture is swapped in.
            /// </summary>
            private readonly CultureInfo original = CultureInfo.CurrentCulture;

            public InvariantCulture() => CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

            public void Dispose() => CultureInfo.CurrentCulture = original;
        }

        [Fact]
        public void ConfigurationJson_RoundTripsIntoANewFolder()
        {
            var configuration = new SampleConfiguration { Name = "main", Color = SampleColor.Green };

            // SaveJson is expected to create the missing folder and to write the enum by its name,
            // "Green", rather than as the number 1.
            Assert.True(configuration.SaveJson(folder));
            var text = File.ReadAllText(FileName);
            var loaded = ConfigurationJsonSerializer.LoadJson<SampleConfiguration>(folder);

            Assert.Contains("\"Green\"", text);
            Assert.DoesNotContain(nameof(SampleConfiguration.LoadedFrom), text);
            Assert.True(loaded.Succeeded, loaded.Message);
            Assert.Equal("main", loaded.Value.Name);
            Assert.Equal(SampleColor.Green, loaded.Value.Color);
            // The value OnLoaded received is the full path of the file that was read.
            Assert.Equal(Path.GetFullPath(FileName), loaded.Value.LoadedFrom);
        }

        [Fact]
        public void LoadJson_OfAMissingFileFailsWithFileNotExist()
        {
            var loaded = ConfigurationJsonSerializer.LoadJson<SampleConfiguration>(folder, "Missing.json");

            Assert.False(loaded.Succeeded);
            Assert.Null(loaded.Value);
            // The failure message is the FileNotExist resource filled with the file name as the
            // test passed it.
            Assert.Equal(string.Format(CultureInfo.InvariantCulture, Strings.string_FileNotExist, "Missing.json"), loaded.Message);
        }

        [Fact]
        public void LoadJson_RefusesUnknownMembersUnlessAllowed()
        {
            Directory.CreateDirectory(folder);
            // SampleConfiguration has no Extra property, so the strict load fails, while the load
            // with allowMissingMembers: true ignores that member.
            File.WriteAllText(FileName, "{ \"Name\": \"x\", \"Extra\": 1 }");

            Assert.False(ConfigurationJsonSerializer.LoadJson<SampleConfiguration>(folder).Succeeded);
            var allowed = ConfigurationJsonSerializer.LoadJson<SampleConfiguration>(folder, allowMissingMembers: true);
            Assert.True(allowed.Succeeded, allowed.Message);
            Assert.Equal("x", allowed.Value.Name);
        }

        [Fact]
        public void SaveJson_RewritesTheFileOnlyWhenTheConfigurationChanged()
        {
            var original = new SampleConfiguration { Name = "same" };
            Assert.True(original.SaveJson(folder));
            // The write time is pushed far back so that a save that leaves the file unchanged
            // shows up as an unchanged time stamp.
            var past = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(FileName, past);

            // Passing the previous configuration lets SaveJson compare the two. Equal content
            // returns true without touching the file, while changed content is written.
            Assert.True(new SampleConfiguration { Name = "same" }.SaveJson(folder, original));
            Assert.Equal(past, File.GetLastWriteTimeUtc(FileName));

            Assert.True(new SampleConfiguration { Name = "changed" }.SaveJson(folder, original));
            Assert.Contains("changed", File.ReadAllText(FileName));
        }

        [Fact]
        public void SizeFormatter_UsesBytesAndOneDecimalFor1024BasedUnits()
        {
            using var culture = new InvariantCulture();
            // Values below 1024 are shown in bytes with no decimals. From 1024 up, the value is
            // divided by 1024 per unit and shown with one decimal, so 1536 / 1024 gives 1.5 KB and
            // 1048576 / 1024 / 1024 gives 1.0 MB. Negative int and long sizes throw.
            Assert.Equal($"0 {Strings.string_Bytes}", 0.Format());
            Assert.Equal($"1023 {Strings.string_Bytes}", 1023.Format());
            Assert.Equal("1.5 KB", 1536.Format());
            Assert.Equal("1.0 MB", (1024L * 1024).Format());
            Assert.Throws<ArgumentOutOfRangeException>(() => (-1).Format());
            Assert.Throws<ArgumentOutOfRangeException>(() => (-1L).Format());
        }

        [Fact]
        public void TimeSpanFormatter_PicksTheLargestUnitReached()
        {
            using var culture = new InvariantCulture();
            // 5000 ticks is 0.5 ms and is shown with four decimals. 90 s reaches a minute, so it
            // is shown as 90 / 60 = 1.50 minutes, with two decimals for seconds and larger units.
            Assert.Equal($"0 {Strings.string_MilliSecondsAbbrevation}", TimeSpan.Zero.Format());
            Assert.Equal($"0.5000 {Strings.string_MilliSecondsAbbrevation}", TimeSpan.FromTicks(5000).Format());
            Assert.Equal($"30.00 {Strings.string_Seconds}", TimeSpan.FromSeconds(30).Format());
            Assert.Equal($"1.50 {Strings.string_Minutes}", TimeSpan.FromSeconds(90).Format());
            Assert.Equal($"2.00 {Strings.string_Hours}", TimeSpan.FromHours(2).Format());
            Assert.Equal($"1.00 {Strings.string_Days}", TimeSpan.FromDays(1).Format());
        }

        [Fact]
        public void DateTimeFormatter_AppendsA24HourTimeToTheShortDate()
        {
            using var culture = new InvariantCulture();
            // The extra 1234567 ticks add 0.1234567 s. The default format drops them, ShowSeconds
            // adds :09, and ShowMilliseconds shows seconds with all seven fractional digits. A
            // label is written before a colon.
            var dateTime = new DateTime(2024, 3, 5, 14, 5, 9).AddTicks(1234567);
            var date = dateTime.ToShortDateString();

            Assert.Equal($"{date} 14:05", dateTime.Format());
            Assert.Equal($"Modified: {date} 14:05:09", dateTime.Format("Modified", DateTimeFormatOptions.ShowSeconds));
            Assert.Equal($"{date} 14:05:09.1234567", dateTime.Format(options: DateTimeFormatOptions.ShowMilliseconds));
        }

        [Fact]
        public void EnumExtensions_DescriptionIsTheKeyOfTheLocalizedString()
        {
            // GetDescription returns the Description attribute text, or the member name when there
            // is none. ToLocalizedString looks that text up as a resource key and returns the text
            // itself when no resource matches.
            Assert.Equal("string_Seconds", SampleUnit.Seconds.GetDescription());
            Assert.Equal("Plain", SampleUnit.Plain.GetDescription());

            Assert.Equal(Strings.string_Seconds, SampleUnit.Seconds.ToLocalizedString());
            Assert.NotEqual("string_Seconds", SampleUnit.Seconds.ToLocalizedString());
            Assert.Equal("no_such_resource", SampleUnit.Unknown.ToLocalizedString());
            Assert.Equal("Plain", SampleUnit.Plain.ToLocalizedString());
        }

        [Fact]
        public void EnumExtensions_AValueOfNoMemberFallsBackToItsText()
        {
            // 7 is no member of SampleUnit, so its number is returned as text.
            Assert.Equal("7", ((SampleUnit)7).GetDescription());
        }
    }
}
