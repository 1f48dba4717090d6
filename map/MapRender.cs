/*
 * Draws map overlays onto Android bitmaps and answers point and attribute queries against them.
 * Vector overlays start from a binary .GRP list of group records. DrawVectorOverlay walks the
 * records that overlap the window, extracts each member file from the matching .BAG archive into a
 * temp cache, and dispatches on its A.PMM, L.PMM or T.PMM suffix to the area, line or text drawer;
 * nested .GRP files are handled by recursion. Raster overlays come from comma-separated index
 * files whose tiles are loose image files, .BAG slices or sub-folders with their own index.
 * Coordinate conversion reads the centre, scale and window fields of clsVectorRender, so a draw
 * call (or intialiseMapCenter) must set them before snapping, the scale bar or the position
 * markers use them.
 */
using Android.Graphics;
using Android.Util;
using SelteTia;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Point = System.Drawing.Point;
using Color = Android.Graphics.Color;
using Path = Android.Graphics.Path;
using Bitmap = Android.Graphics.Bitmap;

namespace map
{
    /// <summary>
    /// Static drawing helpers, the binary record readers and clsVectorRender. The two static
    /// helpers build a fresh Paint for each call, so colour and style never carry over between
    /// shapes drawn through them.
    /// </summary>
    public class MapRender
    {

        /// <summary>
        /// Draws one circle of radius r pixels centred on p, filled or outlined in the given
        /// colour. In outline mode the Paint keeps its default stroke width of 0, which Android
        /// draws as a one-pixel hairline.
        /// </summary>
        public static void CanvasFillCircle(Canvas c, Point p, float r, Color color, bool fill)
        {
            Paint strokePaint;
            strokePaint = new Paint() { Color = color };

            if (fill == true)
            { strokePaint.SetStyle(Paint.Style.Fill); }
            else
            { strokePaint.SetStyle(Paint.Style.Stroke); }

            c.DrawCircle(p.X, p.Y, r, strokePaint);
        }

        /// <summary>
        /// Builds one open path through every point of p in order and draws it filled or stroked.
        /// Android closes each contour implicitly when filling, so fills need not repeat the first
        /// point, but a stroked outline is only closed when its last point equals its first, as the
        /// square and diamond symbols arrange.
        /// </summary>
        public static void CanvasFillPolly(Canvas c, Point[] p, Color color, bool fill, float fStrokeWidth)
        {
            Path path = new Path();

            // p must hold at least one point; an empty array throws here.
            path.MoveTo(p[0].X, p[0].Y);

            for (int i = 1; i < p.Length; i++)
            {
                path.LineTo(p[i].X, p[i].Y);
            }

            Paint strokePaint;
            strokePaint = new Paint() { Color = color };
            if (fill == true)
            {
                strokePaint.SetStyle(Paint.Style.Fill);
            }
            else
            {
                // The width argument only takes effect for outlines; fills ignore it.
                strokePaint.SetStyle(Paint.Style.Stroke);
                strokePaint.StrokeWidth = fStrokeWidth;
            }

            c.DrawPath(path, strokePaint);
        }

        #region Read SK Files

        /// <summary>
        /// A map coordinate pair in double precision, used for world positions and for the extents
        /// read from the files.
        /// </summary>
        public class dPoint
        {
            public double dX, dY;
            public dPoint(double x, double y)
            { dX = x; dY = y; }

            public dPoint()
            { dX = 0; dY = 0; }

            /// <summary>
            /// Reads 16 bytes: X then Y as little-endian doubles, the layout of every start point
            /// and corner in these files.
            /// </summary>
            public dPoint(System.IO.BinaryReader br)
            {
                dX = br.ReadDouble();
                dY = br.ReadDouble();
            }
        }

        /// <summary>
        /// One 96-byte record of a .GRP file: a 40-byte name, a type byte, 7 skipped bytes, the
        /// minimum corner, 8 skipped bytes, the maximum corner and 8 more skipped bytes.
        /// isGroupInWindow treats a leading type-0 record as the overlay's own extent; the drawing
        /// and snapping loops act only on type 5 (a member inside the .BAG) and type 6 (a nested
        /// .GRP).
        /// </summary>
        private class pmpGroup
        {
            public string sName;
            public byte GRPtype;
            public dPoint dptMin;
            public dPoint dptMax;

            public pmpGroup(System.IO.BinaryReader br)
            {
                // Any read failure, including running off the end of the file, sets GRPtype to 99,
                // which each group loop in this file treats as the end of the list.
                try
                {
                    dptMin = new dPoint();
                    dptMax = new dPoint();

                    byte[] bFileName = br.ReadBytes(40);
                    // The 40 bytes decode as UTF-16 into at most 20 characters; the name stops at
                    // the first NUL, or keeps all 20 characters when there is none.
                    sName = Encoding.Unicode.GetString(bFileName, 0, 40);
                    int iNameEnd = sName.IndexOf('\0');
                    if (iNameEnd > -1)
                        sName = sName.Substring(0, iNameEnd);
                    GRPtype = br.ReadByte();
                    br.BaseStream.Seek(7, SeekOrigin.Current);  //dimensions

                    dptMin.dX = br.ReadDouble();
                    dptMin.dY = br.ReadDouble();
                    br.BaseStream.Seek(8, SeekOrigin.Current);  //bottom level
                    dptMax.dX = br.ReadDouble();
                    dptMax.dY = br.ReadDouble();
                    br.BaseStream.Seek(8, SeekOrigin.Current);  //top level
                }
                catch
                { GRPtype = 99; }
            }
        }

        /// <summary>
        /// One 28-byte directory entry at the start of a .BAG archive: a 20-byte ASCII member name,
        /// then the byte offset and byte length of that member inside the archive.
        /// </summary>
        private class pmpBAG
        {
            public string filename;
            public int fStart;
            public int fLen;

            public pmpBAG(System.IO.BinaryReader br)
            {
                byte[] bFileName = br.ReadBytes(20);
                filename = Encoding.ASCII.GetString(bFileName, 0, 20);
                // Surrounding spaces are trimmed before the name is cut at its first NUL. A field
                // of only spaces, or one starting with NUL, yields an empty name, which
                // ExtractFromBAG takes as the end of the directory.
                filename = filename.Trim();
                int iNameEnd = filename.IndexOf('\0');
                if (iNameEnd > -1)
                    filename = filename.Substring(0, iNameEnd);

                fStart = br.ReadInt32();
                fLen = br.ReadInt32();
            }

            /// <summary>
            /// A placeholder entry; ExtractFromBAG replaces it with the matching directory entry
            /// before using its offsets.
            /// </summary>
            public pmpBAG()
            {
                filename = string.Empty;
                fStart = 0;
                fLen = 0;
            }
        }

        /// <summary>
        /// The 41-byte header of a .PMM member: a version byte, the minimum and maximum corners and
        /// a cell size. Constructing it moves the reader onto the first entity header. Read
        /// failures are swallowed and leave the remaining fields unset.
        /// </summary>
        private class mmFileHeader
        {
            public byte version;
            private double dCellSize;
            public dPoint mmMin;
            public dPoint mmMax;

            public mmFileHeader(System.IO.BinaryReader br)
            {
                try
                {
                    mmMin = new dPoint();
                    mmMax = new dPoint();
                    version = br.ReadByte();
                    mmMin.dX = br.ReadDouble();
                    mmMin.dY = br.ReadDouble();
                    mmMax.dX = br.ReadDouble();
                    mmMax.dY = br.ReadDouble();
                    dCellSize = br.ReadDouble();
                }
                catch
                { }
            }
        }

        /// <summary>
        /// The 14-byte header in front of each entity of a .PMM member: entity type, two IDs, a
        /// length, then theme, feature code and make bytes that the drawers use to pick style and
        /// visibility.
        /// </summary>
        private class mmEntityHeader
        {
            public byte mmEntityType;
            public int ID1;
            public int ID2;
            public short ilen;
            public byte inxTheme;
            public byte inxFeatureCode;
            public byte inxMake;

            public mmEntityHeader(System.IO.BinaryReader br)
            {
                // A failed read, normally the end of the file, sets the type to 99, which ends
                // each entity loop in this file.
                try
                {
                    mmEntityType = br.ReadByte();
                    ID1 = br.ReadInt32();
                    ID2 = br.ReadInt32();
                    ilen = br.ReadInt16();
                    inxTheme = br.ReadByte();
                    inxFeatureCode = br.ReadByte();
                    inxMake = br.ReadByte();
                }
                catch
                { mmEntityType = 99; }
            }
        }

        /// <summary>
        /// The 34 bytes after an area entity header: the area's bounding box, used to reject it
        /// against the window, and the number of polygons that follow.
        /// </summary>
        private class mmAreaHeader
        {
            public dPoint entMin;
            public dPoint entMax;
            public short PolygonCnt;

            public mmAreaHeader(System.IO.BinaryReader br)
            {
                entMin = new dPoint();
                entMax = new dPoint();

                entMin.dX = br.ReadDouble();
                entMin.dY = br.ReadDouble();
                entMax.dX = br.ReadDouble();
                entMax.dY = br.ReadDouble();
                PolygonCnt = br.ReadInt16();
            }
        }

        /// <summary>
        /// The 20 bytes after a text entity header: anchor point, height in tenths of a map unit
        /// and orientation. The text reader treats ilen as including these 20 bytes, so the string
        /// that follows is ilen − 20 bytes long.
        /// </summary>
        private class mmTextHeader
        {
            public dPoint cPT;
            public short iHgt;
            public short iOrien;

            public mmTextHeader(System.IO.BinaryReader br)
            {
                cPT = new dPoint();
                cPT.dX = br.ReadDouble();
                cPT.dY = br.ReadDouble();
                iHgt = br.ReadInt16();
                iOrien = br.ReadInt16();
            }
        }

        /// <summary>
        /// A 16-byte pointer from an area polygon to one boundary segment. FileNum names the line
        /// member &lt;FileNum&gt;L.PMM in the same archive, and fpos is the byte offset of the
        /// segment's entity header inside that member.
        /// </summary>
        private class mmAreaSegmentInx
        {
            public int ID1;
            public int ID2;
            public int fpos;
            public int FileNum;

            public mmAreaSegmentInx(System.IO.BinaryReader br)
            {
                ID1 = br.ReadInt32();
                ID2 = br.ReadInt32();
                fpos = br.ReadInt32();
                FileNum = br.ReadInt32();
            }
        }

        /// <summary>
        /// One line of a .COL style file. Its position in _myOverlayStyles is the index that the
        /// line drawer derives from an entity's make byte.
        /// </summary>
        private class mmDrawingStyle
        {
            public bool bForceFill;
            public Color cColor;
            public int iSym;
            public int iLineStyle;
        }

        #endregion

        /// <summary>
        /// Holds the view state (centre, scale, window size) and the loaded styles, and does the
        /// drawing, snapping and attribute lookup for one map view. Its methods share and overwrite
        /// these fields, so a draw call changes what later snaps, scale bars and markers compute.
        /// </summary>
        public class clsVectorRender
        {
            /// <summary>
            /// Folder where vector members are unpacked from archives; files already there are
            /// reused instead of being extracted again.
            /// </summary>
            string _sVectorMapTemp;
            /// <summary>
            /// Styles from the .COL file beside the .GRP being drawn, indexed by the value derived
            /// from an entity's make byte; reloaded by each DrawVectorOverlay call.
            /// </summary>
            List<mmDrawingStyle> _myOverlayStyles = new List<mmDrawingStyle>();
            /// <summary>
            /// Map coordinate shown at the window centre.
            /// </summary>
            dPoint _dCen;
            /// <summary>
            /// Map units per screen pixel; the divisor in every map-to-pixel conversion and the
            /// input to the level-of-detail thresholds.
            /// </summary>
            double _dScale;
            /// <summary>
            /// Window size in pixels, set from the bitmap by intialiseMapCenter; m2pix centres on
            /// half of it and the on-screen tests use it as the far edges.
            /// </summary>
            Point _winPixSize;
            /// <summary>
            /// Compared against 2 by ModifyInxForOverview to decide whether an overview index
            /// replaces the requested one.
            /// </summary>
            int _iScale = 10;
            /// <summary>
            /// Pixel centre of the bitmap for raster drawing, set by DrawRasterOverlay and used by
            /// m2p and p2m.
            /// </summary>
            Android.Graphics.Point _bmpCen = new Android.Graphics.Point();
            string _sTileLoaded = string.Empty;
            string _sRasterMapTemp = string.Empty;
            /// <summary>
            /// Per-archive pen colour, width and point symbol from K-Style.txt, matched by archive
            /// base name in OverlayPen.
            /// </summary>
            List<OverlayStyles> _lstStyles = new List<OverlayStyles>();
            /// <summary>
            /// Nodes of each entity snapped since a snap sequence was started with a count of zero.
            /// </summary>
            List<dPoint> _SnappedNodeList = new List<dPoint>();
            /// <summary>
            /// ID2 of the most recently snapped entity; -1 until the first successful snap.
            /// </summary>
            int _iSnappedLineNum = -1;
            /// <summary>
            /// Level-of-detail switches, set by SetRedrawStyles from the scale before each member
            /// file is drawn.
            /// </summary>
            bool _bRoadSideOnly;
            bool _bRoadAndBuildOnly;
            bool _bFullLineWork;
            bool _bRoadFillOnly;
            bool _bIs320;
            Point[] pixArray;
            bool _bAbortRedraw;
            /// <summary>
            /// Set when the top-level .GRP file name contains "OS"; it then hides coloured lines,
            /// single points and text once zoomed out past the thresholds in the line and text
            /// drawers.
            /// </summary>
            bool _bOptimiseLargeScaleMaps;

