using System;
using Android.App;
using Android.Content;

namespace SolvaLin.Droid
{
    /// <summary>
    /// Shows an error to the user in an alert; the handler runs when the alert is dismissed. It may be
    /// called from a worker thread: the alert is shown on the activity's UI thread.
    /// </summary>
    public static class DialogHelper
    {
        public static void ShowError(string title, Exception error, Activity activity, EventHandler handler = null)
        {
            activity.RunOnUiThread(() =>
            {
                new AlertDialog.Builder(activity)
                    .SetTitle(title)
                    .SetMessage(error.Message)
                    .SetPositiveButton("Ok", (sender, e) => { })
                    .SetOnDismissListener(new DismissListener(handler))
                    .Show();
            });
        }

        class DismissListener : Java.Lang.Object, IDialogInterfaceOnDismissListener
        {
            readonly EventHandler _handler;

            public DismissListener(EventHandler handler)
            {
                _handler = handler;
            }

            public void OnDismiss(IDialogInterface dialog)
            {
                if (_handler != null)
                {
                    _handler(dialog, EventArgs.Empty);
                }
            }
        }
    }
}
