using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Widget;

namespace SolvaLin.Droid
{
    /// <summary>
    /// Edits one text or numeric form field and hands the value back as EditedData. A numeric
    /// value must lie within Min and Max (when a range is set), and any value must fit FieldLength
    /// and hold the Contains text. A list's &lt;Other&gt; value comes back with List set.
    /// </summary>
    [Activity(Label = "EditTextField")]
    public class EditTextField : Activity
    {
        EditText _edtValue;
        bool _bNumeric;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.EditTextField);

            // The form passes IsNeumeric true for its TEXT fields and false for its NUMERIC ones.
            _bNumeric = !Intent.GetBooleanExtra("IsNeumeric", true);
            FindViewById<TextView>(Resource.Id.txtEditTitle).Text = Intent.GetStringExtra("cellName");
            _edtValue = FindViewById<EditText>(Resource.Id.edtEditValue);
            _edtValue.Text = Intent.GetStringExtra("MyData") ?? "";
            if (_bNumeric)
            {
                _edtValue.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal | InputTypes.NumberFlagSigned;
            }
            FindViewById<Button>(Resource.Id.btnEditOk).Click += delegate { AcceptValue(); };
        }

        void AcceptValue()
        {
            string sValue = _edtValue.Text;
            string sError = CheckValue(sValue, _bNumeric, Intent.GetStringExtra("Min") ?? "0", Intent.GetStringExtra("Max") ?? "0",
                Intent.GetStringExtra("Contains") ?? "", Intent.GetStringExtra("FieldLength") ?? "");
            if (sError != "")
            {
                var alert = new AlertDialog.Builder(this);
                alert.SetTitle(sError);
                alert.SetPositiveButton("Okay", (senderAlert, args) => { });
                alert.Show();
                return;
            }
            Intent result = new Intent();
            result.PutExtra("EditedData", sValue);
            result.PutExtra("SelectedCell", Intent.GetIntExtra("SelectedCell", 0));
            result.PutExtra("List", Intent.GetBooleanExtra("IsOther", false));
            SetResult(Result.Ok, result);
            Finish();
        }

        /// <summary>Gives the reason the value is refused, or empty when it is accepted.</summary>
        public static string CheckValue(string sValue, bool bNumeric, string sMin, string sMax, string sContains, string sFieldLength)
        {
            int iLength = SelteTia.SelteTia.ToInt(sFieldLength);
            if (iLength > 0 && sValue.Length > iLength)
            {
                return "The value must be at most " + iLength + " characters long";
            }
            if (sContains != "" && !sValue.Contains(sContains))
            {
                return "The value must contain " + sContains;
            }
            if (bNumeric && sValue.Trim() != "")
            {
                double dValue;
                if (!double.TryParse(sValue, out dValue))
                {
                    return "Please enter a number";
                }
                double dMin = SelteTia.SelteTia.ToDouble(sMin);
                double dMax = SelteTia.SelteTia.ToDouble(sMax);
                if ((dMin != 0 || dMax != 0) && (dValue < dMin || dValue > dMax))
                {
                    return "The value must be between " + sMin + " and " + sMax;
                }
            }
            return "";
        }
    }
}
