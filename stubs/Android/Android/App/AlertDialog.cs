// Stand-in for the Android API (Android.App.AlertDialog), not Android: Show prints the dialog to the console error
// stream and tells the host (Shown), which may press a button (Click).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;

namespace Android.App
{
    public class AlertDialog : Java.Lang.Object
    {
        private readonly Dictionary<DialogButtonType, (string Text, EventHandler<DialogClickEventArgs> Handler)> _buttons;

        private AlertDialog(string title, string message, Dictionary<DialogButtonType, (string, EventHandler<DialogClickEventArgs>)> buttons)
        {
            Title = title;
            Message = message;
            _buttons = buttons;
        }

        /// <summary>
        /// Host side: raised for each dialog shown.
        /// </summary>
        public static event Action<AlertDialog> Shown;

        public string Title { get; }

        public string Message { get; }

        /// <summary>
        /// The buttons' texts.
        /// </summary>
        public IEnumerable<string> ButtonTexts
        {
            get { return _buttons.Values.Select(b => b.Text); }
        }

        public void Show()
        {
            Console.Error.WriteLine($"[AlertDialog] {Title}: {Message} [{string.Join(" | ", ButtonTexts)}]");
            Shown?.Invoke(this);
        }

        /// <summary>
        /// Host side: the user presses a button; its handler runs on the UI thread.
        /// </summary>
        public void Click(DialogButtonType which)
        {
            if (_buttons.TryGetValue(which, out var button))
            {
                global::Android.OS.Looper.MainLooper.Run(() => button.Handler?.Invoke(this, new DialogClickEventArgs((int)which)));
            }
        }

        public class Builder : Java.Lang.Object
        {
            private readonly Dictionary<DialogButtonType, (string, EventHandler<DialogClickEventArgs>)> _buttons = new Dictionary<DialogButtonType, (string, EventHandler<DialogClickEventArgs>)>();
            private string _title;
            private string _message;

            public Builder(Context context)
            {
            }

            public Builder SetTitle(string title)
            {
                _title = title;
                return this;
            }

            public Builder SetMessage(string message)
            {
                _message = message;
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                _buttons[DialogButtonType.Positive] = (text, handler);
                return this;
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                _buttons[DialogButtonType.Negative] = (text, handler);
                return this;
            }

            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                _buttons[DialogButtonType.Neutral] = (text, handler);
                return this;
            }

            public AlertDialog Show()
            {
                var dialog = new AlertDialog(_title, _message, new Dictionary<DialogButtonType, (string, EventHandler<DialogClickEventArgs>)>(_buttons));
                dialog.Show();
                return dialog;
            }
        }
    }
}
