/*
 * Holds the program's English interface texts as plain public fields. App builds one instance at
 * startup, and the windows read it through Application.Current.
 */
using System;

namespace PhotoEffect
{
    public class ResourcesStrings
    {
        public string strSaveTitle = "Save photo";
        public string strApply = "Apply";
        public string strCancel = "Cancel";
        public string strOriginalPhoto = "Back to the original photo";
        public string strSharpen = "Sharpen";
        public string strSharpenEdge = "Sharpen edge";
        public string strLoginTips = "Please sign in to the photo gallery to save your photo. If you have no account yet, please sign up first.";
        public string strConnectFailed = "The photo gallery could not be reached. Please try again later.";
        /// <summary>
        /// Shown by Login when the user name or the password is empty.
        /// </summary>
        public string strLoginEmpty = "Please enter your user name and password.";
        public string strUploading = "Uploading the photo to the photo gallery...";
        public string strUploadDone = "The photo is uploaded to the photo gallery.";
        public string strUploadFailed = "The photo could not be uploaded to the photo gallery.";
    }
}
