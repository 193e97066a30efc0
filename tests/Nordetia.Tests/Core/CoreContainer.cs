// Test helper: fills the MvvmCross stand-in's container the way the app does: the real Nordetia.ViewModels.App.Initialize,
// then Nordetia.Windows.Tray.AppSetup.InitializeLastChance's registrations with the app's own classes wherever they run
// without WPF; what needs WPF or Windows gets the small test doubles at the bottom of this file. The app's data folder
// (PlatformServices: LocalApplicationData, which is $XDG_DATA_HOME on Linux) is the test's temp folder.
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.ExceptionServices;
using System.Text;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.IoC;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.Presenters;
using MvvmCross.ViewModels;
using Nordetia.Core.Imaging.Metadata;
using Nordetia.Core.Models;
using Nordetia.Core.Services;
using Nordetia.Core.Services.App;
using Nordetia.Core.Services.Imaging;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Nordetia.Windows.Tray.Ipc;
using Nordetia.Windows.Tray.Services;
using Nordetia.Windows.Tray.Services.Imaging;
using Xunit;
using Zejji.Entity;
using ImageAttributes = Nordetia.Core.Services.Imaging.ImageAttributes;
using NC = Nordetia.Core;

namespace Nordetia.Tests.Core;

/// <summary>Tests that use the static container run one at a time: put them in this collection.</summary>
[CollectionDefinition(CoreContainer.Collection, DisableParallelization = true)]
public class CoreContainerCollection
{
}

/// <summary>
/// One test's container: every registration made anew (so singletons from an earlier test are gone), the catalogue in
/// <see cref="DataFolder"/>, migrated and seeded by the app's own ApplicationManagerService.InitializeDatabase. Services
/// come from <see cref="Resolve{T}"/>, view models from <see cref="ViewModel{T}"/> as MvvmCross navigation builds them.
/// </summary>
public sealed class CoreContainer : IDisposable
{
    public const string Collection = "Core container";
    static readonly string SystemPath = Environment.GetEnvironmentVariable("PATH");

    public string Root { get; } = Directory.CreateTempSubdirectory("nordetia-core").FullName;
    /// <summary>The app's data folder (PlatformServices.LocalDataFolder): catalogue, logs, support message.</summary>
    public string DataFolder => Resolve<IPlatformServices>().LocalDataFolder;
    /// <summary>Where tests put their photos (not created: add a library under it).</summary>
    public string Photos => Path.Combine(Root, "photos");
    /// <summary>What the app gave the desktop to open (PlatformServices.LaunchExternalUrl, StartExternalProcess), in order.</summary>
    public string[] Opened => File.Exists(OpenedList) ? File.ReadAllLines(OpenedList) : [];
    string OpenedList => Path.Combine(Root, "opened.txt");

    public TestDialogService Dialogs { get; } = new TestDialogService();
    public TestUserNotificationService Notifications { get; } = new TestUserNotificationService();
    public TestViewPresenter Views { get; } = new TestViewPresenter();
    /// <summary>The licence double when the test granted itself a licence; otherwise null and the app's LicenseManager2 is registered.</summary>
    public TestLicenseManager Licence { get; }

    public IMvxIoCProvider Ioc => Mvx.IoCProvider;

