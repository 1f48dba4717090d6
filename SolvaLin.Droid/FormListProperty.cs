/*
 * Lets the user pick a form field's value from the comma-separated entries in ListDef and hands it
 * back to the calling screen. In single mode a tap on a row returns at once. In multi mode the
 * entries already held in CellData start ticked, and OK joins all ticked entries. Both paths build
 * their result through ListResult, which also writes a comment list's choice into the job cache
 * before returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace SolvaLin.Droid
{
    /// <summary>
    /// Chooses a form field's value from its list entries (ListDef, comma separated). One tap
    /// returns the entry as ListData; with MutliSelect the ticked entries return together as
    /// EditedData. The field's row index goes back as iListPosition.
    /// </summary>
    [Activity(Label = "FormListProperty")]
    public class FormListProperty : Activity
    {
        ListView _lstEntries;
        List<string> _lEntries;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.FormListProperty);

            FindViewById<TextView>(Resource.Id.txtListTitle).Text = Intent.GetStringExtra("Fieldname");
            // Split keeps empty pieces, so a missing or empty ListDef gives one blank row; row
            // positions in the ListView match indexes in _lEntries, which both click handlers rely
            // on.
            _lEntries = (Intent.GetStringExtra("ListDef") ?? "").Split(',').ToList();
            bool bMultiSelect = Intent.GetBooleanExtra("MutliSelect", false);
            _lstEntries = FindViewById<ListView>(Resource.Id.lstEntries);
            _lstEntries.Adapter = new ArrayAdapter<string>(this, bMultiSelect ? Android.Resource.Layout.SimpleListItemMultipleChoice : Android.Resource.Layout.SimpleListItem1, _lEntries);

            Button btnOk = FindViewById<Button>(Resource.Id.btnListOk);
            if (bMultiSelect)
            {
                _lstEntries.ChoiceMode = ChoiceMode.Multiple;
                // CellData is split on the same ", " that the OK handler joins with, so a value
                // saved earlier ticks its entries again; e.g. "A, C" ticks the rows A and C and
                // leaves B unticked.
                string[] sCurrent = (Intent.GetStringExtra("CellData") ?? "").Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < _lEntries.Count; i++)
                {
                    _lstEntries.SetItemChecked(i, sCurrent.Contains(_lEntries[i]));
                }
                btnOk.Click += delegate
                {
                    // The indexed Where keeps the list's own order, not the order the rows were
                    // ticked.
                    string sChosen = string.Join(", ", _lEntries.Where((s, i) => _lstEntries.IsItemChecked(i)));
                    Intent result = ListResult(sChosen);
                    result.PutExtra("List", true);
                    result.PutExtra("EditedData", sChosen);
                    SetResult(Result.Ok, result);
                    Finish();
                };
            }
            else
            {
                // In single mode a tap ends the screen, so the OK button is hidden.
                btnOk.Visibility = ViewStates.Gone;
                _lstEntries.ItemClick += (sender, e) =>
                {
                    SetResult(Result.Ok, ListResult(_lEntries[e.Position]));
                    Finish();
                };
            }
        }

        Intent ListResult(string sListData)
        {
            // A comment list adds its choice to the comment box, which the form collects from the
            // job's cache when this screen returns.
            if (Intent.GetBooleanExtra("kmtComment", false))
            {
                string sFile = SelteTia.SelteTia.GetCacheFolder(SelteTia.SelteTia.GetJobCacheSetting()) + "/kmtCommentBox-" + Intent.GetStringExtra("Fieldname") + ".TXT";
                // WriteAllText replaces the file, so it holds only the latest choice, followed by
                // ", ".
                File.WriteAllText(sFile, sListData.Replace("/", "BACKSLASH") + ", ");
            }
            Intent result = new Intent();
            result.PutExtra("ListData", sListData);
            result.PutExtra("iListPosition", Intent.GetIntExtra("iListPosition", 0));
            return result;
        }
    }
}
