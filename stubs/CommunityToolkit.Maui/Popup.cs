// Stand-in for CommunityToolkit.Maui (net10.0 build only; the phone build takes the package): the
// members that the app's code and XAML use. A shown popup stays in Popup.Shown until it is closed,
// so the host that plays the phone's part can show it.
using CommunityToolkit.Maui.Core;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        // The package registers its popup services here; the stand-in needs none.
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Core
{
    public class PopupClosedEventArgs(object? result, bool wasDismissedByTappingOutsideOfPopup) : EventArgs
    {
        public object? Result { get; } = result;
        public bool WasDismissedByTappingOutsideOfPopup { get; } = wasDismissedByTappingOutsideOfPopup;
    }
}

namespace CommunityToolkit.Maui.Animations
{
    // The app's files import this namespace; nothing in it is called.
    public interface IAnimation;
}

namespace CommunityToolkit.Maui.Views
{
    public class Popup : ContentView
    {
        static readonly List<Popup> shown = new();

        public static readonly BindableProperty CanBeDismissedByTappingOutsideOfPopupProperty =
            BindableProperty.Create(nameof(CanBeDismissedByTappingOutsideOfPopup), typeof(bool), typeof(Popup), true);

        // Popups shown and not yet closed, the newest last.
        public static IReadOnlyList<Popup> Shown => shown;

        public bool CanBeDismissedByTappingOutsideOfPopup
        {
            get => (bool)GetValue(CanBeDismissedByTappingOutsideOfPopupProperty);
            set => SetValue(CanBeDismissedByTappingOutsideOfPopupProperty, value);
        }

        public event EventHandler<PopupClosedEventArgs>? Closed;

        public void Close(object? result = null)
        {
            if (!shown.Remove(this))
                return;
            Closed?.Invoke(this, new PopupClosedEventArgs(result, false));
        }

        internal void Show(Page page)
        {
            Parent = page;
            shown.Add(this);
        }
    }

    public static class PopupExtensions
    {
        public static void ShowPopup<TPopup>(this Page page, TPopup popup) where TPopup : Popup => popup.Show(page);
    }
}