    /// <param name="licence">A licence the test grants itself through the licence double; null keeps the app's own licence manager.</param>
    /// <param name="ui">The app's UI thread, for tests of view models that rely on it: the data provider is made on it and
    /// MvvmCross's main-thread actions run there. Null runs those actions inline on the calling thread.</param>
    public CoreContainer(LicenseType? licence = null, TestUiThread ui = null)
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        // On Linux, Process.Start hands a URL or document to the desktop's opener (xdg-open): here one that notes it.
        var bin = Directory.CreateDirectory(Path.Combine(Root, "bin")).FullName;
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{OpenedList}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + SystemPath);
        Licence = licence == null ? null : new TestLicenseManager(licence.Value);
        RegisterFramework(ui);
        new Nordetia.ViewModels.App().Initialize();
        RegisterPlatform();
        // The data provider's collections (made with ApplicationManagerService) raise their events on the context current
        // when they are made: the UI thread's, or with none inline (xUnit's test context would swallow what a handler throws).
        var context = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            if (ui == null) Resolve<IApplicationManagerService>().InitializeDatabase();
            else ui.Invoke(() => Resolve<IApplicationManagerService>().InitializeDatabase());
        }
        finally { SynchronizationContext.SetSynchronizationContext(context); }
    }

    public T Resolve<T>() where T : class => Mvx.IoCProvider.Resolve<T>();

    /// <summary>A view model as MvvmCross navigation loads it: built with constructor injection, then Prepare and Initialize.</summary>
    public T ViewModel<T>() where T : IMvxViewModel =>
        (T)Resolve<IMvxViewModelLoader>().LoadViewModel(new MvxViewModelRequest(typeof(T)), null);

    /// <summary>The same for a view model that takes a navigation parameter.</summary>
    public T ViewModel<T, TParameter>(TParameter parameter) where T : IMvxViewModel<TParameter> =>
        (T)Resolve<IMvxViewModelLoader>().LoadViewModel(new MvxViewModelRequest(typeof(T)), parameter, null);

    public IDbContextScopeFactory Scopes => Resolve<IDbContextScopeFactory>();

    /// <summary>Runs a read on the catalogue in a read-only scope.</summary>
    public T Read<T>(Func<NordetiaDataContext, T> read)
    {
        using var scope = Scopes.CreateReadOnly(DbContextScopeOption.ForceCreateNew);
        return read(scope.DbContexts.Get<NordetiaDataContext>());
    }

    /// <summary>What MvxSetup.Initialize registers before the app's Initialize (the WPF presenter and dispatcher: test doubles).</summary>
    void RegisterFramework(TestUiThread ui)
    {
        var ioc = Mvx.IoCProvider;
        ioc.RegisterSingleton<IMvxViewPresenter>(Views);
        ioc.RegisterSingleton<IMvxMainThreadAsyncDispatcher>(ui ?? (IMvxMainThreadAsyncDispatcher)new InlineDispatcher());
        ioc.LazyConstructAndRegisterSingleton<IMvxMessenger, MvxMessengerHub>();
        ioc.LazyConstructAndRegisterSingleton<IMvxViewModelLoader, MvxViewModelLoader>();
        ioc.LazyConstructAndRegisterSingleton<IMvxNavigationService, MvxNavigationService>();
    }

    /// <summary>
    /// AppSetup.InitializeLastChance line by line: the app's own class, or a test double where the class needs WPF or
    /// Windows (image reader and JPEG converter: WPF imaging; hardware id: WMI; registry; directory enumerator: Win32;
    /// dialogs and tray notifications: WPF windows; members of PlatformServices), or the licence double a test
    /// granted itself. IWorkspaceViewStateManagerService (WPF grid columns) is left out.
    /// </summary>
    void RegisterPlatform()
    {
        var ioc = Mvx.IoCProvider;
        ioc.RegisterType<IImageMetadataReader, TestImageMetadataReader>();
        ioc.RegisterType<IImageMetadataWriter, WindowsImageMetadataWriter>();
        ioc.RegisterType<IJpegImageConverter, TestJpegImageConverter>();
        ioc.RegisterType<IMetadataRepairService, ExifToolService>();
        ioc.RegisterType<IIfdMetadataWriterService, ExifToolService>();
        ioc.RegisterType<IHardwareIdentificationService, TestHardwareIdentificationService>();
        ioc.RegisterType<IPlatformRegistryService, TestPlatformRegistryService>();
        ioc.LazyConstructAndRegisterSingleton<IDirectoryEnumeratorService, TestDirectoryEnumerator>();
        ioc.RegisterSingleton<IDialogService>(Dialogs);
        ioc.LazyConstructAndRegisterSingleton<INavigationUtilitiesService, NavigationUtilitiesService>();
        LazySingleton<IAppExecutionParametersService>("Startup.AppExecutionParametersService");
        ioc.LazyConstructAndRegisterSingleton<IPlatformServices, TestPlatformServices>();
        ioc.LazyConstructAndRegisterSingleton<IPipeServer, PipeServer>();
        ((DbContextFactory)Resolve<IDbContextFactory>()).DbFolderPath = Resolve<IPlatformServices>().LocalDataFolder;
        if (Licence != null)
            ioc.RegisterSingleton<ILicenseManagerService>(Licence);
        else
            LazySingleton<ILicenseManagerService>("LicenseManagement.LicenseManager2");
        ioc.RegisterType<ISubscriptionActivationService, SubscriptionActivationService>();
        ioc.RegisterType<IUpdateService, UpdateService>();
        ioc.RegisterSingleton<IUserNotificationService>(Notifications);
    }

    sealed class InlineDispatcher : IMvxMainThreadAsyncDispatcher
    {
        public Task ExecuteOnMainThreadAsync(Action action) { action(); return Task.CompletedTask; }
    }

    /// <summary>LazyConstructAndRegisterSingleton of one of the app's internal classes, by its full name.</summary>
    static void LazySingleton<TInterface>(string className) where TInterface : class =>
        typeof(IMvxIoCProvider).GetMethod(nameof(IMvxIoCProvider.LazyConstructAndRegisterSingleton))
            .MakeGenericMethod(typeof(TInterface), typeof(PlatformServices).Assembly.GetType(className, true))
            .Invoke(Mvx.IoCProvider, null);

    /// <summary>The face SDK stand-in (stubs/FaceSdkServer, both roles on one port) once <see cref="StartApp"/> started it.</summary>
    public StandInServer FaceSdk { get; private set; }

    /// <summary>FolderScanCompletedMessages seen since <see cref="StartApp"/>.</summary>
    public List<NC.Messaging.FolderScanCompletedMessage> ScansCompleted { get; } = new List<NC.Messaging.FolderScanCompletedMessage>();
    MvxSubscriptionToken scanCompleted;

    /// <summary>
    /// The dashboard's start-up after InitializeDatabase (DashboardViewModel): data store, then required services (face
    /// API configuration, libraries, monitors), with the launch URLs of both face APIs pointed at the FaceSdkServer
    /// stand-in. The SDK processes themselves (FaceLocateSdkManager) are not started: the stand-in takes their place.
    /// </summary>
    public async Task StartApp()
    {
        FaceSdk = StandInServer.Start("FaceSdkServer");
        var parameters = Resolve<IAppExecutionParametersService>();
        parameters.DetCvApiUrl = FaceSdk.Url;
        parameters.RecPcaApiUrl = FaceSdk.Url;
        // What DashboardViewModel.OnFolderScanCompleted does when the user declines the post-scan metadata prompt.
        scanCompleted = Resolve<IMvxMessenger>().SubscribeOnMainThread<NC.Messaging.FolderScanCompletedMessage>(m =>
        {
            lock (ScansCompleted) ScansCompleted.Add(m);
            Resolve<NC.Services.Jobs.IJobQueue>().EndDeferDirtyMetadataExports(false);
        }, MvxReference.Strong);
        var app = Resolve<IApplicationManagerService>();
        await app.InitializeDataStore();
        await app.StartupRequiredServices();
    }

    /// <summary>Starts the background job manager if needed and waits until the queue is empty and no job runs.</summary>
    public async Task RunJobs(int timeoutSeconds = 60)
    {
        var manager = Resolve<NC.Services.Jobs.IBackgroundJobManagerService>();
        var queue = Resolve<NC.Services.Jobs.IJobQueue>();
        manager.Start();
        var until = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        int idle = 0;
        while (idle < 3)
        {
            if (DateTime.UtcNow > until) throw new TimeoutException($"jobs still running: {queue.Count()} queued, current {manager.CurrentlyExecutingJob}");
            await Task.Delay(200);
            idle = queue.Count() == 0 && !manager.IsExecutingJob() ? idle + 1 : 0;
        }
    }

    /// <summary>
    /// Adds a library on a folder under <see cref="Photos"/> and runs its first scan, as SettingsViewModel.AddLibrary
    /// does after the scan rules dialog (needs <see cref="StartApp"/> first).
    /// </summary>
    public async Task<Library> AddAndScanLibrary(string folder)
    {
        var library = await Resolve<NC.Services.Entities.ILibraryService>().AddLibrary(Path.Combine(Photos, folder));
        Resolve<NC.Services.Jobs.IJobQueue>().EnqueueFolderScan(library.Id, library.Path, false, NC.Services.Jobs.JobPriority.Normal, FaceScanMode.AddNewFaces, true);
        await RunJobs();
        return library;
    }

    /// <summary>Polls <paramref name="condition"/> every 100 ms; false if it did not hold within the time.</summary>
    public static async Task<bool> WaitUntil(Func<bool> condition, int timeoutSeconds = 20)
    {
        for (var until = DateTime.UtcNow.AddSeconds(timeoutSeconds); DateTime.UtcNow < until; await Task.Delay(100))
            if (condition()) return true;
        return condition();
    }

    public void Dispose()
    {
        // Shut the app down as App.OnExit does (ApplicationManagerService.ShutdownApplication: job manager, recognition change
        // monitor, face API), the library watchers first so that deleting the folders below enqueues no scan: nothing of
        // this test's app may go on acting on the next test's catalogue or container.
        try { Resolve<NC.Services.ILibraryMonitorService>().StopMonitoringAllLibraries(); } catch (Exception) { }
        try { Resolve<IApplicationManagerService>().ShutdownApplication().Wait(TimeSpan.FromSeconds(20)); } catch (Exception) { }
        FaceSdk?.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    // ---- input files --------------------------------------------------------------------------------------------

    /// <summary>
    /// Writes a real JPEG (System.Drawing) at <paramref name="path"/> (made absolute under <see cref="Photos"/>) with an
    /// EXIF block holding the values given (libgdiplus cannot set property items, so the APP1 segment is written here).
    /// </summary>
    /// <param name="faces">Skin-coloured ellipses the face SDK stand-in detects; pattern 0 has two eyes and a mouth,
    /// pattern 1 a bar and a nose (the stand-in tells the two apart when recognising).</param>
    public string Jpeg(string path, int width = 320, int height = 240, DateTime? taken = null, int orientation = 0,
        string title = null, string description = null, string author = null, string copyright = null, Color? colour = null,
        params (int X, int Y, int W, int H, int Pattern)[] faces)
    {
        path = Path.Combine(Photos, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using var bitmap = new Bitmap(width, height);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(colour ?? Color.FromArgb(40, 90, 160));
            using var skin = new SolidBrush(Color.FromArgb(224, 172, 140));
            using var dark = new SolidBrush(Color.FromArgb(40, 30, 30));
            foreach (var (x, y, w, h, pattern) in faces)
            {
                g.FillEllipse(skin, x, y, w, h);
                if (pattern == 0)
                {
                    g.FillEllipse(dark, x + w / 4 - w / 12, y + h / 3, w / 6, h / 10);
                    g.FillEllipse(dark, x + 3 * w / 4 - w / 12, y + h / 3, w / 6, h / 10);
                    g.FillRectangle(dark, x + w / 3, y + 2 * h / 3, w / 3, h / 14);
                }
                else
                {
                    g.FillRectangle(dark, x + w / 5, y + h / 4, 3 * w / 5, h / 12);
                    g.FillEllipse(dark, x + w / 2 - w / 10, y + h / 2, w / 5, h / 4);
                }
            }
        }
        using var jpeg = new MemoryStream();
        bitmap.Save(jpeg, ImageFormat.Jpeg);
        var tags = new List<(int Tag, object Value)>();
        if (description != null) tags.Add((Exif.ImageDescription, description));
        if (orientation != 0) tags.Add((Exif.Orientation, (ushort)orientation));
        if (author != null) tags.Add((Exif.Artist, author));
        if (copyright != null) tags.Add((Exif.Copyright, copyright));
        if (title != null) tags.Add((Exif.XPTitle, Encoding.Unicode.GetBytes(title + "\0")));
        if (taken != null) tags.Add((Exif.DateTimeOriginal, taken.Value.ToString("yyyy:MM:dd HH:mm:ss")));
        File.WriteAllBytes(path, Exif.Insert(jpeg.ToArray(), tags));
        return path;
    }
}

