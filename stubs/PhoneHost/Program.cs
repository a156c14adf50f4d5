// Stand-in for the phone (Android) and MAUI's platform handlers, which can't be had here. It starts
// the app as Android does (MauiProgram.CreateMauiApp, the App's window, the shell's MainPage),
// prints the top page as text after each command, and takes typed commands, one a line:
//   tap N | tap2 N | type N TEXT | enter N | leave N | pick N TEXT | show TEXT | photo FILE | quit
// Setting: PHONE_PREFERENCES, the file that keeps the app's preferences (default
// phone-preferences.json in the current folder).
using System.Reflection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Media;
using PhoneHost;
using SolteDex;
using ZXing.Net.Maui.Controls;

var ui = new UiThread();
SynchronizationContext.SetSynchronizationContext(ui);
DispatcherProvider.SetCurrent(new PhoneHost.Dispatcher(ui));
SetDefault(typeof(Preferences), new FilePreferences(Environment.GetEnvironmentVariable("PHONE_PREFERENCES") ?? "phone-preferences.json"));
SetDefault(typeof(MediaPicker), new Camera());
DependencyService.Register<IFontNamedSizeService, FontSizes>();
PhoneSystem.Patch();

MauiApp mauiApp = MauiProgram.CreateMauiApp();
MauiContext context = new(mauiApp.Services);
var app = (Application)mauiApp.Services.GetRequiredService<IApplication>();
app.Handler = new Handler(context);
var window = (Window)((IApplication)app).CreateWindow(new ActivationState(context));
window.Handler = new Handler(context);
((IWindow)window).Created();
((IWindow)window).Activated();
var shell = (Shell)window.Page!;
((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();

List<Element> controls = new();
ui.RunUntilIdle();
PrintScreen();
while (Console.ReadLine() is string line)
{
    line = line.Trim();
    if (line == "") continue;
    if (line == "quit") break;
    Console.WriteLine("> " + line);
    try { Do(line); }
    catch (Exception e) { Console.WriteLine($"(nothing done: {e.Message})"); }
    ui.RunUntilIdle();
    PrintScreen();
}
return;

static void SetDefault(Type type, object implementation)
    => type.GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [implementation]);

Page TopPage() => window.Navigation.ModalStack.LastOrDefault() ?? shell.CurrentPage;

void PrintScreen()
{
    Page page = TopPage();
    controls.Clear();
    Console.WriteLine($"--- {page.GetType().Name} ---");
    Print(page);
    Console.WriteLine("---");
}

void Print(Element element)
{
    if (element is VisualElement { IsVisible: false } or VisualElement { HeightRequest: 0 }) return;
    switch (element)
    {
        case Label label:
            if (!string.IsNullOrEmpty(label.Text)) Console.WriteLine(OneLine(label.Text) + Colour(label.TextColor));
            return;
        case Button button:
            Console.WriteLine($"[{Number(button)}] Button {button.Text}{Colour(button.TextColor)}");
            return;
        case ImageButton button:
            Console.WriteLine($"[{Number(button)}] ImageButton {Source(button.Source)}");
            return;
        case Entry entry:
            Console.WriteLine($"[{Number(entry)}] Entry \"{entry.Text}\"{(string.IsNullOrEmpty(entry.Placeholder) ? "" : $" ({entry.Placeholder})")}{Keyboard(entry.Keyboard)}{(entry.IsFocused ? " <cursor>" : "")}");
            return;
        case Picker picker:
            Console.WriteLine($"[{Number(picker)}] Picker \"{picker.SelectedItem}\": {string.Join(" | ", picker.Items)}");
            return;
        case ItemsView or ListView:
            Console.WriteLine($"[{Number(element)}] List");
            foreach (var row in Rows(element)) Console.WriteLine("    - " + string.Join(" | ", row.Texts));
            return;
        case Image image when image.GestureRecognizers.OfType<TapGestureRecognizer>().Any(g => g.NumberOfTapsRequired == 2):
            Console.WriteLine($"[{Number(image)}] Image {Source(image.Source)} (double tap)");
            return;
        case CameraBarcodeReaderView:
            Console.WriteLine("(camera)");
            return;
        case ActivityIndicator { IsRunning: true }:
            Console.WriteLine("(busy)");
            return;
    }
    foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>()) Print(child);
}

int Number(Element control)
{
    controls.Add(control);
    return controls.Count;
}

static string OneLine(string text) => text.Replace("\r\n", " / ").Replace("\n", " / ");

