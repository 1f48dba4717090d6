using System;
using System.IO;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Provider;

namespace SolvaLin.Droid
{
    /// <summary>
    /// Takes a PHOTO field's picture with the phone's camera into the current job's folder, and
    /// hands back the photo's file name as URL.
    /// </summary>
    [Activity(Label = "CameraField")]
    public class CameraField : Activity
    {
        string _sPhotoName;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            _sPhotoName = Intent.GetStringExtra("JPEGName");
            // Multi-photo names come without an extension and are numbered here.
            if (Path.GetExtension(_sPhotoName) == "")
            {
                _sPhotoName = _sPhotoName + "-" + Intent.GetIntExtra("PhotoNum", 1) + ".jpg";
            }
            string sJob = GetSharedPreferences("Job.preferences", FileCreationMode.Private).GetString("CurrentJob", "");
            string sPhotoPath = SelteTia.SelteTia.GetMobileDataFolder() + "/" + sJob + "/" + _sPhotoName;

            Intent camera = new Intent(MediaStore.ActionImageCapture);
            camera.PutExtra(MediaStore.ExtraOutput, Android.Net.Uri.FromFile(new Java.IO.File(sPhotoPath)));
            StartActivityForResult(camera, 0);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            if (resultCode == Result.Ok)
            {
                Intent result = new Intent();
                result.PutExtra("URL", _sPhotoName);
                if (Intent.GetBooleanExtra("SpikePhoto", false))
                {
                    result.PutExtra("SpikeArea", "");
                }
                SetResult(Result.Ok, result);
            }
            Finish();
        }
    }
}