            /// <summary>
            /// Screen density factor passed in at construction; it chooses the width multiplier and
            /// the marker sizes.
            /// </summary>
            float _fDen;
            // The WKT of the nodes that the last background snap found.
            public string _snappedNodeGeom = string.Empty;

            /// <summary>
            /// Creates the vector and raster cache folders under the app temp folder
            /// (CreateDirectory leaves existing folders alone) and loads the per-archive styles
            /// from K-Style.txt.
            /// </summary>
            public clsVectorRender(float fDen)
            {
                _fDen = fDen;
                _sVectorMapTemp = SelteTia.SelteTia.GetTempFolder() + "/vector";
                _sRasterMapTemp = SelteTia.SelteTia.GetTempFolder() + "/raster";
                System.IO.Directory.CreateDirectory(_sVectorMapTemp);
                System.IO.Directory.CreateDirectory(_sRasterMapTemp);
                _dCen = new dPoint();
                _winPixSize = new Point();
                pixArray = new Point[10 * 1024];

                LoadOverlayStyle();
            }

            /// <summary>
            /// Converts map coordinates to window pixels about the window centre, flipping Y so
            /// north is up; fractions are truncated toward zero. Example: 800×600 window, centre
            /// (1000, 2000), scale 0.5; the point (1010, 2005) maps to X = 400 + 20 = 420 and Y =
            /// 300 − 10 = 290.
            /// </summary>
            public Point m2pix(dPoint dPt)
            {
                return new Point
                {
                    X = (_winPixSize.X / 2) + (int)((dPt.dX - _dCen.dX) / _dScale),
                    Y = (_winPixSize.Y / 2) - (int)((dPt.dY - _dCen.dY) / _dScale)
                };
            }

            /// <summary>
            /// Converts a length in map units to pixels, rounding to the nearest integer with
            /// halves going to even. A zero scale or a result outside the int range makes Convert
            /// throw, and the catch returns 0 instead.
            /// </summary>
            private int m2pix(double d)
            {
                try
                {
                    return System.Convert.ToInt32(d / _dScale);
                }
                catch
                {
                    return 0;
                }
            }

            /// <summary>
            /// Maps a palette index from K-Style.txt to an opaque colour; indices 0 to 14 have
            /// their own colours, and any other value, including 15, gives mid grey.
            /// </summary>
            private Color Qcolor(int inx)
            {
                switch (inx)
                {
                    case 0: return Color.Argb(255, 5, 5, 5);
                    case 1: return Color.Argb(255, 170, 170, 170);
                    case 2: return Color.Argb(255, 255, 0, 0);
                    case 3: return Color.Argb(255, 0, 255, 0);
                    case 4: return Color.Argb(255, 0, 0, 255);
                    case 5: return Color.Argb(255, 0, 255, 255);
                    case 6: return Color.Argb(255, 255, 0, 255);
                    case 7: return Color.Argb(255, 0, 128, 0);
                    case 8: return Color.Argb(255, 0, 128, 128);
                    case 9: return Color.Argb(255, 0, 0, 128);
                    case 10: return Color.Argb(255, 128, 0, 128);
                    case 11: return Color.Argb(255, 255, 255, 0);
                    case 12: return Color.Argb(255, 32, 32, 32);
                    case 13: return Color.Argb(255, 255, 153, 0);
                    case 14: return Color.Argb(255, 128, 128, 128);
                    default: return Color.Argb(255, 128, 128, 128);
                }
            }

            /// <summary>
            /// One K-Style.txt entry: the archive name it applies to, pen colour, pen width and
            /// point symbol number.
            /// </summary>
            private class OverlayStyles
            {
                public string sOverlay;
                public Color cColor;
                public int iwidth;
                public int iSym;

                public OverlayStyles(string s, Color c, int w, int sym)
                {
                    sOverlay = s;
                    cColor = c;
                    iwidth = w;
                    iSym = sym;
                }
            }

            /// <summary>
            /// Reads K-Style.txt from the KMT folder, one comma-separated entry per line: archive
            /// name, palette index, width, symbol. A missing file leaves _lstStyles empty, so every
            /// member keeps the default pen.
            /// </summary>
            private void LoadOverlayStyle()
            {
                string sKSfile = SelteTia.SelteTia.GetKMTFolder() + "/K-Style.txt";

                if (!File.Exists(sKSfile))
                    return;

                string sLine;
                System.IO.StreamReader objReader = new System.IO.StreamReader(sKSfile);

                while ((sLine = objReader.ReadLine()) != null)
                {
                    {
                        string[] parts = sLine.Split(new char[] { ',' });
                        // Lines with fewer than four fields are skipped; a non-numeric index,
                        // width or symbol makes Convert throw out of the constructor.
                        if (parts.GetLength(0) > 3)
                        {
                            Color c = Color.Red;
                            int iCol = System.Convert.ToInt32(parts[1]);
                            int iw = System.Convert.ToInt32(parts[2]);
                            int iSym = System.Convert.ToInt32(parts[3]);
                            // Palette indices below 16 go through Qcolor; 16 and above keep red.
                            if (iCol < 16)
                                c = Qcolor(iCol);

                            _lstStyles.Add(new OverlayStyles(parts[0], c, iw, iSym));
                        }
                    }
                }
                objReader.Close();
            }

#region HelperFuncs

            /// <summary>
            /// Reads the first record of the .GRP. If its type is 0 it is taken as the overlay's
            /// overall extent, the reader is left just after it, and the result is the overlap
            /// test. Any other type, including the 99 of a failed read, is not an extent: the
            /// reader is rewound so the caller's loop reads that record as a group, and the overlay
            /// counts as visible.
            /// </summary>
            private bool isGroupInWindow(System.IO.BinaryReader brGRP, dPoint WinMin, dPoint WinMax)
            {
                brGRP.BaseStream.Seek(0, SeekOrigin.Begin);
                pmpGroup mpGrp = new pmpGroup(brGRP);
                if (mpGrp.GRPtype != 0)
                {
                    brGRP.BaseStream.Seek(0, SeekOrigin.Begin);
                    return true;
                }

                // The comparisons are strict, so an extent that only touches a window edge counts
                // as outside.
                if ((mpGrp.dptMax.dX > WinMin.dX) && (mpGrp.dptMin.dX < WinMax.dX) && (mpGrp.dptMax.dY > WinMin.dY) && (mpGrp.dptMin.dY < WinMax.dY))
                    return true;
                else
                    return false;
            }

            /// <summary>
            /// Outlines a rectangle in yellow one-pixel strokes and crosses it with both diagonals.
            /// </summary>
            private void DrawGRPExtents(Canvas g, pmpGroup mapGrp)
            {
                Paint aPen = new Paint();
                aPen.SetARGB(255, 255, 255, 0);
                aPen.SetStyle(Paint.Style.Stroke);
                aPen.StrokeWidth = 1;

                Point pOrigin = new Point();
                pOrigin = m2pix(mapGrp.dptMin);

                Point pDiag = new Point();
                pDiag = m2pix(mapGrp.dptMax);

                Rect aRect = new Rect(pOrigin.X, pDiag.Y, pDiag.X - pOrigin.X, pOrigin.Y - pDiag.Y);
                g.DrawRect(aRect, aPen);

                g.DrawLine(aRect.Left, aRect.Bottom, aRect.Right, aRect.Top, aPen);
                g.DrawLine(aRect.Left, aRect.Top, aRect.Right, aRect.Bottom, aPen);
            }

