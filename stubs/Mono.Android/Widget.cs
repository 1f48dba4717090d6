// Stand-in for Android.Widget: widgets keep the state the code sets; the device reads and drives them.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;

namespace Android.Widget
{
    public enum ToastLength { Short = 0, Long = 1 }

    public class Toast : Java.Lang.Object
    {
        readonly string _text;
        Toast(string text) { _text = text; }
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);
        /// <summary>
        /// Prints the text instead of showing a popup, and the duration is ignored.
        /// </summary>
        public void Show() => ActivityThread.Print("Toast: " + _text);
        public void Cancel() { }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(int width, int height, float weight) : base(width, height) { Weight = weight; }
            public float Weight { get; set; }
        }
        public Orientation Orientation { get; set; }
    }
    public enum Orientation { Horizontal = 0, Vertical = 1 }
    public class RelativeLayout : ViewGroup { public RelativeLayout(Context context) : base(context) { } }
    public class FrameLayout : ViewGroup { public FrameLayout(Context context) : base(context) { } }
    public class ScrollView : FrameLayout
    {
        public ScrollView(Context context) : base(context) { }
        public bool FillViewport { get; set; }
    }
    public class HorizontalScrollView : FrameLayout { public HorizontalScrollView(Context context) : base(context) { } }
    public class TableLayout : LinearLayout { public TableLayout(Context context) : base(context) { } }
    public class TableRow : LinearLayout { public TableRow(Context context) : base(context) { } }

    public class TextView : View
    {
        public TextView(Context context) : base(context) { }
        public virtual string Text { get; set; } = "";
        public string Hint { get; set; }
        public Color? TextColor { get; private set; }
        public float TextSize { get; set; }
        public GravityFlags Gravity { get; set; }
        public Android.Text.InputTypes InputType { get; set; }
        /// <summary>
        /// The buffer type is ignored.
        /// </summary>
        public void SetText(string text, BufferType type) => Text = text;
        public void SetTextColor(Color color) => TextColor = color;
        /// <summary>
        /// The unit is ignored and the raw number is stored, unlike Android, which converts the
        /// size to pixels; so TextSize is not given in pixels here.
        /// </summary>
        public void SetTextSize(Android.Util.ComplexUnitType unit, float size) => TextSize = size;
        public enum BufferType { Normal = 0, Editable = 2 }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
        /// <summary>
        /// Does nothing here, unlike Android, which moves the cursor.
        /// </summary>
        public void SetSelection(int index) { }
    }

    public class Button : TextView { public Button(Context context) : base(context) { } }

    public class CompoundButton : Button
    {
        public CompoundButton(Context context) : base(context) { }
        public event EventHandler<CheckedChangeEventArgs> CheckedChange;
        bool _checked;
        public bool Checked
        {
            get => _checked;
            set { if (_checked == value) return; _checked = value; CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value)); }
        }
        public override bool PerformClick()
        {
            if (!Enabled) return false;
            Checked = !Checked;
            base.PerformClick();
            return true;
        }
        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
            public bool IsChecked { get; }
        }
    }

    public class CheckBox : CompoundButton { public CheckBox(Context context) : base(context) { } }
    public class RadioButton : CompoundButton { public RadioButton(Context context) : base(context) { } }
    public class Switch : CompoundButton { public Switch(Context context) : base(context) { } }
    public class ToggleButton : CompoundButton { public ToggleButton(Context context) : base(context) { } }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }
        public int ImageResource { get; private set; }
        public Bitmap Bitmap { get; private set; }
        public void SetImageResource(int resId) { ImageResource = resId; Bitmap = null; }
        public void SetImageBitmap(Bitmap bm) { Bitmap = bm; ImageResource = 0; }
        public override void Draw(Canvas canvas)
        {
            // The bitmap is stretched to the whole view here, unlike Android, whose default
            // FIT_CENTER scale type keeps the aspect ratio and centres the image.
            if (Bitmap != null) canvas.DrawBitmap(Bitmap, new Rect(0, 0, Bitmap.Width, Bitmap.Height), new Rect(0, 0, Width, Height), null);
        }
    }

    public class ImageButton : ImageView { public ImageButton(Context context) : base(context) { } }
    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context) { }
        public int Progress { get; set; }
        public int Max { get; set; } = 100;
    }

    public interface IAdapter
    {
        int Count { get; }
        Java.Lang.Object GetItem(int position);
    }

    public interface ISpinnerAdapter : IAdapter { }
    public interface IListAdapter : IAdapter { }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter
    {
        internal event Action Changed;
        public abstract int Count { get; }
        public abstract Java.Lang.Object GetItem(int position);
        public virtual long GetItemId(int position) => position;
        public abstract View GetView(int position, View convertView, ViewGroup parent);
        public virtual void NotifyDataSetChanged() => Changed?.Invoke();
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }
        public override Java.Lang.Object GetItem(int position) => this[position] is Java.Lang.Object o ? o : (Java.Lang.Object)Convert.ToString(this[position]);
    }

    public class ArrayAdapter : BaseAdapter
    {
        protected readonly Context Context;
        protected readonly int Resource;
        internal readonly List<object> Objects;
        /// <summary>
        /// The items are copied into a new list, unlike Android, whose list constructor keeps the
        /// caller's list. Changes the caller makes to that list afterwards are not seen here.
        /// </summary>
        public ArrayAdapter(Context context, int resource, IEnumerable<object> objects) { Context = context; Resource = resource; Objects = objects.ToList(); }
        public override int Count => Objects.Count;
        public override Java.Lang.Object GetItem(int position) => Objects[position] is Java.Lang.Object o ? o : (Java.Lang.Object)Convert.ToString(Objects[position]);
        /// <summary>
        /// The layout resource and convertView are ignored, and every call builds a new TextView.
        /// </summary>
        public override View GetView(int position, View convertView, ViewGroup parent) => new TextView(Context) { Text = Convert.ToString(Objects[position]) };
        /// <summary>
        /// Does nothing here; no drop-down layout is kept.
        /// </summary>
        public void SetDropDownViewResource(int resource) { }
        public void Clear() { Objects.Clear(); NotifyDataSetChanged(); }
    }

    public class ArrayAdapter<T> : ArrayAdapter
    {
        public ArrayAdapter(Context context, int resource, IList<T> objects) : base(context, resource, objects.Cast<object>()) { }
        public ArrayAdapter(Context context, int resource, T[] objects) : base(context, resource, objects.Cast<object>()) { }
        public ArrayAdapter(Context context, int resource, int textViewResourceId, IList<T> objects) : base(context, resource, objects.Cast<object>()) { }
        public new T GetItem(int position) => (T)Objects[position];
        public void Add(T item) { Objects.Add(item); NotifyDataSetChanged(); }
    }

    public abstract class AdapterView : ViewGroup
    {
        protected AdapterView(Context context) : base(context) { }
        public event EventHandler<ItemClickEventArgs> ItemClick;
        public event EventHandler<ItemLongClickEventArgs> ItemLongClick;
        public event EventHandler<ItemSelectedEventArgs> ItemSelected;
        public abstract IAdapter RawAdapter { get; }

        public Java.Lang.Object GetItemAtPosition(int position) => RawAdapter?.GetItem(position);
        public int Count => RawAdapter?.Count ?? 0;

        public virtual bool PerformItemClick(View view, int position, long id)
        {
            if (ItemClick == null) return false;
            ItemClick(this, new ItemClickEventArgs(this, view, position, id));
            return true;
        }

        public bool PerformItemLongClick(int position)
        {
            if (ItemLongClick == null) return false;
            // The event carries a null view, and the position is also passed as the id.
            ItemLongClick(this, new ItemLongClickEventArgs(true, this, null, position, position));
            return true;
        }

        protected void RaiseItemSelected(int position) => ItemSelected?.Invoke(this, new ItemSelectedEventArgs(this, null, position, position));

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }

        public class ItemLongClickEventArgs : EventArgs
        {
            public ItemLongClickEventArgs(bool handled, AdapterView parent, View view, int position, long id) { Handled = handled; Parent = parent; View = view; Position = position; Id = id; }
            public bool Handled { get; set; }
            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }

        public class ItemSelectedEventArgs : EventArgs
        {
            public ItemSelectedEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }
    }

    /// <summary>A spinner tells its listener of a new selection, as Android does once it is laid out.</summary>
    public class Spinner : AdapterView
    {
        ISpinnerAdapter _adapter;
        int _notified = -1;
        public Spinner(Context context) : base(context) { }
        public ISpinnerAdapter Adapter { get => _adapter; set { _adapter = value; SelectedItemPosition = value != null && value.Count > 0 ? 0 : -1; _notified = -1; } }
        public override IAdapter RawAdapter => _adapter;
        public int SelectedItemPosition { get; private set; } = -1;
        public Java.Lang.Object SelectedItem => SelectedItemPosition < 0 ? null : _adapter.GetItem(SelectedItemPosition);

        public void SetSelection(int position)
        {
            SelectedItemPosition = position;
            NotifySelection();
        }

        public void SetSelection(int position, bool animate) => SetSelection(position);

        /// <summary>Tells the listener once for each new selection.</summary>
        public bool NotifySelection()
        {
            if (SelectedItemPosition < 0 || SelectedItemPosition == _notified) return false;
            _notified = SelectedItemPosition;
            RaiseItemSelected(SelectedItemPosition);
            return true;
        }
    }

    public abstract class AbsListView : AdapterView
    {
        protected AbsListView(Context context) : base(context) { }
        /// <summary>
        /// These do nothing here, unlike Android, which sets the selector drawable and scrolls to
        /// the position.
        /// </summary>
        public void SetSelector(int resId) { }
        public void SetSelection(int position) { }
        public ChoiceMode ChoiceMode { get; set; }
    }

    public enum ChoiceMode { None = 0, Single = 1, Multiple = 2 }

    public class DatePicker : FrameLayout
    {
        public DatePicker(Context context) : base(context) { var d = DateTime.Today; UpdateDate(d.Year, d.Month - 1, d.Day); }
        public int Year { get; private set; }
        /// <summary>0 to 11, as Android's.</summary>
        public int Month { get; private set; }
        public int DayOfMonth { get; private set; }
        public void UpdateDate(int year, int month, int dayOfMonth) { Year = year; Month = month; DayOfMonth = dayOfMonth; }
    }

    public class TimePicker : FrameLayout
    {
        public TimePicker(Context context) : base(context) { Hour = DateTime.Now.Hour; Minute = DateTime.Now.Minute; }
        public int Hour { get; set; }
        public int Minute { get; set; }
    }

    /// <summary>A menu shown by a view; the device prints its items and the user chooses one.</summary>
    public class PopupMenu : Java.Lang.Object
    {
        readonly Context _context;
        public PopupMenu(Context context, View anchor) { _context = context; }
        public IMenu Menu { get; } = new Android.Views.Menu();
        public event EventHandler<MenuItemClickEventArgs> MenuItemClick;
        public event EventHandler<DismissEventArgs> DismissEvent;
        public void Inflate(int menuRes) => new MenuInflater(_context).Inflate(menuRes, Menu);

        public void Show()
        {
            var items = Enumerable.Range(0, Menu.Size()).Select(Menu.GetItem).ToList();
            var d = new MenuDialog(_context, this) { Title = "menu", Items = items.Select(i => i.Title).ToArray() };
            d.ItemHandler = (s, e) => MenuItemClick?.Invoke(this, new MenuItemClickEventArgs(items[e.Which]));
            d.Show();
        }

        public void Dismiss() => ActivityThread.Dialogs.OfType<MenuDialog>().FirstOrDefault(d => d.Menu == this)?.Dismiss();

        class MenuDialog : Dialog, IDialogInterfaceOnDismissListener
        {
            public readonly PopupMenu Menu;
            public MenuDialog(Context c, PopupMenu m) : base(c) { Menu = m; DismissListener = this; }
            public void OnDismiss(IDialogInterface dialog) => Menu.DismissEvent?.Invoke(Menu, new DismissEventArgs());
        }

        public class MenuItemClickEventArgs : EventArgs
        {
            public MenuItemClickEventArgs(IMenuItem item) { Item = item; }
            public IMenuItem Item { get; }
            public bool Handled { get; set; } = true;
        }

        public class DismissEventArgs : EventArgs { }
    }

    public class ListView : AbsListView
    {
        readonly HashSet<int> _checked = new HashSet<int>();
        public ListView(Context context) : base(context) { }
        public bool IsItemChecked(int position) => _checked.Contains(position);
        /// <summary>
        /// ChoiceMode is ignored here, unlike Android, where mode None checks nothing and mode
        /// Single unchecks the other rows.
        /// </summary>
        public void SetItemChecked(int position, bool value) { if (value) _checked.Add(position); else _checked.Remove(position); }
        public int CheckedItemCount => _checked.Count;
        /// <summary>
        /// Setting a new adapter keeps the old checked positions, unlike Android, which clears
        /// them.
        /// </summary>
        public IListAdapter Adapter { get; set; }
        public override IAdapter RawAdapter => Adapter;
    }

    public class GridView : AbsListView
    {
        public GridView(Context context) : base(context) { }
        public IListAdapter Adapter { get; set; }
        public override IAdapter RawAdapter => Adapter;
    }
}
