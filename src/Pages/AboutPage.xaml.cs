/*
 * Builds the about page: the constructor shows the application version, links either open the
 * license text in a dialog or go to the system handler for their address, and Page_Loaded fills a
 * thanks list whose images download one by one as each Image loads.
 */
using Zaldevik.Classes;
using Zaldevik.Properties;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;

namespace Zaldevik.Pages
{
    public partial class AboutPage : Page
    {
        public AboutPage()
        {
            InitializeComponent();
            VersionApplicationLabel.Content = VersionDispatcher.GetVersionApplication();
        }
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // A hyperlink whose CommandParameter is "EULA" shows the license text from resources
            // in a dialog, and any other link is started as a process. Setting Handled keeps the
            // page from navigating itself.
            if ((sender as Hyperlink).CommandParameter as string == "EULA") { MyDialog.Show(Properties.Resources.EULA, MyDialogWindow.TypeMyDialog.OK); }
            else Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
        private void LinkButton_Click(object sender, RoutedEventArgs e)
        {
            string link = (sender as Button).CommandParameter as string;
            // Only parameters starting with "http" are launched, so any other string does nothing.
            if (link.StartsWith("http")) Process.Start(new ProcessStartInfo(link));
        }
        private void Page_Loaded(object sender, RoutedEventArgs e) 
        {
            LoadThanks();
        }
        private void LoadThanks()
        {
            // Keys are link strings and values pair an image address with a display name;
            // Dictionary.Add throws on a duplicate key, and "null" here is an ordinary string key,
            // not a null reference.
            Dictionary<string, KeyValuePair<string, string>> thanksCollection = new Dictionary<string, KeyValuePair<string, string>>();
            thanksCollection.Add("null", new KeyValuePair<string, string>("https://images.example/thanks/helper.jpg", "Анна"));
            thanksCollection.Add("https://contributor.example", new KeyValuePair<string, string>("https://contributor.example/avatar.png", "Contributor"));
            ThanksItemsControl.ItemsSource = thanksCollection;
        }
        private async void ThanksImage_Loaded(object sender, RoutedEventArgs e)
        {
            Image thiz = sender as Image;
            // The image stays disabled while its source downloads from the address in its Tag.
            thiz.IsEnabled = false;
            string url = thiz.Tag as string;
            thiz.Source = await DispatcherControls.GetImageFromUri(url);
            thiz.IsEnabled = true;
        }
    }
}