/// <summary>A minimal EXIF (TIFF little-endian) block: IFD0 and the Exif sub-IFD, ASCII, SHORT and BYTE values.</summary>
public static class Exif
{
    public const int ImageDescription = 0x010E, Orientation = 0x0112, Artist = 0x013B, Copyright = 0x8298,
        ExifIfd = 0x8769, DateTimeOriginal = 0x9003, XPTitle = 0x9C9B, XPKeywords = 0x9C9E;

    public static byte[] Insert(byte[] jpeg, List<(int Tag, object Value)> tags)
    {
        var ifd0 = tags.Where(t => t.Tag != DateTimeOriginal).OrderBy(t => t.Tag).ToList();
        var sub = tags.Where(t => t.Tag == DateTimeOriginal).ToList();
        if (sub.Count > 0) ifd0.Add((ExifIfd, 0u));
        ifd0 = ifd0.OrderBy(t => t.Tag).ToList();
        var tiff = new List<byte>();
        void U16(int v) { tiff.Add((byte)v); tiff.Add((byte)(v >> 8)); }
        void U32(long v) { U16((int)(v & 0xffff)); U16((int)(v >> 16)); }
        int IfdSize(int n) => 2 + 12 * n + 4;
        static byte[] Bytes(object v) => v switch { string s => Encoding.ASCII.GetBytes(s + "\0"), byte[] b => b, _ => null };
        int ifd0Data = 8 + IfdSize(ifd0.Count);
        int ifd0DataLength = ifd0.Sum(t => Bytes(t.Value) is { Length: > 4 } b ? b.Length + (b.Length & 1) : 0);
        int subAt = ifd0Data + ifd0DataLength;
        tiff.AddRange("II"u8.ToArray()); U16(42); U32(8);
        void WriteIfd(List<(int Tag, object Value)> entries, int dataAt)
        {
            var data = new List<byte>();
            U16(entries.Count);
            foreach (var (tag, value) in entries)
            {
                U16(tag);
                if (tag == ExifIfd) { U16(4); U32(1); U32(subAt); continue; }
                if (value is ushort s) { U16(3); U32(1); U16(s); U16(0); continue; }
                var b = Bytes(value);
                U16(value is string ? 2 : 1); U32(b.Length);
                if (b.Length <= 4) { tiff.AddRange(b); for (int i = b.Length; i < 4; i++) tiff.Add(0); continue; }
                U32(dataAt + data.Count);
                data.AddRange(b);
                if ((b.Length & 1) == 1) data.Add(0);
            }
            U32(0);
            tiff.AddRange(data);
        }
        WriteIfd(ifd0, ifd0Data);
        if (sub.Count > 0) WriteIfd(sub, subAt + IfdSize(sub.Count));
        int length = 2 + 6 + tiff.Count;
        var app1 = new List<byte> { 0xFF, 0xE1, (byte)(length >> 8), (byte)length };
        app1.AddRange("Exif\0\0"u8.ToArray());
        app1.AddRange(tiff);
        return jpeg.Take(2).Concat(app1).Concat(jpeg.Skip(2)).ToArray();
    }

