// Stand-in for what MAUI's Android layer does for a running app, which its plain .NET build leaves
// unimplemented: the main thread, MainThread and Preferences, a window with a MauiContext, Shell
// pages created and told they appear where the platform does it, alerts, the back button, and the
// touch screen: taps, typing, switches, list items, pull to refresh and flyout items, with a text
// view of what the current page and any open popup or alert show.
using System.Reflection;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;

namespace Android.Headless;

public sealed class Phone : IDisposable
{
    static readonly Provider provider = new();
    static Phone? current;

    readonly MainLooper looper = new();
    readonly List<(AlertArguments Alert, TaskCompletionSource<bool> Answer)> alerts = new();
    Page? shown;

    public MauiApp App { get; private set; } = null!;
    public Window Window { get; private set; } = null!;

    Phone() { }

    // Installs the platform stand-in and starts the app as MainApplication does on the phone.
    public static Phone Start(Func<MauiApp> createMauiApp)
    {
        current?.Dispose();
        var phone = current = new Phone();
        Install();
        phone.looper.Invoke(() =>
        {
            phone.App = createMauiApp();
            var application = phone.App.Services.GetRequiredService<IApplication>();
            phone.Window = (Window)application.CreateWindow(null);
            var handler = new WindowHandler();
            handler.SetMauiContext(new MauiContext(new Services(phone.App.Services, phone)));
            phone.Window.Handler = handler;
            // The platform's window subscribes for alerts once it is shown.
            var alertManager = typeof(Window).GetProperty("AlertManager", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(phone.Window)!;
            alertManager.GetType().GetMethod("Subscribe")!.Invoke(alertManager, null);
            return 0;
        });
        phone.Settle();
        return phone;
    }

    static void Install()
    {
        DispatcherProvider.SetCurrent(provider);
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [() => current?.looper.IsDispatchRequired == false, (Action<Action>)(action => current?.looper.Dispatch(action))]);
        typeof(Preferences).GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [new FilePreferences()]);
    }

    public Shell Shell => (Shell)Window.Page!;

    public T Run<T>(Func<T> work) => looper.Invoke(work);

    public void Run(Action work) => looper.Invoke(() => { work(); return 0; });

    // Waits until the main thread has had nothing to do for a moment, at most the given time.
    public void Settle(double seconds = 5)
    {
        var end = Environment.TickCount64 + (long)(seconds * 1000);
        do
        {
            while (!looper.IdleFor(TimeSpan.FromMilliseconds(300)) && Environment.TickCount64 < end)
                Thread.Sleep(20);
        }
        while (ShowCurrentPage() && Environment.TickCount64 < end);
    }

    // Creates the shown Shell page where the platform would, and tells it and the page it
    // replaces that they appear and disappear.
    bool ShowCurrentPage() => Run(() =>
    {
        var content = Shell.CurrentItem?.CurrentItem?.CurrentItem;
        if (content != null)
            ((IShellContentController)content).GetOrCreateContent();
        var page = Shell.CurrentPage;
        if (page == shown)
            return false;
        shown?.SendDisappearing();
        shown = page;
        if (page != null)
        {
            // A page on the screen has its platform view, so its alerts are shown at once.
            platformEnabled.SetValue(page, true);
            page.SendAppearing();
        }
        return true;
    });

    // The back button: an open popup takes it first, then the window's page. False when the
    // press was left to the system, which leaves the app.
    public bool Back()
    {
        var handled = Run(() =>
        {
            if (alerts.Count > 0)
                return Answer(alerts[^1].Alert.Cancel);
            if (Popups.LastOrDefault() is { } popup)
            {
                if (popup.CanBeDismissedByTappingOutsideOfPopup)
                    popup.Close();
                return true;
            }
            return ((IWindow)Window).BackButtonClicked();
        });
        Settle();
        return handled;
    }

    // Taps the view named, or showing the text or image file, or the nearest tappable view
    // around it.
    public void Tap(string target)
    {
        Run(() =>
        {
            if (alerts.Count > 0)
            {
                if (!Answer(target))
                    throw new ArgumentException("The alert has no button " + target);
                return;
            }
            for (Element? element = Find(target); element != null; element = element.Parent)
            {
                if (element is VisualElement { IsEnabled: false })
                    break;
                if (element is IButtonController button)
                {
                    button.SendClicked();
                    return;
                }
                if (element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } tap)
                {
                    sendTapped.Invoke(tap, [view, null]);
                    return;
                }
            }
            throw new ArgumentException("Nothing to tap at " + target);
        });
        Settle();
    }

    public void Type(string target, string text)
    {
        Run(() => Near<InputView>(target).Text = text);
        Settle();
    }

    public void Toggle(string target)
    {
        Run(() =>
        {
            var toggle = Near<Switch>(target);
            toggle.IsToggled = !toggle.IsToggled;
        });
        Settle();
    }

    // Picks the list item that shows the text: selects it in a list that selects, else taps it.
    public void Pick(string text)
    {
        Run(() =>
        {
            foreach (var list in Visible(Roots).OfType<ItemsView>())
                foreach (var item in list.ItemsSource?.Cast<object>() ?? [])
                {
                    var view = ItemView(list, item);
                    if (!Visible([view]).Any(element => Texts(element).Contains(text)))
                        continue;
                    if (list is SelectableItemsView { SelectionMode: not SelectionMode.None } selectable)
                        selectable.SelectedItem = item;
                    else
                        sendTapped.Invoke(Visible([view]).OfType<View>().SelectMany(v => v.GestureRecognizers.OfType<TapGestureRecognizer>()).First(), [view, null]);
                    return;
                }
            throw new ArgumentException("No list item shows " + text);
        });
        Settle();
    }

    // Pulls the visible list down: the platform sets IsRefreshing, and the RefreshView reports it.
    public void Pull()
    {
        Run(() => (Visible(Roots).OfType<RefreshView>().FirstOrDefault() ?? throw new ArgumentException("Nothing to pull")).IsRefreshing = true);
        Settle();
    }

    // Picks a flyout item by its title.
    public void Menu(string title)
    {
        Run(() => ((IShellController)Shell).OnFlyoutItemSelected(
            Shell.Items.FirstOrDefault(item => item.Title == title) ?? throw new ArgumentException("No flyout item " + title)));
        Settle();
    }

    // What the screen shows: the flyout when it is open, the current page and any open popup.
    public string Screen() => Run(() =>
    {
        var lines = new List<string>();
        if (Shell.FlyoutIsPresented)
            lines.Add("Меню: " + string.Join(" | ", Shell.Items.Select(item => item.Title)));
        foreach (var (alert, _) in alerts)
        {
            lines.AddRange(["--- alert ---", alert.Title, alert.Message]);
            lines.AddRange(new[] { alert.Accept, alert.Cancel }.OfType<string>().Select(button => $"[{button}]"));
        }
        foreach (var root in alerts.Count > 0 ? [] : Roots)
        {
            if (root is Popup)
                lines.Add("--- popup ---");
            foreach (var element in Visible([root]))
            {
                var name = NameOf(element);
                switch (element)
                {
                    case Label { Text.Length: > 0 } label:
                        lines.Add(label.Text);
                        break;
                    case Button button:
                        lines.Add($"[{button.Text}]");
                        break;
                    case ImageButton { Source: FileImageSource source }:
                        lines.Add($"[{source.File}]");
                        break;
                    case Image { Source: FileImageSource source }:
                        lines.Add($"({source.File})");
                        break;
                    case InputView input:
                        lines.Add($"{name}: «{input.Text}»" + (input is Entry { Placeholder.Length: > 0 } entry ? $" ({entry.Placeholder})" : ""));
                        break;
                    case Switch toggle:
                        lines.Add($"{name}: {(toggle.IsToggled ? "вкл" : "выкл")}");
                        break;
                    case GraphicsView:
                        lines.Add($"({name})");
                        break;
                }
            }
        }
        return string.Join(Environment.NewLine, lines);
    });

    // An alert waits for one of its buttons; the cancel button answers false.
    Task<bool> ShowAlert(Page page, AlertArguments alert)
    {
        var answer = new TaskCompletionSource<bool>();
        alerts.Add((alert, answer));
        return answer.Task;
    }

    bool Answer(string? button)
    {
        var (alert, answer) = alerts[^1];
        if (button == null || (button != alert.Accept && button != alert.Cancel))
            return false;
        alerts.RemoveAt(alerts.Count - 1);
        answer.SetResult(button == alert.Accept);
        return true;
    }

    static readonly PropertyInfo platformEnabled =
        typeof(VisualElement).GetProperty("IsPlatformEnabled", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)!;

    static readonly MethodInfo sendTapped =
        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.NonPublic | BindingFlags.Instance)!;

    IEnumerable<Popup> Popups => Popup.Shown.Where(popup => Ancestors(popup).Contains(Window));

    // What takes touches: the newest open popup, else the current page.
    IEnumerable<Element> Roots => Popups.Any() ? [Popups.Last()] : Shell.CurrentPage is { } page ? [page] : [];

    static IEnumerable<Element> Ancestors(Element element)
    {
        for (var parent = element.Parent; parent != null; parent = parent.Parent)
            yield return parent;
    }

    // The visible elements under the roots, in reading order; a list shows its items' views.
    static IEnumerable<Element> Visible(IEnumerable<Element> roots)
    {
        foreach (var root in roots)
        {
            if (root is VisualElement { IsVisible: false })
                continue;
            yield return root;
            IEnumerable<Element> children = root is ItemsView list
                ? list.ItemsSource?.Cast<object>().Select(item => ItemView(list, item)).ToList() is { Count: > 0 } items
                    ? items
                    : list.EmptyView is View empty ? [empty] : []
                : ((IVisualTreeElement)root).GetVisualChildren().OfType<Element>();
            foreach (var element in Visible(children))
                yield return element;
        }
    }

    static Element ItemView(ItemsView list, object item)
    {
        var view = (Element)list.ItemTemplate.CreateContent();
        view.BindingContext = item;
        return view;
    }

    // The x:Name of an element, from the fields that its XAML root was given.
    static string? NameOf(Element element)
    {
        var root = Ancestors(element).Prepend(element).FirstOrDefault(e => e is ContentPage or Popup);
        return root?.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            .FirstOrDefault(field => typeof(Element).IsAssignableFrom(field.FieldType) && field.GetValue(root) == element)?.Name;
    }

    static IEnumerable<string> Texts(Element element)
    {
        if (NameOf(element) is { } name)
            yield return name;
        switch (element)
        {
            case Label { Text: { } text }: yield return text; break;
            case Button { Text: { } text }: yield return text; break;
            case Entry { Placeholder: { } text }: yield return text; break;
            case ImageButton { Source: FileImageSource source }: yield return source.File; break;
            case Image { Source: FileImageSource source }: yield return source.File; break;
        }
    }

    // The visible element named or showing the target: an exact match first, else one whose text
    // holds it.
    Element Find(string target)
    {
        var visible = Visible(Roots).ToList();
        return visible.FirstOrDefault(element => Texts(element).Contains(target))
            ?? visible.FirstOrDefault(element => Texts(element).Any(text => text.Contains(target)))
            ?? throw new ArgumentException("Nothing on the screen shows " + target);
    }

    // The control of that kind at the target, or the nearest one around it.
    T Near<T>(string target) where T : Element
    {
        for (Element? element = Find(target); element != null; element = element.Parent)
            if (Visible([element]).OfType<T>().FirstOrDefault() is { } found)
                return found;
        throw new ArgumentException($"No {typeof(T).Name} at " + target);
    }

    public void Dispose()
    {
        looper.Quit();
        if (current == this)
            current = null;
    }

    sealed class Provider : IDispatcherProvider
    {
        public IDispatcher? GetForCurrentThread() => current?.looper;
    }

    // The app's services, with the platform's alert dialog that MAUI asks for by its key.
    sealed class Services(IServiceProvider services, Phone phone) : IKeyedServiceProvider
    {
        public object? GetService(Type serviceType) => services.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) =>
            serviceKey is "Microsoft.Maui.Controls.DisplayAlert"
                ? (Func<Page, AlertArguments, Task<bool>>)phone.ShowAlert
                : (services as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException("No service " + serviceType);
    }

    sealed class WindowHandler() : ElementHandler<IWindow, object>(new PropertyMapper<IWindow, WindowHandler>())
    {
        protected override object CreatePlatformElement() => new();
    }
}
