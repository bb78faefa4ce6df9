// Stand-in for the phone itself: the device services MAUI Essentials asks the platform for (file system,
// network, GPS, compass, vibration, launcher, share sheet, file picker, app info). The host plugs them in
// through Essentials' internal SetCurrent/SetDefault; each one prints what the app asked it to do.
using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace GeoCampus.Host;

/// <summary>
/// One object implements every device interface, so all of them share its state: the online flag
/// drives NetworkAccess, ConnectionProfiles and the change event, the typed position feeds
/// Geolocation, and PickedFile feeds the file picker. Requests that would open system UI (launcher,
/// share sheet, vibration, settings) print one line through the print callback and report success.
/// </summary>
public sealed class DeviceServices : IFileSystem, IConnectivity, IGeolocation, ICompass, IVibration, ILauncher, IShare, IFilePicker, IAppInfo
{
    private readonly Action<string> _print;
    private readonly string _rawFolder;

    /// <summary>
    /// The cache folder is created here, so it exists before Install plugs this object in; the app
    /// data folder itself is expected to exist already, as AppHost creates it before building this
    /// object.
    /// </summary>
    public DeviceServices(string appDataDirectory, string rawFolder, Action<string> print)
    {
        AppDataDirectory = appDataDirectory;
        CacheDirectory = Path.Combine(appDataDirectory, "cache");
        Directory.CreateDirectory(CacheDirectory);
        _rawFolder = rawFolder;
        _print = print;
    }

