namespace CYMEVIK
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();

            // Регистрация маршрутов для навигации
            // Route names differ from page names: "ProfilePage" opens SettingPage and
            // "SettingsPage" opens InformPage, matching the Route values of the flyout items in
            // the markup.
            Routing.RegisterRoute("ProfilePage", typeof(ModelPage.SettingPage));
            Routing.RegisterRoute("SettingsPage", typeof(ModelPage.InformPage));
            Routing.RegisterRoute("BluetoothConnect", typeof(ModelPage.BluetoothConnect));
            Routing.RegisterRoute("VideoRecordsPage", typeof(ModelPage.VideoRecordsPage));
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        // Переопределение обработки кнопки "Назад"
        protected override bool OnBackButtonPressed()
        {
            // Если выдвижное меню открыто, закрываем его
            if (Shell.Current.FlyoutIsPresented)
            {
                Shell.Current.FlyoutIsPresented = false;
                // Returning true marks the back press as handled, so only the flyout closes and
                // the current page and navigation stack stay as they are.
                return true;
            }

            // Если мы на главной странице, выходим из приложения
            if (Shell.Current.CurrentPage is MainPage)
            {
                // Returning false leaves the press to the platform, which closes the app from the
                // main screen instead of navigating.
                return false; // Стандартное поведение - выход из приложения
            }

            // Для всех остальных страниц возвращаемся на предыдущую
            return base.OnBackButtonPressed();
        }

        // Обработчики навигации по клику на пункты меню
        private async void OnMainClicked(object sender, EventArgs e)
        {
            await GoToAsync("//MainPage");
        }

        private async void OnProfileClicked(object sender, EventArgs e)
        {
            await GoToAsync("//ProfilePage");
        }

        private async void OnSettingsClicked(object sender, EventArgs e)
        {
            await GoToAsync("//SettingsPage");
        }
    }
}
