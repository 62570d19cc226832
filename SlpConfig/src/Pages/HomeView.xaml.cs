using System;
using System.Windows;
using System.Windows.Controls;


namespace SlpConfig.Pages
{
    /// <summary>
    /// Interaction logic for HomeView.xaml
    /// </summary>
    public partial class HomeView : UserControl
    {
        public HomeView()
        {
            InitializeComponent();

            // GetInfo has to run before Version is read, because the check below uses the
            // refreshed value.
            IISManager.Instance.Api.GetInfo();
            if (IISManager.Instance.Api.Version == "0.0.0.0")
            {
                App.MessageInfo("There is a problem with web application " + IISManager.Instance.Api.Name + "." + Environment.NewLine + "Please fix the problem using IIS.");
            }
            IISManager.Instance.Admin.GetInfo();
            if (IISManager.Instance.Admin.Version == "0.0.0.0")
            {
                App.MessageInfo("There is a problem with web application " + IISManager.Instance.Admin.Name + "." + Environment.NewLine + "Please fix the problem using IIS.");
            }
        }
    }
}