    /// <summary>Plugs this device into Essentials' static Current/Default entry points (internal setters).</summary>
    public void Install(UiThread ui)
    {
        // Install must run before StartListeningForegroundAsync or compass Start, because both
        // post their first event through _ui.
        _ui = ui;
        // Set looks up a non-public static method by name and passes this object to it; a missing
        // method makes GetMethod return null, so Invoke throws during Install.
        static void Set(Type type, string method, object value) =>
            type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [value]);
        Set(typeof(FileSystem), "SetCurrent", this);
        Set(typeof(Connectivity), "SetCurrent", this);
        Set(typeof(Geolocation), "SetDefault", this);
        Set(typeof(Compass), "SetDefault", this);
        Set(typeof(Vibration), "SetDefault", this);
        Set(typeof(Launcher), "SetDefault", this);
        Set(typeof(Share), "SetDefault", this);
        Set(typeof(FilePicker), "SetDefault", this);
        Set(typeof(AppInfo), "SetCurrent", this);
        // MainThread gets two delegates: the first tells whether the caller is on the main thread,
        // the second posts work to it. Both map to the host's single UI thread, so work the app
        // sends to the main thread runs in that thread's queue.
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [new Func<bool>(() => ui.IsUiThread), new Action<Action>(ui.Enqueue)]);
    }

    private UiThread _ui;

    // ---- FileSystem: app data folder + the package's Raw files
    public string CacheDirectory { get; }
    public string AppDataDirectory { get; }

    public Task<Stream> OpenAppPackageFileAsync(string filename)
    {
        // Backslashes become forward slashes, so "a\\b.txt" opens the file b.txt in folder a under
        // the Raw folder. Path.Combine keeps the Raw folder as the root only for a relative name
        // and returns a rooted name unchanged.
        var path = Path.Combine(_rawFolder, filename.Replace('\\', '/'));
        if (!File.Exists(path))
            throw new FileNotFoundException($"No package file named {filename}", path);
        // The caller owns the returned read-only stream and disposes it.
        return Task.FromResult<Stream>(File.OpenRead(path));
    }

    /// <summary>
    /// It uses the same name mapping as OpenAppPackageFileAsync, so both agree on which files
    /// exist.
    /// </summary>
    public Task<bool> AppPackageFileExistsAsync(string filename) =>
        Task.FromResult(File.Exists(Path.Combine(_rawFolder, filename.Replace('\\', '/'))));

    // ---- Connectivity: online until told otherwise
    private bool _online = true;
    public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
    /// <summary>
    /// Both properties are computed from _online on each read, so the event raised by Online's
    /// setter carries the new state.
    /// </summary>
    public NetworkAccess NetworkAccess => _online ? NetworkAccess.Internet : NetworkAccess.None;
    public IEnumerable<ConnectionProfile> ConnectionProfiles => _online ? [ConnectionProfile.WiFi] : [];

    public bool Online
    {
        get => _online;
        set
        {
            // Setting the current value again raises no event. The event fires after _online
            // changes, so handlers that read NetworkAccess see the new value.
            if (_online == value) return;
            _online = value;
            ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles));
        }
    }

    // ---- Geolocation: no fix until a position is typed
    private Location _position;
    public Location Position => _position;
    public bool IsListeningForeground { get; private set; }
    /// <summary>
    /// Until the first `gps` command there is no position, so location requests throw
    /// FeatureNotEnabledException.
    /// </summary>
    public bool IsEnabled => _position != null;
    public event EventHandler<GeolocationLocationChangedEventArgs> LocationChanged;
    public event EventHandler<GeolocationListeningFailedEventArgs> ListeningFailed;

    public void SetPosition(double longitude, double latitude)
    {
        // The command gives longitude first, but Location takes latitude first, so the arguments
        // are swapped here: `gps 7.1 50.7` gives Latitude 50.7 and Longitude 7.1.
        _position = new Location(latitude, longitude, DateTimeOffset.Now) { Accuracy = 5 };
        // Listeners hear about a new position at once only while foreground listening is on;
        // otherwise it is only stored for the next request.
        if (IsListeningForeground)
            LocationChanged?.Invoke(this, new GeolocationLocationChangedEventArgs(_position));
    }

    /// <summary>
    /// Each fix is a new Location built from the stored one, so a caller that changes it does not
    /// change later fixes.
    /// </summary>
    private Location Fix() => _position != null
        ? new Location(_position)
        : throw new FeatureNotEnabledException("Location services are not enabled on device.");

    /// <summary>
    /// Both ignore the request and the token. Because Fix runs before Task.FromResult, a missing
    /// position throws from the call itself instead of returning a faulted task.
    /// </summary>
    public Task<Location> GetLastKnownLocationAsync() => Task.FromResult(Fix());
    public Task<Location> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) => Task.FromResult(Fix());

    public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request)
    {
        IsListeningForeground = true;
        // The current position goes through the UI queue and arrives only after this call returns.
        // The check inside runs at delivery time, so a StopListeningForeground called before then
        // suppresses it.
        if (_position != null)
            _ui.Enqueue(() => { if (IsListeningForeground) LocationChanged?.Invoke(this, new GeolocationLocationChangedEventArgs(new Location(_position))); });
        return Task.FromResult(true);
    }

    public void StopListeningForeground() => IsListeningForeground = false;

    // ---- Compass: supported, always heading north
    public bool IsSupported => true;
    public bool IsMonitoring { get; private set; }
    public event EventHandler<CompassChangedEventArgs> ReadingChanged;
    public void Start(SensorSpeed sensorSpeed) => Start(sensorSpeed, false);
    /// <summary>
    /// Each Start queues exactly one reading with heading 0. A Stop that runs before the queued
    /// work suppresses it, and no further readings follow.
    /// </summary>
    public void Start(SensorSpeed sensorSpeed, bool applyLowPassFilter)
    {
        IsMonitoring = true;
        _ui.Enqueue(() => { if (IsMonitoring) ReadingChanged?.Invoke(this, new CompassChangedEventArgs(new CompassData(0))); });
    }
    public void Stop() => IsMonitoring = false;

    // ---- Vibration
    public void Vibrate() => Vibrate(TimeSpan.FromMilliseconds(500));
    /// <summary>
    /// This only prints the duration; the parameterless overload prints "[vibration] 500 ms".
    /// </summary>
    public void Vibrate(TimeSpan duration) => _print($"[vibration] {duration.TotalMilliseconds:0} ms");
    public void Cancel() => _print("[vibration] cancelled");

    // ---- Launcher
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    /// <summary>
    /// CanOpenAsync says yes to any URI, and TryOpenAsync uses this same print-and-succeed path.
    /// </summary>
    public Task<bool> OpenAsync(Uri uri) { _print($"[launcher] open {uri}"); return Task.FromResult(true); }
    public Task<bool> OpenAsync(OpenFileRequest request) { _print($"[launcher] open file {request.File?.FullPath}"); return Task.FromResult(true); }
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);

    // ---- Share sheet
    public Task RequestAsync(ShareTextRequest request)
    {
        _print($"[share] title: {request.Title} | text: {request.Text} | uri: {request.Uri}");
        return Task.CompletedTask;
    }
    public Task RequestAsync(ShareFileRequest request)
    {
        _print($"[share] title: {request.Title} | file: {request.File?.FullPath}");
        return Task.CompletedTask;
    }
    public Task RequestAsync(ShareMultipleFilesRequest request)
    {
        // With no file list the join gets an empty sequence, so the line ends in "files: ".
        _print($"[share] title: {request.Title} | files: {string.Join(", ", request.Files?.Select(f => f.FullPath) ?? [])}");
        return Task.CompletedTask;
    }

    // ---- File picker: answers with the file named by the last `file PATH`
    public string PickedFile { get; set; }
    /// <summary>
    /// PickedFile is the full path set by the `file` command and may name a file that does not
    /// exist; when it is null the picker returns null as its result.
    /// </summary>
    public Task<FileResult> PickAsync(PickOptions options = null)
    {
        _print(PickedFile == null ? "[file picker] nothing chosen" : $"[file picker] {PickedFile}");
        return Task.FromResult(PickedFile == null ? null : new FileResult(PickedFile));
    }
    public async Task<IEnumerable<FileResult>> PickMultipleAsync(PickOptions options = null)
    {
        // At most one file comes back; when nothing was chosen the result is null, not an empty
        // list.
        var one = await PickAsync(options);
        return one == null ? null : [one];
    }

    // ---- App info
    public string PackageName => "com.geocampus.app";
    /// <summary>
    /// App info is fixed: light theme, packaged, left-to-right.
    /// </summary>
    public string Name => "GeoCampus";
    public string VersionString => "1.0";
    public Version Version => new(1, 0);
    public string BuildString => "1";
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    public void ShowSettingsUI() => _print("[settings] the app's settings page is opened");
}
