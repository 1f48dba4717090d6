/*
 * Shows a flat list of form entries as an Android expandable list, where each entry's
 * TopLevelGroupPosition names its group and a group's child entries sit directly after its first
 * entry. Group rows are drawn from that first entry, and the "-HIDE" and "!NEXT2" markers decide
 * whether a group row is blank or shown. Child counts come from matching Section names, and child
 * rows come from offsets past the group's first entry. The list must be ordered by group position.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Database;
using Android.OS;
using Android.Views;
using Android.Widget;

using Java.Lang;

namespace SolvaLin.Droid
{
	public class ExpandableDataAdapter : BaseExpandableListAdapter
	{
		/// <summary>
		/// Activity whose LayoutInflater builds every group and child row.
		/// </summary>
		private readonly Activity Context;

		public int iCount = 1;

		public ExpandableDataAdapter(Activity newContext, List<FormEntryDef> newList)
		{
			Context = newContext;
			DataList = newList;
		}

		protected List<FormEntryDef> DataList { get; set; }

        public override View GetGroupView(int groupPosition, bool isExpanded, View convertView, ViewGroup parent)
        {
			View v = convertView;

			int iItrCnt = 0;
			// GetFirstSection and CheckForHiddenSections are both recomputed from the whole list
			// on every call, so a changed FieldValue shows up on the next redraw.
			int iTopSection = GetFirstSection(DataList);

			int iTopHiddenSection = CheckForHiddenSections(DataList, iTopSection);

			// Only the first entry of the requested group decides the row, and iItrCnt holds its
			// flat index for displayGroupData; if no entry matches, convertView is returned
			// unchanged.
			foreach (FormEntryDef f in DataList)
			{
				if (f.TopLevelGroupPosition == groupPosition)
				{
					if (f.FieldDescription.Contains("-HIDE"))
					{
						v = Context.LayoutInflater.Inflate(Resource.Layout.BlankLayout, null);
						break;
					}
					else if (f.FieldDefinition.Contains("!NEXT2"))
					{
						// A "!NEXT2" group is shown if it is the first section with children, or
						// if it is no further than one past the last group with a filled-in child
						// value.
						if (f.TopLevelGroupPosition == iTopSection)
						{
							v = Context.LayoutInflater.Inflate(Resource.Layout.CustomExpandableListGroupItem, null);
							displayGroupData(v, iItrCnt, isExpanded, false);
							break;
						}
						else if (f.TopLevelGroupPosition <= iTopHiddenSection)
						{
							v = Context.LayoutInflater.Inflate(Resource.Layout.CustomExpandableListGroupItem, null);
							displayGroupData(v, iItrCnt, isExpanded, false);
							break;
						}
						else
						{
							v = Context.LayoutInflater.Inflate(Resource.Layout.BlankLayout, null);
							break;
						}
						
					}
					else
					{
						v = Context.LayoutInflater.Inflate(Resource.Layout.CustomExpandableListGroupItem, null);
						displayGroupData(v, iItrCnt, isExpanded, false);
						break;
					}
				}
				++iItrCnt;
			}

			return v;
        }

		/**
		 * Returns the index of the first legacy section in the survey form.
		 * 
		 * We need to determine the first legacy section so that we can prevent it from 
		 * being hidden when the "!NEXT2" symbol is used in the REFRESH Command.
		 * 
		 * The first legacy section will NEVER be hidden because it immediatly follows the 
		 * "Begin Legacy Coordinates" field where the operator inputs the conversion method.
		 * 
		 * If the first section gets hidden with "!NEXT2" then it will be blown away thus 
		 * preventing the user from entering coordinaterd in the first legacy section.
		 */
		private int GetFirstSection(List<FormEntryDef> DataList)
		{
			// Returns the group of the first entry that repeats the previous entry's group,
			// meaning the first group with a child. For groups 0,1,2,2,3 the result is 2. If no
			// group repeats, it returns the last entry's group, and -1 for an empty list.
			int iPrevTopLevelGroupPosition = -1;

			foreach (FormEntryDef f in DataList)
			{
				if (f.TopLevelGroupPosition != iPrevTopLevelGroupPosition)
				{
					iPrevTopLevelGroupPosition = f.TopLevelGroupPosition;
				}
				else
					return iPrevTopLevelGroupPosition;
			}

			return iPrevTopLevelGroupPosition;
		}

		private int CheckForHiddenSections(List<FormEntryDef> DataList, int firstSection)
		{
			// Each entry that repeats the previous entry's group is a child, and a non-empty child
			// moves the result to its group + 1. For entries in groups 2,2("x"),3,3("") the result
			// is 3, and with no filled child it stays 0.
			int iPrevTopLevelGroupPosition = -1;
			int iReturnValue = 0;

			bool bEmptyValue = false;
			bool bShowNext = false;
			foreach (FormEntryDef f in DataList)
			{
				if (f.TopLevelGroupPosition != iPrevTopLevelGroupPosition)
				{
					iPrevTopLevelGroupPosition = f.TopLevelGroupPosition;
				}
				else
				{
					CheckIfValueIsBlank(f, out bEmptyValue, out bShowNext);

					if (bShowNext)
						iReturnValue = iPrevTopLevelGroupPosition + 1;
				}
			}
			return iReturnValue;
		}

		private void CheckIfValueIsBlank(FormEntryDef f, out bool emptyValue, out bool bShowNext)
		{
			// Only the exact empty string counts as blank, so a null FieldValue sets bShowNext.
			if (f.FieldValue == "")
			{
				emptyValue = true;
				bShowNext = false;
			}
			else
			{
				emptyValue = false;
				bShowNext = true;
			}
		}
		
		private void displayGroupData(View v, int groupPos, bool isExpanded, bool isHidden)
		{
			TextView txtFieldName = v.FindViewById<TextView>(Resource.Id.LandscapeFieldName);
			TextView txtFieldValue = v.FindViewById<TextView>(Resource.Id.FieldValue);

			// groupPos is a flat index into DataList, not a group number.
			txtFieldName.Text = DataList[groupPos].Heading;
			txtFieldValue.Text = DataList[groupPos].FieldValue;

			ImageView imageView = (ImageView)v.FindViewById(Resource.Id.imgIndicator);

			// The arrow only appears on headings ending in " Section", and it points up while the
			// group is expanded.
			if (DataList[groupPos].Heading.EndsWith(" Section"))
				imageView.Visibility = ViewStates.Visible;
			else
				imageView.Visibility = ViewStates.Invisible;

			if (isExpanded)
				imageView.SetImageResource(Resource.Drawable.ic_up_arrow_zalnoto_thick);
			else
				imageView.SetImageResource(Resource.Drawable.ic_down_arrow_zalnoto_thick);
		}

        public override View GetChildView(int groupPosition, int childPosition, bool isLastChild, View convertView, ViewGroup parent)
        {
			View v = convertView;

			// Reuses the recycled child view when one is given and inflates a new one only when
			// needed.
			if (v == null)
			{
				v = Context.LayoutInflater.Inflate(Resource.Layout.CustomExpandableListChildItem, null);
			}

			string strFieldName = "";
			string strFieldValue = "";

			GetChildViewHelper(groupPosition, childPosition, out strFieldName, out strFieldValue);

			v.FindViewById<TextView>(Resource.Id.FieldName).Text = strFieldName;
			v.FindViewById<TextView>(Resource.Id.FieldValue).Text = strFieldValue;

			return v;
        }

        public override int GetChildrenCount(int groupPosition)
		{
			DataEntryController DEC = new DataEntryController();

			int iTopLevelGroupPosition = DEC.KMTGroupChildToFlatPosition(groupPosition, -1, DataList);
			System.Console.WriteLine(DataList[iTopLevelGroupPosition].Section);

			// A " Parent" section counts entries of the matching " Child" section, so "Survey
			// Parent" counts every "Survey Child" entry.
			string sSection = DataList[iTopLevelGroupPosition].Section;

			if (sSection.EndsWith(" Parent"))
			{
				sSection = sSection.Replace(" Parent", " Child");
			}

			return DataList.FindAll(obj => obj.Section == sSection).Count;
		}

        public override int GroupCount
		{
			get
			{
				// Assumes groups are numbered from 0 without gaps and the last entry holds the
				// highest number; Last() throws on an empty list.
				return DataList.Last().TopLevelGroupPosition + 1;
			}
		}

		private void GetChildViewHelper(int groupPosition, int childPosition, out string Id, out string Value)
		{
			Id = "";
			Value = "";

			int iCounter = 0;

			foreach (FormEntryDef fed in DataList)
			{
				if (fed.TopLevelGroupPosition == groupPosition)
				{
					// Children follow the group's first entry, so when that entry is at flat index
					// 4, child 0 is read from index 5.
					Id = DataList[iCounter + childPosition + 1].Heading;
					Value = DataList[iCounter + childPosition + 1].FieldValue;
					return;
				}

				iCounter++;
			}
		}

		public override Java.Lang.Object GetChild(int groupPosition, int childPosition)
		{
			// Rows are built straight from DataList, so no backing object is handed out.
			return null;
		}

		public override long GetChildId(int groupPosition, int childPosition)
		{
			return childPosition;
		}

		public override Java.Lang.Object GetGroup(int groupPosition)
		{
			return null;
		}

		public override long GetGroupId(int groupPosition)
		{
			return groupPosition;
		}

		public override bool IsChildSelectable(int groupPosition, int childPosition)
		{
			return true;
		}

		public override bool HasStableIds
		{
			get
			{
				return true;
			}
		}
	}
}