            /// <summary>
            /// Returns a local path for one member file, preferring the cache. The cache name joins
            /// the archive base name and the member name with "+", which OverlayPen later splits to
            /// find the style. With the archive present, directory entries are scanned from the
            /// start; without it, a loose copy of the member in the archive's folder is copied into
            /// the cache.
            /// </summary>
            private string ExtractFromBAG(string sBAG, string sMMfile) // B69214LO.170.pmm
            {
                string sFileOut = _sVectorMapTemp + "/" + System.IO.Path.GetFileNameWithoutExtension(sBAG) + "+" + sMMfile;
                // An existing cache file is returned as it is, without consulting the archive.
                if (System.IO.File.Exists(sFileOut)) return sFileOut; //short circuit

                if (System.IO.File.Exists(sBAG))
                {
                    using System.IO.FileStream fs = new System.IO.FileStream(sBAG, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                    System.IO.BinaryReader brSKfile = new System.IO.BinaryReader(fs);
                    bool bFound = false;
                    pmpBAG bagFileRec = new pmpBAG();
                    // Entries are read in order until an exact, case-sensitive name match. An
                    // entry with an empty name ends the directory and returns an empty string,
                    // which each caller treats as nothing to draw or snap.
                    do
                    {
                        pmpBAG rec = new pmpBAG(brSKfile);
                        if (rec.filename.Length == 0)
                        {
                            return string.Empty;
                        }
                        if (rec.filename == sMMfile)
                        {
                            bFound = true;
                            bagFileRec = rec;
                        }
                    }
                    while (!bFound);

                    // The member's bytes are copied whole into their own file, so later reads seek
                    // by offsets counted from the member's start.
                    brSKfile.BaseStream.Seek(bagFileRec.fStart, SeekOrigin.Begin);

                    byte[] bData = brSKfile.ReadBytes(bagFileRec.fLen);
                    System.IO.FileStream fsData = new System.IO.FileStream(sFileOut, FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
                    System.IO.BinaryWriter bwData = new System.IO.BinaryWriter(fsData);
                    bwData.Write(bData);
                    bwData.Close();
                    brSKfile.Close();
                }
                else
                {
                    // The cache path is returned whether or not anything was copied.
                    string sGRP = System.IO.Path.GetDirectoryName(sBAG) + "/" + sMMfile;
                    if (System.IO.File.Exists(sGRP))
                    {
                        System.IO.File.Copy(sGRP, sFileOut);
                    }
                }
                return sFileOut;
            }

            /// <summary>
            /// Cheap visibility test for a projected polyline, done axis by axis. The first vertex
            /// is classed as left, right or within in X, and above, below or within in Y; a later
            /// vertex satisfies an axis once it reaches back across the starting edge. The line is
            /// accepted as soon as both axes are satisfied, so a line that only passes near a
            /// window corner can also be accepted.
            /// </summary>
            private bool isPolylineOnScreen(Point[] pixArray, int iNodes)
            {
                bool bTLok = false;
                bool bTRok = false;
                bool bBLok = false;
                bool bBRok = false;
                bool bXok = false;
                bool bYok = false;

                // Example with an 800×600 window: a first vertex (-50, 100) is left in X but
                // within in Y; a second vertex (10, 700) has X > 0, so both axes are satisfied and
                // the result is true.
                if (pixArray[0].X < 0)
                    bBLok = true;
                else if (pixArray[0].X > _winPixSize.X)
                    bBRok = true;
                else
                    bXok = true;

                if (pixArray[0].Y < 0)
                    bTRok = true;
                else if (pixArray[0].Y > _winPixSize.Y)
                    bTLok = true;
                else
                    bYok = true;

                if (bXok)
                    if (bYok)
                        return true;

                // Only the first iNodes entries are examined, so the array may be longer than the
                // line.
                for (int iCnt = 1; iCnt < iNodes; iCnt++)
                {
                    if (!bXok)
                    {
                        if (bBLok && pixArray[iCnt].X > 0)
                            bXok = true;
                        if (bBRok && pixArray[iCnt].X < _winPixSize.X)
                            bXok = true;
                    }
                    if (!bYok)
                    {
                        if (bTRok && pixArray[iCnt].Y > 0)
                            bYok = true;
                        if (bTLok && pixArray[iCnt].Y < _winPixSize.Y)
                            bYok = true;
                    }
                    if (bXok)
                        if (bYok)
                            return true;
                }

                return false;
            }

            /// <summary>
            /// Chooses the area fill colour from the feature code and, for codes 7, 11, 15 and 21,
            /// from the make byte too; unlisted codes get pale yellow. Codes 254 and 255 mark the
            /// area as not drawable and leave the colour all-zero, which is fully transparent. Only
            /// the brush colour changes; its style is left as the caller set it.
            /// </summary>
            private void ApplyOSstyleBrush(mmEntityHeader mmHead, ref Paint svBrush, ref bool bSurplessPoly)
            {
                Color col = new Color();
                byte inx = mmHead.inxFeatureCode;
                switch (mmHead.inxFeatureCode)
                {
                    case 4:
                        col = Color.Argb(255, 255, 204, 153);
                        break;
                    case 7:
                        if (mmHead.inxMake == 0) col = Color.Argb(255, 153, 153, 153);
                        else if (mmHead.inxMake == 1) col = Color.Argb(255, 255, 255, 204);
                        else if (mmHead.inxMake == 2) col = Color.Argb(255, 153, 204, 153);
                        else col = Color.Argb(255, 255, 255, 204);
                        break;
                    case 8:
                        col = Color.Argb(255, 204, 204, 204);
                        break;
                    case 9:
                        col = Color.Argb(255, 153, 255, 255);
                        break;
                    case 11:
                        if (mmHead.inxMake == 0) col = Color.Argb(255, 153, 153, 153);
                        else if (mmHead.inxMake == 1) col = Color.Argb(255, 255, 255, 204);
                        else if (mmHead.inxMake == 2) col = Color.Argb(255, 153, 204, 153);
                        else col = Color.Argb(255, 255, 255, 204);
                        break;
                    case 12:
                        col = Color.Argb(255, 204, 255, 204);
                        break;
                    case 15:
                        if (mmHead.inxMake == 0) col = Color.Argb(255, 153, 153, 153);
                        else if (mmHead.inxMake == 1) col = Color.Argb(255, 255, 255, 204);
                        else col = Color.Argb(255, 255, 255, 204);
                        break;
                    case 255:
                        bSurplessPoly = true;
                        break;
                    case 254:
                        bSurplessPoly = true;
                        break;
                    case 21:
                        if (mmHead.inxMake == 1) col = Color.Argb(255, 153, 204, 255);
                        else col = Color.Argb(255, 153, 153, 153);
                        break;
                    default:
                        col = Color.Argb(255, 255, 255, 204);
                        break;
                }
                svBrush.Color = col;
            }

            /// <summary>
            /// Draws the area entities of one A.PMM member. An area holds no coordinates itself:
            /// each of its polygons lists segment pointers into line members of the same archive,
            /// and each segment is read there, decoded and appended to one pixel array. The first
            /// polygon's last point becomes the point every later polygon is joined back to, so the
            /// whole area is one path. Any exception abandons the rest of the member without
            /// reporting.
            /// </summary>
            private void DrawIndividualMasterMapAreaFile(Canvas g, string sBAG, string sMMfile, dPoint winMin, dPoint winMax)
            {
                try
                {
                    Point[] ptArray = null;
                    Paint svPen = new Paint();
                    svPen.Color = Color.Gray;
                    svPen.SetStyle(Paint.Style.Stroke);
                    svPen.StrokeWidth = 1;
                    Paint svBrush = new Paint();
                    svBrush.Color = Color.PaleGreen;
                    svBrush.SetStyle(Paint.Style.Stroke);
                    svBrush.StrokeWidth = 1;

                    System.IO.FileStream fs = new System.IO.FileStream(sMMfile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                    System.IO.BinaryReader brSKfile = new System.IO.BinaryReader(fs);
                    // Moves past the file header so the loop starts on the first entity header.
                    mmFileHeader pmmFileHead = new mmFileHeader(brSKfile);

                    bool bNotDrawable;
                    bool bSkipFill;
                    bool bRoadFillOnly;

                    while (true)
                    {
                        mmEntityHeader mmHead = new mmEntityHeader(brSKfile);
                        if (mmHead.mmEntityType == 99)
                            break;

                        // Only area entities (type 4) are decoded here; the per-area flags are
                        // reset at the start of each one.
                        if (mmHead.mmEntityType == 4)
                        {
                            ptArray = null;
                            int iPolyCntTot = 0;
                            Point pOrig = new Point();
                            bNotDrawable = false;
                            bSkipFill = false;
                            bRoadFillOnly = false;
                            mmAreaHeader mmAHead = new mmAreaHeader(brSKfile);
                            // The brush may already mark the area not drawable by feature code;
                            // the window and theme checks below can only add to that, never clear
                            // it.
                            ApplyOSstyleBrush(mmHead, ref svBrush, ref bNotDrawable);
                            //Check for any part in the window

                            if (mmAHead.entMax.dX < winMin.dX)
                                bNotDrawable = true;
                            if (mmAHead.entMin.dX > winMax.dX)
                                bNotDrawable = true;
                            if (mmAHead.entMax.dY < winMin.dY)
                                bNotDrawable = true;
                            if (mmAHead.entMin.dY > winMax.dY)
                                bNotDrawable = true;
                            // Road-side-only mode keeps theme 4 alone, and road-and-buildings mode
                            // keeps themes 3 and 4; rejected areas are still read through so the
                            // stream stays aligned.
                            if (_bRoadSideOnly)
                            {
                                if (mmHead.inxTheme != 4)
                                    bNotDrawable = true;
                            }
                            if (_bRoadAndBuildOnly)
                            {
                                if (mmHead.inxTheme != 4)
                                    if (mmHead.inxTheme != 3)
                                        bNotDrawable = true;
                            }

                            // In road-fill-only mode, areas outside themes 3 and 4 keep their
                            // outline but lose their fill.
                            if (_bRoadFillOnly)
                            {
                                if (mmHead.inxTheme != 4)
                                    if (mmHead.inxTheme != 3)
                                        bRoadFillOnly = true;
                            }
                            // Full line work suppresses area outlines; only fills are drawn.
                            if (_bFullLineWork)
                                bSkipFill = true;

                            for (int i = 0; i < mmAHead.PolygonCnt; i++)
                            {
                                // Each polygon starts with an Int16 count of 16-byte segment
                                // pointers. They are read even for an area already marked not
                                // drawable, so the reader reaches the next polygon and entity at
                                // the right offset.
                                int iInxCnt = brSKfile.ReadInt16();
                                for (int j = 0; j < iInxCnt; j++)
                                {
                                    mmAreaSegmentInx mmAInx = new mmAreaSegmentInx(brSKfile);
                                    if (bNotDrawable == false)
                                    {
                                        // Example: FileNum 12 resolves to member "12L.PMM" of the
                                        // same archive, extracted or taken from the cache by
                                        // ExtractFromBAG.
                                        string sExpectedPMMfile = mmAInx.FileNum.ToString() + "L.PMM";
                                        string sMM = ExtractFromBAG(sBAG, sExpectedPMMfile);
                                        if (sMM.Length > 0)
                                        {
                                            using System.IO.FileStream fs2 = new System.IO.FileStream(sMM, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                                            System.IO.BinaryReader brSKfile2 = new System.IO.BinaryReader(fs2);
                                            // fpos is a byte offset into the line member, pointing
                                            // straight at the segment's entity header.
                                            brSKfile2.BaseStream.Seek(mmAInx.fpos, SeekOrigin.Begin);

                                            mmEntityHeader mmHead2 = new mmEntityHeader(brSKfile2);
                                            // Only entities of type 2 or 5 are read as segments; a
                                            // pointer to any other type adds no points.
                                            if (mmHead2.mmEntityType == 2 || mmHead2.mmEntityType == 5)
                                            {
                                                // A segment is an Int16 vertex count, a start point
                                                // in doubles, then one pair of Int16 offsets per
                                                // further vertex in hundredths of a map unit.
                                                // Example: start (1000.00, 2000.00) and offsets
                                                // (150, -25) give the second vertex (1001.50,
                                                // 1999.75).
                                                short shVertCnt = brSKfile2.ReadInt16();
                                                dPoint segPnt = new dPoint(brSKfile2);
                                                if (iPolyCntTot == 0)
                                                {
                                                    // The first segment sizes the array exactly; each
                                                    // later one grows it by its vertex count plus one
                                                    // slot, which a later polygon uses for its jump back
                                                    // to pOrig.
                                                    ptArray = new Point[shVertCnt];
                                                }
                                                else
                                                {
                                                    Array.Resize(ref ptArray, iPolyCntTot + shVertCnt + 1);
                                                }
                                                ptArray[iPolyCntTot] = m2pix(segPnt);
                                                for (short sh = 1; sh < shVertCnt; sh++)
                                                {
                                                    short shX = brSKfile2.ReadInt16();
                                                    short shY = brSKfile2.ReadInt16();
                                                    segPnt.dX += shX / 100.0;
                                                    segPnt.dY += shY / 100.0;
                                                    ptArray[iPolyCntTot + sh] = m2pix(segPnt);
                                                }
                                                iPolyCntTot += shVertCnt;
                                            }
                                        }
                                        else
                                        {
                                            bNotDrawable = true;
                                        }
                                    }
                                }
                                if (iPolyCntTot == 0)  // the container polygon gave no segment: nothing to draw
                                    bNotDrawable = true;
                                if (bNotDrawable == false)
                                {
                                    if (i == 0)  //1st container polygon
                                    {
                                        // The outer polygon's final point is remembered as the
                                        // join point for the polygons after it.
                                        pOrig = ptArray[iPolyCntTot - 1];
                                    }
                                    else
                                    {
                                        // Each later polygon ends with a jump back to pOrig, and
                                        // once such a polygon is present the outline is no longer
                                        // drawn; only the fill remains.
                                        ptArray[iPolyCntTot] = pOrig;
                                        iPolyCntTot++;
                                        bSkipFill = true;
                                    }
                                }
                            }

                            if (ptArray != null)
                                if (iPolyCntTot > 1)
                                {
                                    // The fill uses the colour from ApplyOSstyleBrush and the
                                    // outline a grey one-pixel stroke; at least two points are
                                    // needed for either.
                                    if (!bRoadFillOnly)
                                        MapRender.CanvasFillPolly(g, ptArray, svBrush.Color, true, 1);
                                    if (!bSkipFill)
                                        MapRender.CanvasFillPolly(g, ptArray, svPen.Color, false, 1);  //outlin
                                }
                            ptArray = null;
                        }
                    }
                    brSKfile.Close();
                    fs.Close();
                    fs.Dispose();
                }
                catch
                { }
            }



            /// <summary>
            /// Applies the K-Style.txt pen for a member file. The cache name's part before "+" is
            /// the archive base name, and it must equal an entry's name exactly; when several
            /// entries match, the last one wins. Example: ".../vector/Drains+12L.PMM" is
            /// "Drains+12L" without its extension and "Drains" after the cut; a "+" in the first
            /// position is not cut.
            /// </summary>
            private void OverlayPen(ref Paint svPen, ref int iSym, string sMMFile)
            {
                string ff = System.IO.Path.GetFileNameWithoutExtension(sMMFile);
                int p = ff.IndexOf("+");
                if (p > 0)
                { ff = ff.Substring(0,p); }

                foreach (OverlayStyles ovs in _lstStyles)
                {
                    if (ff == ovs.sOverlay)
                    {
                        svPen.Color = ovs.cColor;
                        svPen.StrokeWidth = ovs.iwidth;
                        iSym = ovs.iSym;
                    }
                }
            }

            /// <summary>
            /// Halves each point in place with integer division, which truncates toward zero.
            /// </summary>
            private void ScalePointarray(Point[] ptArray)
            {
                for (int n = 0; n <= ptArray.Length - 1; n++)
                {
                    ptArray[n].X /= 2;
                    ptArray[n].Y /= 2;
                }
            }

            /// <summary>
            /// Translates each point in place by pOrigin, turning symbol-relative offsets into
            /// window pixels.
            /// </summary>
            private void ptArrayMove(Point[] ptArray, Point pOrigin)
            {
                for (int i = 0; i <= ptArray.GetLength(0) - 1; i ++)
                {
                    ptArray[i].X = pOrigin.X + ptArray[i].X;
                    ptArray[i].Y = pOrigin.Y + ptArray[i].Y;
                }
            }

            /// <summary>
            /// Appends one line to Report.csv in the vector cache folder, opening and closing the
            /// file for each line.
            /// </summary>
            private void AddToReport(string sLine)
    {
        string sFile = _sVectorMapTemp + "/Report.csv";
        System.IO.StreamWriter SW;
        SW = new System.IO.StreamWriter(sFile, true);
        SW.WriteLine(sLine);
        SW.Close();
    }

            /// <summary>
            /// Draws point symbol iSymbolNum centred on p from fixed pixel offsets, negative Y
            /// being above the point. Numbers 1 to 7 have shapes; any other number draws nothing.
            /// The offsets are not scaled for screen density.
            /// </summary>
            private void DrawVectorSymbol(Canvas gBuffer, Point  p, int iSymbolNum, Color c)
            {
                bool bDoubleScale = false;
                if (iSymbolNum == 1) //Tree
                {
                    Point[] ptArray = new Point[]{ 
                                            new Point(-12, -24), 
                                            new Point(0, 00), 
                                            new Point(12, -24), 
                                            new Point(8, -28), 
                                            new Point(0, -30), 
                                            new Point(-8, -28), 
                                            new Point(-12, -24)};
                    if (bDoubleScale)
                        ScalePointarray(ptArray);
                    // The filled tree shape is drawn first and its black outline is stroked over
                    // it.
                    ptArrayMove(ptArray, p);
                    MapRender.CanvasFillPolly(gBuffer, ptArray, c, true, 1);
                    {
                        Point[] pArr = new Point[]{ 
                                            new Point(-12, -24), 
                                            new Point(0, 00), 
                                            new Point(12, -24), 
                                            new Point(8, -20), 
                                            new Point(0, -18), 
                                            new Point(-8, -20), 
                                            new Point(-12, -24),
 new Point(-8, -28),
 new Point(0, -30),
 new Point(8, -28),
                                    new Point(12, -24)};

                        if (bDoubleScale)
                            ScalePointarray(pArr);
                        ptArrayMove(pArr, p);

                        MapRender.CanvasFillPolly(gBuffer, pArr, Color.Black, false, 1);
                    }
                }
                else if (iSymbolNum == 2)  //Square
                {
                    Point[] ptArray = new Point[] { 
                                            new Point(-12, -12), 
                                            new Point(12, -12), 
                                            new Point(12, 12), 
                                            new Point(-12, 12), 
                                            new Point(-12, -12)};
                    if (bDoubleScale)
                        ScalePointarray(ptArray);

                    ptArrayMove(ptArray, p);
                    MapRender.CanvasFillPolly(gBuffer, ptArray, c, true, 1);
                }
                else if (iSymbolNum == 3)  //Round2 // Culvert
                {
                    int iRad = 3;
                    if (bDoubleScale) iRad = 2;
                    MapRender.CanvasFillCircle(gBuffer, p, iRad, c, true);
                }
                else if (iSymbolNum == 4)  //Round
                {
                    int iRad = 5;
                    if (bDoubleScale)
                        iRad = 3;
                    MapRender.CanvasFillCircle(gBuffer, p, iRad, c, true);
                    // The second call strokes the same circle as a hairline in the same colour, so
                    // the edge sits on top of the fill.
                    MapRender.CanvasFillCircle(gBuffer, p, iRad, c, false);

                }
                else if (iSymbolNum == 5)  //Diamond
                {
                    Point[] ptArray = new Point[] { 
                                            new Point(-8, 0), 
                                            new Point(0, -12), 
                                            new Point(8, 0), 
                                            new Point(0, 12),
                                            new Point(-8, 0)};

                    if (bDoubleScale)
                        ScalePointarray(ptArray);

                    ptArrayMove(ptArray, p);
                    MapRender.CanvasFillPolly(gBuffer, ptArray, c, true, 1);
                }
                else if (iSymbolNum == 6)  //Triangle
                {
                    Point[] ptArray = new Point[] { 
                                            new Point(0, -8), 
                                            new Point(8, 8), 
                                            new Point(-8, 8)};
                    if (bDoubleScale)
                        ScalePointarray(ptArray);

                    ptArrayMove(ptArray, p);
                    MapRender.CanvasFillPolly(gBuffer, ptArray, c, true, 1);
                }
                else if (iSymbolNum == 7)  //Dash   //Tree-hedge
                {
                    Point[] ptArray = new Point[] { 
                                            new Point(-4, 0), 
                                            new Point(4, 0)};
                    if (bDoubleScale)
                        ScalePointarray(ptArray);

                    ptArrayMove(ptArray, p);
                    MapRender.CanvasFillPolly(gBuffer, ptArray, Color.Black, false, 1);
                }
            }
            /// <summary>
            /// True when any of red, green or blue is non-zero; alpha is ignored, so black at any
            /// opacity counts as uncoloured.
            /// </summary>
            private bool isColoured(Color c)
            {
                if (c.R > 0 || c.G > 0 || c.B > 0)
                {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Draws the line and point entities of one L.PMM member. Each type-2 entity is decoded
            /// from a start point plus hundredth-unit offsets into pixels, dropped by feature code
            /// or when it misses the window, then styled from the .COL table when its theme is 255.
            /// Multi-node entities are stroked as polylines and single-node ones drawn as symbols;
            /// type-5 entities are stepped over. Exceptions end the member without reporting.
            /// </summary>
            private void DrawIndividualMasterMapLineFile(Canvas g, string sMMfile, dPoint winMin, dPoint winMax, bool bRealOS)
            {
                try
                {
                    // Line members of archives flagged bRealOS by their path are drawn only once
                    // SetRedrawStyles has switched on full line work.
                    if (bRealOS && _bFullLineWork == false)
                        return;

                    Paint svPen = new Paint();
                    svPen.Color = Color.Gray;
                    svPen.SetStyle(Paint.Style.Stroke);
                    svPen.StrokeWidth = 1;
                    // Symbol 4 is the default point symbol unless K-Style.txt supplies one for
                    // this archive. The pen is made once per member, so a colour or width set for
                    // one entity stays in force for the entities after it.
                    int iSym = 4;

                    OverlayPen(ref svPen, ref iSym, sMMfile);

                    System.IO.FileStream fs = new System.IO.FileStream(sMMfile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                    System.IO.BinaryReader brSKfile = new System.IO.BinaryReader(fs);
                    mmFileHeader pmmFileHead = new mmFileHeader(brSKfile);

                    while (true)
                    {
                        mmEntityHeader mmHead = new mmEntityHeader(brSKfile);
                        if (mmHead.mmEntityType == 99)
                            break;

                        bool bDontDraw = false;

                        switch (mmHead.mmEntityType)
                        {
                            case 2:
                                short iNodeCount = brSKfile.ReadInt16();
                                dPoint segPnt = new dPoint(brSKfile);
                                Point[] pixArray = new Point[iNodeCount];

                                pixArray[0] = m2pix(segPnt);

                                for (short i = 1; i < iNodeCount; i++)
                                {
                                    short shPieceX = brSKfile.ReadInt16();
                                    short shPieceY = brSKfile.ReadInt16();
                                    segPnt.dX += shPieceX / 100.0;
                                    segPnt.dY += shPieceY / 100.0;
                                    pixArray[i] = m2pix(segPnt);
                                }

                                // Feature codes 6, 254 and 255 are never drawn as lines or points.
                                if (mmHead.inxFeatureCode == 254 || mmHead.inxFeatureCode == 255 || mmHead.inxFeatureCode == 6)
                                    bDontDraw = true;

                                if (!bDontDraw)
                                {
                                    if (isPolylineOnScreen(pixArray, iNodeCount))
                                    {
                                        int iXtremeIndex = -1;
                                        // Style lookup applies only to theme-255 entities and only
                                        // when a .COL file was loaded; other entities keep the pen
                                        // from OverlayPen.
                                        if (mmHead.inxTheme == 255)
                                        {
                                            if (_myOverlayStyles.Count > 0)
                                            {
                                                // The make byte carries flag values above the style
                                                // number: 32 and then 16 are removed if present, and
                                                // the result is made zero-based. Example: make 50 →
                                                // 18 → 2 → index 1, the second .COL style; makes 0
                                                // and 1 both give index 0.
                                                iXtremeIndex = mmHead.inxMake;
                                                if (iXtremeIndex >= 32)
                                                    iXtremeIndex -= 32; //So Interpolated Flag
                                                if (iXtremeIndex >= 16)
                                                    iXtremeIndex -= 16;
                                                if (iXtremeIndex > 0)
                                                    iXtremeIndex--;
                                            }
                                        }

                                        if (iNodeCount > 1)
                                        {
                                            if (iXtremeIndex >= 0 && iXtremeIndex < _myOverlayStyles.Count)
                                            {
                                                // The assignment inside the call sets the pen to
                                                // black before drawing, and the pen stays black for
                                                // the stroke further down.
                                                if (_myOverlayStyles[iXtremeIndex].bForceFill)
                                                {
                                                    MapRender.CanvasFillPolly(g, pixArray, svPen.Color = Color.Black, false,1);
                                                }
                                                else
                                                    svPen.Color = _myOverlayStyles[iXtremeIndex].cColor;

                                                // When optimising large-scale maps and zoomed out
                                                // past one map unit per pixel, lines with any red,
                                                // green or blue in their colour are hidden, leaving
                                                // only black ones.
                                                if (_bOptimiseLargeScaleMaps)
                                                    if (_dScale > 1)
                                                        if (isColoured(svPen.Color))
                                                            bDontDraw = true;

                                                // Line style 1 draws one pixel wide; 2 draws three
                                                // density-scaled pixels; 3 draws the same width plus
                                                // a filled dot of radius five scaled pixels at each
                                                // end. Other values keep the current width.
                                                if (_myOverlayStyles[iXtremeIndex].iLineStyle == 1)//Solid1 width
                                                    svPen.StrokeWidth = 1;
                                                else if (_myOverlayStyles[iXtremeIndex].iLineStyle == 2)
                                                    svPen.StrokeWidth = ResolutionIndependeantWidth(3);
                                                else if (_myOverlayStyles[iXtremeIndex].iLineStyle == 3)
                                                {
                                                    int iRad = System.Convert.ToInt32(ResolutionIndependeantWidth(5));
                                                    MapRender.CanvasFillCircle(g, pixArray[0], iRad, svPen.Color, true);
                                                    MapRender.CanvasFillCircle(g, pixArray[iNodeCount - 1], iRad, svPen.Color, true);
                                                    svPen.StrokeWidth = ResolutionIndependeantWidth(3);//ResolutionIndependeantWidth
                                                }
                                            }

                                            if (!bDontDraw)
                                                MapRender.CanvasFillPolly(g, pixArray, svPen.Color, false, svPen.StrokeWidth);
                                        }
                                        else if (iNodeCount == 1)
                                        {
                                            // When optimising large-scale maps, single points
                                            // disappear beyond half a map unit per pixel.
                                            bool bSkipPoint = false;
                                            if (_bOptimiseLargeScaleMaps)
                                                if (_dScale > .5)
                                                    bSkipPoint = true;

                                            if (bSkipPoint == false)
                                            {
                                                if (iXtremeIndex >= 0 && iXtremeIndex < _myOverlayStyles.Count)
                                                {
                                                    svPen.Color = _myOverlayStyles[iXtremeIndex].cColor;
                                                    iSym = _myOverlayStyles[iXtremeIndex].iSym;
                                                }

                                                // Each drawn point appends its map coordinates to
                                                // Report.csv with three decimals, so the file grows
                                                // with every redraw.
                                                AddToReport(segPnt.dX.ToString("0.000") + "," + segPnt.dY.ToString("0.000"));
                                                DrawVectorSymbol(g, pixArray[0], iSym, svPen.Color);
                                            }
                                        }
                                    }
                                }
                                break;
                            case 5:
                                {
                                    // Type 5 entities are skipped without decoding: 16 bytes for
                                    // the start point plus 4 bytes for each further knot. Example:
                                    // 10 knots skip 16 + 36 = 52 bytes.
                                    short iKnotCount = brSKfile.ReadInt16();
                                    long fpos = 16 + (4 * (iKnotCount - 1));
                                    brSKfile.BaseStream.Seek(fpos, SeekOrigin.Current);
                                    break;
                                }
                        }
                    }
                    brSKfile.Close();
                    fs.Close();
                    fs.Dispose();
                }
                catch
                { }
            }

            #endregion

            /// <summary>
            /// Turns a style width into pixels for the screen density: up to 0.75 multiplies by 1,
            /// above that up to 2.5 by 2, and above 2.5 by 3. Example: width 3 at density 2.0 gives
            /// 6 pixels.
            /// </summary>
            public float ResolutionIndependeantWidth(int iStyleWidth)
            {// map style pen
                float fWidthFactor = 1;

                if (_fDen <= 0.75f)
                    fWidthFactor = 1;
                else if (_fDen <= 1.5f)
                    fWidthFactor = 2;
                else if (_fDen <= 2.5f)
                    fWidthFactor = 2;
                else if (_fDen <= 3.5f)
                    fWidthFactor = 3;
                else
                    fWidthFactor = 3;

                return fWidthFactor * System.Convert.ToSingle(iStyleWidth);
            }

            /// <summary>
            /// Draws label text with its baseline at (x, y) and size pixHgt, using the Paint's
            /// default colour; labels of three pixels or less become the short black dash of symbol
            /// 7.
            /// </summary>
            private void DrawMapAnnotationText(Canvas g, string sText, Color c, int x, int y, int pixHgt)
            {//if it is too small then draw a small dash
                if (pixHgt > 3)
                {
                    Paint p = new Paint { TextSize = pixHgt };
                    g.DrawText(sText, x, y, p);
                }
                else
                {
                    DrawVectorSymbol(g, new Point(x, y), 7, c);
                }
            }

            /// <summary>
            /// Draws the horizontal labels of one T.PMM member. A text entity (type 3) carries a
            /// 20-byte text header followed by ilen − 20 bytes of ASCII; labels with a non-zero
            /// orientation are read but not drawn. Exceptions end the member without reporting.
            /// </summary>
            private void DrawIndividualMasterMapTextFile(Canvas g, string sMMfile, dPoint winMin, dPoint winMax, bool bRealOS)
            {
                try
                {
                    // Zoomed out past one map unit per pixel, text is skipped when optimising
                    // large-scale maps or when the archive is flagged bRealOS.
                    if (_bOptimiseLargeScaleMaps || bRealOS)
                        if (_dScale > 1)
                        {
                            return;
                        }

                    System.IO.FileStream fs = new System.IO.FileStream(sMMfile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                    System.IO.BinaryReader brSKfile = new System.IO.BinaryReader(fs);
                    mmFileHeader pmmFileHead = new mmFileHeader(brSKfile);
                    while (true)
                    {
                        mmEntityHeader mmHead = new mmEntityHeader(brSKfile);
                        if (mmHead.mmEntityType == 99)
                            break;
                        switch (mmHead.mmEntityType)
                        {
                            case 3: //Chainage Text
                            {
                                mmTextHeader mmText = new mmTextHeader(brSKfile);
                                byte[] bStatement = brSKfile.ReadBytes(mmHead.ilen - 20);
                                string sStatement = Encoding.ASCII.GetString(bStatement, 0, mmHead.ilen - 20);

                                Point pt = new Point();
                                pt = m2pix(mmText.cPT);

                                // Height is stored in tenths of a map unit. Example: iHgt 25 is
                                // 2.5 units; at scale 0.5 that is 5 pixels and the label is drawn,
                                // while at scale 1 Convert rounds 2.5 to 2 and a dash is drawn
                                // instead.
                                double dHgt = System.Convert.ToDouble(mmText.iHgt) / 10;
                                int iPixHgt = m2pix(dHgt);

                                if (mmText.iOrien == 0)
                                    DrawMapAnnotationText(g, sStatement, Color.Black, pt.X, pt.Y, iPixHgt);
                                break;
                            }
                            default:
                            break;
                        }
                    }
                    brSKfile.Close();
                    fs.Close();
                    fs.Dispose();
                }
                catch
                { }
            }

            /// <summary>
            /// Sets the three level-of-detail flags from the scale against a switch point of 1 map
            /// unit per pixel, or 2 when _bIs320. Example with the switch at 1: scale 1.5 gives
            /// road-side only, 0.8 gives road and buildings, 0.3 sets nothing, and 0.2 gives full
            /// line work alone. Full line work needs less than a quarter of the switch, where
            /// neither road flag can be set.
            /// </summary>
            private void SetRedrawStyles()
            {
                bool bOptimise = true;
                _bRoadSideOnly = false;
                _bRoadAndBuildOnly = false;
                _bFullLineWork = false;

                double dSwitch = 1;
                if (_bIs320)
                    dSwitch = 2;

                if (bOptimise)
                {
                    if (_dScale > dSwitch)
                        _bRoadSideOnly = true;
                    else if (_dScale > dSwitch / 2)
                        _bRoadAndBuildOnly = true;
                    if (_dScale < dSwitch/4)
                        _bFullLineWork = true;
                }
            }

            /// <summary>
            /// Draws one member of the archive after refreshing the level-of-detail flags. The
            /// bRealOS test is a case-sensitive substring test on the archive path.
            /// </summary>
            private void DrawIndividualMasterMapFile(Canvas g, string sBAG, string sMMfile, dPoint winMin, dPoint winMax)
            {
                SetRedrawStyles();
                bool bRealOS = false;
                string sMMArea = ExtractFromBAG(sBAG, sMMfile);
                if (sBAG.Contains("MasterMap") || sBAG.Contains("Mapping"))
                        bRealOS = true;

                // An empty path means the member is not listed in the archive. The suffix tests
                // below are case-sensitive, and IndexOf > 0 holds for any match because a
                // non-empty cache path starts with the cache folder.
                if (sMMArea == string.Empty)
                    return;

                //SHould call correct function depending on content

                if (sMMArea.IndexOf("A.PMM") > 0)
                    DrawIndividualMasterMapAreaFile(g, sBAG, sMMArea, winMin, winMax);

                if (sMMArea.IndexOf("L.PMM") > 0)
                    DrawIndividualMasterMapLineFile(g, sMMArea, winMin, winMax, bRealOS);

                if (sMMArea.IndexOf("T.PMM") > 0)
                    DrawIndividualMasterMapTextFile(g, sMMArea, winMin, winMax, bRealOS);
            }

            /// <summary>
            /// Loads the .COL file beside the given .GRP into _myOverlayStyles; clearing first
            /// means a missing file leaves no styles, which turns off style lookup for theme-255
            /// lines. Each line holds a force-fill flag ("1" for on), red, green, blue, symbol, and
            /// an optional line style that defaults to 0.
            /// </summary>
            private void LoadOverlayStyles(string sGRP)
            {
                _myOverlayStyles.Clear();

                string mmStyle = System.IO.Path.ChangeExtension(sGRP, "COL");
                if (!System.IO.File.Exists(mmStyle))
                    return;

                string sLine;
                System.IO.StreamReader objReader = new System.IO.StreamReader(mmStyle);

                while ((sLine = objReader.ReadLine()) != null)
                {
                    // A line under five characters, a blank one included, ends the whole file
                    // rather than being skipped.
                    if (sLine == null || sLine.Length < 5)
                        break;

                    string[] parts = sLine.Split(new char[] { ',' });
                    mmDrawingStyle ds = new mmDrawingStyle();
                    // Lines with five or fewer fields are skipped without taking a list slot, so
                    // the styles after them move up one index.
                    if (parts.Length > 4)
                    {
                        if (parts[0] == "1")
                        {
                            ds.bForceFill = true;
                        }
                        else
                        {
                            ds.bForceFill = false;
                        }

                        // A non-numeric field makes Convert throw, out to the catch in
                        // DrawVectorOverlay.
                        ds.cColor = Color.Argb(255, Convert.ToInt32(parts[1]), Convert.ToInt32(parts[2]), Convert.ToInt32(parts[3]));
                        ds.iSym = Convert.ToInt16(parts[4]);
                        ds.iLineStyle = 0;

                        if (parts.Length > 5)
                        {
                            ds.iLineStyle = Convert.ToInt16(parts[5]);
                        }
                        // Styles are appended in file order; the list position is what the line
                        // drawer's make-derived index selects.
                        _myOverlayStyles.Add(ds);                        
                    }
                }
                objReader.Close();
            }

            /// <summary>
            /// The overall extents of a .GRP overlay: the union of its group records.
            /// </summary>
            public void GetOverlayExtents(string sGRP, ref double dMinX, ref double dMinY, ref double dMaxX, ref double dMaxY)
            {
                // Reads group records from the start until the read-failure sentinel, keeping the
                // leading extent record along with the groups. The ref arguments are left
                // untouched when the file yields no records.
                List<pmpGroup> lGroups = new List<pmpGroup>();
                using (System.IO.BinaryReader brGRP = new System.IO.BinaryReader(System.IO.File.OpenRead(sGRP)))
                {
                    for (pmpGroup mapGrp = new pmpGroup(brGRP); mapGrp.GRPtype != 99; mapGrp = new pmpGroup(brGRP))
                        lGroups.Add(mapGrp);
                }
                if (lGroups.Count == 0)
                    return;
                dMinX = lGroups.Min(g => g.dptMin.dX);
                dMinY = lGroups.Min(g => g.dptMin.dY);
                dMaxX = lGroups.Max(g => g.dptMax.dX);
                dMaxY = lGroups.Max(g => g.dptMax.dY);
            }

            /// <summary>
            /// The centre of a raster index's tiles, and as iLevel the whole metres per pixel that
            /// fit them into the last drawn window (at least 1).
            /// </summary>
            public void GetINXExtents(string sINX, ref PT3D dptCentre, ref int iLevel)
            {
                // Relies on _winPixSize from the last vector draw; before any draw it is zero,
                // each divisor becomes 1 and iLevel becomes the full span in map units. Example:
                // tiles spanning 2000 × 1000 units in an 800 × 600 window give max(2.5, 1.67),
                // rounded up to 3. The refs stay untouched when the index is missing or empty.
                List<TileInfo> lstTileInfo = new List<TileInfo>();
                LoadMappingINX(sINX, lstTileInfo);
                if (lstTileInfo.Count == 0)
                    return;
                double dMinX = lstTileInfo.Min(t => t.dptTopLeft.x), dMaxX = lstTileInfo.Max(t => t.dptBottomRight.x);
                // North is up, so the Y minimum comes from bottom-right corners and the maximum
                // from top-left corners.
                double dMinY = lstTileInfo.Min(t => t.dptBottomRight.y), dMaxY = lstTileInfo.Max(t => t.dptTopLeft.y);
                dptCentre = new PT3D((dMinX + dMaxX) / 2, (dMinY + dMaxY) / 2, 0);
                iLevel = Math.Max(1, (int)Math.Ceiling(Math.Max((dMaxX - dMinX) / Math.Max(1, _winPixSize.X), (dMaxY - dMinY) / Math.Max(1, _winPixSize.Y))));
            }

            /// <summary>
            /// Stores the window size, centre and scale that m2pix and the later vector, snap and
            /// marker calls use; it has to run before any of them.
            /// </summary>
            public void intialiseMapCenter(Bitmap bmp, double dX, double dY, double dScale)
            {
                _winPixSize.X = bmp.Width;
                _winPixSize.Y = bmp.Height;

                _dCen.dX = dX;
                _dCen.dY = dY;
                _dScale = dScale;
            }

            /// <summary>
            /// Draws a .GRP vector overlay onto bmp. The visible window in map units comes from the
            /// bitmap size and scale, styles are loaded from the .COL beside the file, and each
            /// group record overlapping the window is drawn: type 5 as a member of the .BAG of the
            /// same name, type 6 as a nested .GRP by recursion. Any exception stops the rest of the
            /// overlay without reporting.
            /// </summary>
            public void DrawVectorOverlay(Bitmap bmp, string sGrp, double dX, double dY, double dScale, bool bMaster)
            {
                try
                {
                    intialiseMapCenter(bmp, dX, dY, dScale);

                    // Half the window is an integer division before scaling. Example: 801 pixels
                    // wide at 0.5 units per pixel gives ±200 units about the centre.
                    dPoint minCC = new dPoint(dX - _winPixSize.X / 2 * dScale, dY - _winPixSize.Y / 2 * dScale);
                    dPoint maxCC = new dPoint(dX + _winPixSize.X / 2 * dScale, dY + _winPixSize.Y / 2 * dScale);

                    System.IO.FileStream fs = new System.IO.FileStream(sGrp, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                    System.IO.BinaryReader brGRP = new System.IO.BinaryReader(fs);

                    LoadOverlayStyles(sGrp);

                    // When the first record is an extent outside the window, nothing more is read;
                    // otherwise the reader sits at the first group record.
                    if (!isGroupInWindow(brGRP, minCC, maxCC))
                    {
                        brGRP.Close();
                        return;
                    }

                    // Only the exact, upper-case text ".GRP" is replaced.
                    string sBAG = sGrp.Replace(".GRP", ".BAG");

                    // Only the top-level call decides large-scale optimisation from the file name;
                    // nested groups inherit the setting.
                    if (bMaster)
                    {
                        if (System.IO.Path.GetFileName(sGrp).Contains("OS"))
                            _bOptimiseLargeScaleMaps = true;
                        else
                            _bOptimiseLargeScaleMaps = false;
                    }

                    bool bComplete = false;

                    while (true)
                    {
                        pmpGroup mapGrp = new pmpGroup(brGRP);
                        if (mapGrp.GRPtype == 99)
                            break;

                        if ((mapGrp.dptMax.dX > minCC.dX) && (mapGrp.dptMin.dX < maxCC.dX) && (mapGrp.dptMax.dY > minCC.dY) && (mapGrp.dptMin.dY < maxCC.dY))
                        {
                            // A new Canvas over the same bitmap for each visible group; drawing
                            // accumulates on bmp.
                            Canvas g = new Canvas(bmp);
                            if ( _bAbortRedraw)
                                DrawGRPExtents(g, mapGrp);

                            if (mapGrp.GRPtype == 5)
                                DrawIndividualMasterMapFile(g, sBAG, mapGrp.sName, minCC, maxCC);
                            if (mapGrp.GRPtype == 6)
                            {
                                // A nested group lives in a sub-folder named after it. Example:
                                // record "Roads.GRP" beside ".../Main.GRP" opens
                                // ".../Roads/Roads.GRP".
                                string sMM = System.IO.Path.GetDirectoryName(sGrp) + "/" + mapGrp.sName.Replace(".GRP", string.Empty) + "/" + mapGrp.sName;
                                if (System.IO.File.Exists(sMM))
                                {
                                    // The recursion re-runs intialiseMapCenter with the same
                                    // centre, scale and bitmap, so the view state is unchanged
                                    // afterwards.
                                    DrawVectorOverlay(bmp, sMM, dX, dY, dScale, false);
                                    LoadOverlayStyles(sGrp);  // the sub-group loaded its own styles
                                }
                            }
                        }
                    }
                    brGRP.Close();
                    fs.Close();
                    fs.Dispose();
                }
                catch
                { }
            }

            /// <summary>
            /// Looks for a snap target within a square box around (dX, dY), walking groups as
            /// DrawVectorOverlay does and counting in iSnapCount each line member that yields a
            /// snap. A count of zero on entry starts a new sequence by clearing the node list.
            /// There is no catch here, so file errors reach the caller.
            /// </summary>
            public void SnapVectorOverlay(string sGRP, double dX, double dY, ref int iSnapCount, bool bToLineSegment)
            {
                // The box half-width is ten density-scaled pixels, in map units at the last drawn
                // scale. Example: density 2.0 and scale 0.5 give 20 pixels, so ±10 map units.
                double dSnapDist = ResolutionIndependeantWidth(10) * _dScale;
                if (iSnapCount == 0)
                    _SnappedNodeList.Clear();

                dPoint minCC = new dPoint(dX - dSnapDist, dY - dSnapDist);
                dPoint maxCC = new dPoint(dX + dSnapDist, dY + dSnapDist);

                System.IO.FileStream fs = new System.IO.FileStream(sGRP, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                System.IO.BinaryReader brGRP = new System.IO.BinaryReader(fs);
                if (!isGroupInWindow(brGRP, minCC, maxCC))
                {
                    brGRP.Close();
                    return;
                }

                string sBAG = sGRP.Replace(".GRP", ".BAG");

                bool bComplete = false;
                while (true)
                {
                    pmpGroup mapGrp = new pmpGroup(brGRP);
                    if (mapGrp.GRPtype == 99)
                        break;

                    if ((mapGrp.dptMax.dX > minCC.dX) && (mapGrp.dptMin.dX < maxCC.dX) && (mapGrp.dptMax.dY > minCC.dY) && (mapGrp.dptMin.dY < maxCC.dY))
                    {
                        if (mapGrp.GRPtype == 5)
                            SnapIndividualMasterMapFile(sBAG, mapGrp.sName, minCC, maxCC, ref iSnapCount, bToLineSegment);
                        if (mapGrp.GRPtype == 6)
                        {
                            string sMM = System.IO.Path.GetDirectoryName(sGRP) + "/" + mapGrp.sName.Replace(".GRP", string.Empty) + "/" + mapGrp.sName;
                            if (System.IO.File.Exists(sMM))
                            {
                                // The running count passes into the nested overlay, so the nested
                                // call clears the node list only if nothing has snapped yet.
                                SnapVectorOverlay(sMM, dX, dY, ref iSnapCount, bToLineSegment);
                            }
                        }
                    }
                }
                brGRP.Close();
            }

            /// <summary>
            /// Runs one fresh snap sequence. When any member snapped it reports the ID2 of the last
            /// snapped entity through iSnappedLineNum and returns true; otherwise it returns false
            /// and leaves that argument unchanged.
            /// </summary>
            public bool SnaptoSpecificVectorOverlay(string sOverlay, double dX, double dY, ref int iSnappedLineNum, bool bToLineSegment)
            {
                int iXwinNodeCount = -1;
                int iSnapCount = 0;
                SnapVectorOverlay(sOverlay, dX, dY, ref iSnapCount, bToLineSegment);
                if (iSnapCount > 0)
                {
                    iSnappedLineNum = _iSnappedLineNum;
                    
                    
                    return true;
                }
                else
                    return false;
            }

            /// <summary>
            /// Builds "name:value," pairs from a fixed-width attribute record. The field names are
            /// the header text after the first comma found from index 4 on, with outer spaces and
            /// commas trimmed. Example: header "***,50,ID,NAME" keeps "ID,NAME", and each name is
            /// paired with the record field at the same position. A header with no such comma gives
            /// an empty string.
            /// </summary>
            private string MakeKeyPairString(string sHeader, string s)
            {
                string sOut = string.Empty;
                int iExluded = sHeader.IndexOf(",", 4);
                if (iExluded <= 0)
                    return string.Empty;
                sHeader = sHeader.Substring(iExluded + 1).Trim(new char[] { ' ', ',' });

                for (int i = 0; i <= SelteTia.SelteTia.getCharCount(sHeader, ",");i++ )
                {
                    sOut += SelteTia.SelteTia.getCSVField(i, sHeader, ",") + ":" + SelteTia.SelteTia.getCSVField(i, s, ",").Trim() + ",";
                }
                return sOut;
            }

            /// <summary>
            /// Returns the attribute line of a vector entity from the .LAY file beside the overlay,
            /// whose first line is a header. A header starting "***" marks fixed-width records;
            /// otherwise the file is read line by line. With bStore set, each "key:value" part is
            /// also written to &lt;key&gt;.TXT under the Cache folder. Any read failure gives an
            /// empty string.
            /// </summary>
            public string GetVectorAttributes(string sOverlay, int iLineNum, bool bStore)
            {
                //Overlay/grpname/attribute/Any.grp
                string sAttrib = string.Empty;
                string sLay = System.IO.Path.ChangeExtension(sOverlay, ".LAY");
                if (!System.IO.File.Exists(sLay))
                    return string.Empty;

                System.IO.StreamReader objReader = new System.IO.StreamReader(sLay);
                sAttrib = objReader.ReadLine();
                objReader.Close();
                try
                {
                    if (sAttrib.StartsWith("***"))   // Fixed Width file
                    {
                        int iLen = SelteTia.SelteTia.getCSVFieldI(1, sAttrib, ",");
                        // The header occupies the first record slot, so record n starts at length
                        // × (n + 1). Example: records 50 long and iLineNum 3 start at byte 200.
                        int fpos = iLen * (iLineNum + 1);
                        string sHeader = sAttrib;

                        System.IO.FileStream fs = new System.IO.FileStream(sLay, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                        System.IO.BinaryReader brLay = new System.IO.BinaryReader(fs);
                        brLay.BaseStream.Position = fpos;
                        // The last two characters of each record are not read.
                        char[] c = brLay.ReadChars(iLen-2);
                        brLay.Close();
                        fs.Close();
                        sAttrib = MakeKeyPairString(sHeader, new string(c));
                    }
                    else
                    {
                        System.IO.StreamReader objReader2 = new System.IO.StreamReader(sLay);
                        // Reads iLineNum + 1 lines, header included, so the result is the line at
                        // zero-based index iLineNum with the header at index 0; a file that ends
                        // first leaves null, which returns empty below.
                        for (int i = 0; i <= iLineNum; i++)
                        {
                            sAttrib = objReader2.ReadLine();
                        }
                        objReader2.Close();
                    }                  
                }
                catch (Exception)
                {
                    sAttrib = string.Empty;
                }

                if (string.IsNullOrEmpty(sAttrib))
                    return string.Empty;

                if (bStore)
                {
                    string[] parts = sAttrib.Split(new char[] { ',' });
                    for (int k = 0; k <= parts.Length - 1; k++)
                    {
                        string sKey = SelteTia.SelteTia.getCSVField(0, parts[k], ":");
                        string sValue = SelteTia.SelteTia.getCSVField(1, parts[k], ":");
                        if (sKey != string.Empty)
                        {
                            string sCacheFolder = SelteTia.SelteTia.GetKMTFolder() + "/Cache";
                            string sFile = sCacheFolder + "/" + sKey + ".TXT";
                            // Keys become file names, so each target must resolve inside the Cache
                            // folder; a key such as "../x" resolves outside it and is not written.
                            if (IsPathInFolder(sFile, sCacheFolder))
                                System.IO.File.WriteAllText(sFile, sValue);
                        }
                    }
                }
                return sAttrib;
            }

            /// <summary>
            /// True when sPath resolves to a location under sFolder. Appending a separator to the
            /// folder stops a sibling such as "Cache2" from matching "Cache"; the comparison is
            /// ordinal and case-sensitive.
            /// </summary>
            private static bool IsPathInFolder(string sPath, string sFolder)
            {
                string sBase = System.IO.Path.GetFullPath(sFolder).TrimEnd('/', '\\') + System.IO.Path.DirectorySeparatorChar;
                string sFull = System.IO.Path.GetFullPath(sPath);
                return sFull.StartsWith(sBase, StringComparison.Ordinal);
            }

            /// <summary>
            /// Appends one TileInfo per line of a comma-separated index: name, top-left X and Y,
            /// bottom-right X and Y, then archive offset and length when there are more than six
            /// fields (zero otherwise). A missing file adds nothing; a line with fewer than five
            /// fields or a non-numeric coordinate throws to the caller.
            /// </summary>
            private void LoadMappingINX(string sINX, List<TileInfo> lstTileInfo)
            {
                if (!System.IO.File.Exists(sINX))
                    return;

                string[] sLines = System.IO.File.ReadAllLines(sINX);
                foreach (string sLine in sLines)
                {
                    string[] parts = sLine.Split(new char[] { ',' });

                    int fpos = 0;
                    int flen = 0;

                    if (parts.Length > 6)// Mapping Files do not have file positions in their Inx files
                    {
                        fpos = Convert.ToInt32(parts[5]);
                        flen = Convert.ToInt32(parts[6]);
                    }

                    TileInfo tile = new TileInfo(parts[0],
                    new PT3D(Convert.ToDouble(parts[1]), Convert.ToDouble(parts[2]), 0),
                    new PT3D(Convert.ToDouble(parts[3]), Convert.ToDouble(parts[4]), 0),
                    fpos,
                    flen);

                    lstTileInfo.Add(tile);
                }    
            }

            /// <summary>
            /// Map to bitmap pixels for raster drawing, about _bmpCen rather than the vector
            /// window, with Y flipped and rounding to the nearest pixel.
            /// </summary>
            private Android.Graphics.Point m2p(PT3D p)
            {
                Android.Graphics.Point pnt = new Android.Graphics.Point();
                pnt.X = _bmpCen.X + Convert.ToInt32((p.x - _dCen.dX) / _dScale);
                pnt.Y = _bmpCen.Y - Convert.ToInt32((p.y - _dCen.dY) / _dScale);
                return pnt;
            }

            /// <summary>
            /// Inverse of m2p. Example: an 800 × 600 bitmap has centre (400, 300); with centre
            /// (1000, 2000) and scale 2, pixel (0, 0) maps to (200, 2600).
            /// </summary>
            public PT3D p2m(Android.Graphics.Point p)
            {
                PT3D ptm = new PT3D(0,0,0);
                ptm.x = _dCen.dX + Convert.ToDouble(p.X - _bmpCen.X) * _dScale;
                ptm.y = _dCen.dY - Convert.ToDouble(p.Y - _bmpCen.Y) * _dScale;
                return ptm;
            }
            
            /// <summary>
            /// When _iScale is 2 or more, an index.inx in the requested index's folder replaces it
            /// if that file exists; otherwise the requested index stands.
            /// </summary>
            private string ModifyInxForOverview(string sINX)
            {
                if (_iScale >= 2)
                {
                    string sOV = System.IO.Path.GetDirectoryName(sINX) + "/index.inx";
                    if (System.IO.File.Exists(sOV))
                        return sOV;
                }
                return sINX;
            }
#region Tile Position Correction
//These functions are for correcting a map series that has sloppy survey
//by using a mist orgin tile as a reference
            class TileInfo
            {
                /// <summary>
                /// A tile's file name; a name without a dot is a sub-folder with its own index.inx.
                /// The top-left corner holds the larger Y, and fpos and flen locate the tile in the
                /// folder's .BAG when it is stored there.
                /// </summary>
                public string sFile;
                public PT3D dptTopLeft; 
                public PT3D dptBottomRight; 
                public int fpos; 
                public int flen;
                public TileInfo(string File, PT3D TopLeft, PT3D BottomRight, int fpos, int flen)
                {
                    this.sFile = File;
                    this.dptTopLeft = TopLeft;
                    this.dptBottomRight = BottomRight;
                    this.fpos = fpos;
                    this.flen = flen;
                }
            }

            /// <summary>
            /// The tile under the screen centre, used as the anchor for origin correction.
            /// </summary>
            TileInfo tileCentreScreenTile;
            /// <summary>
            /// Finds the first tile whose extent strictly contains the map centre, descending
            /// depth-first into sub-folder indexes, and stores a copy of it. Returns false and
            /// leaves the ref unchanged when no raster tile contains the centre.
            /// </summary>
            private bool FindCentreTileAnyWhere(ref TileInfo tileCentreScreenTile, ref List<TileInfo> lstTileInfo, string sINX)
            {
                foreach (TileInfo tile in lstTileInfo)
                {
                    if ( _dCen.dX > tile.dptTopLeft.x  & _dCen.dX < tile.dptBottomRight.x &
                       _dCen.dY > tile.dptBottomRight.y & _dCen.dY < tile.dptTopLeft.y)
                    {
                        if (tile.sFile.Contains("."))// its is raster
                        {
                            tileCentreScreenTile = new TileInfo(tile.sFile, tile.dptTopLeft, tile.dptBottomRight, tile.fpos, tile.flen);
                            return true;
                        }
                        else // its a sub-folder
                        {
                            // A sub-folder's own index is searched before the remaining entries
                            // here; without a match there the search carries on with this list.
                            string sSub = System.IO.Path.GetDirectoryName(sINX) + "/" + tile.sFile + "/index.inx";
                            List<TileInfo> lstTileSubInfo = new List<TileInfo>();
                            LoadMappingINX(sSub, lstTileSubInfo);
                            if (FindCentreTileAnyWhere(ref tileCentreScreenTile, ref lstTileSubInfo, sSub))
                                return true;
                        }

                    }
                }
                return false;
            }

            /// <summary>
            /// Copies one raster tile out of the archive into the raster cache and points sJPG at
            /// the copy. The cache name joins the archive base name and the tile file name with
            /// "-", and an existing copy is reused without opening the archive. Returns false only
            /// when the archive is missing, leaving sJPG unchanged.
            /// </summary>
            private bool ExtractFromBag(string sBAG, ref string sJPG, int fpos, int flen)
            {
                if (!System.IO.File.Exists(sBAG))
                    return false;

                string sJPGout = _sRasterMapTemp + "/" + System.IO.Path.GetFileNameWithoutExtension(sBAG) + "-" + System.IO.Path.GetFileName(sJPG);
                if (!System.IO.File.Exists(sJPGout))
                {
                    System.IO.FileStream fsBAG = new System.IO.FileStream(sBAG, FileMode.Open, FileAccess.Read);
                    System.IO.FileStream fsJPG = new System.IO.FileStream(sJPGout, FileMode.Create, FileAccess.Write);

                    // flen bytes are copied from offset fpos; the buffer's spare byte is never
                    // written out.
                    Byte[] buffer = new Byte[flen + 1];
                    fsBAG.Position = fpos;
                    fsBAG.Read(buffer, 0, flen);
                    fsJPG.Write(buffer, 0, flen);

                    fsBAG.Close();
                    fsJPG.Close();
                }
                sJPG = sJPGout;
                return true;
            }

            /// <summary>
            /// Draws each tile of a raster index that overlaps the bitmap, recursing into
            /// sub-folders with their own index.inx. Tiles come from loose files in the index's
            /// folder or, failing that, from the folder's .BAG through the raster cache. Under a
            /// "MapTiles" path, tile positions are rebuilt from the anchor tile under the screen
            /// centre and each tile's grid numbers instead of its listed corners.
            /// </summary>
            public void DrawRasterOverlay(Bitmap bmp, string sINX, double dX, double dY, double dScale, bool bMaster)//stet to LO then HI
            {

                // The vector window size is not touched; raster conversion uses _bmpCen, which is
                // set further down before the first conversion.
                _dScale = dScale;
                _dCen.dX = dX;
                _dCen.dY = dY;

                if (bmp == null)
                    return;

                bool bRealOS = false;
                bool bCorrectOrigin = false;

                sINX = ModifyInxForOverview(sINX);
                // The origin-correction test runs on the index path after any overview
                // substitution.
                if (sINX.Contains("MapTiles"))
                    bRealOS = true;

                List<TileInfo> lstTileInfo = new List<TileInfo>();
                LoadMappingINX(sINX, lstTileInfo);

                if (bMaster)  // a new redraw looks for its own centre tile; a sub-folder keeps its parent's
                    tileCentreScreenTile = null;
                if (bRealOS)
                {       // use index to get file name underneath the centre pixil
                    FindCentreTileAnyWhere(ref tileCentreScreenTile, ref lstTileInfo, sINX);
                    if (tileCentreScreenTile != null)
                        bCorrectOrigin = true;
                }

                // The archive sits in the index's folder and is named after it. Example:
                // ".../Tiles/index.inx" uses ".../Tiles/Tiles.BAG".
                string folder = System.IO.Path.GetDirectoryName(sINX);
                string sBAG = folder + "/" + System.IO.Path.GetFileName(folder) + ".BAG";

                // Each recursive call sets the same bitmap centre again before its own
                // conversions.
                _bmpCen.X = bmp.Width / 2;
                _bmpCen.Y = bmp.Height / 2;

                // The visible envelope in map units: mTL has the smaller X and larger Y, mBR the
                // larger X and smaller Y.
                PT3D mTL = p2m(new Android.Graphics.Point(0, 0));
                PT3D mBR = p2m(new Android.Graphics.Point(_bmpCen.X * 2, _bmpCen.Y * 2));
                bool bDrawnOne = false;
                bool bDrawnTwo = false;

                foreach (TileInfo tile in lstTileInfo)
                {
                    {
                        if (tile.dptBottomRight.x < mTL.x) continue;  // tile left of envelope, skip it
                        if (tile.dptBottomRight.y > mTL.y) continue;  // tile above of envelope, skip it
                        if (tile.dptTopLeft.x     > mBR.x) continue;  // tile right of envelope, skip it
                        if (tile.dptTopLeft.y     < mBR.y) continue;  // tile below of envelope, skip it

                        if (tile.sFile.Contains("."))// its is raster
                        {
                            Android.Graphics.Point ptTileTL = m2p(tile.dptTopLeft);
                            Android.Graphics.Point ptTileBR = m2p(tile.dptBottomRight);
                            // With an anchor tile, ModifyTilePosition overwrites the corner points
                            // in place; the listed corners still decide the envelope test above.
                            if (bCorrectOrigin)
                            {
                                ModifyTilePosition(tileCentreScreenTile, tile, ptTileTL, ptTileBR);
                                System.Console.WriteLine("DRAW "
                                    + System.IO.Path.GetFileName(tile.sFile) + " = " + tile.dptTopLeft.x + "," + tile.dptTopLeft.y);
                            }
                            string sJPG = folder + "/" + tile.sFile;
                            // A loose file beside the index wins; only when it is missing is the
                            // tile taken from the archive, which points sJPG at the cache copy.
                            if (!System.IO.File.Exists(sJPG))
                            {
                                ExtractFromBag(sBAG, ref sJPG, tile.fpos, tile.flen);
                            }
                            if (System.IO.File.Exists(sJPG))
                            {
                                Bitmap JPGbmp = LoadJPGintoBuffer(sJPG);
                                if (!(JPGbmp == null))
                                {
                                    int iTileWidth = ptTileBR.X - ptTileTL.X;
                                    int iTileHeight = ptTileBR.Y - ptTileTL.Y;

                                    Paint paint = new Paint();
                                    paint.SetARGB(255, 255, 255, 0);
                                    paint.SetStyle(Paint.Style.Stroke);
                                    paint.StrokeWidth = 1;
                                    int gcnt = 0;
                                    System.Console.WriteLine("CanvasCreate" + gcnt++);
                                    Canvas g = new Canvas(bmp);
                                    // The whole decoded image is scaled into the tile's pixel
                                    // rectangle; both Rects are given as left, top, right, bottom.
                                    g.DrawBitmap(JPGbmp, new Rect(0, 0, JPGbmp.Width, JPGbmp.Height), new Rect(ptTileTL.X, ptTileTL.Y, iTileWidth + ptTileTL.X, iTileHeight + ptTileTL.Y), paint);
                                    JPGbmp.Dispose();
                                }
                            }
                        }
                        else // its a sub-folder
                        {
                            // Sub-folders are drawn by recursion with bMaster false, which keeps
                            // the current anchor tile.
                            string sSub = System.IO.Path.GetDirectoryName(sINX) + "/" + tile.sFile + "/index.inx";
                            DrawRasterOverlay(bmp, sSub, dX, dY, dScale, false);
                        }
                    }
                }
            }

            /// <summary>
            /// Decodes an image file into a 32-bit ARGB bitmap; returns null when the file cannot
            /// be decoded or decoding throws.
            /// </summary>
            protected Bitmap LoadJPGintoBuffer(string sJPG)
            {
                try
                {
                    Android.Graphics.BitmapFactory.Options aOpts = new Android.Graphics.BitmapFactory.Options();
                    aOpts.InPreferredConfig = (Android.Graphics.Bitmap.Config.Argb8888);

                    return Android.Graphics.BitmapFactory.DecodeFile(sJPG, aOpts);
                }
                catch (System.Exception)
                {
                    return null;
                }
            }

            /// <summary>
            /// Places a tile by grid offset from the anchor tile instead of its listed corners.
            /// Tile names are split at "x", dots being turned into "x" first, and fields 0 and 1
            /// are taken as integer column and row. The offsets are multiplied by the anchor's
            /// pixel width and height, so every tile gets exactly the anchor's size.
            /// Android.Graphics.Point is a reference type, so the new corners reach the caller.
            /// </summary>
            private void ModifyTilePosition(TileInfo tileCentreScreenTile, TileInfo tileCurrentTile, Android.Graphics.Point ptTileTL, Android.Graphics.Point ptTileBR)
            {
                SelteTia.SelteTia kUtils = new SelteTia.SelteTia();

                string sCurTile = tileCurrentTile.sFile.Replace(".", "x");
                string sCenTile = tileCentreScreenTile.sFile.Replace(".", "x");

                int iXtileNum = SelteTia.SelteTia.getCSVFieldI(0, sCurTile, "x") - SelteTia.SelteTia.getCSVFieldI(0, sCenTile, "x");
                int iYtileNum = SelteTia.SelteTia.getCSVFieldI(1, sCurTile, "x") - SelteTia.SelteTia.getCSVFieldI(1, sCenTile, "x");

                Android.Graphics.Point ptCenTL = m2p(tileCentreScreenTile.dptTopLeft);
                Android.Graphics.Point ptCenBR = m2p(tileCentreScreenTile.dptBottomRight);

                // Example: a tile whose two fields are one and two more than the anchor's is
                // placed one tile width to the right and two tile heights lower on screen.
                ptTileTL.X = ptCenTL.X + (iXtileNum * (ptCenBR.X - ptCenTL.X));
                ptTileTL.Y = ptCenTL.Y + (iYtileNum * (ptCenBR.Y - ptCenTL.Y));
                ptTileBR.X = ptTileTL.X + (ptCenBR.X - ptCenTL.X);
                ptTileBR.Y = ptTileTL.Y + (ptCenBR.Y - ptCenTL.Y);
            }
#endregion

            /// <summary>
            /// True when the coordinate falls inside the window or on its edges, using the view set
            /// by the last vector draw.
            /// </summary>
            public bool IsCoordOnScreen(double dEasting, double dNorthing)
            {
                Point pXY = m2pix(new dPoint(dEasting, dNorthing));
                if (pXY.X < 0)
                    return false;
                if (pXY.X > _winPixSize.X)
                    return false;
                if (pXY.Y < 0)
                    return false;
                if (pXY.Y > _winPixSize.Y)
                    return false;

                return true;
            }
            /// <summary>
            /// Draws the current-position marker in red at a map coordinate: four arms and a circle
            /// whose pen width, gap and radius grow with the density band.
            /// </summary>
            public void DisplayCurrentPosition(Bitmap bmp, double dEasting, double dNorthing)
            {
                Point pXY = m2pix(new dPoint(dEasting, dNorthing));

                Paint svPen = new Paint();
                svPen.SetARGB(255, 255, 0, 0);
                svPen.SetStyle(Paint.Style.Stroke);

                svPen.StrokeWidth = 10;

                Canvas g = new Canvas(bmp);

                // The bands use <= here, so density 1.5 gets width 5, gap 10 and radius 40.
                if (_fDen <= 0.75f)
                {
                    svPen.StrokeWidth = 4;
                    DrawIconScale(g, 10, 40, pXY, svPen);
                }
                else if (_fDen <= 1.5f)
                {
                    svPen.StrokeWidth = 5;
                    DrawIconScale(g, 10, 40, pXY, svPen);
                }
                else if (_fDen <= 2.5f)
                {
                    svPen.StrokeWidth = 6;
                    DrawIconScale(g, 10, 35, pXY, svPen);
                }
                else if (_fDen <=3.5f)
                {
                    svPen.StrokeWidth = 8;
                    DrawIconScale(g, 15, 45, pXY, svPen);
                }
                else
                {
                    svPen.StrokeWidth = 10;
                    DrawIconScale(g, 20, 50, pXY, svPen);
                }
            }

            /// <summary>
            /// Draws the same style of marker in green for a recorded position.
            /// </summary>
            public void DisplayRecordPosition(Bitmap bmp, double dEasting, double dNorthing)
            {
                Point pXY = m2pix(new dPoint(dEasting, dNorthing));

                Paint svPen = new Paint();
                svPen.SetARGB(255, 0, 255, 0);
                svPen.SetStyle(Paint.Style.Stroke);
                svPen.StrokeWidth = 10;

                Canvas g = new Canvas(bmp);
                // The bands use < here, so a density exactly on a boundary takes the next band:
                // 1.5 gets width 6, gap 10 and radius 35.
                if (_fDen < 0.75f)
                {
                    svPen.StrokeWidth = 4;
                    DrawIconScale(g, 10, 40, pXY, svPen);
                }
                else if (_fDen < 1.5f)
                {
                    svPen.StrokeWidth = 5;
                    DrawIconScale(g, 10, 35, pXY, svPen);
                }
                else if (_fDen < 2.5f)
                {
                    svPen.StrokeWidth = 6;
                    DrawIconScale(g, 10, 35, pXY, svPen);
                }
                else if (_fDen < 3.5f)
                {
                    svPen.StrokeWidth = 8;
                    DrawIconScale(g, 15, 45, pXY, svPen);
                }
                else
                {
                    svPen.StrokeWidth = 10;
                    DrawIconScale(g, 20, 50, pXY, svPen);
                }
            }

            /// <summary>
            /// Writes the GPS accuracy text in the top right corner.
            /// </summary>
            public void DisplayGpsAccuracy(Bitmap bmp, string sAccuracy)
            {
                // The text is right-aligned, so its right edge sits ten density-scaled pixels in
                // from the bitmap edge, with the baseline twenty scaled pixels down; the Paint
                // keeps its default colour.
                Paint textPen = new Paint { TextSize = ResolutionIndependeantWidth(15), TextAlign = Paint.Align.Right };
                new Canvas(bmp).DrawText(sAccuracy, bmp.Width - ResolutionIndependeantWidth(10), ResolutionIndependeantWidth(20), textPen);
            }

            /// <summary>
            /// Draws a scale bar in the bottom right corner: a round 1, 2 or 5 times a power of ten
            /// metres, at most a quarter of the width, with its length written above it.
            /// </summary>
            public void DisplayDistance(Bitmap bmp)
            {
                // The logarithm below needs a positive scale; otherwise nothing is drawn.
                if (_dScale <= 0)
                    return;
                // Start from the largest power of ten not above a quarter of the width in map
                // units, then step up to 5 or 2 times it if that still fits. Example: 800 pixels
                // at 0.5 give 100 units, so 100 m; 1080 pixels at 1.3 give 351 units, so 200 m,
                // drawn 154 pixels long.
                double dMetres = Math.Pow(10, Math.Floor(Math.Log10(bmp.Width / 4 * _dScale)));
                if (dMetres * 5 <= bmp.Width / 4 * _dScale)
                    dMetres *= 5;
                else if (dMetres * 2 <= bmp.Width / 4 * _dScale)
                    dMetres *= 2;

                Paint svPen = new Paint { StrokeWidth = ResolutionIndependeantWidth(2), TextSize = ResolutionIndependeantWidth(15), TextAlign = Paint.Align.Center };
                float fRight = bmp.Width - ResolutionIndependeantWidth(10);
                float fLeft = fRight - m2pix(dMetres);
                float fY = bmp.Height - ResolutionIndependeantWidth(10);
                Canvas g = new Canvas(bmp);
                g.DrawLine(fLeft, fY, fRight, fY, svPen);
                // Lengths of 1000 m or more are labelled in km, so 2000 becomes "2km"; the label
                // is centred above the bar.
                g.DrawText(dMetres >= 1000 ? (dMetres / 1000) + "km" : dMetres + "m", (fLeft + fRight) / 2, fY - ResolutionIndependeantWidth(5), svPen);
            }

            /// <summary>
            /// Draws a translucent black dot of radius fifteen density-scaled pixels at the slider
            /// position, or a translucent orange one of twice that radius while the slider is being
            /// moved.
            /// </summary>
            public void DisplayHighlightedZoomIndicator(Bitmap bmp, int iPosX, int iPosY, bool bMoved)
            {
                Paint svPen = new Paint();
                // 32/0/0/0 for Dark Translucent   ARGB (211,84,0)
                svPen.SetStyle(Paint.Style.Fill);
                svPen.SetARGB(32, 0, 0, 0);
                svPen.StrokeWidth = ResolutionIndependeantWidth(5);
                int iRad = System.Convert.ToInt32(ResolutionIndependeantWidth(15));
                Canvas g = new Canvas(bmp);

                if (bMoved == false)
                    DrawZoomSliderFill(g, iRad, iPosX, iPosY, svPen);
                else if (bMoved)
                {
                    svPen.SetARGB(32, 211, 84, 0);
                    DrawZoomSliderFill(g, iRad*2, iPosX, iPosY, svPen);
                }
            }

            protected void DrawZoomSliderFill(Canvas canvas, int iRad, int iPosX, int iPosY, Paint svPen)
            {

                canvas.DrawCircle(iPosX, iPosY, iRad, svPen);
            }

            /// <summary>
            /// Draws the five translucent zoom-slider dots in a column through (dPosX, dPosY).
            /// </summary>
            public void DrawZoomIndicators(Bitmap bmp, double dPosX, double dPosY)//Center of circle
            {
                Paint svPen = new Paint();
                svPen.SetARGB(125, 0, 0, 0);
                svPen.SetStyle(Paint.Style.Fill);
                svPen.StrokeWidth = ResolutionIndependeantWidth(5);
                int iRad = System.Convert.ToInt32(ResolutionIndependeantWidth(15));

                Canvas g = new Canvas(bmp);
                DrawZoomInidcatorDots(g, iRad, dPosX, dPosY, svPen);
            }

            /// <summary>
            /// Places five dots a third of dPosY apart, centred on dPosY, so the column runs from
            /// about dPosY/3 to 5 × dPosY/3. Example: dPosY 600 gives 200, 400, 600, 800 and 1000.
            /// </summary>
            protected void DrawZoomInidcatorDots(Canvas canvas, int iRad, double dPosX, double dPosY, Paint svPen)
            {
                int iRangeY = System.Convert.ToInt32(dPosY / 3);
                int iTLy = System.Convert.ToInt32(dPosY - (iRangeY * 2));
                int iTy = System.Convert.ToInt32(dPosY - iRangeY);
                int iCy = System.Convert.ToInt32(dPosY);
                int iBLy = System.Convert.ToInt32(dPosY + iRangeY);
                int iBRy = System.Convert.ToInt32(dPosY + (iRangeY * 2));

                canvas.DrawCircle(System.Convert.ToInt32(dPosX), iTLy, iRad, svPen);
                canvas.DrawCircle(System.Convert.ToInt32(dPosX), iTy, iRad, svPen);
                canvas.DrawCircle(System.Convert.ToInt32(dPosX), iCy, iRad, svPen);
                canvas.DrawCircle(System.Convert.ToInt32(dPosX), iBLy, iRad, svPen);
                canvas.DrawCircle(System.Convert.ToInt32(dPosX), iBRy, iRad, svPen);

            }

            /// <summary>
            /// Draws four arms reaching from iGap to iRad pixels out along each axis from t, plus a
            /// circle of radius iRad, so the arms end on the circle.
            /// </summary>
            protected void DrawIconScale(Canvas canvas, int iGap, int iRad, Point t, Paint svPen)
            {
                canvas.DrawLine(t.X - iGap, t.Y, t.X - iRad, t.Y, svPen);
                canvas.DrawLine(t.X + iGap, t.Y, t.X + iRad, t.Y, svPen);
                canvas.DrawLine(t.X, t.Y - iGap, t.X, t.Y - iRad, svPen);
                canvas.DrawLine(t.X, t.Y + iGap, t.X, t.Y + iRad, svPen);
                canvas.DrawCircle(t.X, t.Y, iRad, svPen);
            }

            /// <summary>
            /// Returns 1 when the segment from pt1 to pt2 has any part inside the box, else 0. Each
            /// end outside the box moves a parameter along the segment (t0 from pt1, t1 from pt2)
            /// to where it crosses the violated edge; the segment misses when t0 passes t1, or when
            /// both ends lie beyond the same edge. A division on an axis happens only when the two
            /// ends differ on that axis, so none divides by zero.
            /// </summary>
            private int SegmentInBox(dPoint BoxMin, dPoint BoxMax, dPoint pt1, dPoint pt2)
            {//parametric test of a segment against the box
                double x1 = pt1.dX, y1 = pt1.dY, x2 = pt2.dX, y2 = pt2.dY, xmin = BoxMin.dX, xmax = BoxMax.dX, ymin = BoxMin.dY, ymax = BoxMax.dY;

                double t0 = 0.0, t1 = 1.0;

                // Example with box (0,0)–(10,10): from (-5, 5) to (5, 5), t0 = 5 / 10 = 0.5 and t1
                // stays 1, so the segment hits; from (-5, 12) to (3, 20) both Y values are above
                // 10 and it misses at once.
                if (x1 < xmin)
                {
                    if (x2 < xmin)
                        return 0;
                    t0 = (xmin - x1) / (x2 - x1);
                }
                else if (x1 > xmax)
                {
                    if (x2 > xmax)
                        return 0;
                    t0 = (xmax - x1) / (x2 - x1);
                }

                if (y1 < ymin)
                {
                    if (y2 < ymin)
                        return 0;
                    t0 = Math.Max(t0, (ymin - y1) / (y2 - y1));
                }
                else if (y1 > ymax)
                {
                    if (y2 > ymax)
                        return 0;
                    t0 = Math.Max(t0, (ymax - y1) / (y2 - y1));
                }

                // clip the right side 
                if (x2 < xmin)
                    t1 = (xmin - x1) / (x2 - x1);
                else if (x2 > xmax)
                    t1 = (xmax - x1) / (x2 - x1);
                if (y2 < ymin)
                    t1 = Math.Min(t1, (ymin - y1) / (y2 - y1));
                else if (y2 > ymax)
                    t1 = Math.Min(t1, (ymax - y1) / (y2 - y1));

                if (t1 < t0)
                    return 0;
                return 1;
            }

            /// <summary>
            /// Scans one line member for the first type-2 entity, in file order, that comes within
            /// the snap box, then stops. For a multi-node entity each segment is tested; a single
            /// node must lie strictly inside. The snapped entity's ID2, nodes and WKT geometry go
            /// into the shared fields, and the result tells whether anything snapped.
            /// </summary>
            private bool SnapIndividualMasterMapLineFile(string sMMfile, dPoint WinMin, dPoint WinMax, bool bToLineSegment)
            {
                //Snap to nearest LineSegment
                System.IO.FileStream fs = new System.IO.FileStream(sMMfile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                System.IO.BinaryReader brSKfile = new System.IO.BinaryReader(fs);
                mmFileHeader pmmFileHead = new mmFileHeader(brSKfile);

                bool bFound = false;
                while (!bFound)
                {
                    mmEntityHeader mmHead = new mmEntityHeader(brSKfile);
                    if (mmHead.mmEntityType == 99)                              // Won't happen, usually found by snap length in very course grained system
                        break;

                    bool bDontDraw = false;

                    switch (mmHead.mmEntityType)
                    {
                        case 2:
                            short iNodeCount = brSKfile.ReadInt16();
                            dPoint segPnt = new dPoint(brSKfile);
                            dPoint[] ptArray = new dPoint[iNodeCount];
                            ptArray[0] = new dPoint(segPnt.dX, segPnt.dY);

                            for (short i = 1; i < iNodeCount; i++)
                            {
                                short shPieceX = brSKfile.ReadInt16();
                                short shPieceY = brSKfile.ReadInt16();
                                segPnt.dX += shPieceX / 100.0;
                                segPnt.dY += shPieceY / 100.0;
                                ptArray[i] = new dPoint(segPnt.dX, segPnt.dY);
                            }

                            if (mmHead.inxFeatureCode == 254 || mmHead.inxFeatureCode == 255 || mmHead.inxFeatureCode == 6)
                                bDontDraw = true;

                            if (!bDontDraw)
                            {
                                if (iNodeCount > 1)
                                {
                                    bool bSnapped = false;
                                    int iStartIndex = 0;
                                    // There is no early exit, so when several segments meet the
                                    // box iStartIndex ends on the last of them.
                                    for (short i = 1; i < iNodeCount; i++)
                                    {
                                        if (SegmentInBox(WinMin, WinMax, ptArray[i - 1], ptArray[i]) == 1)
                                        {
                                            bSnapped = true;
                                            bFound = true;
                                            iStartIndex = i - 1;
                                        }
                                    }

                                    if (bSnapped)
                                    {
                                        _iSnappedLineNum = mmHead.ID2;
                                        // Segment mode stores only the two end nodes of that
                                        // segment and narrows the WKT to them; otherwise every
                                        // node of the entity is stored and the WKT covers the
                                        // whole line.
                                        if (bToLineSegment)
                                        {
                                            _SnappedNodeList.Add(ptArray[iStartIndex]);
                                            _SnappedNodeList.Add(ptArray[iStartIndex + 1]);
                                            ptArray = new dPoint[] { ptArray[iStartIndex], ptArray[iStartIndex + 1] };
                                        }
                                        else
                                        {
                                            for (short i = 0; i < iNodeCount; i++)
                                            {
                                                _SnappedNodeList.Add(ptArray[i]);
                                            }
                                        }
                                        _snappedNodeGeom = SelteTia.SelteTia.PTStoWKT(ptArray.Select(d => new PT3D(d.dX, d.dY, 0)).ToList(), false);
                                    }
                                }
                                else if (iNodeCount == 1)
                                {
                                    if (ptArray[0].dX > WinMin.dX && ptArray[0].dY > WinMin.dY && ptArray[0].dX < WinMax.dX && ptArray[0].dY < WinMax.dY)
                                    {
                                        _iSnappedLineNum = mmHead.ID2;
                                        _SnappedNodeList.Add(ptArray[0]);
                                        _snappedNodeGeom = new PT3D(ptArray[0].dX, ptArray[0].dY, 0).AsWKT();
                                        bFound = true;
                                    }
                                }
                            }
                            break;
                        case 5:
                            {
                                short iKnotCount = brSKfile.ReadInt16();
                                // Type 5 entities are stepped over the same way as in the line
                                // drawer.
                                long fpos = 16 + (4 * (iKnotCount - 1));
                                brSKfile.BaseStream.Seek(fpos, SeekOrigin.Current);
                                break;
                            }
                    }
                }
                brSKfile.Close();
                return bFound;
            }

            /// <summary>
            /// Snaps against one member: only line members are tested, and a successful snap raises
            /// iSnapCnt by one.
            /// </summary>
            private void SnapIndividualMasterMapFile(string sBAG, string sMMfile, dPoint winMin, dPoint winMax, ref int iSnapCnt, bool bToLineSegment)
            {
                string sMMArea = ExtractFromBAG(sBAG, sMMfile);
                if (sMMArea == string.Empty)
                    return;
                //SHould call correct function depending on content
                if (sMMArea.IndexOf("L.PMM") > 0)
                {
                    if (SnapIndividualMasterMapLineFile(sMMArea, winMin, winMax, bToLineSegment))
                        iSnapCnt++;
                }
            }
        }
    }
}
