// Stand-in for Android.App: activities with their lifecycle and back stack, services, dialogs.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    /// <summary>
    /// Activities, services, dialogs and fragments for the device's ActivityThread to run: it
    /// drives the activity lifecycle calls and hands back results, Dialog.Show adds the dialog to
    /// its shared list of dialogs on screen, and fragment transactions run their steps on Commit.
    /// </summary>
    public enum Result { Canceled = 0, Ok = -1, FirstUser = 1 }
    public enum StartCommandResult { NotSticky = 2, Sticky = 1, RedeliverIntent = 3 }
    [Flags] public enum StartCommandFlags { Redelivery = 1, Retry = 2 }
    [Flags] public enum PendingIntentFlags { UpdateCurrent = 134217728, Immutable = 67108864 }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public bool MainLauncher { get; set; }
        public string Name { get; set; }
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool AlwaysRetainTaskState { get; set; }
        public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
        public bool NoHistory { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string DataHost { get; set; }
        public string DataPath { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceAttribute : Attribute
    {
        public string Name { get; set; }
        public bool Exported { get; set; }
    }

    public class Application : ContextWrapper
    {
        public static new Context Context => ActivityThread.App;
    }

    public abstract class Service : ContextWrapper
    {
        public virtual void OnCreate() { }
        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public virtual void OnDestroy() { }
        public abstract IBinder OnBind(Intent intent);
    }

    public class ActionBar : Java.Lang.Object
    {
        public bool IsShowing { get; private set; } = true;
        public string Title { get; set; }
        public void Hide() => IsShowing = false;
        public void Show() => IsShowing = true;
    }

    public class PendingIntent : Java.Lang.Object
    {
        PendingIntent(Intent intent) { Intent = intent; }
        public Intent Intent { get; }
        /// <summary>
        /// The context, request code and flags are ignored, and each call makes a new object,
        /// unlike Android, where a matching intent and request code give back the same
        /// PendingIntent and the flags can update it.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(intent);
    }

    public class Activity : ContextWrapper
    {
        View _content;
        internal Activity Caller;
        internal int RequestCode = -1;
        internal Result ResultCode = Result.Canceled;
        internal Intent ResultData;
        public bool Resumed { get; private set; }

        public Intent Intent { get; set; }
        public bool IsFinishing { get; private set; }
        public ActionBar ActionBar { get; } = new ActionBar();
        public Window Window { get; } = new Window();
        public Java.Lang.Class Class => new Java.Lang.Class(GetType());
        public View ContentView => _content;
        public LayoutInflater LayoutInflater => new LayoutInflater(this);
        public FragmentManager FragmentManager => new FragmentManager(this);
        public Application Application => ActivityThread.App;
        public virtual MenuInflater MenuInflater => new MenuInflater(this);
        public Android.Content.PM.ScreenOrientation RequestedOrientation { get; set; }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnRestart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual void OnWindowFocusChanged(bool hasFocus) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults) { }
        public virtual void OnBackPressed() => Finish();

        // The runtime's calls into the lifecycle.
        internal void CallCreate() => OnCreate(null);
        internal void CallStart() => OnStart();
        internal void CallRestart() => OnRestart();
        internal void CallResume() { OnResume(); Resumed = true; }
        internal void CallPause() { OnPause(); Resumed = false; }
        internal void CallStop() => OnStop();
        internal void CallDestroy() => OnDestroy();
        internal void CallActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
        public void DeliverNewIntent(Intent intent) => OnNewIntent(intent);
        /// <summary>
        /// Every permission asked for is reported as granted in this stub, while Android reports
        /// each one as the user or the system decided.
        /// </summary>
        internal void CallPermissionsResult(int code, string[] perms) => OnRequestPermissionsResult(code, perms, perms.Select(_ => Android.Content.PM.Permission.Granted).ToArray());

        public virtual void SetContentView(int layoutResID) => SetContentView(LayoutInflater.Inflate(layoutResID, null));
        public virtual void SetContentView(View view) { _content = view; }
        public T FindViewById<T>(int id) where T : View => _content?.FindViewById<T>(id);
        public View FindViewById(int id) => _content?.FindViewById<View>(id);

        public void StartActivityForResult(Intent intent, int requestCode) => ActivityThread.Launch(intent, this, requestCode);
        public void StartActivityForResult(Type type, int requestCode) => StartActivityForResult(new Intent(this, type), requestCode);
        public void SetResult(Result resultCode) { ResultCode = resultCode; }
        public void SetResult(Result resultCode, Intent data) { ResultCode = resultCode; ResultData = data; }

        public virtual void Finish()
        {
            if (IsFinishing) return;
            IsFinishing = true;
            ActivityThread.OnUiThread(() => ActivityThread.Finished(this));
        }

        public void FinishAffinity()
        {
            foreach (var a in ActivityThread.BackStack.ToList()) a.Finish();
            Finish();
        }

        /// <summary>
        /// Does nothing here, unlike Android, which applies the given enter and exit animations to
        /// the transition.
        /// </summary>
        public void OverridePendingTransition(int enterAnim, int exitAnim) { }
        /// <summary>On the UI thread the action runs at once, as Android's does; from another thread it is posted.</summary>
        public void RunOnUiThread(Action action) => ActivityThread.OnUiThread(action);
    }

    public class FragmentManager : Java.Lang.Object
    {
        internal FragmentManager(Activity activity) { Activity = activity; }
        internal Activity Activity { get; }
        public FragmentTransaction BeginTransaction() => new FragmentTransaction(Activity);
    }

    /// <summary>Places fragments' views into their containers in the activity's view tree on Commit.</summary>
    public class FragmentTransaction : Java.Lang.Object
    {
        readonly Activity _activity;
        readonly List<Action> _steps = new List<Action>();
        internal FragmentTransaction(Activity activity) { _activity = activity; }

        public FragmentTransaction Add(int containerViewId, Fragment fragment)
        {
            _steps.Add(() =>
            {
                var container = _activity.FindViewById<ViewGroup>(containerViewId);
                fragment.Activity = _activity;
                fragment.OnCreate(null);
                fragment.View = fragment.OnCreateView(_activity.LayoutInflater, container, null);
                if (fragment.View != null)
                {
                    container.AddView(fragment.View);
                    ActivityThread.Post(() => fragment.View.ViewTreeObserver.DispatchGlobalLayout());
                }
                fragment.OnResume();
            });
            return this;
        }

        public FragmentTransaction Remove(Fragment fragment)
        {
            _steps.Add(() =>
            {
                fragment.OnPause();
                fragment.View?.Parent?.RemoveView(fragment.View);
                fragment.OnDestroyView();
                fragment.View = null;
            });
            return this;
        }

        /// <summary>
        /// The name is ignored and nothing goes on a back stack, so Back finishes the activity
        /// instead of undoing the transaction as it would on Android.
        /// </summary>
        public FragmentTransaction AddToBackStack(string name) => this;
        /// <summary>
        /// Steps run at once on the calling thread and 0 is returned, unlike Android, which
        /// schedules the commit on the main thread and returns a back stack id, or a negative
        /// number when AddToBackStack was not called.
        /// </summary>
        public int Commit() { foreach (var s in _steps) s(); return 0; }
    }

    public class Fragment : Java.Lang.Object
    {
        public Activity Activity { get; internal set; }
        public Context Context => Activity;
        public View View { get; internal set; }
        public Android.Content.Res.Resources Resources => Activity.Resources;
        public virtual void OnCreate(Bundle savedInstanceState) { }
        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
        public virtual void OnResume() { }
        public virtual void OnPause() { }
        public virtual void OnDestroyView() { }
    }

    /// <summary>A "please wait" dialog.</summary>
    public class ProgressDialog : AlertDialog
    {
        public ProgressDialog(Context context) : base(context) { }
        public static ProgressDialog Show(Context context, string title, string message)
        {
            var d = new ProgressDialog(context) { Title = title, Message = message, Cancelable = false };
            d.Show();
            return d;
        }
    }

    public class DialogFragment : Fragment
    {
        Dialog _dialog;
        public virtual Dialog OnCreateDialog(Bundle savedInstanceState) => new Dialog(Activity);
        /// <summary>
        /// The tag is ignored and the fragment is not added through the manager, unlike Android,
        /// whose Show commits a transaction that adds it under that tag.
        /// </summary>
        public void Show(FragmentManager manager, string tag)
        {
            Activity = manager.Activity;
            _dialog = OnCreateDialog(null);
            _dialog.Show();
        }
        public void Dismiss() => _dialog?.Dismiss();
    }

    /// <summary>A dialog holding a date picker, with OK and Cancel.</summary>
    public class DatePickerDialog : AlertDialog
    {
        public interface IOnDateSetListener { void OnDateSet(DatePicker view, int year, int month, int dayOfMonth); }

        public DatePickerDialog(Context context, IOnDateSetListener listener, int year, int month, int dayOfMonth) : base(context)
        {
            var picker = new DatePicker(context);
            picker.UpdateDate(year, month, dayOfMonth);
            View = picker;
            Title = "Set date";
            Buttons.Add(("OK", -1, (s, e) => listener.OnDateSet(picker, picker.Year, picker.Month, picker.DayOfMonth)));
            Buttons.Add(("Cancel", -2, null));
        }
    }

    public class Dialog : Java.Lang.Object, IDialogInterface
    {
        public Dialog(Context context) { Owner = context as Activity; }
        public Activity Owner { get; internal set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public View View { get; set; }
        public bool Cancelable { get; set; } = true;
        public bool IsShowing => ActivityThread.Dialogs.Contains(this);
        internal IDialogInterfaceOnDismissListener DismissListener;
        internal IDialogInterfaceOnCancelListener CancelListener;
        public readonly List<(string Text, int Which, EventHandler<DialogClickEventArgs> Handler)> Buttons = new List<(string, int, EventHandler<DialogClickEventArgs>)>();
        public string[] Items;
        public bool SingleChoice;
        public int CheckedItem = -1;
        public bool[] CheckedItems;
        internal EventHandler<DialogMultiChoiceClickEventArgs> MultiChoiceHandler;
        internal EventHandler<DialogClickEventArgs> ItemHandler;

        public virtual void SetContentView(int layoutResID) => View = new LayoutInflater(Owner).Inflate(layoutResID, null);
        public virtual void SetContentView(View view) => View = view;
        public void SetTitle(string title) => Title = title;
        public void SetCancelable(bool flag) => Cancelable = flag;
        /// <summary>
        /// Ignored in this stub; on Android a true value lets a touch outside the window cancel the
        /// dialog.
        /// </summary>
        public void SetCanceledOnTouchOutside(bool cancel) { }
        public T FindViewById<T>(int id) where T : View => View?.FindViewById<T>(id);

        public void Show() => ActivityThread.OnUiThread(() =>
        {
            if (!IsShowing) ActivityThread.Dialogs.Add(this);
        });

        public void Dismiss() => ActivityThread.OnUiThread(() =>
        {
            if (!ActivityThread.Dialogs.Remove(this)) return;
            DismissListener?.OnDismiss(this);
        });

        public void Cancel()
        {
            if (!IsShowing) return;
            CancelListener?.OnCancel(this);
            Dismiss();
        }

        /// <summary>The user presses a button: the dialog closes and the button's handler runs.</summary>
        public bool Press(string text)
        {
            var b = Buttons.FirstOrDefault(x => string.Equals(x.Text, text, StringComparison.OrdinalIgnoreCase));
            if (b.Text == null) return false;
            Dismiss();
            b.Handler?.Invoke(this, new DialogClickEventArgs(b.Which));
            return true;
        }

        public bool Choose(string text)
        {
            int i = Items == null ? -1 : Array.FindIndex(Items, x => string.Equals(x, text, StringComparison.OrdinalIgnoreCase));
            if (i < 0) return false;
            if (CheckedItems != null)
            {
                // A multi-choice list ticks or clears the item; its buttons close the dialog.
                CheckedItems[i] = !CheckedItems[i];
                MultiChoiceHandler?.Invoke(this, new DialogMultiChoiceClickEventArgs(i, CheckedItems[i]));
                return true;
            }
            // A single-choice list only marks the choice; its buttons close the dialog.
            if (SingleChoice) CheckedItem = i;
            else Dismiss();
            ItemHandler?.Invoke(this, new DialogClickEventArgs(i));
            return true;
        }
    }

    public class AlertDialog : Dialog
    {
        public AlertDialog(Context context) : base(context) { }

        public class Builder : Java.Lang.Object
        {
            readonly AlertDialog _d;
            public Builder(Context context) { _d = new AlertDialog(context); }
            public Builder SetTitle(string title) { _d.Title = title; return this; }
            public Builder SetMessage(string message) { _d.Message = message; return this; }
            public Builder SetView(View view) { _d.View = view; return this; }
            public Builder SetCancelable(bool cancelable) { _d.Cancelable = cancelable; return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(text, -1, handler);
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(text, -2, handler);
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(text, -3, handler);
            public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler) { _d.Items = items; _d.ItemHandler = handler; return this; }
            public Builder SetMultiChoiceItems(string[] items, bool[] checkedItems, EventHandler<DialogMultiChoiceClickEventArgs> handler)
            {
                _d.Items = items;
                _d.CheckedItems = checkedItems ?? new bool[items.Length];
                _d.MultiChoiceHandler = handler;
                return this;
            }
            public Builder SetSingleChoiceItems(string[] items, int checkedItem, EventHandler<DialogClickEventArgs> handler) { SetItems(items, handler); _d.SingleChoice = true; _d.CheckedItem = checkedItem; return this; }
            public Builder SetOnDismissListener(IDialogInterfaceOnDismissListener listener) { _d.DismissListener = listener; return this; }
            public Builder SetOnCancelListener(IDialogInterfaceOnCancelListener listener) { _d.CancelListener = listener; return this; }

            Builder Button(string text, int which, EventHandler<DialogClickEventArgs> handler)
            {
                _d.Buttons.RemoveAll(b => b.Which == which);
                _d.Buttons.Add((text, which, handler));
                return this;
            }

            /// <summary>
            /// Each call returns the same dialog object, unlike Android, where each Create builds a
            /// new dialog from the builder's settings.
            /// </summary>
            public AlertDialog Create() => _d;
            public AlertDialog Show() { _d.Show(); return _d; }
        }
    }
}
