/*
 * Tests the media service against real folders and zip archives: FileRepository on disk,
 * ZipFileRepository browsing archives as read-only devices, the recent-files and favorites
 * repositories, favorite matching with exclusions and wildcards, previews from temporary copies,
 * temporary files, and the IOUtils helpers. Each test gets its own temporary folder and
 * DisposeStack; dispatchers, repositories and temporary files are pushed onto that stack and
 * disposed before the folder is deleted. Every repository call is bounded by Within, and device
 * scans, which arrive later, are polled with Eventually.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.Generics;
using Core.Shared.Interfaces.MediaService;
using Core.Shared.Interfaces.MediaService.Models;
using Core.Shared.Translations;
using Core.Shared.Utilities.Browse;
using Core.Shared.Utilities.Dispatchers;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.FileAndDisk;
using Core.Shared.Utilities.MediaService;
using Xunit;

namespace Core.Shared.Utilities.Tests
{
    /// <summary>
    /// Waits of the media tests: every repository call is bounded, and device scans are polled.
    /// </summary>
    internal static class MediaWaits
    {
        public static async Task<T> Within<T>(this Task<T> task)
        {
            // Fails if the task does not finish within the bound; the second await then only
            // yields the finished task's result or rethrows its exception.
            await Bounded.Await(task);
            return await task;
        }

        /// <summary>
        /// Asks again every 100 ms until the answer is done; fails after the timeout (a few seconds).
        /// </summary>
        public static async Task<T> Eventually<T>(Func<Task<T>> ask, Func<T, bool> done, TimeSpan? timeout = null)
        {
            // The timeout is checked only after an answer that is not done, so there is always at
            // least one try; each ask is also bounded on its own by Within.
            for (var stopwatch = Stopwatch.StartNew(); ; await Task.Delay(100))
            {
                var answer = await ask().Within();
                if (done(answer)) return answer;
                Assert.True(stopwatch.Elapsed < (timeout ?? Bounded.Timeout), "The answer did not come in time");
            }
        }
    }

    /// <summary>
    /// A file repository whose only drive is a card reader; the test inserts the card.
    /// </summary>
    internal sealed class CardReaderRepository(IDisposeStack disposeStack, IDispatcher dispatcherForNotifications) : FileRepository(disposeStack, dispatcherForNotifications)
    {
        /// <summary>
        /// Volatile because the test thread sets it while the repository's scans read it.
        /// </summary>
        public volatile bool Inserted;

        protected override ICollection<DeviceModel> GetDevices()
        {
            // Each scan reports one CF card-reader device; MediaPresent follows Inserted as of
            // that scan.
            var device = new DeviceModel { RootPath = "/media/card", Type = DeviceType.CF, MediaPresent = Inserted };
            ((IObserver<DeviceModel>)this).OnNext(device);
            return [device];
        }
    }

    /// <summary>
    /// A caller's preview provider: the preview is the file's text; it keeps the name it was asked for.
    /// </summary>
    internal sealed class TextPreviewProvider : IPreviewProvider
    {
        /// <summary>
        /// Records the last name asked for, so a test can see where the previewed copy lived.
        /// </summary>
        public string FileName { get; private set; }

        public bool SupportsPreview => true;

        public Task<Result<PreviewModel>> GetPreviewForAsync(string fileName, Func<bool> cancel)
        {
            FileName = fileName;
            // Reads the file during the call, so the file must exist until the call returns.
            return Task.FromResult(Result.OK(new PreviewModel { Description = File.ReadAllText(fileName) }));
        }

        public void CancelPreview(string fileName)
        {
        }
    }

    public class MediaTests : IDisposable
    {
        private static readonly char Separator = Path.DirectorySeparatorChar;

        private readonly DisposeStack disposeStack;
        private readonly string folder;

        public MediaTests()
        {
            Logging.Ensure();
            disposeStack = new DisposeStack();
            folder = Path.Combine(Path.GetTempPath(), "Core.Shared.Utilities.MediaTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // Disposed before the folder is deleted, so the repositories and temporary files
            // release what they hold inside it.
            disposeStack.Dispose();
            Directory.Delete(folder, true);
        }

        private Dispatcher NewDispatcher(string name) => new(disposeStack, name, name);

        private IFileRepository NewFileRepository() => new FileRepository(disposeStack, NewDispatcher("Notifications"));

        private IFileRepository NewZipRepository(params string[] archives) =>
            new ZipFileRepository(disposeStack, NewDispatcher("Zip"), NewDispatcher("ZipNotifications"), archives);

        /// <summary>
        /// Parent folders are created so that names like logs/app.txt work; the time is set after
        /// writing, because writing would overwrite it.
        /// </summary>
        private string WriteFile(string name, string text, DateTime? modified = null)
        {
            var fileName = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            File.WriteAllText(fileName, text);
            if (modified.HasValue) File.SetLastWriteTime(fileName, modified.Value);
            return fileName;
        }

        /// <summary>
        /// Writes an archive with the library's ZipFile, one entry after another.
        /// </summary>
        private string WriteZip(string name, params (string Entry, string Text)[] entries)
        {
            var fileName = Path.Combine(folder, name);
            // The entry writer is disposed before the next entry is added, and the stack is
            // disposed before the path is returned, so the archive is complete on disk when a test
            // reads it.
            using (var zipStack = new DisposeStack())
            {
                var zipFile = ZipFile.CreateNew(zipStack, fileName);
                foreach (var (entry, text) in entries)
                {
                    using var writer = zipFile.AddFile(entry);
                    writer.Write(text);
                }
            }

            return fileName;
        }

        private static void Run(string fileName, string arguments, string workingDirectory)
        {
            // UseShellExecute is false, so the program runs directly in the given working
            // directory; it must exit with code 0 within 5 seconds.
            using var process = System.Diagnostics.Process.Start(new ProcessStartInfo(fileName, arguments) { WorkingDirectory = workingDirectory, UseShellExecute = false });
            Assert.True(process.WaitForExit(5000), fileName + " did not end in time");
            Assert.Equal(0, process.ExitCode);
        }

        /// <summary>
        /// ExcludingFavorites takes the ids of other favorites as a comma-separated list, as the
        /// tests below use it.
        /// </summary>
        private static FavoriteFilesModel Favorite(string id, string title, string excluding, string path, string pattern) => new()
        {
            Id = id,
            Title = title,
            ExcludingFavorites = excluding,
            SearchDetails = [new FileSearchDetailsModel { Paths = [path], SearchPatterns = [pattern] }]
        };

        [Fact]
        public async Task FileRepository_ListsFilesAndDirectoriesWithTheirDetailsFromDisk()
        {
            var modified = new DateTime(2020, 1, 2, 3, 4, 5);
            var file = WriteFile("a.txt", "12345", modified);
            var directory = Path.Combine(folder, "sub");
            Directory.CreateDirectory(directory);
            var repository = NewFileRepository();

            var files = await repository.GetFilesAsync(folder).Within();
            var directories = await repository.GetDirectoriesAsync(folder).Within();
            var both = await repository.GetFilesAndDirectoriesAsync(folder).Within();
            // A folder that is missing yields a failed result whose message names the path.
            var missing = await repository.GetFilesAndDirectoriesAsync(Path.Combine(folder, "missing")).Within();

            // Size is the 5 bytes written, and Modified is the last-write time set by WriteFile.
            Assert.Equal((file, 5UL, modified), files.Value.Select(x => (x.Name, x.Size, x.Modified)).Single());
            var listed = Assert.IsType<DirectoryDetailsModel>(Assert.Single(directories.Value));
            Assert.Equal((directory, "sub"), (listed.Name, listed.ShortName));
            Assert.Equal(new[] { file }, both.Value.files.Select(x => x.Name));
            Assert.Equal(new[] { directory }, both.Value.directories.Select(x => x.Name));
            Assert.False(missing.Succeeded);
            Assert.Contains("missing", missing.Message);
        }

        [Fact]
        public async Task FileRepository_CopiesDeletesCreatesAndAnswersPathQuestions()
        {
            var source = WriteFile("a.txt", "12345");
            var created = Path.Combine(folder, "made", "deeper");
            var target = Path.Combine(created, "b.txt");
            var repository = NewFileRepository();

            // Both levels, made and deeper, are created in one call.
            Assert.True((await repository.CreateDirectoryAsync(created).Within()).Succeeded);
            var copy = await repository.CopyFileAsync(source, target).Within();
            Assert.Equal((target, 5UL), (copy.Value.Name, copy.Value.Size));
            Assert.Equal("12345", File.ReadAllText(target));
            Assert.True(await repository.FileExistsAsync(target).Within());
            Assert.True(await repository.DirectoryExistsAsync(created).Within());

            Assert.True((await repository.DeleteFileAsync(target).Within()).Succeeded);
            Assert.False(await repository.FileExistsAsync(target).Within());
            // Deleting a file that is already gone still succeeds.
            Assert.True((await repository.DeleteFileAsync(target).Within()).Succeeded);
            // Put back so the directory is no longer empty; DeleteDirectoryAsync then has to
            // remove its content too.
            File.WriteAllText(target, "kept until the directory goes");
            Assert.True((await repository.DeleteDirectoryAsync(Path.Combine(folder, "made")).Within()).Succeeded);
            Assert.False(await repository.DirectoryExistsAsync(created).Within());

            // The ".." step is resolved, which brings the path back to the source file.
            Assert.Equal(source, await repository.GetFullPathAsync(Path.Combine(folder, "made", "..", "a.txt")).Within());
            Assert.Equal(Path.GetPathRoot(folder), await repository.GetPathRootAsync(source).Within());
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), await repository.GetSpecialFolderAsync(Environment.SpecialFolder.UserProfile).Within());
            Assert.False((await repository.CopyFileAsync(Path.Combine(folder, "none.txt"), target).Within()).Succeeded);
        }

        [Fact]
        public async Task Devices_AreTheMachinesDrivesEachWithItsOwnLabel()
        {
            var kinds = new[] { DriveType.Fixed, DriveType.Removable, DriveType.Network, DriveType.CDRom };
            // Only drives of these four kinds are expected among the devices.
            var drives = DriveInfo.GetDrives().Where(x => kinds.Contains(x.DriveType)).Select(x => x.RootDirectory.FullName).OrderBy(x => x).ToArray();

            var repository = NewFileRepository();

            // Asked directly, while the repository's list is polled, because its scan finishes
            // some time after construction.
            var found = DeviceUtils.GetDevices(null);
            var listed = await MediaWaits.Eventually(() => repository.GetDevicesAsync(), x => x.Length == drives.Length);

            Assert.Equal(drives, found.Select(x => x.RootPath).OrderBy(x => x));
            Assert.Equal(drives, listed.Select(x => x.RootPath).OrderBy(x => x));
            // Every kind found formats to a known label, never the Unknown one.
            Assert.All(found, x => Assert.NotEqual(Strings.string_Unknown, x.Type.Format()));
        }

        [Fact]
        public async Task FileRepository_KeepsScanningACardReaderUntilItsCardIsIn()
        {
            var repository = new CardReaderRepository(disposeStack, NewDispatcher("Notifications"));
            IFileRepository fileRepository = repository;

            // The first scan finds the reader with no card.
            await MediaWaits.Eventually(() => fileRepository.GetDevicesAsync(), x => x.Length == 1);
            repository.Inserted = true;

            // The next scan comes with the repository's timer, three seconds after the first.
            await MediaWaits.Eventually(() => fileRepository.GetDevicesAsync(), x => x.Single().MediaPresent, TimeSpan.FromSeconds(10));
        }

        [Fact]
        public void DeviceViewModel_BuildsHeaderAndToolTipFromTheModel()
        {
            // Only the label and the header kind vary between the devices built here.
            DeviceViewModel Device(string label, DeviceHeaderDetails details, bool showToolTip) => new(disposeStack, DummyDispatcher.Instance,
                new DeviceModel { Label = label, RootPath = "/media/card", SizeInBytes = 2048, FreeSpaceInBytes = 1024 }, details, showToolTip, _ => { });

            var both = Device("Card", DeviceHeaderDetails.LabelAndRootPath, true);
            var label = Device("Card", DeviceHeaderDetails.Label, false);

            // LabelAndRootPath puts the root path in parentheses after the label.
            Assert.Equal("Card (/media/card)", both.Header);
            Assert.Equal($"Card (/media/card) Size: {SizeFormatter.Format(2048UL)} Free: {SizeFormatter.Format(1024UL)}", both.ToolTip);
            Assert.Equal(("Card", ""), (label.Header, label.ToolTip));
            Assert.Equal("/media/card", Device("Card", DeviceHeaderDetails.RootPath, false).Header);
            // An empty label falls back to Constants.NoName.
            Assert.Equal(Constants.NoName, Device("", DeviceHeaderDetails.Label, false).Header);
        }

        [Fact]
        public async Task ZipFileRepository_BrowsesEachArchiveAsAReadOnlyDevice()
        {
            var logs = WriteZip("logs.zip", ("app.txt", "app"), ("sub/one.txt", "one"), ("sub/deep/two.txt", "two"), ("other/three.txt", "three"));
            var more = WriteZip("more.ZIP", ("x.txt", "x"));
            // logs is given twice and more has an upper-case extension; the device list below
            // holds each archive once, and ZipBrowser.Supports accepts both spellings.
            var repository = NewZipRepository(logs, more, logs);

            var devices = await repository.GetDevicesAsync().Within();
            // An archive's device root is its file name alone, not its full path.
            var root = await repository.GetFilesAndDirectoriesAsync("logs.zip").Within();
            var sub = root.Value.directories.Single(x => x.ShortName == "sub");
            var inSub = await repository.GetFilesAndDirectoriesAsync(sub.Name).Within();
            var one = inSub.Value.files.Single();
            var target = Path.Combine(folder, "one.txt");
            var copy = await repository.CopyFileAsync(one.Name, target).Within();

            Assert.Equal(new[] { "logs.zip", "more.ZIP" }, devices.Select(x => x.RootPath).OrderBy(x => x));
            Assert.All(devices, x => Assert.True(x.Type == DeviceType.Archive && x.IsReadOnly));
            Assert.All(new[] { logs, more }, x => Assert.True(ZipBrowser.Supports(x)));
            Assert.Equal(new[] { "app.txt" }, root.Value.files.Select(x => x.ShortName));
            Assert.Equal(new[] { "other", "sub" }, root.Value.directories.Select(x => x.ShortName).OrderBy(x => x));
            // sub holds one file of 3 bytes and one directory, deep; the deeper file is not listed
            // at this level.
            Assert.Equal(("one.txt", 3UL, "deep"), (one.ShortName, one.Size, inSub.Value.directories.Single().ShortName));
            Assert.True(await repository.FileExistsAsync(one.Name).Within());
            Assert.True(await repository.DirectoryExistsAsync(sub.Name).Within());
            // A missing name under an existing folder is not a file, and a missing folder is not a
            // directory.
            Assert.False(await repository.FileExistsAsync(sub.Name + Separator + "none.txt").Within());
            Assert.False(await repository.DirectoryExistsAsync("logs.zip" + Separator + "none").Within());
            Assert.True(copy.Succeeded, copy.Message);
            // The copy carries the entry's text and its modified time.
            Assert.Equal(("one", one.Modified), (File.ReadAllText(target), File.GetLastWriteTime(target)));
            // The archive is read-only, so deleting, creating and removing fail.
            Assert.False((await repository.DeleteFileAsync(one.Name)).Succeeded);
            Assert.False((await repository.CreateDirectoryAsync(sub.Name + Separator + "new")).Succeeded);
            Assert.False((await repository.DeleteDirectoryAsync(sub.Name)).Succeeded);
        }

        [Fact]
        public async Task ZipFileRepository_MatchesSubfoldersByTheirWholeName()
        {
            // log and logs share a prefix, and the entry logs/2020 starts with "log".
            var repository = NewZipRepository(WriteZip("a.zip", ("log/a.txt", "a"), ("logs/2020/b.txt", "b")));

            var inLog = await repository.GetDirectoriesAsync($"a.zip{Separator}log").Within();

            // log has no subfolders: logs/2020 is not counted as inside it.
            Assert.Empty(inLog.Value);
            // A partial folder name such as 20 is not taken as the folder 2020.
            Assert.False(await repository.DirectoryExistsAsync($"a.zip{Separator}logs{Separator}20").Within());
            Assert.True(await repository.DirectoryExistsAsync($"a.zip{Separator}logs").Within());
        }

        [Fact]
        public async Task ZipFileRepository_TellsArchivesApartByTheirWholeNameAndFolder()
        {
            Directory.CreateDirectory(Path.Combine(folder, "old"));
            var old = WriteZip(Path.Combine("old", "a.zip"), ("logs/c.txt", "c"));
            // Two archives share the name a.zip in different folders, and one name, a.zip.zip,
            // starts with another.
            var repository = NewZipRepository(WriteZip("a.zip", ("a.txt", "a")), WriteZip("a.zip.zip", ("b.txt", "b")), old);
            IFavoritesFromFileRepository favorites = new FavoritesFromFileRepository(NewDispatcher("Favorites"), repository, new[] { Favorite("logs", "Logs", null, "logs", ".txt") });

            var devices = await repository.GetDevicesAsync().Within();
            // Lists only its own archive's entry, not that of a.zip.
            var longer = await repository.GetFilesAsync("a.zip.zip").Within();
            var inOld = await favorites.GetFavoriteFilesAsync(old, "Logs").Within();

            // The second a.zip is listed by its full path, so the two stay apart.
            Assert.Equal(new[] { "a.zip", "a.zip.zip", old }, devices.Select(x => x.RootPath));
            Assert.Equal(new[] { "b.txt" }, longer.Value.Select(x => x.ShortName));
            Assert.Equal(new[] { "c.txt" }, inOld.Select(x => x.ShortName));
        }

        [Fact]
        public async Task ZipFileRepository_ExtractsAnEntryZipArchiveCannotReadThrough7za()
        {
            // ZipUtils runs 7za.exe from the current directory: a link of that name to the system's 7za.
            if (!File.Exists("7za.exe")) Run("/bin/sh", "-c 'ln -sf \"$(command -v 7za)\" 7za.exe'", Directory.GetCurrentDirectory());
            // 500 identical lines, so the text compresses well.
            var text = string.Concat(Enumerable.Repeat("a line long enough to be compressed\n", 500));
            WriteFile("big.txt", text);
            // -mm=BZip2 stores the entry with the BZip2 method, so reading it back depends on the
            // 7za route.
            Run("7za", "a -tzip -mm=BZip2 bzip2.zip big.txt", folder);
            var target = Path.Combine(folder, "extracted.txt");

            var copy = await NewZipRepository(Path.Combine(folder, "bzip2.zip")).CopyFileAsync($"bzip2.zip{Separator}big.txt", target).Within();

            Assert.True(copy.Succeeded, copy.Message);
            Assert.Equal(text, File.ReadAllText(target));
        }

        [Fact]
        public async Task RecentFilesAndFavoritesRepositories_ListTheirFilesUnderTheirRootOnly()
        {
            var a = WriteFile("a.txt", "123");
            var b = WriteFile("b.txt", "12345");
            // a appears twice in the list.
            IFileRepository recent = new RecentFilesRepository(new List<string> { a, b, a });
            // The favorite folder is named under FavoritesRootPath, the root of the favorites
            // device.
            var logs = new DirectoryDetailsModel { Name = Constants.FavoritesRootPath + "Logs" };
            IFileRepository favorites = new FavoritesFileRepository(new Dictionary<DirectoryDetailsModel, FileDetailsModel[]> { [logs] = [b.ToFileDetailsModel()] });

            var recentDevice = (await recent.GetDevicesAsync()).Single();
            var recentFiles = await recent.GetFilesAsync(recentDevice.RootPath);
            var favoritesRoot = (await favorites.GetDevicesAsync()).Single().RootPath;

            // Each file is listed once, in its first order.
            Assert.Equal(new[] { a, b }, recentFiles.Value.Select(x => x.Name));
            // 3 + 5 bytes: the sizes of the distinct files a and b.
            Assert.Equal(8UL, recentDevice.SizeInBytes);
            Assert.Equal(new[] { logs.Name }, (await favorites.GetDirectoriesAsync(favoritesRoot)).Value.Select(x => x.Name));
            Assert.Equal(new[] { b }, (await favorites.GetFilesAsync(logs.Name)).Value.Select(x => x.Name));
            // A path outside the repository's own root gives string_InvalidPath.
            Assert.Equal(Strings.string_InvalidPath, (await recent.GetFilesAsync(folder)).Message);
            Assert.Equal(Strings.string_InvalidPath, (await favorites.GetFilesAndDirectoriesAsync(folder)).Message);
        }

        [Fact]
        public void FavoriteFiles_ReadsTheShippedDefaultsAndTheUsersFile()
        {
            const string name = "FavoriteFiles.json";
            // The folder has no user file yet, so only the shipped default "Logs" is read.
            var defaults = FavoriteFiles.GetAllFavoriteFiles(name, folder, null, null);
            File.WriteAllText(Path.Combine(folder, name), "{ \"Favorites\": [ { \"Id\": \"mine\", \"Title\": \"Mine\" } ] }");
            var extended = FavoriteFiles.GetAllFavoriteFiles(name, folder, null, null);
            // With ReplaceExistingFavorites set, the user's favorites take the place of the
            // defaults instead of being added to them.
            File.WriteAllText(Path.Combine(folder, name), "{ \"ReplaceExistingFavorites\": true, \"Favorites\": [ { \"Id\": \"mine\", \"Title\": \"Mine\" } ] }");
            var replaced = FavoriteFiles.GetAllFavoriteFiles(name, folder, null, null);
            // A file that is not valid JSON leaves only the defaults.
            File.WriteAllText(Path.Combine(folder, name), "{ not json");
            var broken = FavoriteFiles.GetAllFavoriteFiles(name, folder, null, null);

            Assert.Equal(new[] { "Logs" }, defaults.Select(x => x.Title));
            Assert.Equal(new[] { "Logs", "Mine" }, extended.Select(x => x.Title));
            Assert.Equal(new[] { "Mine" }, replaced.Select(x => x.Title));
            Assert.Equal(new[] { "Logs" }, broken.Select(x => x.Title));
        }

        [Fact]
        public async Task FavoritesFromFileRepository_GivesAFolderPerFavoriteWithItsNewestMatchLessExcludedFiles()
        {
            // Times differ by file: app 2021, old 2020, crash 2022, and data.bin 2023, which does
            // not match .txt.
            var app = WriteFile("logs/app.txt", "", new DateTime(2021, 5, 1));
            var old = WriteFile("logs/old.txt", "", new DateTime(2020, 5, 1));
            WriteFile("logs/crash.txt", "", new DateTime(2022, 5, 1));
            WriteFile("logs/data.bin", "", new DateTime(2023, 5, 1));
            var root = Path.GetPathRoot(folder);
            // The favorite's path is taken relative to the device root, so the root is cut off the
            // front.
            var logs = Path.Combine(folder.Substring(root.Length), "logs");
            IFavoritesFromFileRepository repository = new FavoritesFromFileRepository(NewDispatcher("Favorites"), NewFileRepository(), new[]
            {
                Favorite("all", "All logs", "crash, none", logs, ".txt"),
                Favorite("crash", "Crashes", null, logs, "crash.txt"),
                Favorite("none", "Nothing", null, logs, ".zip")
            });

            // "Nothing" matches no file and gets no folder. A folder's time is its newest match:
            // All logs gets app's 2021, because crash is excluded and data.bin is not .txt, and
            // Crashes gets 2022.
            var directories = await repository.GetFavoritesDirectoriesAsync(root).Within();
            var allLogs = await repository.GetFavoriteFilesAsync(root, "All logs").Within();

            Assert.Equal(new[] { ("All logs", new DateTime(2021, 5, 1)), ("Crashes", new DateTime(2022, 5, 1)) }, directories.Select(x => (x.Name, x.Modified)));
            // All logs lists app and old: crash is taken by the Crashes favorite.
            Assert.Equal(new[] { app, old }, allLogs.Select(x => x.Name).OrderBy(x => x));
        }

        [Fact]
        public async Task FavoritesFromFileRepository_InAnArchiveEachFavoriteKeepsItsOwnExclusions()
        {
            var zip = WriteZip("a.zip", ("logs/app.txt", "a"), ("logs/error.txt", "e"), ("logs/error-old.txt", "o"));
            IFavoritesFromFileRepository repository = new FavoritesFromFileRepository(NewDispatcher("Favorites"), NewZipRepository(zip), new[]
            {
                Favorite("all", "All logs", "errors", "logs", ".txt"),
                Favorite("errors", "Errors", "old", "logs", "error*.txt"),
                Favorite("old", "Old errors", null, "logs", "error-old.txt")
            });

            // The favorite folders are listed first; the result is not checked.
            await repository.GetFavoritesDirectoriesAsync("a.zip").Within();
            var errors = await repository.GetFavoriteFilesAsync("a.zip", "Errors").Within();

            // Errors leaves out only what Old errors matches, error-old.txt. The exclusions of All
            // logs do not change it.
            Assert.Equal(new[] { "error.txt" }, errors.Select(x => x.ShortName));
        }

        [Fact]
        public async Task FavoritesFromFileRepository_InAnArchiveAQuestionMarkStandsForTheRestOfAFolderName()
        {
            // Only the first two folders start with logs; other has the same day folder.
            var zip = WriteZip("a.zip", ("logs-2020/day/a.txt", "a"), ("logs-2021/day/b.txt", "b"), ("other/day/c.txt", "c"));
            var files = NewZipRepository(zip);
            // "logs?" is meant to match logs-2020 and logs-2021 as the folder before day.
            IFavoritesFromFileRepository repository = new FavoritesFromFileRepository(NewDispatcher("Favorites"), files, new[] { Favorite("logs", "Logs", null, $"logs?{Separator}day", ".txt") });

            var directories = await repository.GetFavoritesDirectoriesAsync("a.zip").Within();
            var found = await repository.GetFavoriteFilesAsync("a.zip", "Logs").Within();

            Assert.Equal(new[] { "Logs" }, directories.Select(x => x.Name));
            Assert.Equal(new[] { "a.txt", "b.txt" }, found.Select(x => x.ShortName).OrderBy(x => x));
            // The names returned are paths the zip repository itself recognises as files.
            foreach (var file in found) Assert.True(await files.FileExistsAsync(file.Name).Within());
        }

        [Fact]
        public async Task GetFilesFromSelection_KeepsTheSelectedItemsThatExist()
        {
            var repository = NewZipRepository(WriteZip("a.zip", ("a.txt", "a"), ("b.txt", "b")));
            var listed = (await repository.GetFilesAsync("a.zip").Within()).Value;
            var gone = new FileDetailsModel { Name = $"a.zip{Separator}gone.txt" };

            // The missing entry is dropped, and the rest stay in the order of the selection.
            var files = await repository.GetFilesFromSelectionAsync(new[] { listed[1], gone, listed[0] }).Within();

            Assert.Equal(new[] { listed[1], listed[0] }, files);
        }

        [Fact]
        public async Task ZipFilePreviewProvider_PreviewsATemporaryCopyOfTheEntry()
        {
            var repository = NewZipRepository(WriteZip("a.zip", ("logs/app.txt", "hello")));
            var temp = Path.Combine(folder, "temp");
            Directory.CreateDirectory(temp);
            var inner = new TextPreviewProvider();
            // The inner provider is handed a copy extracted into temp, because it reads an
            // ordinary file.
            IPreviewProvider provider = new ZipFilePreviewProvider(disposeStack, inner, repository, temp);
            var missingName = $"a.zip{Separator}none.txt";

            var preview = await provider.GetPreviewForAsync($"a.zip{Separator}logs{Separator}app.txt", () => false).Within();
            var missing = await provider.GetPreviewForAsync(missingName, () => false).Within();

            Assert.Equal("hello", preview.Value.Description);
            // The copy lived in the temp folder and is gone once the preview has been made.
            Assert.Equal(temp, Path.GetDirectoryName(inner.FileName));
            Assert.False(File.Exists(inner.FileName));
            Assert.False(missing.Succeeded);
            // For a missing entry, the not-exist message is wrapped inside the
            // cannot-create-preview message.
            Assert.Equal(Strings.string_CannotCreatePreview.FormatInvariant(Strings.string_FileNotExist.FormatInvariant(missingName)), missing.Message);
        }

        [Fact]
        public void TemporaryFilesAndDirectories_AreDeletedWithTheirDisposeStackUnlessKept()
        {
            var sized = Path.Combine(folder, "sized.bin");
            var kept = Path.Combine(folder, "kept.bin");
            var directory = Path.Combine(folder, "temp", "deeper");
            string unique;
            using (var stack = new DisposeStack())
            {
                Assert.True(TemporaryFile.CreateFixedSizeTemporaryFile(stack, sized, 1234).Succeeded);
                Assert.True(TemporaryFile.CreateFixedSizeTemporaryFile(stack, kept, 1, skipDeleteDuringDispose: true).Succeeded);
                // Creating a file in a folder that does not exist fails.
                Assert.False(TemporaryFile.CreateFixedSizeTemporaryFile(stack, Path.Combine(folder, "none", "x.bin"), 1).Succeeded);
                // Only a name is generated; the file itself does not exist until the caller writes
                // it.
                unique = TemporaryFile.GenerateUniqueFileName(stack, folder, "report.txt").Value.FileName;
                Assert.False(File.Exists(unique));
                File.WriteAllText(unique, "written by the caller");
                Assert.True(TemporaryDir.Create(stack, directory));
                File.WriteAllText(Path.Combine(directory, "x.txt"), "x");
                // The fixed-size file is exactly the 1234 bytes asked for.
                Assert.Equal(1234, new FileInfo(sized).Length);
            }

            Assert.Matches(@"^report_\d+\.txt$", Path.GetFileName(unique));
            Assert.Equal(folder, Path.GetDirectoryName(unique));
            // After the stack is disposed, only the file with skipDeleteDuringDispose remains; the
            // generated name is deleted even though the caller wrote it, and so is the directory.
            Assert.Equal((false, true, false, false), (File.Exists(sized), File.Exists(kept), File.Exists(unique), Directory.Exists(Path.Combine(folder, "temp", "deeper"))));
        }

        [Fact]
        public async Task IOUtils_OpenFileRetriesWhileTheFileIsLocked()
        {
            var file = WriteFile("locked.txt", "x");
            // Opened with FileShare.None, so no one else can open the file until locker is
            // disposed.
            var locker = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None);

            // The file stays locked for the whole 200 ms, and a missing file is never accessible.
            Assert.False(IOUtils.IsFileAccessible(file, TimeSpan.FromMilliseconds(200)));
            Assert.False(IOUtils.IsFileAccessible(Path.Combine(folder, "none.txt"), TimeSpan.FromMilliseconds(100)));
            // The lock is released about 300 ms later, while OpenFile is already retrying.
            var release = Task.Delay(300).ContinueWith(_ => locker.Dispose());
            using (var stream = IOUtils.OpenFile(file, FileMode.Open, FileAccess.Read, FileShare.Read, Bounded.Timeout))
            {
                Assert.NotNull(stream);
            }

            await Bounded.Await(release);
            // Once released, the file is accessible again.
            Assert.True(IOUtils.IsFileAccessible(file, Bounded.Timeout));
        }

        [Fact]
        public void IOUtils_FileHelpersFailOnlyWhenAskedToThrow()
        {
            var file = WriteFile("a.txt", "12345");
            var copy = Path.Combine(folder, "tree", "sub", "b.txt");
            var underAFile = Path.Combine(file, "x");

            // Creating an existing tree again still returns true.
            Assert.True(IOUtils.CreateDirectory(Path.GetDirectoryName(copy), true));
            Assert.True(IOUtils.CreateDirectory(Path.GetDirectoryName(copy), true));
            // A directory cannot be made under a file: false without the throw flag, an
            // IOException with it.
            Assert.False(IOUtils.CreateDirectory(underAFile, false));
            Assert.ThrowsAny<IOException>(() => IOUtils.CreateDirectory(underAFile, true));
            IOUtils.CopyFile(file, copy, false, true);
            // A missing source with the last argument false returns without throwing.
            IOUtils.CopyFile(Path.Combine(folder, "none.txt"), copy, true, false);
            // The target now exists, and with the last argument true this copy throws.
            Assert.ThrowsAny<IOException>(() => IOUtils.CopyFile(file, copy, false, true));
            // The file's size is 5, and the directory's size is 0.
            var models = new[] { copy, Path.Combine(folder, "tree") }.ToFileDetailsModels().Select(x => (x.Name, x.Size)).ToArray();
            var directory = Path.Combine(folder, "tree").ToDirectoryDetailsModel();
            Assert.True(directory.IsDirectory && directory.Modified > DateTime.MinValue);
            IOUtils.DeleteFile(file, true);
            // Deleting again, file or tree, does not throw even with true.
            IOUtils.DeleteFile(file, true);
            IOUtils.DeleteDirectoryRecursive(Path.Combine(folder, "tree"), true);
            IOUtils.DeleteDirectoryRecursive(Path.Combine(folder, "tree"), true);

            Assert.Equal(new[] { (copy, 5UL), (Path.Combine(folder, "tree"), 0UL) }, models);
            Assert.False(File.Exists(file) || Directory.Exists(Path.Combine(folder, "tree")));
            // Space and "!" are dropped from the name, and digits for the date, time and
            // milliseconds are appended.
            Assert.Matches(@"^mylog_\d{8}_\d{6}\.\d{3}\.txt$", IOUtils.GetFileNameWithTimeStamp("my log!", "txt"));
        }

        [Fact]
        public void FileSystemWatcherDetails_DetachesTheSubscriptionsBeforeDisposingTheWatcher()
        {
            var order = new List<string>();
            var watcher = new FileSystemWatcher(folder);
            watcher.Disposed += (_, _) => order.Add("watcher disposed");
            var details = new FileSystemWatcherDetails
            {
                FileSystemWatcher = watcher,
                Subscriptions = new DisposableAction(() => { }, () => order.Add("subscriptions disposed"))
            };

            details.Dispose();

            // The subscriptions are disposed before the watcher.
            Assert.Equal(new[] { "subscriptions disposed", "watcher disposed" }, order);
        }
    }
}
