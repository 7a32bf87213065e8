// Stands in for the phone and its platform: one UI thread with a dispatcher, the app's window
// and pages with do-nothing handlers, action sheets, a gallery read from disk and no camera.
// Sign-in's part is setting Session. Tests drive the app through this class as well.
using System.Collections.Concurrent;
using System.Diagnostics.Tracing;
using System.Reflection;
using HarmonyLib;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using UIMock;
using UIMock.Models;

namespace PhoneHost;

public sealed class Phone : IDispatcher, IDispatcherProvider, IMediaPicker
{
    static int requests; // HTTP requests under way
    static long lastWork = Environment.TickCount64; // when the UI thread or a request last finished something
    readonly BlockingCollection<Action> queue = new();
    readonly Thread thread;
    int pending; // work queued or running on the UI thread
    int operations; // async void handlers under way
    Action<string> answer;
    Window window;

    // The question the app waits on (an action sheet or the gallery), or null.
    public string Prompt { get; private set; }

    static Phone()
    {
        // The portable Essentials cannot open a file; the phone reads it from disk.
        new Harmony("PhoneHost").Patch(AccessTools.Method(typeof(FileBase), "PlatformOpenReadAsync"),
            prefix: new HarmonyMethod(typeof(Phone), nameof(OpenFromDisk)));
        _ = new RequestCounter();
    }

