/*
 * Lets the user draw on a photo whose path arrives in the intent, then writes the result over that
 * file and keeps one copy of the unedited photo. When the window gains focus it makes two
 * view-sized bitmaps: _bmp, which is shown and drawn on through canvas c, and _bitmapBackup, which
 * keeps the loaded photo. Touches become pen strokes or a highlight rectangle, depending on the
 * tool picked from the popup menu, and the time stamp option draws once onto _bmp. Refresh copies
 * the backup back into _bmp, Accept saves the image, and both Accept and Cancel recycle the
 * bitmaps and finish with a result.
 */
using System;
using System.IO;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using SelteTia;

namespace SolvaLin.Droid
{
    [Activity(Label = "EditImage")]
    public class EditImage : Activity, View.IOnTouchListener
    {
        /// <summary>
        /// Pen is the starting tool, so drawing works before the menu is ever opened.
        /// </summary>
        private bool _isPen = true;
        /// <summary>
        /// A move smaller than 4 pixels on both axes is ignored by PenTouch_Move.
        /// </summary>
        private static float TOUCH_TOLERANCE = 4;

        private Bitmap _bmp;
        private string sImagePath;

        private ImageView _ImageView;
        private ImageButton accept;
        private ImageButton refresh;
        private ImageButton cancel;
        private ImageButton tool;

        private Paint pFinger;
        private Android.Graphics.Path mPath;
        /// <summary>
        /// Canvas over _bmp, set only in OnWindowFocusChanged once the photo file has loaded, and
        /// used by every drawing method.
        /// </summary>
        private Canvas c;
        /// <summary>
        /// The photo as loaded and scaled to the view, with no drawing on it; Refresh restores _bmp
        /// from it.
        /// </summary>
        private Bitmap _bitmapBackup;
        private Canvas bitmapBackupCanvas;

        private bool _isHighLight = false;
        /// <summary>
        /// Set by the Time Stamp menu item and cleared when Pen or Highlight is chosen; while it is
        /// set, OnWindowFocusChanged does nothing.
        /// </summary>
        private bool _isTimeStamp = false;
        private float mX, mY; // the point of last touch (x,y)
        private float xDown, yDown; // the point of first down (x,y)
        private float xMove, yMove; // the point of after moving (x,y)
        private float HXDown, HYDown; // the point of first down (x,y)

        // OnCreate
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.EditImage);

            // Log 
            SelteTia.SelteTia.WriteToDebug("Started Editing Image");

            // Get Image path
            sImagePath = Intent.Extras.GetString("Image", "");

            // Set ImageView
            _ImageView = FindViewById<ImageView>(Resource.Id.EditImageView);
            // Touches on the image are handled by this activity's OnTouch.
            _ImageView.SetOnTouchListener(this);

            // Set the button
            accept = FindViewById<ImageButton>(Resource.Id.accept);
            accept.Click += Accept_Click;

            refresh = FindViewById<ImageButton>(Resource.Id.refresh);
            refresh.Click += Refresh_Click;

            cancel = FindViewById<ImageButton>(Resource.Id.cancel);
            cancel.Click += Cancel_Click;

            tool = FindViewById<ImageButton>(Resource.Id.tool);
            tool.Click += Tool_Click;

            // Create Paint
            pFinger = new Paint();
            // Opaque red, 10 pixels wide, with round joins and caps, so strokes look smooth.
            pFinger.SetARGB(255, 255, 0, 0);
            pFinger.SetStyle(Paint.Style.Stroke);    //设置填充样式
            pFinger.StrokeWidth = 10;                //设置画笔宽度
            pFinger.AntiAlias = true;                //去锯齿
            pFinger.Dither = true;                   //防抖动
            pFinger.StrokeJoin = Paint.Join.Round;   //结合处为原型
            pFinger.StrokeCap = Paint.Cap.Round;     //画笔笔刷类型为圆形

