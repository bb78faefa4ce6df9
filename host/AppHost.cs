// Stand-in for the Android host (MainApplication + MainActivity) and for the user's finger: starts the app
// on one UI thread the way MauiApplication does (MauiProgram.CreateMauiApp, the App, its window and
// AppShell with handlers), then runs one typed command at a time and returns the screen printed after it.
using System.Globalization;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Hosting;

namespace GeoCampus.Host;

public sealed class AppHost : IDisposable
{
    /// <summary>An alert the app opened (Page.DisplayAlert); it waits for `yes` or `no`.</summary>
    public sealed class Alert
    {
        public string Title { get; init; }
        public string Message { get; init; }
        public string Accept { get; init; }
        public string Cancel { get; init; }
        public Page Page { get; init; }
        internal TaskCompletionSource<bool> Answer { get; } = new();
    }

    public const string Commands =
        "show, tap N|text, type N text, pick N item|index, select N, date N yyyy-mm-dd, time N hh:mm, back, menu, " +
        "yes, no, gps X Y, online, offline, file PATH, maptap X Y, quit";

    private readonly StringBuilder _out = new();
    private readonly List<Alert> _alerts = [];
    private Screen _lastScreen;
    private IMauiContext _context;

    public AppHost(string appDataDirectory = null, string rawFolder = null)
    {
        appDataDirectory ??= Environment.GetEnvironmentVariable("GEOCAMPUS_APPDATA")
            ?? Path.Combine(Path.GetTempPath(), "geocampus", "appdata");
        Directory.CreateDirectory(appDataDirectory);
        Ui = new UiThread { OnError = ex => Print($"[error] {ex.GetType().Name}: {ex.Message}") };
        Device = new DeviceServices(appDataDirectory, rawFolder ?? Path.Combine(AppContext.BaseDirectory, "Raw"), Print);
    }

    public UiThread Ui { get; }
    public DeviceServices Device { get; }
    public MauiApp MauiApp { get; private set; }
    public IServiceProvider Services => MauiApp?.Services;
    public Application App { get; private set; }
    public Window Window { get; private set; }
    public Shell Shell => Window?.Page as Shell;
    /// <summary>The alert on top (alerts opened while another is open stack up, as on the device), or null.</summary>
    public Alert OpenAlert { get { lock (_alerts) return _alerts.LastOrDefault(); } }
    public bool HasQuit { get; private set; }

