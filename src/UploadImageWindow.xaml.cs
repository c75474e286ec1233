using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;

namespace PhotoEffect
{
    public partial class UploadImageWindow : ChildWindow
    {
        private Stream _stream;

        // Sends the JPEG in stream to the gallery as photoeffect<iNumber>.jpg, signed in as the user.
        public UploadImageWindow(int iNumber, Stream stream, string strUserName, string strPassword)
        {
            InitializeComponent();

            _stream = stream;
            this.textBlock1.Text = (System.Windows.Application.Current as App)._ResourcesStrins.strUploading;

            string address = "http://www.photo-gallery.example/social-galleries/index.php/upload/"
                + "?username=" + Uri.EscapeDataString(strUserName ?? "")
                + "&password=" + Uri.EscapeDataString(strPassword ?? "")
                + "&filename=" + Uri.EscapeDataString("photoeffect" + iNumber + ".jpg");
            WebClient uploadClient = new WebClient();
            uploadClient.OpenWriteCompleted += new OpenWriteCompletedEventHandler(webClient_OpenWriteCompleted);
            uploadClient.WriteStreamClosed += new WriteStreamClosedEventHandler(webClient_WriteStreamClosed);
            uploadClient.OpenWriteAsync(new Uri(address, UriKind.Absolute), "POST");
        }

        private void webClient_OpenWriteCompleted(object sender, OpenWriteCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                this.textBlock1.Text = (System.Windows.Application.Current as App)._ResourcesStrins.strUploadFailed;
                return;
            }

            byte[] buffer = new byte[_stream.Length];
            _stream.Position = 0;
            _stream.Read(buffer, 0, buffer.Length);
            e.Result.Write(buffer, 0, buffer.Length);
            e.Result.Close();
        }

        // The answer comes here; a refusal arrives as an error.
        private void webClient_WriteStreamClosed(object sender, WriteStreamClosedEventArgs e)
        {
            if (e.Error == null)
            {
                this.textBlock1.Text = (System.Windows.Application.Current as App)._ResourcesStrins.strUploadDone;
            }
            else
            {
                this.textBlock1.Text = (System.Windows.Application.Current as App)._ResourcesStrins.strUploadFailed;
            }
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