    /// <summary>Reads back IFD0 and the Exif sub-IFD of a JPEG's APP1 segment: tag to string, ushort or byte[].</summary>
    public static Dictionary<int, object> Read(string path)
    {
        var result = new Dictionary<int, object>();
        var bytes = File.ReadAllBytes(path);
        for (int at = 2; at + 4 < bytes.Length && bytes[at] == 0xFF;)
        {
            int marker = bytes[at + 1], length = (bytes[at + 2] << 8) | bytes[at + 3];
            if (marker == 0xDA) break;
            if (marker == 0xE1 && Encoding.ASCII.GetString(bytes, at + 4, 4) == "Exif")
            {
                var tiff = bytes.AsSpan(at + 10, length - 8).ToArray();
                if (tiff[0] != (byte)'I') return result;
                int U16(int o) => tiff[o] | (tiff[o + 1] << 8);
                int U32(int o) => U16(o) | (U16(o + 2) << 16);
                void ReadIfd(int offset)
                {
                    for (int i = 0, n = U16(offset); i < n; i++)
                    {
                        int e = offset + 2 + 12 * i, tag = U16(e), type = U16(e + 2), count = U32(e + 4);
                        if (tag == ExifIfd) { ReadIfd(U32(e + 8)); continue; }
                        if (type == 3) { result[tag] = (ushort)U16(e + 8); continue; }
                        int data = count <= 4 ? e + 8 : U32(e + 8);
                        var value = tiff.AsSpan(data, count).ToArray();
                        result[tag] = type == 2 ? Encoding.ASCII.GetString(value).TrimEnd('\0') : value;
                    }
                }
                ReadIfd(U32(4));
                return result;
            }
            at += 2 + length;
        }
        return result;
    }
}