    /// <summary>Quiet time after which the app counts as idle (nothing queued or posted on the UI thread).</summary>
    public TimeSpan QuietPeriod { get; set; } = TimeSpan.FromMilliseconds(700);
    /// <summary>Longest wait after one command (a long countdown stops being waited for here).</summary>
    public TimeSpan MaxWait { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>The page the user sees: the top modal page (popups), else Shell's current page.</summary>
    public Page CurrentPage => Ui.Invoke(() => Window?.Navigation.ModalStack.LastOrDefault() ?? Shell?.CurrentPage ?? Window?.Page);

    /// <summary>The numbered elements of the last printed screen.</summary>
    public IReadOnlyList<Screen.Target> Targets => _lastScreen?.Targets ?? [];

    public T OnUi<T>(Func<T> func) => Ui.Invoke(func);
    public void OnUi(Action action) => Ui.Invoke(action);

    /// <summary>Starts the app (as Android's MainApplication and MainActivity do) and returns the first screen.</summary>
    public string Start()
    {
        Ui.Invoke(() =>
        {
            Device.Install(Ui);
            FollowErrorLog();
            DependencyService.RegisterSingleton<IFontNamedSizeService>(new HostFontSizes());
            MauiApp = MauiProgram.CreateMauiApp();
            // the application, then its window (scoped services) with AppShell, each given a handler
            var appServices = new HostServices(MauiApp.Services, ShowAlert);
            App = (Application)appServices.GetRequiredService<IApplication>();
            App.Handler = new HostHandler(new MauiContext(appServices));
            _context = new MauiContext(new HostServices(appServices.CreateScope().ServiceProvider, ShowAlert));
            Window = (Window)((IApplication)App).CreateWindow(new ActivationState(_context));
            Window.Handler = new HostHandler(_context);
            HostHandler.Attach(Window.Page, _context); // subscribes the window's alerts to ShowAlert
            App.ModalPushed += (_, e) => HostHandler.Attach(e.Modal, _context);
            if (Shell != null) Shell.Navigated += (_, _) => ShowCurrentPage();
            ShowCurrentPage();
            ((IWindow)Window).Created();
            ((IWindow)Window).Activated();
        }, isAppWork: true);
        WaitUntilQuiet();
        return Flush();
    }

    /// <summary>Runs one command line and returns what was printed meanwhile plus the screen after it.</summary>
    public string Run(string commandLine)
    {
        var line = (commandLine ?? "").Trim();
        if (line.Length == 0) return "";
        string error;
        try { error = Ui.Invoke(() => Execute(line), isAppWork: true); }
        catch (Exception ex) { error = null; Print($"[error] {ex.GetType().Name}: {ex.Message}"); } // the app threw: go on
        if (error != null)
        {
            Print(error); // a command the screen cannot take: one line, nothing happened
            return Flush(printScreen: false);
        }
        if (HasQuit) return Flush(printScreen: false);
        WaitUntilQuiet();
        return Flush();
    }

    /// <summary>Lets the UI thread run until the app is idle: nothing queued or posted for QuietPeriod and no
    /// activity indicator spinning on the screen. An open alert ends the wait at once; MaxWait caps it.</summary>
    public void WaitUntilQuiet()
    {
        var until = DateTime.UtcNow + MaxWait;
        while (OpenAlert == null)
        {
            if (Ui.IsQuiet(QuietPeriod))
            {
                Ui.Invoke(ShowCurrentPage);
                if (OpenAlert != null || !Ui.Invoke(() => Screen.Print(this).IsBusy)) break;
            }
            if (DateTime.UtcNow > until)
            {
                Print($"(still busy after {MaxWait.TotalSeconds:0} s)");
                break;
            }
            Thread.Sleep(25);
        }
        Ui.Invoke(ShowCurrentPage);
    }

    /// <summary>What Shell's platform renderer does for the page it shows: builds the current ShellContent's
    /// page from its template and gives the shown page (or top modal page) a handler.</summary>
    private void ShowCurrentPage()
    {
        if (Shell?.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
            content.GetOrCreateContent();
        HostHandler.Attach(Window?.Navigation.ModalStack.LastOrDefault() ?? Shell?.CurrentPage, _context);
    }

    public string Show() => Run("show");

    private void Print(string line)
    {
        lock (_out) _out.AppendLine(line);
    }

    private string Flush(bool printScreen = true)
    {
        if (printScreen)
        {
            _lastScreen = Ui.Invoke(() => Screen.Print(this));
            Print(_lastScreen.Text.TrimEnd());
        }
        lock (_out)
        {
            var text = _out.ToString();
            _out.Clear();
            return text;
        }
    }

    // ---- the alert hook: MAUI's keyed DisplayAlert delegate
    private Task<bool> ShowAlert(Page page, AlertArguments args)
    {
        var alert = new Alert { Title = args.Title, Message = args.Message, Accept = args.Accept, Cancel = args.Cancel, Page = page };
        lock (_alerts) _alerts.Add(alert);
        return alert.Answer.Task;
    }

    // ---- commands (run on the UI thread); they return an error line, or null
    private string Execute(string line)
    {
        var parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var cmd = parts[0].ToLowerInvariant();
        var arg = parts.Length > 1 ? parts[1].Trim() : "";
        switch (cmd)
        {
            case "show": return null;
            case "quit": HasQuit = true; return null;
            case "yes" or "no": return Answer(cmd == "yes");
            case "tap": return Tap(arg);
            case "type": return WithTarget(arg, out var t1, out var text) ?? Type(t1, text);
            case "pick": return WithTarget(arg, out var t2, out var choice) ?? Pick(t2, choice);
            case "select": return WithTarget(arg, out var t3, out _) ?? Select(t3);
            case "date": return WithTarget(arg, out var t4, out var date) ?? SetDate(t4, date);
            case "time": return WithTarget(arg, out var t5, out var time) ?? SetTime(t5, time);
            case "back": return Back();
            case "menu": return Menu();
            case "gps":
                if (!TwoNumbers(arg, out var lon, out var lat)) return "usage: gps X Y (longitude latitude, degrees)";
                Device.SetPosition(lon, lat);
                return null;
            case "online": Device.Online = true; return null;
            case "offline": Device.Online = false; return null;
            case "file":
                Device.PickedFile = arg.Length == 0 ? null : Path.GetFullPath(arg);
                if (Device.PickedFile != null && !File.Exists(Device.PickedFile)) Print($"(warning: {Device.PickedFile} does not exist)");
                return null;
            case "maptap":
                if (!TwoNumbers(arg, out var x, out var y)) return "usage: maptap X Y (map coordinates)";
                return MapTap(x, y);
            default:
                return $"unknown command: {cmd} (commands: {Commands})";
        }
    }

    private static bool TwoNumbers(string arg, out double a, out double b)
    {
        var p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        a = b = 0;
        return p.Length == 2
            && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out a)
            && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out b);
    }