    public Phone()
    {
        thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new UiContext(this));
            foreach (var work in queue.GetConsumingEnumerable())
            {
                try { work(); }
                catch (Exception e) { Console.Error.WriteLine(e); }
                lastWork = Environment.TickCount64;
                Interlocked.Decrement(ref pending);
            }
        }) { IsBackground = true };
        thread.Start();
    }

    public void Start(string apiBaseUrl, string registration)
    {
        Session.ApiBaseUrl = apiBaseUrl;
        Session.Registration = registration;
        DispatcherProvider.SetCurrent(this);
        typeof(MediaPicker).GetMethod("SetDefault", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, [this]);
        Run(() =>
        {
            var app = MauiProgram.CreateMauiApp();
            window = (Window)((IApplication)app.Services.GetService(typeof(IApplication))).CreateWindow(null);
            var services = new ServiceCollection()
                .AddKeyedSingleton<Func<Page, ActionSheetArguments, Task<string>>>("Microsoft.Maui.Controls.DisplayActionSheet", (_, _) => ShowActionSheet)
                .BuildServiceProvider();
            window.Handler = new NullHandler(new MauiContext(services));
            window.Page.Handler = new NullHandler(window.Handler.MauiContext);
            return Top();
        });
        Settle();
    }

    // The open modal page, else the current tab's page.
    public Page Top()
    {
        var shell = (Shell)window.Page;
        var page = shell.Navigation.ModalStack.LastOrDefault()
            ?? ((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();
        page.Handler ??= new NullHandler(window.Handler.MauiContext);
        return page;
    }

    // What the top page shows, a line for each visible element that shows something.
    public string Screen() => Run(() => string.Join("\n", Visible(Top())
        .Select(e => (e.StyleId, Text: Shown(e)))
        .Where(e => !string.IsNullOrEmpty(e.Text))
        .Select(e => e.StyleId == null ? Shorten(e.Text) : $"{e.StyleId}: {Shorten(e.Text)}")));

    public void Tap(string target)
    {
        Run(() =>
        {
            var element = Visible(Top()).FirstOrDefault(e => e.StyleId == target || Shown(e) == target)
                ?? throw new ArgumentException($"Nothing shown is named or reads \"{target}\".");
            if (element is Button button)
                button.SendClicked();
            else
            {
                var view = element as View;
                while (view != null && !view.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
                    view = view.Parent as View;
                var tap = view?.GestureRecognizers.OfType<TapGestureRecognizer>().First()
                    ?? throw new ArgumentException($"\"{target}\" cannot be tapped.");
                typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(tap, [view, null]);
            }
            return 0;
        });
        Settle();
    }

    public void Tab(string title)
    {
        Run(() =>
        {
            var item = ((Shell)window.Page).CurrentItem;
            item.CurrentItem = item.Items.FirstOrDefault(s => s.Title == title) ?? throw new ArgumentException($"No tab \"{title}\".");
            return Top();
        });
        Settle();
    }

    // Answers the open question with a line typed by the person.
    public void Answer(string line)
    {
        var reply = answer;
        answer = null;
        Prompt = null;
        Post(() => reply(line));
        Settle();
    }

    // Waits until the UI thread is idle and the app waits on nothing but the person.
    void Settle() => SpinWait.SpinUntil(() => pending == 0
        && (answer != null || operations == 0 && requests == 0)
        && Environment.TickCount64 - lastWork > 200, TimeSpan.FromSeconds(30));

    T Run<T>(Func<T> func)
    {
        var result = new TaskCompletionSource<T>();
        Post(() =>
        {
            try { result.SetResult(func()); }
            catch (Exception e) { result.SetException(e); }
        });
        return result.Task.GetAwaiter().GetResult();
    }

    void Post(Action work)
    {
        Interlocked.Increment(ref pending);
        queue.Add(work);
    }

    Task<T> Ask<T>(string prompt, Func<string, T> read)
    {
        var result = new TaskCompletionSource<T>();
        answer = line => result.SetResult(read(line));
        Prompt = prompt;
        return result.Task;
    }

    Task<string> ShowActionSheet(Page page, ActionSheetArguments sheet)
    {
        var choices = sheet.Buttons.Append(sheet.Destruction).Append(sheet.Cancel).Where(c => c != null).ToList();
        // A line that is no choice dismisses the sheet.
        return Ask($"{sheet.Title}: {string.Join(" | ", choices)}", line => choices.Contains(line) ? line : null);
    }

    static IEnumerable<Element> Visible(Element element) => element is VisualElement { IsVisible: false }
        ? []
        : ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().SelectMany(Visible).Prepend(element);

    static string Shown(Element element) => element switch
    {
        Label label => label.Text,
        Button button => button.Text,
        InputView input => input.Text,
        DatePicker picker => picker.Date?.ToString("dd/MM/yyyy"),
        Image image => image.Source switch
        {
            null => null,
            UriImageSource uri => uri.Uri.OriginalString,
            FileImageSource file => file.File,
            _ => "(picture)",
        },
        WebView { Source: UrlWebViewSource source } => source.Url,
        _ => null,
    };

    static string Shorten(string text) => text.Length > 60 ? $"{text[..40]}…{text[^19..]}" : text;

    static bool OpenFromDisk(FileBase __instance, ref Task<Stream> __result)
    {
        __result = Task.FromResult<Stream>(File.OpenRead(__instance.FullPath));
        return false;
    }

    // The dispatcher, and the gallery without a camera.
    public bool IsDispatchRequired => Thread.CurrentThread != thread;
    public bool Dispatch(Action action) { Post(action); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action) { Task.Delay(delay).ContinueWith(_ => Post(action)); return true; }
    public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
    public IDispatcher GetForCurrentThread() => this;
    public bool IsCaptureSupported => false;
    public Task<FileResult> PickPhotoAsync(MediaPickerOptions options = null) =>
        Ask("Path of the photo to pick (empty line cancels):", line => string.IsNullOrEmpty(line) ? null : new FileResult(Path.GetFullPath(line)));
    public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions options = null) => throw new NotSupportedException();
    public Task<FileResult> CapturePhotoAsync(MediaPickerOptions options = null) => throw new NotSupportedException();
    public Task<FileResult> PickVideoAsync(MediaPickerOptions options = null) => throw new NotSupportedException();
    public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions options = null) => throw new NotSupportedException();
    public Task<FileResult> CaptureVideoAsync(MediaPickerOptions options = null) => throw new NotSupportedException();

    // Keeps the app's awaits on the UI thread and counts its async void handlers.
    sealed class UiContext(Phone phone) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object state) => phone.Post(() => callback(state));
        public override void OperationStarted() => Interlocked.Increment(ref phone.operations);
        public override void OperationCompleted() => Interlocked.Decrement(ref phone.operations);
        public override SynchronizationContext CreateCopy() => this;
    }

    // Counts the app's HTTP requests from HttpClient's own start and stop events, which it
    // writes on the calling thread.
    sealed class RequestCounter : EventListener
    {
        protected override void OnEventSourceCreated(EventSource source)
        {
            if (source.Name == "System.Net.Http")
                EnableEvents(source, EventLevel.Informational);
        }

        protected override void OnEventWritten(EventWrittenEventArgs e)
        {
            if (e.EventName == "RequestStart")
                Interlocked.Increment(ref requests);
            else if (e.EventName == "RequestStop")
            {
                lastWork = Environment.TickCount64;
                Interlocked.Decrement(ref requests);
            }
        }
    }

    // A handler that does nothing: its platform view is itself.
    sealed class NullHandler(IMauiContext context) : IViewHandler
    {
        public IMauiContext MauiContext { get; private set; } = context;
        public IElement VirtualView { get; private set; }
        IView IViewHandler.VirtualView => VirtualView as IView;
        public object PlatformView => this;
        public object ContainerView => null;
        public bool HasContainer { get; set; }
        public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
        public void SetVirtualView(IElement view) => VirtualView = view;
        public void UpdateValue(string property) { }
        public void Invoke(string command, object args = null) { }
        public void DisconnectHandler() { }
        public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
        public void PlatformArrange(Rect frame) { }
    }
}