// ---- test doubles for the platform services the WPF app registers in AppSetup ---------------------------------------

/// <summary>Stands in for WindowsImageMetadataReader: size through System.Drawing, EXIF through <see cref="Exif"/>.</summary>
public class TestImageMetadataReader : ImageMetadataReaderBase
{
    public TestImageMetadataReader(IImageFileUtilities imageFileUtilities) : base(imageFileUtilities, "TestImageMetadataReader")
    {
    }

    public override ImageAttributes ReadImageAttributes()
    {
        using var image = Image.FromFile(FilePath);
        var exif = Exif.Read(FilePath);
        return new ImageAttributes
        {
            FileType = ImageFileUtilities.GetImageFileType(FilePath),
            Width = image.Width,
            Height = image.Height,
            FileSize = new FileInfo(FilePath).Length,
            DateTaken = DateTaken(exif),
            Orientation = exif.TryGetValue(Exif.Orientation, out var o) ? (MetadataEnums.Orientations)(ushort)o : default,
        };
    }

    public override ImageIfdMetadata LoadIfdMetadata()
    {
        var exif = Exif.Read(FilePath);
        using var image = Image.FromFile(FilePath);
        return new ImageIfdMetadata
        {
            ImageWidth = image.Width,
            ImageHeight = image.Height,
            DateTaken = DateTaken(exif),
            Title = exif.TryGetValue(Exif.XPTitle, out var t) ? Encoding.Unicode.GetString((byte[])t).TrimEnd('\0') : null,
            Description = exif.GetValueOrDefault(Exif.ImageDescription) as string,
            Author = exif.GetValueOrDefault(Exif.Artist) as string,
            Copyright = exif.GetValueOrDefault(Exif.Copyright) as string,
            Tags = exif.TryGetValue(Exif.XPKeywords, out var k) ? Encoding.Unicode.GetString((byte[])k).TrimEnd('\0').Split(';', StringSplitOptions.RemoveEmptyEntries).ToList() : new List<string>(),
        };
    }

