using System;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;

namespace SolvaLin.Droid
{
    /// <summary>
    /// Chooses the form to record with from Forms/*.JSN, leaving out the system forms JobCard (Jobs)
    /// and settingsa (Settings), and hands back its FormName; with
    /// AutoLoadForm the given FormName returns at once.
    /// </summary>
    [Activity(Label = "FormSelectionController")]
    public class FormSelectionController : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            if (Intent.GetBooleanExtra("AutoLoadForm", false))
            {
                ReturnForm(Intent.GetStringExtra("FormName"));
                return;
            }
            SetContentView(Resource.Layout.FormSelectionController);
            string[] sForms = Directory.GetFiles(SelteTia.SelteTia.GetFormsFolder(), "*.JSN").Select(Path.GetFileNameWithoutExtension)
                .Where(s => !s.Equals("JobCard", StringComparison.OrdinalIgnoreCase) && !s.Equals("settingsa", StringComparison.OrdinalIgnoreCase)).OrderBy(s => s).ToArray();
            ListView lstForms = FindViewById<ListView>(Resource.Id.lstForms);
            lstForms.Adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1, sForms);
            lstForms.ItemClick += (sender, e) => ReturnForm(sForms[e.Position]);
        }

        void ReturnForm(string sFormName)
        {
            Intent result = new Intent();
            result.PutExtra("FormName", sFormName);
            SetResult(Result.Ok, result);
            Finish();
        }
    }
}
