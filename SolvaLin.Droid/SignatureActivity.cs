/*
 * Touch events build one stroke at a time and draw it onto a bitmap that fills the image view. The
 * bitmap and canvas exist only after the window first gains focus, since the view has no size
 * before layout. Saving writes that bitmap as a JPEG at quality 90 into the current job's folder
 * and returns the file name as Signature.
 */
using System;
using System.IO;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace SolvaLin.Droid
{
    /// <summary>
    /// A sketch pad for a SKETCH field: strokes drawn with touch on a white bitmap are saved as a
    /// JPEG beside the job's photos, and the file name returns as Signature.
    /// </summary>
    [Activity(Label = "SignatureActivity")]
    public class SignatureActivity : Activity, View.IOnTouchListener
    {
        ImageView _imgSketch;
        Bitmap _bmp;
        Canvas _canvas;
        Paint _pen;
        /// <summary>
        /// Holds only the stroke under the finger. Its pixels are already on the bitmap, so
        /// resetting it loses nothing drawn.
        /// </summary>
        Android.Graphics.Path _path = new Android.Graphics.Path();

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.SignatureActivity);
            FindViewById<TextView>(Resource.Id.txtSketchTitle).Text = Intent.GetStringExtra("title");
            _imgSketch = FindViewById<ImageView>(Resource.Id.imgSketch);
            _imgSketch.SetOnTouchListener(this);
            FindViewById<Button>(Resource.Id.btnSketchClear).Click += delegate { ClearSketch(); };
            FindViewById<Button>(Resource.Id.btnSketchSave).Click += delegate { SaveSketch(); };

            _pen = new Paint();
            _pen.SetARGB(255, 0, 0, 0);
            _pen.SetStyle(Paint.Style.Stroke);
            _pen.StrokeWidth = 6;
            _pen.AntiAlias = true;
            _pen.StrokeJoin = Paint.Join.Round;
            _pen.StrokeCap = Paint.Cap.Round;
        }

        public override void OnWindowFocusChanged(bool hasFocus)
        {
            // The pad takes the view's size once the screen is laid out.
            if (hasFocus && _bmp == null)
            {
                // The _bmp == null test makes this run once; later focus changes keep the drawing.
                _bmp = Bitmap.CreateBitmap(_imgSketch.Width, _imgSketch.Height, Bitmap.Config.Argb8888);
                _canvas = new Canvas(_bmp);
                ClearSketch();
            }
        }

        void ClearSketch()
        {
            // Both a Clear press and the first focus land here, giving an all-white pad.
            _bmp.EraseColor(Color.White);
            _imgSketch.SetImageBitmap(_bmp);
        }

        public bool OnTouch(View v, MotionEvent e)
        {
            switch (e.Action)
            {
                case MotionEventActions.Down:
                    _path.Reset();
                    _path.MoveTo(e.GetX(), e.GetY());
                    break;
                case MotionEventActions.Move:
                    _path.LineTo(e.GetX(), e.GetY());
                    // The whole stroke so far is redrawn on each move. This overpaints the same
                    // pixels in opaque black, so the result matches drawing only the new segment.
                    _canvas.DrawPath(_path, _pen);
                    // Setting the bitmap again makes the view show the new pixels.
                    _imgSketch.SetImageBitmap(_bmp);
                    break;
                case MotionEventActions.Up:
                    _path.Reset();
                    break;
            }
            // Returning true claims the Down event, which is what keeps the Move and Up events of
            // that touch coming here.
            return true;
        }

        void SaveSketch()
        {
            string sJob = GetSharedPreferences("Job.preferences", FileCreationMode.Private).GetString("CurrentJob", "");
            // For example, form F1, GUID g and field Sig give F1-g-Sig.jpg. A second save for the
            // same three values replaces the file, since FileMode.Create truncates it.
            string sFileName = Intent.GetStringExtra("CurrentForm") + "-" + Intent.GetStringExtra("GUID") + "-" + Intent.GetStringExtra("Fieldname") + ".jpg";
            // With no CurrentJob saved, the file goes straight into the mobile data folder.
            string sFolder = SelteTia.SelteTia.GetMobileDataFolder() + "/" + sJob;
            Directory.CreateDirectory(sFolder);
            using (var fs = new FileStream(sFolder + "/" + sFileName, FileMode.Create))
            {
                _bmp.Compress(Bitmap.CompressFormat.Jpeg, 90, fs);
            }
            Intent result = new Intent();
            result.PutExtra("Signature", sFileName);
            SetResult(Result.Ok, result);
            Finish();
        }
    }
}