    public override ImageMetadata LoadAllMetadata()
    {
        var ifd = LoadIfdMetadata();
        var exif = Exif.Read(FilePath);
        return new ImageMetadata
        {
            DateTaken = ifd.DateTaken,
            Title = ifd.Title,
            Description = ifd.Description,
            Author = ifd.Author,
            Copyright = ifd.Copyright,
            Tags = new TagList(ifd.Tags.ToArray()),
            AddressOfLocationShown = new Address(),
            ExifOrientation = exif.TryGetValue(Exif.Orientation, out var o) ? (ushort)o : 1,
        };
    }

    static DateTime? DateTaken(Dictionary<int, object> exif) =>
        exif.GetValueOrDefault(Exif.DateTimeOriginal) is string s
            && DateTime.TryParseExact(s, "yyyy:MM:dd HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out var d) ? d : null;
}

/// <summary>Stands in for the app's JpegImageConverter (WPF): only JPEG input, copied.</summary>
public class TestJpegImageConverter : IJpegImageConverter
{
    public bool ConvertToJpegImage(string imageFilePath, string outFilePath, int jpegQuality)
    {
        using var image = Image.FromFile(imageFilePath);
        image.Save(outFilePath, ImageFormat.Jpeg);
        return true;
    }

    public bool IsProxyConversionStale(string imageFilePath, string proxyFilePath) =>
        !File.Exists(proxyFilePath) || File.GetLastWriteTimeUtc(proxyFilePath) < File.GetLastWriteTimeUtc(imageFilePath);
}

/// <summary>Stands in for FastDirectoryEnumerator (Win32 FindFirstFile) with System.IO.</summary>
public class TestDirectoryEnumerator : IDirectoryEnumeratorService
{
    public IEnumerable<FileData> EnumerateFiles(string path) => EnumerateFiles(path, "*");
    public IEnumerable<FileData> EnumerateFiles(string path, string searchPattern) => EnumerateFiles(path, searchPattern, SearchOption.TopDirectoryOnly);
    public IEnumerable<FileData> EnumerateFiles(string path, string searchPattern, SearchOption searchOption) =>
        Directory.EnumerateFiles(path, searchPattern, searchOption).Select(f => new FileInfo(f))
            .Select(f => new FileData { Name = f.Name, Path = f.FullName, LastWriteTime = f.LastWriteTime, LastWriteTimeUtc = f.LastWriteTimeUtc });
    public FileData[] GetFiles(string path, string searchPattern, SearchOption searchOption) => EnumerateFiles(path, searchPattern, searchOption).ToArray();
}

/// <summary>
/// The app's PlatformServices less its members that need Windows: whether the WPF main window is active (there is none
/// here, as when the app sits in the tray), the shell's character encoding (WMI; UTF-8 here) and keeping the machine awake
/// (kernel32; nothing here).
/// </summary>
public class TestPlatformServices(IPipeServer pipeServer) : PlatformServices(pipeServer), IPlatformServices
{
    bool IPlatformServices.IsMainApplicationWindowActivated() => false;
    Encoding IPlatformServices.GetShellCharacterEncoding() => Encoding.UTF8;
    void IPlatformServices.PreventSleep() { }
    void IPlatformServices.RestoreSleep() { }
}

/// <summary>Stands in for the app's DialogService: records every message; confirmations answer <see cref="Answer"/>.</summary>
public class TestDialogService : IDialogService
{
    public List<string> Shown { get; } = new List<string>();
    public DialogResult Answer { get; set; } = DialogResult.Yes;
    public string PickedPath { get; set; }

