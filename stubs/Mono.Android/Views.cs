// Stand-in for Android.Views: views are plain objects in a tree, built from the app's layout XML.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
    public enum SoftInput { StateVisible = 4, StateAlwaysHidden = 3, StateHidden = 2, AdjustPan = 32, AdjustResize = 16 }

    public class Window : Java.Lang.Object
    {
        public SoftInput SoftInputMode { get; private set; }
        public void SetSoftInputMode(SoftInput mode) => SoftInputMode = mode;
    }


    public class View : Java.Lang.Object
    {
        public View(Context context) { Context = context; }
        public View(Context context, Android.Util.IAttributeSet attrs) : this(context) { }

        public interface IOnTouchListener { bool OnTouch(View v, MotionEvent e); }

        public Context Context { get; }
        public int Id { get; set; } = -1;
        public ViewGroup.LayoutParams LayoutParameters { get; set; } = new ViewGroup.LayoutParams(-1, -2);
        public ViewTreeObserver ViewTreeObserver { get; } = new ViewTreeObserver();
        public ViewGroup Parent { get; internal set; }
        public ViewStates Visibility { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Focusable { get; set; } = true;
        public bool Clickable { get; set; } = true;
        public Java.Lang.Object Tag { get; set; }
        public Color? BackgroundColor { get; private set; }
        public int BackgroundResource { get; private set; }
        /// <summary>
        /// Always null here, unlike Android, where a view attached to a window returns that
        /// window's token.
        /// </summary>
        public Android.OS.IBinder WindowToken => null;
        /// <summary>
        /// Before any Layout call a view reports 1080 by 1920 here, unlike Android, where width and
        /// height are 0 until the view is laid out.
        /// </summary>
        public virtual int Width { get; set; } = 1080;
        public virtual int Height { get; set; } = 1920;

        public event EventHandler Click;
        public event EventHandler<LongClickEventArgs> LongClick;
        public event EventHandler<TouchEventArgs> Touch;

        public void SetBackgroundColor(Color color) => BackgroundColor = color;
        public void SetBackgroundResource(int resid) => BackgroundResource = resid;
        /// <summary>
        /// Focus never moves in this stub; the result is just the Focusable flag, unlike Android,
        /// which also checks visibility and moves focus.
        /// </summary>
        public bool RequestFocus() => Focusable;
        public bool RequestFocusFromTouch() => Focusable;
        public void ClearFocus() { }
        public virtual void Invalidate() { }
        public void RefreshDrawableState() { }
        /// <summary>
        /// Each call adds one more handler, unlike Android, where setting a touch listener replaces
        /// the previous one. The last handler's result ends up in Handled.
        /// </summary>
        public void SetOnTouchListener(IOnTouchListener l) { Touch += (s, e) => e.Handled = l.OnTouch(this, e.Event); }
        /// <summary>
        /// Only the size is kept and the position is dropped, unlike Android, which also records
        /// left and top.
        /// </summary>
        public void Layout(int l, int t, int r, int b) { Width = r - l; Height = b - t; }
        public void BuildDrawingCache() { }
        /// <summary>Draws the view into a canvas; an image view draws its bitmap scaled to its size.</summary>
        public virtual void Draw(Canvas canvas) { }

        public virtual bool PerformClick()
        {
            // A disabled view gives false here, unlike Android, whose performClick calls the click
            // listener whether or not the view is enabled.
            if (!Enabled || Click == null) return false;
            Click(this, EventArgs.Empty);
            return true;
        }

        public virtual bool PerformLongClick()
        {
            if (!Enabled || LongClick == null) return false;
            LongClick(this, new LongClickEventArgs(true));
            return true;
        }

        public virtual bool DispatchTouch(MotionEvent e)
        {
            // With handlers present this always returns true and never calls OnTouchEvent, unlike
            // Android, where a handler that leaves Handled false lets the event fall through to
            // onTouchEvent.
            if (Touch == null) return OnTouchEvent(e);
            Touch(this, new TouchEventArgs(true, e));
            return true;
        }

        public virtual bool OnTouchEvent(MotionEvent e) => false;

        public T FindViewById<T>(int id) where T : View => Find(id) as T;
        public View FindViewById(int id) => Find(id);

        internal virtual View Find(int id) => Id == id ? this : null;
        public virtual IEnumerable<View> Descendants() { yield return this; }

        public class LongClickEventArgs : EventArgs
        {
            public LongClickEventArgs(bool handled) { Handled = handled; }
            public bool Handled { get; set; }
        }

        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent e) { Handled = handled; Event = e; }
            public bool Handled { get; set; }
            public MotionEvent Event { get; }
        }
    }

    public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3, Outside = 4, PointerDown = 5, PointerUp = 6, Pointer2Down = 261, Mask = 255 }
    [Flags] public enum GravityFlags { NoGravity = 0, Left = 3, Right = 5, Top = 48, Bottom = 80, CenterVertical = 16, CenterHorizontal = 1, Center = 17 }

    public class MotionEvent : Java.Lang.Object
    {
        public MotionEvent(MotionEventActions action, float x, float y) { Action = action; _x = x; _y = y; }
        readonly float _x, _y;
        public MotionEventActions Action { get; }
        public MotionEventActions ActionMasked => Action;
        /// <summary>
        /// Only one pointer exists here; the pointer index is ignored by GetX and GetY, and RawX
        /// and RawY give view-local rather than screen coordinates as Android does.
        /// </summary>
        public int PointerCount => 1;
        public float GetX() => _x;
        public float GetY() => _y;
        public float GetX(int pointer) => _x;
        public float GetY(int pointer) => _y;
        public float RawX => _x;
        public float RawY => _y;
    }

    public class ViewTreeObserver : Java.Lang.Object
    {
        public event EventHandler GlobalLayout;
        public void DispatchGlobalLayout() => GlobalLayout?.Invoke(this, EventArgs.Empty);
    }

    public class ViewGroup : View
    {
        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;
            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public int Width { get; set; }
            public int Height { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height) { }
            public int LeftMargin, TopMargin, RightMargin, BottomMargin;
            public void SetMargins(int left, int top, int right, int bottom) { LeftMargin = left; TopMargin = top; RightMargin = right; BottomMargin = bottom; }
        }

        readonly List<View> _children = new List<View>();
        public ViewGroup(Context context) : base(context) { }
        public ViewGroup(Context context, Android.Util.IAttributeSet attrs) : base(context) { }
        public int ChildCount => _children.Count;
        public View GetChildAt(int i) => i >= 0 && i < _children.Count ? _children[i] : null;
        /// <summary>
        /// A child that already has a parent is added again without complaint, unlike Android,
        /// which throws IllegalStateException.
        /// </summary>
        public virtual void AddView(View child) { child.Parent = this; _children.Add(child); }
        public virtual void RemoveView(View child) { _children.Remove(child); child.Parent = null; }
        public virtual void RemoveAllViews() { foreach (var c in _children) c.Parent = null; _children.Clear(); }

        internal override View Find(int id)
        {
            if (Id == id) return this;
            foreach (var c in _children) { var v = c.Find(id); if (v != null) return v; }
            return null;
        }

        public override IEnumerable<View> Descendants()
        {
            yield return this;
            foreach (var c in _children) foreach (var v in c.Descendants()) yield return v;
        }
    }

    /// <summary>Builds a view tree from Resources/layout/NAME.xml: the element picks the class, android:id the Id.</summary>
    public class LayoutInflater : Java.Lang.Object
    {
        static readonly XNamespace A = "http://schemas.android.com/apk/res/android";
        readonly Context _context;
        public LayoutInflater(Context context) { _context = context; }
        public static LayoutInflater From(Context context) => new LayoutInflater(context);

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            string name = ActivityThread.ResourceName("Layout", resource);
            string file = name == null ? null : ActivityThread.ResourceFile("layout", name);
            if (file == null) throw new Android.Content.Res.ResourcesNotFoundException("layout " + (name ?? resource.ToString()));
            var view = Build(XDocument.Load(file).Root);
            if (root != null && attachToRoot) { root.AddView(view); return root; }
            return view;
        }

        /// <summary>
        /// Of all the layout attributes, only id, visibility, enabled, text, hint and checked are
        /// applied here; Android applies every attribute the widget supports.
        /// </summary>
        View Build(XElement e)
        {
            Type t = WidgetType(e.Name.LocalName);
            View v = (View)Activator.CreateInstance(t, _context);
            string id = (string)e.Attribute(A + "id");
            if (id != null) v.Id = id.StartsWith("@android:id/") ? FrameworkId(id.Substring(12)) : ActivityThread.ResourceId("Id", id.Substring(id.IndexOf('/') + 1));
            switch ((string)e.Attribute(A + "visibility"))
            {
                case "gone": v.Visibility = ViewStates.Gone; break;
                case "invisible": v.Visibility = ViewStates.Invisible; break;
            }
            if ((string)e.Attribute(A + "enabled") == "false") v.Enabled = false;
            if (v is Android.Widget.TextView tv)
            {
                string text = (string)e.Attribute(A + "text");
                if (text != null) tv.Text = text.StartsWith("@string/") ? ResourceString(text.Substring(8)) : text;
                string hint = (string)e.Attribute(A + "hint");
                if (hint != null) tv.Hint = hint.StartsWith("@string/") ? ResourceString(hint.Substring(8)) : hint;
            }
            if (v is Android.Widget.CompoundButton cb && (string)e.Attribute(A + "checked") == "true") cb.Checked = true;
            if (v is ViewGroup vg) foreach (var c in e.Elements()) vg.AddView(Build(c));
            return v;
        }

        static Type WidgetType(string element)
        {
            if (element.Contains('.'))
            {
                var app = ActivityThread.AppAssembly.GetTypes().FirstOrDefault(x => string.Equals(x.FullName, element, StringComparison.OrdinalIgnoreCase));
                if (app != null) return app;
                element = element.Substring(element.LastIndexOf('.') + 1);
            }
            // An unknown element becomes a ViewGroup or a View here, unlike Android, which throws
            // an InflateException.
            return typeof(View).Assembly.GetType("Android.Widget." + element) ?? typeof(View).Assembly.GetType("Android.Views." + element)
                ?? (element.EndsWith("Layout") ? typeof(ViewGroup) : typeof(View));
        }

        /// <summary>A framework id such as @android:id/list (Android.Resource.Id.List), or 0.</summary>
        public static int FrameworkId(string name)
        {
            var f = typeof(Android.Resource.Id).GetFields().FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            return f == null ? 0 : (int)f.GetValue(null);
        }

        public static string FrameworkIdName(int id) => typeof(Android.Resource.Id).GetFields().FirstOrDefault(x => (int)x.GetValue(null) == id)?.Name.ToLowerInvariant();

        /// <summary>A string from Resources/values/strings.xml, or null.</summary>
        public static string ResourceString(string name)
        {
            string file = ActivityThread.ResourceFile("values", "strings");
            if (file == null || name == null) return null;
            return XDocument.Load(file).Root.Elements("string").FirstOrDefault(s => (string)s.Attribute("name") == name)?.Value;
        }
    }

    public interface IMenuItem
    {
        IMenuItem SetTitle(string title);
        int ItemId { get; }
        string TitleFormatted { get; }
        string Title { get; }
    }

    public interface IMenu
    {
        int Size();
        IMenuItem GetItem(int index);
        IMenuItem Add(string title);
    }

    public class MenuItem : Java.Lang.Object, IMenuItem
    {
        public MenuItem(int id, string title) { ItemId = id; Title = title; }
        public int ItemId { get; }
        public string Title { get; private set; }
        public IMenuItem SetTitle(string title) { Title = title; return this; }
        public string TitleFormatted => Title;
        public override string ToString() => Title;
    }

    public class Menu : Java.Lang.Object, IMenu
    {
        internal readonly List<MenuItem> Items = new List<MenuItem>();
        public int Size() => Items.Count;
        public IMenuItem GetItem(int index) => Items[index];
        public IMenuItem Add(string title) { var m = new MenuItem(0, title); Items.Add(m); return m; }
    }

    /// <summary>Reads the items' titles from a menu or layout resource.</summary>
    public class MenuInflater : Java.Lang.Object
    {
        static readonly XNamespace A = "http://schemas.android.com/apk/res/android";
        public MenuInflater(Context context) { }

        /// <summary>
        /// Only each item's id and title are read, and nested items come out flat in one list,
        /// unlike Android, which builds submenus and reads groups, order, icons and the other
        /// attributes.
        /// </summary>
        public void Inflate(int menuRes, IMenu menu)
        {
            string name = ActivityThread.ResourceName("Menu", menuRes) ?? ActivityThread.ResourceName("Layout", menuRes);
            string file = ActivityThread.ResourceFile("menu", name) ?? ActivityThread.ResourceFile("layout", name);
            foreach (var item in XDocument.Load(file).Descendants("item"))
            {
                string id = (string)item.Attribute(A + "id");
                string title = (string)item.Attribute(A + "title");
                if (title != null && title.StartsWith("@string/")) title = LayoutInflater.ResourceString(title.Substring(8));
                ((Menu)menu).Items.Add(new MenuItem(id == null ? 0 : ActivityThread.ResourceId("Id", id.Substring(id.IndexOf('/') + 1)), title));
            }
        }
    }
}

namespace Android.Content.Res
{
    public class ResourcesNotFoundException : Exception
    {
        public ResourcesNotFoundException(string message) : base(message) { }
    }
}

namespace Android.Gestures { internal static class NamespaceHolder { } }
