using Android.Graphics;

namespace SolvaLin.Droid
{
    public static class BitmapHelpers
    {
        /// <summary>
        /// Loads a photo halved in size until it fits within width by height, so a large photo
        /// does not fill the memory at full size.
        /// </summary>
        public static Bitmap LoadAndResizeBitmap(this string fileName, int width, int height)
        {
            BitmapFactory.Options options = new BitmapFactory.Options();
            options.InJustDecodeBounds = true;
            BitmapFactory.DecodeFile(fileName, options);

            int outWidth = options.OutWidth;
            int outHeight = options.OutHeight;
            int inSampleSize = 1;
            while (outWidth > width || outHeight > height)
            {
                outWidth /= 2;
                outHeight /= 2;
                inSampleSize *= 2;
            }

            options.InSampleSize = inSampleSize;
            options.InJustDecodeBounds = false;
            options.InPreferredConfig = Bitmap.Config.Argb8888;
            return BitmapFactory.DecodeFile(fileName, options);
        }
    }
}