    DialogResult Ask(string message) { Shown.Add(message); return Answer; }
    public void AlertDialog(string message) => Shown.Add(message);
    public void AlertDialog(string message, string title) => Shown.Add(message);
    public void InformationDialog(string message, string title) => Shown.Add(message);
    public void ErrorDialog(string message, string title) => Shown.Add(message);
    public void DispatchAlertDialog(string message) => Shown.Add(message);
    public void DispatchAlertDialog(string message, string title) => Shown.Add(message);
    public void DispatchAlertDialog(string message, string title, string helpLink, string helpLinkTitle, string helpLinkLabel, Func<object, bool> linkClickHandlerFunc = null) => Shown.Add(message);
    public void DispatchSuccessDialog(string message) => Shown.Add(message);
    public void DispatchSuccessDialog(string message, string title) => Shown.Add(message);
    public DialogResult ConfirmDialogYesNo(string message) => Ask(message);
    public DialogResult ConfirmDialogYesNo(string message, string title) => Ask(message);
    public DialogResult ConfirmDialogYesNo(string message, string title, DialogIconType iconType) => Ask(message);
    public DialogResult ConfirmDialogOkCancel(string message) => Ask(message);
    public DialogResult ConfirmDialogOkCancel(string message, string title) => Ask(message);
    public DialogResult ConfirmDialogYesNoCancel(string message, string title) => Ask(message);
    public DialogResult ConfirmDialogYesNoCancel(string message, string title, string helpLink, string helpLinkTitle, string helpLinkLabel) => Ask(message);
    public void ConfirmDialogYesNo(string message, string title, Action<DialogResult> clickHandler) => clickHandler(Ask(message));
    public void ExceptionDialog(Exception ex, string message) => Shown.Add(message + ": " + ex.Message);
    public void ExceptionDialog(Exception ex, string message, string title) => Shown.Add(message + ": " + ex.Message);
    public FilePickerDialogResult FolderPickerDialog(FolderPickerDialogOptions options) => Picked();
    public FilePickerDialogResult FilePickerDialog(FilePickerDialogOptions options) => Picked();
    public Task ShowLicenseExpiryReminderDialog(LicenseExpiryReminderViewModelParameters parameters) { Shown.Add("licence expiry reminder"); return Task.CompletedTask; }
    public Task ShowLicenseDialog() { Shown.Add("licence dialog"); return Task.CompletedTask; }
    public string ShowInputDialog(string message, string title, string defaultValue = "") { Shown.Add(message); return defaultValue; }
    public FaceScanMode? PromptForFaceScanMode(FaceScanMode defaultMode = FaceScanMode.AddNewFaces) => defaultMode;
    public string PromptForLibraryFolder(Library library, string title) => PickedPath;
    public string PromptForLibraryFolder(IList<Library> libraries, string title) => PickedPath;

    FilePickerDialogResult Picked() => PickedPath == null
        ? new FilePickerDialogResult { DialogResult = DialogResult.Cancel }
        : new FilePickerDialogResult { DialogResult = DialogResult.OK, SelectedPath = PickedPath, SelectedPaths = { PickedPath } };
}

/// <summary>
/// Stands in for the app's LicenseManager2 only in a test that grants itself a licence (no licence file verifies without
/// the publisher's key, so LicenseManager2 grants none): a valid licence of the type given, expiring in a year, with no
/// people-count limit; the test may change its state afterwards.
/// </summary>
public class TestLicenseManager : ILicenseManagerService
{
    public bool Valid { get; set; } = true;
    public LicenseType Type { get; set; }
    public DateTime? Expiry { get; set; } = DateTime.Today.AddYears(1);
    public string SubscriptionId { get; set; }

    public TestLicenseManager(LicenseType type) => Type = type;

    public void ReplaceLicense(string newLicenseFilePath) { }
    public void ReplaceLicense(byte[] newLicenseContent) { }
    public void LoadLicense() { }
    public void LoadLicense(byte[] licenseContent) { }
    public void LoadLicense(string filePath) { }
    public string GetLicenseFilePath() => null;
    public int WarningMaxPCCReachedVisibility() => 0;
    public bool IsPCCWarningMsgOn() => false;
    public bool IsPCCLimitReached() => false;
    public bool HasPeopleCountConstraintAndOnTheLimit() => false;
    public bool HasNotPeopleCountConstraintOrIsOnTheLimit() => true;
    public void UpdatePeopleCountConstraint() { }
    public void UpdateUIForPCC() { }
    public int AmountOfIdPeople() => 0;
    public bool MaxPCCReached() => false;
    public bool HasPeopleCountConstraint() => false;
    public uint PeopleInCache { get; set; }
    public uint MaxIdPeopleAllowed => uint.MaxValue;
    public string PCCLicense => null;
    public bool CancelledLicense { get; set; }
    public bool IsValidLicenseAvailable() => Valid;
    public bool IsLicenseExpired() => DateTime.Today > Expiry;
    public LicenseType GetLicenseType() => Type;
    public bool IsExtendedEvaluationLicense() => false;
    public DateTime? GetLicenseExpiryDate() => Expiry;
    public int GetDaysUntilExpiry() => Expiry == null ? -1 : (int)(Expiry.Value - DateTime.Today).TotalDays;
    public string GetLicenseeEmail() => null;
    public string GetSubscriptionId() => SubscriptionId;
    public string LicenseId => null;
    public LicenseEnvironment GetLicenseEnvironment() => LicenseEnvironment.Development;
    public bool IsFeatureSupported(SupportedFeature supportedFeature) => Valid && !IsLicenseExpired();
}

/// <summary>Stands in for the app's HardwareIdentificationService (WMI).</summary>
public class TestHardwareIdentificationService : IHardwareIdentificationService
{
    public HardwareIdentity GetHardwareIdentity() => new HardwareIdentity { CpuId = "cpu", BiosId = "bios", DiscId = "disc", MotherboardId = "board", MacId = "mac", OperatingSystemVersion = "test", IpAddress = IpAddress };
    public string IpAddress => "127.0.0.1";
}

/// <summary>Stands in for the Windows registry: values kept in memory.</summary>
public class TestPlatformRegistryService : IPlatformRegistryService
{
    static readonly Dictionary<string, string> Values = new Dictionary<string, string>();
    public void WriteString(RegistryLocation location, string key, string value) { lock (Values) Values[location + "\\" + key] = value; }
    public string ReadString(RegistryLocation location, string key) { lock (Values) return Values.GetValueOrDefault(location + "\\" + key); }
    public bool KeyExists(RegistryLocation location, string key) { lock (Values) return Values.ContainsKey(location + "\\" + key); }
}

/// <summary>
/// Stands in for the WPF presenter (MvxWpfViewPresenter): keeps the view models shown, in order, and passes on the view
/// lifecycle as their views do when loaded (ViewAppearing, ViewAppeared) and closed (ViewDisappearing, ViewDisappeared,
/// ViewDestroy).
/// </summary>
public class TestViewPresenter : IMvxViewPresenter
{
    readonly List<IMvxViewModel> shown = new List<IMvxViewModel>();

