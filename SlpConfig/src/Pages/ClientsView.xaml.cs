/*
 * Code-behind for the clients page; it empties the shared Manager device list before building the
 * UI, so every new view starts with no devices shown.
 */
using System.Windows.Controls;


namespace SlpConfig.Pages
{
    /// <summary>
    /// Interaction logic for ClientsView.xaml
    /// </summary>
    public partial class ClientsView : UserControl
    {
        public ClientsView()
        {
            Manager.Instance.Devices.Clear();
            InitializeComponent();
        }
    }
}
