// Stand-in for Android.Graphics: bitmaps, colours and drawing handed on to SkiaSharp.
using System;
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int r, int g, int b, int a = 255) { R = (byte)r; G = (byte)g; B = (byte)b; A = (byte)a; }
        public Color(int argb) { A = (byte)(argb >> 24); R = (byte)(argb >> 16); G = (byte)(argb >> 8); B = (byte)argb; }
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public int ToArgb() => (A << 24) | (R << 16) | (G << 8) | B;
        public static implicit operator int(Color c) => c.ToArgb();
        public override string ToString() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";

        public static Color Argb(int a, int r, int g, int b) => new Color(r, g, b, a);
        public static Color Rgb(int r, int g, int b) => new Color(r, g, b);
        /// <summary>As Android: "#RRGGBB", "#AARRGGBB" or one of its colour names, in any case.</summary>
        public static Color ParseColor(string s) => s.StartsWith("#") ? new Color((int)(uint)SKColor.Parse(s))
            : Names.TryGetValue(s.ToLowerInvariant(), out uint argb) ? new Color((int)argb) : throw new ArgumentException("Unknown color");
        static readonly System.Collections.Generic.Dictionary<string, uint> Names = new()
        {
            ["black"] = 0xFF000000, ["darkgray"] = 0xFF444444, ["gray"] = 0xFF888888, ["lightgray"] = 0xFFCCCCCC, ["white"] = 0xFFFFFFFF,
            ["red"] = 0xFFFF0000, ["green"] = 0xFF00FF00, ["blue"] = 0xFF0000FF, ["yellow"] = 0xFFFFFF00, ["cyan"] = 0xFF00FFFF,
            ["magenta"] = 0xFFFF00FF, ["aqua"] = 0xFF00FFFF, ["fuchsia"] = 0xFFFF00FF, ["darkgrey"] = 0xFF444444, ["grey"] = 0xFF888888,
            ["lightgrey"] = 0xFFCCCCCC, ["lime"] = 0xFF00FF00, ["maroon"] = 0xFF800000, ["navy"] = 0xFF000080, ["olive"] = 0xFF808000,
            ["purple"] = 0xFF800080, ["silver"] = 0xFFC0C0C0, ["teal"] = 0xFF008080,
        };
        internal SKColor Sk => new SKColor(R, G, B, A);

        public static Color White => new Color(255, 255, 255);
        public static Color Black => new Color(0, 0, 0);
        public static Color Red => new Color(255, 0, 0);
        public static Color Green => new Color(0, 255, 0);
        public static Color Blue => new Color(0, 0, 255);
        public static Color Yellow => new Color(255, 255, 0);
        public static Color Gray => new Color(136, 136, 136);
        public static Color Transparent => new Color(0, 0, 0, 0);
        public static Color Orange => new Color(255, 165, 0);
        public static Color PaleGreen => new Color(152, 251, 152);
    }

    public class Bitmap : Java.Lang.Object
    {
        internal SKBitmap Sk;
        internal Bitmap(SKBitmap sk) { Sk = sk; }
        public int Width => Sk.Width;
        public int Height => Sk.Height;
        public bool IsRecycled { get; private set; }
        public override void Dispose() => Recycle();
        /// <summary>
        /// Only sets the flag, so the pixels stay usable. On Android, recycle frees them and later
        /// pixel reads or drawing throw.
        /// </summary>
        public void Recycle() { IsRecycled = true; }

        public sealed class Config : Java.Lang.Object
        {
            Config() { }
            public static Config Argb8888 { get; } = new Config();
            public static Config Rgb565 { get; } = new Config();
        }

        public enum CompressFormat { Jpeg = 0, Png = 1 }

        /// <summary>
        /// config is ignored and every bitmap is RGBA 8888 with premultiplied alpha. Rgb565
        /// therefore keeps an alpha channel here, unlike Android.
        /// </summary>
        public static Bitmap CreateBitmap(int width, int height, Config config) => new Bitmap(new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        public static Bitmap CreateBitmap(Bitmap source) => new Bitmap(source.Sk.Copy());
        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
            => new Bitmap(src.Sk.Resize(new SKImageInfo(dstWidth, dstHeight, SKColorType.Rgba8888, SKAlphaType.Premul), filter ? SKSamplingOptions.Default : new SKSamplingOptions(SKFilterMode.Nearest)));
        /// <summary>
        /// Both arguments are ignored and the copy is always mutable. On Android, a copy made with
        /// isMutable false throws on SetPixel.
        /// </summary>
        public Bitmap Copy(Config config, bool isMutable) => new Bitmap(Sk.Copy());

        public void EraseColor(Color color) => Sk.Erase(color.Sk);
        public Color GetPixel(int x, int y) => new Color((int)(uint)Sk.GetPixel(x, y));
        public void SetPixel(int x, int y, Color color) => Sk.SetPixel(x, y, color.Sk);

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            using var data = Sk.Encode(format == CompressFormat.Png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, quality);
            data.SaveTo(stream);
            return true;
        }
    }

    public class BitmapFactory : Java.Lang.Object
    {
        public class Options : Java.Lang.Object
        {
            public bool InJustDecodeBounds { get; set; }
            public int InSampleSize { get; set; } = 1;
            public bool InMutable { get; set; }
            public Bitmap.Config InPreferredConfig { get; set; }
            public int OutWidth { get; set; }
            public int OutHeight { get; set; }
        }

        public static Bitmap DecodeFile(string path) => DecodeFile(path, null);

        /// <summary>Decodes an image; with InJustDecodeBounds it only reports the size, with InSampleSize it shrinks.</summary>
        public static Bitmap DecodeFile(string path, Options options)
        {
            if (!File.Exists(path)) return null;
            using (var codec = SKCodec.Create(path))
            {
                if (codec == null) return null;
                // InSampleSize divides by the value as given, so 3 turns 900x600 into 300x200.
                // Android rounds it down to a power of two, giving 2 there. InMutable and
                // InPreferredConfig are ignored.
                int sample = Math.Max(1, options?.InSampleSize ?? 1);
                if (options != null)
                {
                    options.OutWidth = codec.Info.Width / sample;
                    options.OutHeight = codec.Info.Height / sample;
                    if (options.InJustDecodeBounds) return null;
                }
                var sk = SKBitmap.Decode(codec);
                if (sk == null) return null;
                if (sample > 1) { var small = sk.Resize(new SKImageInfo(Math.Max(1, sk.Width / sample), Math.Max(1, sk.Height / sample)), SKSamplingOptions.Default); sk.Dispose(); sk = small; }
                return new Bitmap(sk);
            }
        }

        /// <summary>
        /// res is not used; the drawable is looked up by id alone.
        /// </summary>
        public static Bitmap DecodeResource(Android.Content.Res.Resources res, int id)
        {
            string name = Android.App.ActivityThread.ResourceName("Drawable", id);
            string file = name == null ? null : Android.App.ActivityThread.ResourceFile("drawable", name);
            return file == null ? null : DecodeFile(file);
        }
    }

    public class Point : Java.Lang.Object
    {
        public Point() { }
        public Point(int x, int y) { X = x; Y = y; }
        public int X;
        public int Y;
    }

    public class PointF : Java.Lang.Object
    {
        public PointF() { }
        public PointF(float x, float y) { X = x; Y = y; }
        public float X;
        public float Y;
    }

    public class Rect : Java.Lang.Object
    {
        public Rect() { }
        public Rect(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public int Left, Top, Right, Bottom;
        public int Width() => Right - Left;
        public int Height() => Bottom - Top;
        internal SKRect Sk => new SKRect(Left, Top, Right, Bottom);
    }

    public class RectF : Java.Lang.Object
    {
        public RectF() { }
        public RectF(float left, float top, float right, float bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public float Left, Top, Right, Bottom;
        internal SKRect Sk => new SKRect(Left, Top, Right, Bottom);
    }

    public class Region : Java.Lang.Object
    {
        public enum Op { Difference = 0, Intersect = 1, Union = 2, Xor = 3, ReverseDifference = 4, Replace = 5 }
    }

    public class Paint : Java.Lang.Object
    {
        public enum Style { Fill = 0, Stroke = 1, FillAndStroke = 2 }
        public enum Join { Miter = 0, Round = 1, Bevel = 2 }
        public enum Cap { Butt = 0, Round = 1, Square = 2 }
        public enum Align { Left = 0, Center = 1, Right = 2 }
        [Flags] public enum PaintFlags { AntiAlias = 1 }

        public Paint() { }
        public Paint(PaintFlags flags) { AntiAlias = flags.HasFlag(PaintFlags.AntiAlias); }
        public Paint(Paint other) { Color = other.Color; StrokeWidth = other.StrokeWidth; TextSize = other.TextSize; AntiAlias = other.AntiAlias; _style = other._style; StrokeJoin = other.StrokeJoin; StrokeCap = other.StrokeCap; TextAlign = other.TextAlign; }

        Style _style = Style.Fill;
        public Color Color { get; set; } = Color.Black;
        public float StrokeWidth { get; set; }
        public float TextSize { get; set; } = 12;
        public bool AntiAlias { get; set; }
        public bool Dither { get; set; }
        public Join StrokeJoin { get; set; }
        public Cap StrokeCap { get; set; }
        public Align TextAlign { get; set; }
        public int Alpha { get => Color.A; set { var c = Color; c.A = (byte)value; Color = c; } }
        public void SetStyle(Style style) => _style = style;
        public void SetARGB(int a, int r, int g, int b) => Color = new Color(r, g, b, a);
        public float MeasureText(string text) { using var f = Font(); return f.MeasureText(text); }
        internal SKFont Font() => new SKFont { Size = TextSize };
        public float Ascent() { using var f = Font(); return f.Metrics.Ascent; }
        public float Descent() { using var f = Font(); return f.Metrics.Descent; }
        internal SKTextAlign SkAlign => TextAlign == Align.Center ? SKTextAlign.Center : TextAlign == Align.Right ? SKTextAlign.Right : SKTextAlign.Left;

        internal SKPaint Sk()
        {
            return new SKPaint
            {
                Color = Color.Sk, StrokeWidth = StrokeWidth, IsAntialias = AntiAlias,
                Style = _style == Style.Fill ? SKPaintStyle.Fill : _style == Style.Stroke ? SKPaintStyle.Stroke : SKPaintStyle.StrokeAndFill,
                StrokeJoin = StrokeJoin == Join.Round ? SKStrokeJoin.Round : StrokeJoin == Join.Bevel ? SKStrokeJoin.Bevel : SKStrokeJoin.Miter,
                StrokeCap = StrokeCap == Cap.Round ? SKStrokeCap.Round : StrokeCap == Cap.Square ? SKStrokeCap.Square : SKStrokeCap.Butt,
            };
        }
    }

    public class Path : Java.Lang.Object
    {
        internal readonly SKPath Sk = new SKPath();
        public void MoveTo(float x, float y) => Sk.MoveTo(x, y);
        public void LineTo(float x, float y) => Sk.LineTo(x, y);
        public void Close() => Sk.Close();
        public void Reset() => Sk.Reset();
        public override void Dispose() => Sk.Dispose();
    }

    public class Canvas : Java.Lang.Object
    {
        readonly SKCanvas _c;
        readonly Bitmap _bmp;
        public Canvas(Bitmap bitmap) { _bmp = bitmap; _c = new SKCanvas(bitmap.Sk); _c.Save(); }
        public int Width => _bmp.Width;
        public int Height => _bmp.Height;

        static T With<T>(Paint p, Func<SKPaint, T> f) { using var sk = (p ?? new Paint()).Sk(); return f(sk); }
        void Draw(Paint p, Action<SKPaint> a) { With(p, sk => { a(sk); return 0; }); _c.Flush(); }

        public void DrawARGB(int a, int r, int g, int b) { using var sk = new SKPaint { Color = new SKColor((byte)r, (byte)g, (byte)b, (byte)a) }; _c.DrawPaint(sk); _c.Flush(); }
        public void DrawLine(float x1, float y1, float x2, float y2, Paint paint) => Draw(paint, sk => _c.DrawLine(x1, y1, x2, y2, sk));
        public void DrawCircle(float cx, float cy, float radius, Paint paint) => Draw(paint, sk => _c.DrawCircle(cx, cy, radius, sk));
        public void DrawRect(Rect r, Paint paint) => Draw(paint, sk => _c.DrawRect(r.Sk, sk));
        public void DrawRect(RectF r, Paint paint) => Draw(paint, sk => _c.DrawRect(r.Sk, sk));
        public void DrawRect(float left, float top, float right, float bottom, Paint paint) => Draw(paint, sk => _c.DrawRect(new SKRect(left, top, right, bottom), sk));
        public void DrawRoundRect(RectF r, float rx, float ry, Paint paint) => Draw(paint, sk => _c.DrawRoundRect(r.Sk, rx, ry, sk));
        public void DrawPath(Path path, Paint paint) => Draw(paint, sk => _c.DrawPath(path.Sk, sk));
        public void DrawText(string text, float x, float y, Paint paint) { using var f = (paint ?? new Paint()).Font(); Draw(paint, sk => _c.DrawText(text, x, y, (paint ?? new Paint()).SkAlign, f, sk)); }
        public void DrawBitmap(Bitmap bitmap, float left, float top, Paint paint) => Draw(paint, sk => _c.DrawBitmap(bitmap.Sk, left, top, sk));
        public void DrawBitmap(Bitmap bitmap, Rect src, Rect dst, Paint paint) => Draw(paint, sk => _c.DrawBitmap(bitmap.Sk, src?.Sk ?? new SKRect(0, 0, bitmap.Width, bitmap.Height), dst.Sk, sk));

        /// <summary>
        /// Always returns true, whereas Android returns false once the resulting clip is empty.
        /// Union, Xor and ReverseDifference clip as Intersect, which Android does not do. Replace
        /// also drops any Save the caller pushed, which Android keeps.
        /// </summary>
        public bool ClipRect(Rect r, Region.Op op)
        {
            if (op == Region.Op.Replace) { _c.RestoreToCount(1); _c.Save(); _c.ClipRect(r.Sk); } // clips stay above the first save, so Replace can drop them
            else _c.ClipRect(r.Sk, op == Region.Op.Difference ? SKClipOperation.Difference : SKClipOperation.Intersect);
            return true;
        }
        public bool ClipRect(Rect r) => ClipRect(r, Region.Op.Intersect);
        public int Save() => _c.Save();
        public void Restore() => _c.Restore();
        public bool ClipRect(RectF r, Region.Op op) => ClipRect(new Rect((int)r.Left, (int)r.Top, (int)r.Right, (int)r.Bottom), op);
        public override void Dispose() { _c.Dispose(); }
    }
}

namespace Android.Graphics.Drawables { internal static class NamespaceHolder { } }