    private Screen CurrentScreen() => _lastScreen ??= Screen.Print(this);

    /// <summary>"N rest": the numbered element N of the last screen and the rest of the line.</summary>
    private string WithTarget(string arg, out Screen.Target target, out string rest)
    {
        var p = arg.Split(' ', 2);
        rest = p.Length > 1 ? p[1] : "";
        target = null;
        if (OpenAlert != null) return "an alert is open: answer it with yes or no";
        if (!int.TryParse(p[0], out var n)) return "expected an element number";
        target = CurrentScreen().Targets.FirstOrDefault(t => t.Number == n);
        if (target == null) return $"no element [{n}] on this screen";
        if (target.Element is VisualElement { IsEnabled: false }) return $"[{n}] is disabled";
        return null;
    }

    private string Answer(bool yes)
    {
        var alert = OpenAlert;
        if (alert == null) return "no alert is open";
        lock (_alerts) _alerts.Remove(alert);
        alert.Answer.TrySetResult(yes && alert.Accept != null);
        return null;
    }

    private string Tap(string arg)
    {
        if (OpenAlert is { } alert)
        {
            if (arg.Equals(alert.Accept, StringComparison.OrdinalIgnoreCase)) return Answer(true);
            if (arg.Equals(alert.Cancel, StringComparison.OrdinalIgnoreCase)) return Answer(false);
            return "an alert is open: answer it with yes or no";
        }
        Screen.Target target;
        if (int.TryParse(arg, out _))
        {
            var error = WithTarget(arg, out target, out _);
            if (error != null) return error;
        }
        else
        {
            var all = CurrentScreen().Targets;
            target = all.FirstOrDefault(t => string.Equals(t.Text?.Trim(), arg, StringComparison.OrdinalIgnoreCase))
                ?? all.FirstOrDefault(t => t.Text?.Contains(arg, StringComparison.OrdinalIgnoreCase) == true);
            if (target == null) return $"nothing to tap named \"{arg}\" on this screen";
            if (target.Element is VisualElement { IsEnabled: false }) return $"[{target.Number}] is disabled";
        }
        switch (target.Element)
        {
            case IButton button when target.Kind == "button":
                button.Pressed();
                button.Released();
                button.Clicked();
                return null;
            case CheckBox cb: cb.IsChecked = !cb.IsChecked; return null;
            case Switch sw: sw.IsToggled = !sw.IsToggled; return null;
            case ItemsView when target.Kind == "item":
                // a row with its own tap gesture gets the tap; otherwise the tap selects the item
                var rowTaps = target.ItemView.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
                foreach (var tap in rowTaps)
                    SendTapped.Invoke(tap, [target.ItemView, null]);
                return rowTaps.Count > 0 ? null : Select(target);
            case View view when target.Kind == "tap":
                foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                    SendTapped.Invoke(tap, [view, null]);
                return null;
            // a search bar: its keyboard's search key (SearchCommand)
            case SearchBar search: search.OnSearchButtonPressed(); return null;
            case InputView: return $"[{target.Number}] is a text field: type {target.Number} TEXT";
            case Picker: return $"[{target.Number}] is a picker: pick {target.Number} ITEM";
            case DatePicker: return $"[{target.Number}] is a date: date {target.Number} YYYY-MM-DD";
            case TimePicker: return $"[{target.Number}] is a time: time {target.Number} HH:MM";
            default: return $"[{target.Number}] cannot be tapped";
        }
    }

