/*
 * Shows history on page load: when the settings hold at least one user it shows the loading image
 * for a second, then binds the result of DB.GetHistory(100) as the page's DataContext; otherwise
 * it only shows the empty-users dialog.
 */
using Zaldevik.Classes;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Zaldevik.Pages
{
    public partial class HistoryPage : Page
    {
        public HistoryPage()
        {
            InitializeComponent();
        }
        private async Task LoadDataAsync()
        {
            var data = await DB.GetHistory(100);
            this.DataContext = data;
        }
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // A null Users collection is treated the same as an empty one.
            if (MySettings.Settings.Users != null && MySettings.Settings.Users.Count() > 0)
            {
                AnimatedLoadedImage.Visibility = Visibility.Visible;
                await Task.Delay(1000);
                await LoadDataAsync();
                AnimatedLoadedImage.Visibility = Visibility.Collapsed;
            }
            else
            {
                MyDialog.Show(DispatcherControls.EmptyUsersMessageText, MyDialogWindow.TypeMyDialog.OK);
            }
        }
    }
}
