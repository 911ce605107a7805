// Stand-in for the Android API (Android.Content.DialogClickEventArgs), not Android: which dialog button was
// clicked.
using System;

namespace Android.Content
{
    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which)
        {
            Which = which;
        }

        /// <summary>
        /// The button, as a <see cref="DialogButtonType"/> value.
        /// </summary>
        public int Which { get; }
    }
}
