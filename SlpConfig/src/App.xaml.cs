using System;
using System.Windows;
using SlpConfig.Pages;

namespace SlpConfig
{
    /// <summary>
    /// The WPF application: one main window that shows one page at a time.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            MainWindow = new Window { Title = "SLP Configuration", Width = 720, Height = 600 };
            MainWindow.Show();
            ShowPage("home", null);
        }

        /// <summary>
        /// Shows a new view of the page with its view model, which init gets first.
        /// </summary>
        public static void ShowPage(string name, Action<object> init)
        {
            FrameworkElement view;
            ViewModelBase model;
            switch (name)
            {
                case "home":
                    view = new HomeView();
                    model = new HomeViewModel();
                    break;
                case "clients":
                    view = new ClientsView();
                    model = new ClientsViewModel();
                    break;
                case "install":
                    view = new InstallView();
                    model = new InstallViewModel();
                    break;
                default:
                    return;
            }
            init?.Invoke(model);
            view.DataContext = model;
            Current.MainWindow.Content = view;
        }

        public static void MessageInfo(string text)
        {
            MessageBox.Show(text, "SLP Configuration", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
