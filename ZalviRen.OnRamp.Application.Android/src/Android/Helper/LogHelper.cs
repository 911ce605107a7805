/*
 * Collects the event-log text files from the app's Personal folder and copies each non-empty one
 * to the external storage root, readable by all apps. It then offers the copies to a mail app
 * through a chooser, as one attachment or several. DeleteAttachmentFiles removes only those
 * external copies, and MainActivity calls it from OnDestroy. The copies therefore survive until
 * the activity ends, so the receiving app can still read them.
 */
using Android.App;
using Android.Content;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Net;
using Android.Systems;
using ZalviRen.OnRamp.Application;

namespace ZalviRen.OnRamp.Application.Android.Helper
{
    public class LogHelper
    {
        /// <summary>
        /// Copies are written here, and DeleteAttachmentFiles scans the same folder to remove them.
        /// </summary>
        private static string _fileAttachmentPath = global::Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;

        public static void SendLogFileAttachments(Activity activity, string emailToAddress)
        {
            Intent sendIntent;
            // The match is on the full path and can occur anywhere in it. Originals are read from
            // the Personal folder, not from the copy folder.
            var attachmentFiles = new List<string>(Directory.EnumerateFiles(Environment.GetFolderPath(Environment.SpecialFolder.Personal))).Where(l => l.IndexOf("ApplicationEventLog") > -1).ToList(); //Get lgfiles
            // The file count picks the intent shape. No files gives a plain send with no stream.
            // One file gives a single URI in ExtraStream. Two or more, for example three logs,
            // give ActionSendMultiple with a list of three URIs.
            switch (attachmentFiles.Count)
            {
                case 0:
                    sendIntent = new Intent(Intent.ActionSend);
                    break;
                case 1:
                    sendIntent = new Intent(Intent.ActionSend);
                    sendIntent.PutExtra(Intent.ExtraStream, GetSingleFileAttachment(attachmentFiles[0]));
                    break;
                default:
                    sendIntent = new Intent(Intent.ActionSendMultiple);
                    sendIntent.PutParcelableArrayListExtra(Intent.ExtraStream, GetMultipleAttachments(attachmentFiles).ToList());
                    break;
            }
            sendIntent.SetType("text/plain");
            sendIntent.PutExtra(Intent.ExtraEmail, new[] { emailToAddress });
            sendIntent.PutExtra(Intent.ExtraSubject, "OnRamp Activity Log");
            // NewTask lets the chooser start as its own task.
            sendIntent.SetFlags(ActivityFlags.NewTask);
            // The copies stay until MainActivity is destroyed, so the mail app can read them.
            activity.StartActivityForResult(Intent.CreateChooser(sendIntent, "Send Logs As Attachments"), 22); // 22 is last activity result
        }

        public static void DeleteAttachmentFiles()
        {
            // Only the copies in external storage are deleted; the originals in the Personal
            // folder stay.
            var logFiles = Directory.EnumerateFiles(_fileAttachmentPath).Where(lf => lf.IndexOf("ApplicationEventLog") > -1).ToList();
            foreach (var files in logFiles)
            {
                File.Delete(files);
            }
        }
        /// <summary>
        /// Getting the single file attachment
        /// </summary>
        /// <param name="logFilePath"></param>
        /// <returns></returns>
        public static global::Android.Net.Uri GetSingleFileAttachment(string logFilePath)
        {
            var fileContents = File.ReadAllBytes(logFilePath);
            // An empty log is not copied, and null is returned. That null becomes the stream
            // extra, or an entry in the list.
            if (fileContents.Length == 0)
                return null;
            // The copy keeps the original file name, so a later send overwrites the copy from an
            // earlier one.
            var fileName = Path.Combine(_fileAttachmentPath,Path.GetFileName(logFilePath));
            File.WriteAllBytes(fileName, fileContents);
            var logFile = new Java.IO.File(fileName);
            // Readable by every app, not only the owner, so the mail app can open the file URI.
            logFile.SetReadable(true, false);
            return global::Android.Net.Uri.FromFile(logFile);
        }

        /// <summary>
        /// Getting the multiple attachments
        /// </summary>
        /// <param name="fileList"></param>
        /// <returns></returns>
        public static IEnumerable<global::Android.OS.IParcelable> GetMultipleAttachments(List<string> fileList)
        {
            // This runs lazily: the files are copied only when SendLogFileAttachments materializes
            // the sequence with ToList.
            foreach (var logFile in fileList)
            {
                yield return GetSingleFileAttachment(logFile);
            }
        }
    }
}
