using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.Content;
using Java.IO;

namespace ZalviRen.Redbox.Application.Android.Helper
{
    public class LogHelper
    {
        /// <summary>
        /// Copies are written here rather than shared from the log folder, and deletion looks here
        /// too.
        /// </summary>
        static string _fileAttachmentPath = global::Android.App.Application.Context.GetExternalFilesDir(null).AbsolutePath;

        /// <summary>
        /// Sends an email with files attached
        /// </summary>
        public static void SendLogFileAttachments(Activity activity, string emailToAddress)
        {
            // Only files whose path contains ApplicationEventLog are attached; the source logs
            // stay in the personal folder.
            System.Collections.Generic.List<string> attachmentFiles = Directory
                .EnumerateFiles(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal)).ToList()
                .Where(l => l.IndexOf("ApplicationEventLog") > -1).ToList();

            Intent emailIntent;

            switch (attachmentFiles.Count)
            {
                // With no logs the chooser still opens, giving an email without attachments.
                case 0:
                    emailIntent = new Intent(Intent.ActionSend);
                    break;
                case 1:
                    emailIntent = new Intent(Intent.ActionSend);
                    emailIntent.PutExtra(Intent.ExtraStream, GetSingleFileAttachment(attachmentFiles[0]));
                    break;
                default:
                    emailIntent = new Intent(Intent.ActionSendMultiple);
                    // Enumerating the list copies every log; a log that is empty yields a null
                    // entry.
                    emailIntent.PutParcelableArrayListExtra(Intent.ExtraStream, GetMultipleAttachments(attachmentFiles).ToList());
                    break;
            }

            emailIntent.SetType("text/plain");

            emailIntent.PutExtra(Intent.ExtraEmail, new string[] { emailToAddress });

            emailIntent.PutExtra(Intent.ExtraSubject, "Redbox Activity Log");
            // The mail app is let read the attachments' content uris.
            emailIntent.SetFlags(ActivityFlags.NewTask | ActivityFlags.GrantReadUriPermission);

            // The request code 22 lets the result be matched when the chooser returns.
            activity.StartActivityForResult(Intent.CreateChooser(emailIntent, "Send Logs As Attachments"), 22);
        }

        /// <summary>
        /// Removes only the copies in external storage, not the logs they were copied from.
        /// </summary>
        public static void DeleteAttachmentFiles()
        {
            foreach (string logFilePath in Directory
                .EnumerateFiles(_fileAttachmentPath)
                .Where(lf => lf.IndexOf("ApplicationEventLog") > -1))
            {
                System.IO.File.Delete(logFilePath);
            }
        }

        /// <summary>
        /// Gets a file with the file path name saved to external files storage
        /// </summary>
        public static global::Android.Net.Uri GetSingleFileAttachment(string logFilePath)
        {
            // Copy file to elsewhere so that it can be shared while the file is in use.
            byte[] fileBytes = System.IO.File.ReadAllBytes(logFilePath);
            // Empty logs are not copied and give a null uri, so they attach nothing.
            if (fileBytes.Length == 0)
                return null;

            string attachmentFileFullPath = System.IO.Path.Combine(_fileAttachmentPath, System.IO.Path.GetFileName(logFilePath));
            System.IO.File.WriteAllBytes(attachmentFileFullPath, fileBytes);

            Java.IO.File file = new Java.IO.File(attachmentFileFullPath);
            file.SetReadable(true, false);

            // Create a content uri for the file to share, through the app's FileProvider authority
            // as MainActivity shares its files; a plain file uri is refused from Android 7 on.
            var context = global::Android.App.Application.Context;
            return FileProvider.GetUriForFile(context, context.PackageName + ".fileprovider", file);
        }

        /// <summary>
        /// Lazy: each file is copied only when the sequence is enumerated.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<IParcelable> GetMultipleAttachments(List<string> fileList)
        {
            foreach (string logFile in fileList)
            {
                yield return GetSingleFileAttachment(logFile);
            }
        }

    }
}
