/*
 * Uploads a JPEG stream to the photo gallery and reports the outcome in the window's text. The
 * constructor shows the uploading text and starts an asynchronous POST whose URL carries the
 * escaped name, password and file name. request_GetRequestStream then sends the whole stream as
 * the body and waits for the answer. Both callbacks pass the outcome through
 * Dispatcher.BeginInvoke to ShowResult, which shows the done or the failed text.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;

namespace PhotoEffect
{
    public partial class UploadImageWindow : ChildWindow
    {
        /// <summary>
        /// Read only in request_GetRequestStream, after the constructor has returned, so the caller
        /// must keep the stream open until then.
        /// </summary>
        private Stream _stream;

        // Sends the JPEG in stream to the gallery as photoeffect<iNumber>.jpg, signed in as the user.
        public UploadImageWindow(int iNumber, Stream stream, string strUserName, string strPassword)
        {
            InitializeComponent();

            _stream = stream;
            this.textBlock1.Text = (System.Windows.Application.Current as App)._ResourcesStrins.strUploading;

            // A null user name or password is sent as an empty value, and each part is escaped so
            // that an '&' or '=' in it cannot split the query.
            string address = "http://www.photo-gallery.example/social-galleries/index.php/upload/"
                + "?username=" + Uri.EscapeDataString(strUserName ?? "")
                + "&password=" + Uri.EscapeDataString(strPassword ?? "")
                + "&filename=" + Uri.EscapeDataString("photoeffect" + iNumber + ".jpg");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(address, UriKind.Absolute));
            request.Method = "POST";
            request.BeginGetRequestStream(new AsyncCallback(request_GetRequestStream), request);
        }

        // Writes the photo as the body of the POST, then asks for the answer.
        private void request_GetRequestStream(IAsyncResult result)
        {
            HttpWebRequest request = (HttpWebRequest)result.AsyncState;
            try
            {
                Stream requestStream = request.EndGetRequestStream(result);
                byte[] buffer = new byte[_stream.Length];
                // Rewinds first, so a stream left at its end by whoever wrote the JPEG is still
                // sent from its start.
                _stream.Position = 0;
                _stream.Read(buffer, 0, buffer.Length);
                requestStream.Write(buffer, 0, buffer.Length);
                requestStream.Close();
                request.BeginGetResponse(new AsyncCallback(request_GetResponse), request);
            }
            catch (WebException)
            {
                this.Dispatcher.BeginInvoke(new Action<bool>(ShowResult), false);
            }
        }

        // The answer comes here, off the UI thread; a refusal arrives as a WebException.
        private void request_GetResponse(IAsyncResult result)
        {
            HttpWebRequest request = (HttpWebRequest)result.AsyncState;
            bool bDone = true;
            try
            {
                // Only whether a response arrives without a WebException counts; the response is
                // closed without reading its body.
                request.EndGetResponse(result).Close();
            }
            catch (WebException)
            {
                bDone = false;
            }
            this.Dispatcher.BeginInvoke(new Action<bool>(ShowResult), bDone);
        }

        private void ShowResult(bool bDone)
        {
            if (bDone)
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