static string Colour(Color? colour) => colour == null ? ""
    : " [" + (typeof(Colors).GetFields().FirstOrDefault(f => colour.Equals(f.GetValue(null)))?.Name ?? colour.ToArgbHex()) + "]";

static string Keyboard(Keyboard keyboard) => keyboard == Microsoft.Maui.Keyboard.Default ? ""
    : " {" + typeof(Keyboard).GetProperties().FirstOrDefault(p => p.PropertyType == typeof(Keyboard) && p.GetValue(null) == keyboard)?.Name + "}";

// An image file's name, or what the phone would load from a stream source: the bytes it yields.
static string Source(ImageSource? source) => source is StreamImageSource photo ? $"photo {Bytes(photo)} bytes" : (source as FileImageSource)?.File ?? "";

static long Bytes(StreamImageSource source)
{
    using Stream? stream = source.Stream(CancellationToken.None).Result;
    return stream == null ? 0 : PridaRen.General.GetBytesFromStream(stream).Length;
}

// Each row of a list, drawn from the list's item template: the texts of its labels.
static IEnumerable<(object Item, List<string> Texts)> Rows(Element list)
{
    var (items, template) = list is ListView lv ? (lv.ItemsSource, lv.ItemTemplate) : (((ItemsView)list).ItemsSource, ((ItemsView)list).ItemTemplate);
    foreach (object item in items ?? Array.Empty<object>())
    {
        object content = template.CreateContent();
        var view = content is ViewCell cell ? cell.View : (View)content;
        view.BindingContext = item;
        yield return (item, Descendants(view).OfType<Label>().Select(l => l.Text).Where(t => !string.IsNullOrEmpty(t)).ToList());
    }
}

static IEnumerable<Element> Descendants(Element element)
    => ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().SelectMany(c => Descendants(c).Prepend(c));

void Do(string line)
{
    string[] words = line.Split(' ', 3);
    string rest = line.Contains(' ') ? line[(line.IndexOf(' ') + 1)..] : "";
    Element Control() => controls[int.Parse(words[1]) - 1];
    string Text() => words.Length > 2 ? words[2] : "";
    switch (words[0])
    {
        // SendClicked raises Clicked and runs the button's command only; a tap on a phone also
        // raises Pressed and Released first.
        case "tap":
            ((IButtonController)Control()).SendClicked();
            break;
        case "tap2":
            var image = (View)Control();
            foreach (var gesture in image.GestureRecognizers.OfType<TapGestureRecognizer>().Where(g => g.NumberOfTapsRequired == 2))
                typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(gesture, [image, null]);
            break;
        case "type":
            var entry = (Entry)Control();
            PhoneSystem.MoveCursor(entry);
            // The whole text is set in one step, so TextChanged fires once per command rather than
            // once per keystroke as on a phone.
            entry.Text = Text();
            break;
        case "enter":
            ((IEntryController)Control()).SendCompleted();
            break;
        case "leave":
            if (PhoneSystem.Focused == Control()) PhoneSystem.MoveCursor(null);
            break;
        case "pick":
            Pick(Control(), Text());
            break;
        case "show":
            Show(rest);
            break;
        case "photo":
            Camera.NextPhoto = Path.GetFullPath(rest);
            break;
        default:
            throw new ArgumentException("unknown command " + words[0]);
    }
}

void Pick(Element control, string text)
{
    if (control is Picker picker)
    {
        picker.SelectedIndex = picker.Items.IndexOf(text);
        return;
    }
    object item = Rows(control).First(r => r.Texts.Contains(text)).Item;
    if (control is ListView list) list.SelectedItem = item;
    else ((SelectableItemsView)control).SelectedItem = item;
}

// The camera is shown a QR code holding the text.
void Show(string text)
{
    var camera = Descendants(TopPage()).OfType<CameraBarcodeReaderView>().First();
    var matrix = new ZXing.QrCode.QRCodeWriter().encode(text, ZXing.BarcodeFormat.QR_CODE, 300, 300,
        new Dictionary<ZXing.EncodeHintType, object> { [ZXing.EncodeHintType.CHARACTER_SET] = "UTF-8" });
    byte[] grey = new byte[matrix.Width * matrix.Height];
    for (int y = 0; y < matrix.Height; y++)
        for (int x = 0; x < matrix.Width; x++)
            grey[y * matrix.Width + x] = matrix[x, y] ? (byte)0 : (byte)255;
    // The frame is decoded once for each show command, where a phone's camera keeps sending
    // frames, so BarcodesDetected fires at most once per command.
    camera.ProcessFrame(grey, matrix.Width, matrix.Height);
}