    private static readonly MethodInfo SendTapped =
        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;

    private static string Type(Screen.Target target, string text)
    {
        if (target.Element is not InputView input) return $"[{target.Number}] is not a text field";
        if (input.IsReadOnly) return $"[{target.Number}] is read-only";
        input.Text = text;
        return null;
    }

    private static string Pick(Screen.Target target, string choice)
    {
        if (target.Element is not Picker picker) return $"[{target.Number}] is not a picker";
        var index = picker.Items.IndexOf(picker.Items.FirstOrDefault(i => string.Equals(i, choice, StringComparison.OrdinalIgnoreCase)));
        if (index < 0 && int.TryParse(choice, out var i) && i >= 0 && i < picker.Items.Count) index = i;
        if (index < 0) return $"picker [{target.Number}] has no item \"{choice}\"";
        picker.SelectedIndex = index;
        return null;
    }

    private static string Select(Screen.Target target)
    {
        if (target.Element is not SelectableItemsView list || target.Kind != "item") return $"[{target.Number}] is not a list item";
        switch (list.SelectionMode)
        {
            case SelectionMode.None: return $"the list of [{target.Number}] does not allow selection";
            case SelectionMode.Multiple:
                if (list.SelectedItems.Contains(target.Item)) list.SelectedItems.Remove(target.Item);
                else list.SelectedItems.Add(target.Item);
                return null;
            default: list.SelectedItem = target.Item; return null;
        }
    }

    private static string SetDate(Screen.Target target, string text)
    {
        if (target.Element is not DatePicker dp) return $"[{target.Number}] is not a date";
        if (!DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return "usage: date N yyyy-mm-dd";
        if (date < dp.MinimumDate || date > dp.MaximumDate) return $"{text} is outside {dp.MinimumDate:yyyy-MM-dd}..{dp.MaximumDate:yyyy-MM-dd}";
        dp.Date = date;
        return null;
    }

    private static string SetTime(Screen.Target target, string text)
    {
        if (target.Element is not TimePicker tp) return $"[{target.Number}] is not a time";
        if (!TimeSpan.TryParseExact(text, @"h\:mm", CultureInfo.InvariantCulture, out var time)) return "usage: time N hh:mm";
        tp.Time = time;
        return null;
    }

    private string Back()
    {
        if (OpenAlert != null) return Answer(false); // the system back button cancels an alert
        if (Shell is { FlyoutIsPresented: true } shell)
        {
            shell.FlyoutIsPresented = false;
            return null;
        }
        if (((IWindow)Window).BackButtonClicked()) return null;
        if (Window.Navigation.ModalStack.Count > 0)
        {
            _ = Window.Navigation.PopModalAsync();
            return null;
        }
        Print("(nothing to go back to: the app would go to the background)");
        return null;
    }

    private string Menu()
    {
        if (Shell == null) return "this app has no menu";
        if (OpenAlert != null) return "an alert is open: answer it with yes or no";
        if (Shell.FlyoutBehavior != FlyoutBehavior.Flyout) return "the menu is not available on this page";
        Shell.FlyoutIsPresented = true;
        return null;
    }

    private string MapTap(double x, double y)
    {
        if (OpenAlert != null) return "an alert is open: answer it with yes or no";
        var map = Screen.Print(this).Map;
        if (map?.Map == null) return "no map on this screen";
        map.Tap(new Mapsui.MPoint(x, y));
        return null;
    }

    // ExceptionsHandler takes its log path once (a static) from the app data folder. On the phone each start is a
    // new process; starts made here share one: same file name, in this start's app data folder.
    private static string _logFolder, _logPath;
    private void FollowErrorLog()
    {
        var field = typeof(GeoCampus.Handlers.ExceptionsHandler).GetField("LogFilePath", BindingFlags.Static | BindingFlags.NonPublic);
        if (field == null) return;
        if (_logPath == null) (_logFolder, _logPath) = (Device.AppDataDirectory, (string)field.GetValue(null));
        field.SetValue(null, Path.Combine(Device.AppDataDirectory, Path.GetRelativePath(_logFolder, _logPath)));
    }

    public void Dispose() => Ui.Stop();
}
