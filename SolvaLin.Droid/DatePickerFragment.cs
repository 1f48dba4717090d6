/*
 * Shows a date picker dialog opened on today's date and passes the picked date to the callback
 * given to NewInstance. OnCreateDialog builds the dialog with this fragment as its listener, and
 * OnDateSet turns the picker's values back into a DateTime before calling the callback.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace SolvaLin.Droid
{
    public class DatePickerFragment : DialogFragment, DatePickerDialog.IOnDateSetListener
    {
        public static readonly string TAG = "X:" + typeof(DatePickerFragment).Name.ToUpper();
        /// <summary>
        /// Starts as an empty delegate, so OnDateSet can call it even when the fragment was not
        /// built through NewInstance.
        /// </summary>
        Action<DateTime> _dateSelectedHandler = delegate { };

        public static DatePickerFragment NewInstance(Action<DateTime> onDateSelected)
        {
            DatePickerFragment frag = new DatePickerFragment();
            frag._dateSelectedHandler = onDateSelected;
            return frag;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            DateTime currently = DateTime.Now;
            // DatePickerDialog counts months from zero, so March (Month 3) is passed as 2.
            return new DatePickerDialog(Activity, this,
                currently.Year, currently.Month - 1, currently.Day);
        }

        public void OnDateSet(Android.Widget.DatePicker view, int year, int monthOfYear, int dayOfMonth)
        {
            // Adds one to undo the zero-based month, so 2 from the picker becomes March.
            DateTime selectedDate = new DateTime(year, monthOfYear + 1, dayOfMonth);
            Log.Debug(TAG, selectedDate.ToLongDateString());
            _dateSelectedHandler(selectedDate);
        }
    }
}
