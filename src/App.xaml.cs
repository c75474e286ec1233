using System;
using System.Windows;

namespace PhotoEffect
{
    public partial class App : Application
    {
        public ResourcesStrings _ResourcesStrins;

        public App()
        {
            this.Startup += this.Application_Startup;

            InitializeComponent();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // MainPage's constructor reads the texts, so they must exist before it does.
            _ResourcesStrins = new ResourcesStrings();
            this.RootVisual = new MainPage();
        }
    }
}
