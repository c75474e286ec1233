using System;
using System.Windows;
using System.Windows.Controls;

namespace PhotoEffect
{
    public partial class Advertisement : ChildWindow
    {
        private MainPage _mainPage;
        private Visibility _webBrowser1Visibility;
        private Visibility _webBrowser2Visibility;

        // bIsSecond: the second banner's page instead of the first's.
        public Advertisement(bool bIsSecond, MainPage mainPage)
        {
            InitializeComponent();

            // A WebBrowser draws over every other element, so the page's banners would cover
            // this window: they are collapsed while it is open.
            _mainPage = mainPage;
            _webBrowser1Visibility = mainPage.webBrowser1.Visibility;
            _webBrowser2Visibility = mainPage.webBrowser2.Visibility;
            mainPage.webBrowser1.Visibility = Visibility.Collapsed;
            mainPage.webBrowser2.Visibility = Visibility.Collapsed;
            this.Closed += new EventHandler(Advertisement_Closed);

            if (bIsSecond)
            {
                this.webBrowser1.Navigate(new Uri("http://www.photo-gallery.example/myoindex2.php?pcode=photoeffect"));
            }
            else
            {
                this.webBrowser1.Navigate(new Uri("http://www.photo-gallery.example/myoindex.php?pcode=photoeffect"));
            }
        }

        private void Advertisement_Closed(object sender, EventArgs e)
        {
            _mainPage.webBrowser1.Visibility = _webBrowser1Visibility;
            _mainPage.webBrowser2.Visibility = _webBrowser2Visibility;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
