// Part of the phone stand-in (see Program.cs): the platform services that MAUI on plain net10.0
// lacks, each doing the host's part and no more.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using HarmonyLib;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Media;

namespace PhoneHost;

/// <summary>The one UI thread: work posted to it runs between commands; an exception is printed and survived.</summary>
class UiThread : SynchronizationContext
{
    readonly BlockingCollection<(SendOrPostCallback Work, object? State)> queue = new();
    public readonly Thread Thread = Thread.CurrentThread;

    public override void Post(SendOrPostCallback d, object? state) => queue.Add((d, state));

    public override void Send(SendOrPostCallback d, object? state) => d(state);

    public void RunUntilIdle()
    {
        while (queue.TryTake(out var item, 50))
        {
            try { item.Work(item.State); }
            catch (Exception e) { Console.Error.WriteLine($"(exception on the UI thread: {e.GetType().Name}: {e.Message})"); }
        }
    }
}

class Dispatcher(UiThread ui) : IDispatcher, IDispatcherProvider
{
    public bool IsDispatchRequired => Thread.CurrentThread != ui.Thread;

    public bool Dispatch(Action action)
    {
        ui.Post(_ => action(), null);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    public IDispatcher? GetForCurrentThread() => IsDispatchRequired ? null : this;

    class Timer(Dispatcher dispatcher) : IDispatcherTimer
    {
        System.Threading.Timer? timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer != null;
        public event EventHandler? Tick;

        public void Start() => timer ??= new(_ => dispatcher.Dispatch(() =>
        {
            if (!IsRepeating) Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}

/// <summary>The phone's preferences, kept in a file so that they last from one run to the next.</summary>
class FilePreferences(string path) : IPreferences
{
    readonly Dictionary<string, string> values = File.Exists(path)
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))!
        : new();

    /// <summary>
    /// sharedName is ignored here, so every shared name reads and writes the one dictionary and
    /// file, where MAUI keeps a separate store for each shared name.
    /// </summary>
    public bool ContainsKey(string key, string? sharedName = null) => values.ContainsKey(key);

    public void Remove(string key, string? sharedName = null) => Save(() => values.Remove(key));

    public void Clear(string? sharedName = null) => Save(values.Clear);

    public void Set<T>(string key, T value, string? sharedName = null) => Save(() =>
    {
        if (value is null) values.Remove(key);
        else values[key] = Convert.ToString(value, CultureInfo.InvariantCulture)!;
    });

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
        => values.TryGetValue(key, out string? value) ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture) : defaultValue;

    void Save(Action change)
    {
        change();
        File.WriteAllText(path, JsonSerializer.Serialize(values));
    }
}

/// <summary>The photo camera: the next photo taken is the file named by the "photo" command.</summary>
class Camera : IMediaPicker
{
    public static string? NextPhoto;

    public bool IsCaptureSupported => true;

    public Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null)
    {
        FileResult? photo = NextPhoto == null ? null : new(NextPhoto);
        NextPhoto = null;
        return Task.FromResult(photo);
    }

    /// <summary>
    /// Picking from the gallery always yields nothing here, as when a MAUI user cancels the picker.
    /// </summary>
    public Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);
    public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? options = null) => Task.FromResult(new List<FileResult>());
    public Task<FileResult?> PickVideoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);
    public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions? options = null) => Task.FromResult(new List<FileResult>());
    public Task<FileResult?> CaptureVideoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);
}

/// <summary>Named font sizes (FontSize="Title" in XAML).</summary>
class FontSizes : IFontNamedSizeService
{
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10,
        NamedSize.Small or NamedSize.Caption => 12,
        NamedSize.Medium => 17,
        NamedSize.Large => 22,
        NamedSize.Title => 24,
        NamedSize.Subtitle => 20,
        _ => 14,
    };
}

/// <summary>The element handler set on the Application and the Window: it carries the MauiContext.</summary>
class Handler(IMauiContext context) : IElementHandler
{
    public object? PlatformView => null;
    public IElement? VirtualView { get; private set; }
    public IMauiContext? MauiContext => context;
    /// <summary>
    /// The context passed in is ignored, and MauiContext stays the one given to the constructor;
    /// MAUI's ElementHandler takes the new one.
    /// </summary>
    public void SetMauiContext(IMauiContext mauiContext) { }
    public void SetVirtualView(IElement view) => VirtualView = view;
    public void UpdateValue(string property) { }
    public void Invoke(string command, object? args = null) { }
    public void DisconnectHandler() { }
}

/// <summary>What the phone's system does for the app: open a file it was handed, move the cursor,
/// answer permission checks and requests as a user who allows them, and show an alert (printed, then
/// closed with its button).</summary>
static class PhoneSystem
{
    public static VisualElement? Focused;

    public static void Patch()
    {
        Harmony harmony = new("PhoneHost");
        harmony.Patch(AccessTools.Method(typeof(FileBase), "PlatformOpenReadAsync"), new HarmonyMethod(typeof(PhoneSystem), nameof(OpenRead)));
        harmony.Patch(AccessTools.Method(typeof(VisualElement), nameof(VisualElement.Focus)), new HarmonyMethod(typeof(PhoneSystem), nameof(Focus)));
        foreach (string ask in new[] { "CheckStatusAsync", "RequestAsync" })
            harmony.Patch(AccessTools.Method(typeof(Permissions.BasePlatformPermission), ask), new HarmonyMethod(typeof(PhoneSystem), nameof(Granted)));
        harmony.Patch(AccessTools.Method(typeof(Page), nameof(Page.DisplayAlertAsync), [typeof(string), typeof(string), typeof(string), typeof(string), typeof(FlowDirection)]),
            new HarmonyMethod(typeof(PhoneSystem), nameof(Alert)));
    }

    /// <summary>
    /// Prints the alert instead of showing it and answers false at once, as if its cancel button
    /// were pressed; MAUI waits for the user's choice.
    /// </summary>
    static bool Alert(string title, string message, string cancel, ref Task<bool> __result)
    {
        Console.WriteLine($"(alert) {title}: {message} [{cancel}]");
        __result = Task.FromResult(false);
        return false;
    }

    /// <summary>
    /// Every permission check and request reports Granted without asking, where MAUI asks the
    /// platform and the user.
    /// </summary>
    static bool Granted(ref Task<PermissionStatus> __result)
    {
        __result = Task.FromResult(PermissionStatus.Granted);
        return false;
    }

    static bool OpenRead(FileBase __instance, ref Task<Stream> __result)
    {
        __result = Task.FromResult<Stream>(File.OpenRead(__instance.FullPath));
        return false;
    }

    static bool Focus(VisualElement __instance, ref bool __result)
    {
        MoveCursor(__instance);
        __result = true;
        return false;
    }

    public static void MoveCursor(VisualElement? element)
    {
        if (Focused == element) return;
        VisualElement? old = Focused;
        Focused = element;
        if (old != null) ((IView)old).IsFocused = false;
        if (element != null) ((IView)element).IsFocused = true;
    }
}
