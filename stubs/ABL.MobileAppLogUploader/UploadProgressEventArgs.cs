// Stand-in for the upload progress arguments of the company log uploader ABL.MobileAppLogUploader
// (not served by NuGet).
using System;

namespace ABL.MobileAppLogUploader
{
    /// <summary>
    /// How much of one log has been written.
    /// </summary>
    public class UploadProgressEventArgs : EventArgs
    {
        public UploadProgressEventArgs(int percentComplete)
        {
            PercentComplete = percentComplete;
        }

        public int PercentComplete { get; private set; }
    }
}
