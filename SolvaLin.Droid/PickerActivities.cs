/*
 * Two activities each show the "title" extra and return the user's choice as EditedData with
 * Result.Ok. DatePicker returns as soon as the date fragment's callback fires. TimePicker reads
 * its on-screen widget only when OK is tapped.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;

namespace SolvaLin.Droid
{
    /// <summary>Sets a date field: the date dialog's choice returns as EditedData, dd/MM/yyyy.</summary>
    [Activity(Label = "DatePicker")]
    public class DatePicker : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.DatePicker);
            FindViewById<TextView>(Resource.Id.txtPickerTitle).Text = Intent.GetStringExtra("title");

            DatePickerFragment frag = DatePickerFragment.NewInstance(delegate (DateTime time)
            {
                Intent result = new Intent();
                // Day and month are zero-padded to two digits and the year is four digits.
                result.PutExtra("EditedData", time.ToString("dd/MM/yyyy"));
                SetResult(Result.Ok, result);
                Finish();
            });
            // Until the callback runs, the activity only shows its title behind the dialog.
            frag.Show(FragmentManager, DatePickerFragment.TAG);
        }
    }

    /// <summary>Sets a time field: the chosen time returns as EditedData, HH:mm.</summary>
    [Activity(Label = "TimePicker")]
    public class TimePicker : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.TimePicker);
            FindViewById<TextView>(Resource.Id.txtPickerTitle).Text = Intent.GetStringExtra("title");
            Android.Widget.TimePicker timePicker = FindViewById<Android.Widget.TimePicker>(Resource.Id.timePicker);

            FindViewById<Button>(Resource.Id.btnTimeOk).Click += delegate
            {
                Intent result = new Intent();
                // Hour is on the 24-hour clock, so 9 h 5 min returns "09:05".
                result.PutExtra("EditedData", timePicker.Hour.ToString("00") + ":" + timePicker.Minute.ToString("00"));
                SetResult(Result.Ok, result);
                Finish();
            };
        }
    }
}
