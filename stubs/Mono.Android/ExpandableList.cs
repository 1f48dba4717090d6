// Stand-in for Android's expandable list: section rows that open to show their entries. The
// device sees it as a flat list of the rows on screen, each shown as the texts of its views.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Views;

namespace Android.Widget
{
    public interface IExpandableListAdapter
    {
        int GroupCount { get; }
        int GetChildrenCount(int groupPosition);
        View GetGroupView(int groupPosition, bool isExpanded, View convertView, ViewGroup parent);
        View GetChildView(int groupPosition, int childPosition, bool isLastChild, View convertView, ViewGroup parent);
    }

    public abstract class BaseExpandableListAdapter : Java.Lang.Object, IExpandableListAdapter
    {
        public abstract int GroupCount { get; }
        public abstract int GetChildrenCount(int groupPosition);
        public abstract Java.Lang.Object GetGroup(int groupPosition);
        public abstract Java.Lang.Object GetChild(int groupPosition, int childPosition);
        public abstract long GetGroupId(int groupPosition);
        public abstract long GetChildId(int groupPosition, int childPosition);
        public abstract bool HasStableIds { get; }
        public abstract View GetGroupView(int groupPosition, bool isExpanded, View convertView, ViewGroup parent);
        public abstract View GetChildView(int groupPosition, int childPosition, bool isLastChild, View convertView, ViewGroup parent);
        public abstract bool IsChildSelectable(int groupPosition, int childPosition);
        /// <summary>
        /// Empty here, whereas Android tells registered observers to refresh the list. Rows
        /// rebuilds the flat row list on every Count and GetItem call, so changes show without it.
        /// </summary>
        public virtual void NotifyDataSetChanged() { }
    }

    public class ExpandableListView : ListView
    {
        readonly HashSet<int> _expanded = new HashSet<int>();
        IExpandableListAdapter _adapter;
        public ExpandableListView(Context context) : base(context) { }

        public event EventHandler<GroupClickEventArgs> GroupClick;
        public event EventHandler<ChildClickEventArgs> ChildClick;

        public void SetAdapter(IExpandableListAdapter adapter) { _adapter = adapter; Adapter = new Rows(this); }
        public IExpandableListAdapter ExpandableListAdapter => _adapter;
        public bool IsGroupExpanded(int groupPosition) => _expanded.Contains(groupPosition);
        public bool ExpandGroup(int groupPosition) => _expanded.Add(groupPosition);
        public bool CollapseGroup(int groupPosition) => _expanded.Remove(groupPosition);

        /// <summary>The rows on screen: each group, followed by its children when it is open.</summary>
        List<(int Group, int Child)> Flat()
        {
            var rows = new List<(int, int)>();
            if (_adapter == null) return rows;
            for (int g = 0; g < _adapter.GroupCount; g++)
            {
                rows.Add((g, -1));
                if (IsGroupExpanded(g)) for (int c = 0; c < _adapter.GetChildrenCount(g); c++) rows.Add((g, c));
            }
            return rows;
        }

        /// <summary>A tap on row N is a group click or a child click, as on the phone.</summary>
        public override bool PerformItemClick(View view, int position, long id)
        {
            var (g, c) = Flat()[position];
            if (c < 0)
            {
                var e = new GroupClickEventArgs(this, view, g, id);
                GroupClick?.Invoke(this, e);
                // Handled is ignored: any GroupClick subscriber stops the open/close toggle.
                // Android instead toggles the group whenever its listener reports the click
                // unhandled. With no subscriber, a failed CollapseGroup means the group was
                // closed, so it is opened.
                if (GroupClick == null) { if (!CollapseGroup(g)) ExpandGroup(g); }
            }
            else ChildClick?.Invoke(this, new ChildClickEventArgs(this, view, g, c, id));
            return true;
        }

        class Rows : BaseAdapter
        {
            readonly ExpandableListView _list;
            public Rows(ExpandableListView list) { _list = list; }
            public override int Count => _list.Flat().Count;
            public override Java.Lang.Object GetItem(int position)
            {
                var (g, c) = _list.Flat()[position];
                var a = _list._adapter;
                View v = c < 0 ? a.GetGroupView(g, _list.IsGroupExpanded(g), null, _list)
                               : a.GetChildView(g, c, c == a.GetChildrenCount(g) - 1, null, _list);
                var texts = v?.Descendants().Where(x => x.Visibility == ViewStates.Visible).OfType<TextView>().Select(t => t.Text).Where(t => !string.IsNullOrEmpty(t));
                return string.Join(" ", texts ?? new string[0]);
            }
            public override View GetView(int position, View convertView, ViewGroup parent) => null;
        }

        public class GroupClickEventArgs : EventArgs
        {
            public GroupClickEventArgs(ExpandableListView parent, View clickedView, int groupPosition, long id) { Parent = parent; ClickedView = clickedView; GroupPosition = groupPosition; Id = id; }
            public ExpandableListView Parent { get; }
            public View ClickedView { get; }
            public int GroupPosition { get; }
            public long Id { get; }
            public bool Handled { get; set; } = true;
        }

        public class ChildClickEventArgs : EventArgs
        {
            public ChildClickEventArgs(ExpandableListView parent, View clickedView, int groupPosition, int childPosition, long id) { Parent = parent; ClickedView = clickedView; GroupPosition = groupPosition; ChildPosition = childPosition; Id = id; }
            public ExpandableListView Parent { get; }
            public View ClickedView { get; }
            public int GroupPosition { get; }
            public int ChildPosition { get; }
            public long Id { get; }
            public bool Handled { get; set; } = true;
        }
    }
}

namespace Android.Database { internal static class NamespaceHolder { } }
namespace Android.InputMethodServices { internal static class NamespaceHolder { } }