            // Create path 
            mPath = new Android.Graphics.Path();
        }

        private void ShowMenu()
        {
            // The popup is anchored to the tool button.
            var popup = new PopupMenu(this, tool);
            popup.Inflate(Resource.Menu.EditImageMenu);
            popup.MenuItemClick += (s1, arg1) =>
            {
                string toolName = arg1.Item.TitleFormatted.ToString();
                // Cases match the menu item titles as text, so the titles in the menu resource
                // must read exactly "Pen", "Highlight" or "Time Stamp"; any other title changes
                // nothing.
                switch (toolName)
                {
                    case "Pen":
                        _isPen = true;
                        _isHighLight = false;
                        _isTimeStamp = false;
                        break;
                    case "Highlight":
                        _isPen = false;
                        _isHighLight = true;
                        _isTimeStamp = false;
                        break;
                    case "Time Stamp":
                        // Leaves _isPen and _isHighLight as they were, so the tool used before the
                        // stamp stays active.
                        _isTimeStamp = true;
                        DrawTimeAndGeoStamp();
                        break;
                }
            };
            popup.DismissEvent += (s2, arg2) =>
            {
                Console.WriteLine("menu dismissed");
            };
            popup.Show();
        }

        /// <summary>
        /// Draws a half-transparent dark band along the bottom of the image, with stored latitude
        /// and longitude on the left and the current time on the right. Sizes go through dpToPx so
        /// they scale with the screen.
        /// </summary>
        private void DrawTimeAndGeoStamp()
        {
            Paint pText = new Paint();
            pText.SetStyle(Paint.Style.Fill);    //设置填充样式
            pText.StrokeWidth = 1;                //设置画笔宽度
            pText.TextSize = SelteTia.SelteTia.dpToPx(15,this);

            // Latitude and longitude are read as strings, with "0" when a key is missing.
            var prefs = GetSharedPreferences("Location.preferences", FileCreationMode.Private);

            pText.SetARGB(125, 0, 0, 0);
            // The band is 50 dp tall, measured up from the view's bottom edge; _bmp has the view's
            // size, so view coordinates match bitmap pixels.
            c.DrawRect(new Rect(0, _ImageView.Height - SelteTia.SelteTia.dpToPx(50, this), _ImageView.Width, _ImageView.Height), pText);

            pText.SetARGB(255, 255, 255, 255);
            // Text baselines sit 30 dp and 12 dp above the bottom on the left, and the time sits
            // 150 dp in from the right edge.
            c.DrawText("X: " + prefs.GetString("Latitude", "0"), SelteTia.SelteTia.dpToPx(10,this), (_ImageView.Height - SelteTia.SelteTia.dpToPx(30, this)), pText);
            c.DrawText("Y: " + prefs.GetString("Longitude", "0"), SelteTia.SelteTia.dpToPx(10, this), (_ImageView.Height - SelteTia.SelteTia.dpToPx(12, this)), pText);
            c.DrawText(DateTime.Now.ToString(), _ImageView.Width - SelteTia.SelteTia.dpToPx(150, this), (_ImageView.Height - SelteTia.SelteTia.dpToPx(20, this)), pText);

            SetImgToBitMap();
        }

        private void Tool_Click(object sender, EventArgs e)
        {
            ShowMenu();
        }

        private void Accept_Click(object sender, EventArgs e)
        {
            // Needs at least two segments in the path, the folder and the file name.
            string[] arr = sImagePath.Split('/');
            // The folder and file name are the path's last two segments. For example,
            // ".../Job/a.jpg" gives "<data folder>/Job/Original-a.jpg".
            string originalImage = SelteTia.SelteTia.GetMobileDataFolder() + "/" + arr[arr.Length - 2]+ "/Original-" + arr[arr.Length - 1];
            // Saving comes before recycling, since SaveEditImage renders the image view, which
            // still shows _bmp.
            bool bSaved = SaveEditImage(sImagePath, originalImage);
            if (!_bmp.IsRecycled)
            {
                _bmp.Recycle();
                _bmp = null;
            }
            if (!_bitmapBackup.IsRecycled)
            {
                _bitmapBackup.Recycle();
                _bitmapBackup = null;
            }
            System.GC.Collect();

            if (!bSaved)
                Toast.MakeText(this, "The edited image could not be saved", ToastLength.Long).Show();
            // The incoming intent is handed back unchanged as the result data.
            SetResult(bSaved ? Result.Ok : Result.Canceled, Intent);
            Finish();
        }

        private void Refresh_Click(object sender, EventArgs e)
        {
            var paint = new Paint();
            paint.SetARGB(255, 255, 255, 255);
            paint.SetStyle(Paint.Style.Stroke);    //设置填充样式
            paint.StrokeWidth = 1;                //设置画笔宽度
            
            // White first, then the backup is drawn over it, which removes every pen stroke,
            // highlight and stamp.
            _bmp.EraseColor(Color.White);
            
            // Both bitmaps are created at the same size, so the source and target rectangles match
            // and nothing is scaled.
            c.DrawBitmap(_bitmapBackup, new Rect(0, 0, _bitmapBackup.Width, _bitmapBackup.Height), new Rect(0, 0, _bmp.Width, _bmp.Height), paint);
            _ImageView.SetImageBitmap(_bmp);
        }

        private void Cancel_Click(object sender, EventArgs e)
        {
            if (!_bmp.IsRecycled)
            {
                _bmp.Recycle();
                _bmp = null; 
            }
            if (!_bitmapBackup.IsRecycled)
            {
                _bitmapBackup.Recycle();
                _bitmapBackup = null;
            }
            System.GC.Collect();
            // Leaves the photo file untouched.
            SetResult(Result.Canceled, Intent);
            Finish();
        }

        //PenTouch_Start
        private void PenTouch_Start(float x, float y)
        {
            // Each touch-down starts a fresh path, so a new stroke never joins the previous one.
            mPath.Reset();//清空path原有的路径 
            mPath.MoveTo(x, y);
            mX = x;
            mY = y;
            c.DrawPath(mPath, pFinger);
        }

        //PenTouch_Move  
        private void PenTouch_Move(float x, float y)
        {
            // Example: last point (100,100), new point (102,103) gives dx 2 and dy 3, both under
            // 4, so nothing happens and mX, mY stay put; small moves add up until one axis reaches
            // 4.
            float dx = System.Math.Abs(x - mX);
            float dy = System.Math.Abs(y - mY);
            if (dx >= TOUCH_TOLERANCE || dy >= TOUCH_TOLERANCE)
            {
                mPath.LineTo(x, y);
                mX = x;
                mY = y;
                // Draws the whole path of this stroke again onto _bmp; earlier segments land on
                // the same red pixels.
                c.DrawPath(mPath, pFinger);
                SetImgToBitMap();
            }
        }

        //PenTouch_Up  
        private void PenTouch_Up()
        {
            // Only the path is cleared; the stroke stays in _bmp's pixels.
            mPath.Reset();
        }

        // OnWindowFocusChanged
        public override void OnWindowFocusChanged(Boolean hasFocus)
        {
            // While the time stamp option is the last one chosen, the bitmaps are kept even if the
            // view size has changed.
            if (_isTimeStamp)
                return;

            if (!hasFocus)
                return;


            // Check for a bitmap
            if (_bmp != null)
            {
                // Check if the bitmap width is not equal to image view width
                // then dispose bitmap and set it as null
                if ((_bmp.Width != _ImageView.Width) || (_bmp.Height != _ImageView.Height))
                {
                    _bmp.Dispose();
                    _bitmapBackup.Dispose();
                    _bmp = null;
                }
            }

            // A bitmap of the view's size already holds the photo and what was drawn on it, so
            // only a new one loads the photo.
            if (_bmp != null)
                return;

            // Create a new bitmap
            if (_bmp == null)
            {
                // Assign image view width and height to int value
                int x = _ImageView.Width;
                int y = _ImageView.Height;

                // Create image view according to let and width of image view
                _bmp = Bitmap.CreateBitmap(x, y, Bitmap.Config.Argb8888);
                _bitmapBackup = Bitmap.CreateBitmap(x, y, Bitmap.Config.Argb8888);
            }

            // When the file is missing, the new bitmaps stay blank and c is not pointed at them.
            if (File.Exists(sImagePath))
            {
                // Load image into buffer
                Bitmap buffer = BitmapHelpers.LoadAndResizeBitmap(sImagePath, _ImageView.Width, _ImageView.Height);

                if (_bmp != null)
                {
                    Paint paint = new Paint();
                    // Alpha 255, so the photo is copied fully opaque; the colour does not tint a
                    // bitmap draw.
                    paint.SetARGB(255, 255, 255, 0);
                    paint.SetStyle(Paint.Style.Stroke);    //设置填充样式
                    paint.StrokeWidth = 1;                //设置画笔宽度

                    bitmapBackupCanvas = new Canvas(_bitmapBackup);
                    // The loaded image is stretched to fill the whole view rectangle, so its
                    // aspect ratio changes when it differs from the view's.
                    bitmapBackupCanvas.DrawBitmap(buffer, new Rect(0, 0, buffer.Width, buffer.Height), new Rect(0, 0, _bitmapBackup.Width, _bitmapBackup.Height), paint);
                    
                    // Create the canvas
                    c = new Canvas(_bmp);
                    c.DrawBitmap(buffer, new Rect(0, 0, buffer.Width, buffer.Height), new Rect(0, 0, _bmp.Width, _bmp.Height), paint);
                    // Released only after both copies have been drawn from it.
                    buffer.Recycle();

                    // Set image view
                    _ImageView.SetImageBitmap(_bmp);
                }
            }

        }

        // LoadJPGintoBuffer
        protected Bitmap LoadJPGintoBuffer(string sJPG)
        {
            // Decodes the file as ARGB_8888 and returns null if decoding throws.
            try
            {
                BitmapFactory.Options options = new BitmapFactory.Options();
                options.InPreferredConfig = Bitmap.Config.Argb8888;
                return BitmapFactory.DecodeFile(sJPG, options);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // OnTouch
        public bool OnTouch(View v, MotionEvent e)
        {
            // Always returns true, which keeps the Move and Up events of the gesture coming to
            // this listener.
            switch (e.Action)
            {
                case MotionEventActions.Down:
                    // Remember the initial position.
                    xDown = e.GetX();
                    yDown = e.GetY();
                    // HXDown and HYDown are taken only while they are zero, and the highlight's Up
                    // resets them.
                    if (HXDown == 0)
                    {
                        HXDown = e.GetX();
                        HYDown = e.GetY();
                    }

                    if (_isPen)
                        PenTouch_Start(xDown, yDown);
                    break;
                case MotionEventActions.Move:
                    if (_isPen)
                        PenTouch_Move(e.GetX(), e.GetY());
                    if (_isHighLight)
                    {
                        xMove = e.GetX();
                        yMove = e.GetY();
                        // The rectangle is redrawn from the touch-down point to the current finger
                        // position on every move.
                        HighLight_Draw(xMove, yMove, xDown, yDown);
                    }
                    break;
                case MotionEventActions.Up:
                    if (_isPen)
                        PenTouch_Up();
                    if (_isHighLight)
                    {
                        // Draws the final rectangle where the finger lifts.
                        HighLight_Draw(e.GetX(), e.GetY(), xDown, yDown);
                        HXDown = 0;
                        HYDown = 0;
                    }
                    break;
            }
            return true;
        }

        // HighLight_Draw
        private void HighLight_Draw(float xUp, float yUp, float xDown, float yDown)
        {
            // Starts from the restored photo, so earlier pen strokes, stamps and the previous
            // highlight rectangle are wiped; only one highlight shows at a time.
            Refresh_Click(this, System.EventArgs.Empty);

            Paint _paint = new Paint();
            _paint.SetARGB(255, 255, 0, 0);
            _paint.SetStyle(Paint.Style.Stroke);    //设置填充样式
            _paint.StrokeWidth = 1;                //设置画笔宽度

            // Draw the gray overlay
            float  top = System.Math.Min(yDown, yUp);
            float  bottom = System.Math.Max(yDown,yUp);
            float   left = System.Math.Min(xDown, xUp);
            float  right = System.Math.Max(xDown, xUp);
            RectF area = new RectF(left, top, right, bottom);

            // Save is needed so that Restore below can remove the clip.
            c.Save();
            // The Difference clip limits drawing to outside the rectangle, so the area around the
            // rectangle darkens and the chosen area stays clear.
            c.ClipRect(area, Region.Op.Difference);
            c.DrawARGB(125, 0, 0, 0);

            // Restores the clip to the whole canvas so later pen strokes and stamps are not limited
            // to the area outside the rectangle.
            c.Restore();

            // Update image
            SetImgToBitMap();
        }

        // SetImgToBitMap
        protected void SetImgToBitMap()
        {
            // The same bitmap is set again so the view shows what was just drawn on it.
            _ImageView.SetImageBitmap(_bmp);
        }

        // loadBitmapFromView

        public Bitmap loadBitmapFromView(View v)
        {
            try
            {
                // Renders the view into a new bitmap at the view's size and returns null if
                // anything throws.
                Bitmap location_bitmap = Bitmap.CreateBitmap(_ImageView.Width, _ImageView.Height, Bitmap.Config.Argb8888);

                Canvas location_canvas = new Canvas(location_bitmap);

                // Lays the view out at the origin with its current size before drawing it onto the
                // new canvas.
                v.Layout(0, 0, _ImageView.Width, _ImageView.Height);
                v.Draw(location_canvas);
                return location_bitmap;
 
            }
            catch (Exception e)
            { }
            return null;
        }


        // SaveImage: false when the original copy or the edited image could not be written
        protected bool SaveEditImage(string sSourceFile, string sTargetFile)
        {
            // Load original image and save it, once: the copy takes the edited photo's time, so a
            // later edit of that photo keeps the first copy, and a photo taken again gets a new one
            if (!File.Exists(sTargetFile) || File.GetLastWriteTimeUtc(sTargetFile) != File.GetLastWriteTimeUtc(sSourceFile))
            {
                try
                {
                    BitmapFactory.Options options= new BitmapFactory.Options();
                    // The original is decoded and written again as JPEG at quality 85, not copied
                    // byte for byte.
                    Bitmap bmp1 = Bitmap.CreateBitmap(BitmapFactory.DecodeFile(sSourceFile, options));
                    using (var fs1 = new FileStream(sTargetFile, FileMode.Create))
                        bmp1.Compress(Bitmap.CompressFormat.Jpeg, 85, fs1);
                }
                catch { return false; }
            }

            // Load from the image view and save it

            try
            {
                _ImageView.BuildDrawingCache();
                Bitmap bmp = loadBitmapFromView(_ImageView);

                if (bmp != null)
                    System.Diagnostics.Debug.WriteLine("got image");
                else
                    return false;

                // Overwrites the photo with the rendered view, so the saved file has the view's
                // pixel size, not the photo's.
                using (var fs = new FileStream(sSourceFile, FileMode.Create))
                    bmp.Compress(Bitmap.CompressFormat.Jpeg, 85, fs);
                // Makes the copy's time equal to the newly written file's time, which the check
                // above compares on the next save.
                File.SetLastWriteTimeUtc(sTargetFile, File.GetLastWriteTimeUtc(sSourceFile));
                bmp.Recycle();
            }
            catch { return false; }
            return true;
        }
    }/* Class end */
}