    /// <summary>The last view model of type T shown and not closed, or null.</summary>
    public T Showing<T>() where T : class { lock (shown) return shown.OfType<T>().LastOrDefault(); }

    public Task<bool> Show(MvxViewModelRequest request)
    {
        var viewModel = request.ViewModelInstance;
        lock (shown) shown.Add(viewModel);
        viewModel.ViewAppearing();
        viewModel.ViewAppeared();
        return Task.FromResult(true);
    }

    public Task<bool> Close(IMvxViewModel viewModel)
    {
        lock (shown)
            if (!shown.Remove(viewModel)) return Task.FromResult(false);
        viewModel.ViewDisappearing();
        viewModel.ViewDisappeared();
        viewModel.ViewDestroy();
        return Task.FromResult(true);
    }
}

/// <summary>
/// Stands in for WPF's UI thread (its Dispatcher, the DispatcherSynchronizationContext current on it, and MvvmCross's
/// main-thread dispatcher over it): one thread that runs what is posted or sent to it in order. Send waits and passes on
/// the exception, as Dispatcher.Invoke does; what throws in a posted callback goes to <see cref="Errors"/> (the app's
/// unhandled-exception handler).
/// </summary>
public sealed class TestUiThread : SynchronizationContext, IMvxMainThreadAsyncDispatcher, IDisposable
{
    readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
    readonly Thread thread;
    public List<Exception> Errors { get; } = new List<Exception>();

    public TestUiThread()
    {
        thread = new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var action in queue.GetConsumingEnumerable()) action();
        }) { IsBackground = true, Name = "UI" };
        thread.Start();
    }

    public override SynchronizationContext CreateCopy() => this;

    public override void Post(SendOrPostCallback d, object state) => queue.Add(() =>
    {
        try { d(state); }
        catch (Exception e) { lock (Errors) Errors.Add(e); }
    });

    public override void Send(SendOrPostCallback d, object state)
    {
        if (Thread.CurrentThread == thread) { d(state); return; }
        ExceptionDispatchInfo error = null;
        using var done = new ManualResetEventSlim();
        queue.Add(() =>
        {
            try { d(state); }
            catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
            finally { done.Set(); }
        });
        done.Wait();
        error?.Throw();
    }

    public void Invoke(Action action) => Send(_ => action(), null);

    public T Invoke<T>(Func<T> function)
    {
        T result = default;
        Send(_ => result = function(), null);
        return result;
    }

    /// <summary>Runs an async function on this thread, as a UI event handler would; the task ends when it does.</summary>
    public Task Run(Func<Task> function)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(async _ =>
        {
            try { await function(); done.SetResult(); }
            catch (Exception e) { done.SetException(e); }
        }, null);
        return done.Task;
    }

    /// <summary>MvxWpfMainThreadDispatcher: inline on this thread, posted from any other.</summary>
    public Task ExecuteOnMainThreadAsync(Action action)
    {
        if (Thread.CurrentThread != thread) return Run(() => { action(); return Task.CompletedTask; });
        action();
        return Task.CompletedTask;
    }

    public void Dispose() => queue.CompleteAdding();
}

/// <summary>Stands in for the app's tray notifications: records them.</summary>
public class TestUserNotificationService : IUserNotificationService
{
    public List<string> Shown { get; } = new List<string>();
    public void ShowNotification(string title, string text) => Shown.Add(title + ": " + text);
    public void ShowNotification(string title, string text, Func<Task> clickHandler) => Shown.Add(title + ": " + text);
}
