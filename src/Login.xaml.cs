/*
 * Asks for the gallery user name and password. If either field is empty, it puts the empty-fields
 * text in strValue, sets _bIsNeedResetLogin, raises MessageBoxChange and closes with DialogResult
 * false. Otherwise it replaces Data.txt in the application's isolated storage with both values and
 * closes with true.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;

namespace PhotoEffect
{
    public partial class Login : ChildWindow
    {
        public event EventHandler<EventArgs> MessageBoxChange;

        public bool _bIsNeedResetLogin = false;
        public string strValue = "";

        public Login()
        {
            InitializeComponent();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.textBox1.Text == "" || this.passwordBox1.Password == "")
            {
                // The page shows the message, then this window again.
                strValue = (System.Windows.Application.Current as App)._ResourcesStrins.strLoginEmpty;
                _bIsNeedResetLogin = true;
                if (MessageBoxChange != null)
                {
                    MessageBoxChange(this, EventArgs.Empty);
                }
                this.DialogResult = false;
                return;
            }

            // Kept in the form MainPage.Loading() reads; the next Save signs in with it.
            using (IsolatedStorageFile storeFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // FileMode.Create truncates an existing Data.txt, so only the latest name and
                // password are kept.
                using (IsolatedStorageFileStream isfs = new IsolatedStorageFileStream("Data.txt", FileMode.Create, storeFile))
                {
                    // The writer is never disposed, so Flush is what moves its buffered text into
                    // isfs before the using block closes the stream.
                    StreamWriter writer = new StreamWriter(isfs);
                    writer.Write("UserName:" + this.textBox1.Text + ";Password:" + this.passwordBox1.Password + ";");
                    writer.Flush();
                }
            }

            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
