using System.Collections.Generic;
using Android.App;
using Android.Views;
using Android.Widget;

namespace SolvaLin.Droid
{
	/// <summary>
	/// The job list: one row per job, its name (Heading) over its state, age and size (FieldValue).
	/// </summary>
	public class JobManagerAdapter : BaseAdapter<TableItem>
	{
		private readonly Activity Context;
		private readonly List<TableItem> Items;

		public JobManagerAdapter(Activity newContext, List<TableItem> newItems)
		{
			Context = newContext;
			Items = newItems;
		}

		public override TableItem this[int position] => Items[position];

		public override int Count => Items.Count;

		public override long GetItemId(int position)
		{
			return position;
		}

		/// <summary>
		/// The row's text, which is what a list shows of an item.
		/// </summary>
		public override Java.Lang.Object GetItem(int position)
		{
			return Items[position].Heading + ": " + Items[position].FieldValue;
		}

		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			View view = convertView ?? Context.LayoutInflater.Inflate(Resource.Layout.JobManagerRow, null);
			view.FindViewById<TextView>(Resource.Id.txtJobHeading).Text = Items[position].Heading;
			view.FindViewById<TextView>(Resource.Id.txtJobFieldValue).Text = Items[position].FieldValue;
			return view;
		}
	}
}
