/*
 * Activity that, on creation, hides its action bar and shows the Test layout resource; it adds no
 * handlers and keeps no state of its own.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using SelteTia;
using CatalystFacade;
using SolvaLin.Droid;

namespace SolvaLin.Droid
{
    [Activity(Label = "GeoGrafi", Name = "com.daldarix.solvalin.TestActivity")]
    public class TestActivity : Activity
    {

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            ActionBar.Hide();

            SetContentView(Resource.Layout.Test);
        }
    }
}
