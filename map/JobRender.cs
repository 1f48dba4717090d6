/*
 * Loads a job file into memory, draws its features onto an Android bitmap around a map centre and
 * scale, and keeps a selection and a sketch of nodes being drawn. Each line that has _CLASS, _GEOM
 * and _FOID becomes a kmtFeature. Its WKT geometry gives a node list and a type (1 point, 2 line,
 * 3 area), and its _STYLE gives a colour and a symbol number. DrawJob stores the centre, scale and
 * bitmap size that m2pix, p2m and SnapToFeature read, so it must run before those give useful
 * results. SnapToFeature fills the selected list, which DrawJob paints orange over the rest.
 * AddNewLineNode, RestoreNodeList and RemoveLastLine edit the sketch that DisplayNewLineNodes
 * draws and GetNewLineNodesAsWkt exports.
 */
using System;

using System.IO;

using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using Android.Graphics;
using SelteTia;

using Point = System.Drawing.Point;
using Color = Android.Graphics.Color;

namespace map
{
    /// <summary>
    /// One job record: its class, FOID, nodes in map units and drawing style. A geometry with none
    /// of the three prefixes stays type 1 with no nodes, and DrawJob and SnapToFeature both skip
    /// such a feature.
    /// </summary>
    public class kmtFeature
    {
        public int iFeatureType;
        public string sClass;
        public string sFoid;
        public List<PT3D> nodeList ;

        /// <summary>
        /// These defaults stay in place unless ApplyStyle gets a style with at least two
        /// comma-separated parts.
        /// </summary>
        public Color featureColour = Color.Red;
        public int featureStyle = 1;


        /// <summary>
        /// The prefix tests are case-sensitive, so a lowercase "point" leaves type 1 with an empty
        /// node list. A point keeps only the single node from WKTtoPT, while lines and areas append
        /// every parsed node to nodeList.
        /// </summary>
        public kmtFeature(string sClass, string sGEOM, string sFOID)
        {
            iFeatureType = 1;
 
            if (nodeList == null)
            {
                 nodeList = new List<PT3D>();
            }
            sFoid = sFOID;
            this.sClass = sClass;

            if (sGEOM.StartsWith("POINT"))
            {
                nodeList.Add(SelteTia.SelteTia.WKTtoPT(sGEOM));
            }

            if (sGEOM.StartsWith("LINESTRING"))
            {
                SelteTia.SelteTia.WKTtoPTS(sGEOM, nodeList);
                iFeatureType = 2;
            }

            if (sGEOM.StartsWith("POLYGON"))
            {
                SelteTia.SelteTia.WKTtoPTS(sGEOM, nodeList);
                iFeatureType = 3;
            }
        }

        /// <summary>
        /// Takes a style such as "Red,1,Name": the first field becomes the colour and the second
        /// the style or symbol number, and later fields are ignored here. An empty string, or one
        /// without a comma, keeps both defaults. Colour text that Android cannot parse gives Blue,
        /// not the Red default.
        /// </summary>
        public void ApplyStyle(string sStyle)
        {
            if (sStyle == string.Empty)
            {
                return;
            }
            char[] sep = { ',' };
            string[] classInfo = sStyle.Split(sep);

            if (classInfo.Length < 2)
            {
                return;
            }

            //set feature colour by converting text to a colour
            try
            {
                featureColour = TextToColor(classInfo[0]);
            }

            catch (System.Exception)
            {
                featureColour = Color.Blue;
            }

            //set feature style
            featureStyle = SelteTia.SelteTia.ToInt(classInfo[1]);
        }

        /// <summary>
        /// Android's colour parser throws for text it does not accept, and ApplyStyle relies on
        /// that exception to choose Blue.
        /// </summary>
        protected Color TextToColor(string sColor)
        {
            return Color.ParseColor(sColor);
        }

        /// <summary>
        /// The feature's own line in the job file, found by its FOID, or empty if it is not there.
        /// </summary>
        public string GetFullSourceData(string sJob)
        {
            // File.ReadLines reads lazily, so the scan stops at the first line whose _FOID
            // matches. A missing job file throws here instead of returning empty.
            foreach (string sLine in File.ReadLines(sJob))
            {
                if (SelteTia.SelteTia.ExtractJSONfield("_FOID", sLine) == sFoid)
                {
                    return sLine;
                }
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// The constructor loads the job's features once. The class also keeps the view from the latest
    /// DrawJob, the snap selection and the sketch.
    /// </summary>
    public class JobRender
    {
        List<kmtFeature> _lKMTFeatures = new List<kmtFeature>();

        /// <summary>
        /// _dScale is map units per pixel: m2pix divides by it and p2m multiplies by it. It and
        /// _winPixSize stay zero until the first DrawJob.
        /// </summary>
        private double _dScale;
        private Point _winPixSize;
        private List<kmtFeature> _SelectedFeatures = new List<kmtFeature>();
        private List<PT3D> _lNewLineNodes = new List<PT3D>();
        private string _sClass;
        private string _sFoid;
        /// <summary>
        /// The map position drawn at the centre of the bitmap.
        /// </summary>
        private PT3D _dCen = new PT3D(0, 0, 0);
        /// <summary>
        /// Screen density from the constructor. GetDensitycale turns it into the size factor for
        /// symbols.
        /// </summary>
        private float _fDen;
        // When the sketch got its first and its latest node; both stay at DateTime's default
        // until a node is added.
        private DateTime _dtStartGeom;
        private DateTime _dtEndGeom;

        /// <summary>
        /// Density is read only later, when symbols are drawn, so loading the job first does not
        /// depend on it.
        /// </summary>
        public JobRender(string sCurrentJob, float fDensity)
        {
            LoadJob(sCurrentJob);
            _fDen = fDensity;
        }

        /// <summary>
        /// The map centre lands mid-bitmap, and Y is flipped because pixel Y grows downward. With
        /// an 800x600 bitmap, centre (1000,2000) and scale 0.5, the point (1010,2005) gives X = 400
        /// + 20 = 420 and Y = 300 - 10 = 290. The int casts truncate toward zero, dropping
        /// sub-pixel offsets.
        /// </summary>
        public Point m2pix(PT3D dPt)
        {
            Point pPix = new Point();

            pPix.X = _winPixSize.X / 2 + (int)((dPt.x - _dCen.x) / _dScale);
            pPix.Y = _winPixSize.Y / 2 - (int)((dPt.y - _dCen.y) / _dScale);

            return pPix;
        }

        /// <summary>
        /// A line missing _CLASS, _GEOM or _FOID is skipped silently. _STYLE may be empty, which
        /// keeps the Red and 1 defaults. Features are appended in file order, and that order sets
        /// both the draw order and which feature SnapToFeature takes first.
        /// </summary>
        protected void LoadJob(string sCurrentJob)
        {
            string lineOfData;

            // A job file that does not exist yet (nothing recorded) is a job with no features.
            if (!File.Exists(sCurrentJob))
            {
                return;
            }

            using System.IO.StreamReader srNTF = new System.IO.StreamReader(sCurrentJob);

            while ((lineOfData = srNTF.ReadLine()) != null)
            {
                string sClass = SelteTia.SelteTia.ExtractJSONfield("_CLASS", lineOfData);

                if (sClass == string.Empty)
                {
                    continue;
                }

                string sGEOM = SelteTia.SelteTia.ExtractJSONfield("_GEOM", lineOfData);

                if (sGEOM == string.Empty)
                {
                    continue;
                }

                string sFOID = SelteTia.SelteTia.ExtractJSONfield("_FOID", lineOfData);

                if (sFOID == string.Empty)
                {
                    continue;
                }

                string sSTYLE = SelteTia.SelteTia.ExtractJSONfield("_STYLE", lineOfData);

                kmtFeature newFeature = new kmtFeature(sClass, sGEOM, sFOID);

                newFeature.ApplyStyle(sSTYLE);

                _lKMTFeatures.Add(newFeature);
            }

            srNTF.Close();
        }

        /// <summary>
        /// In inspection mode the features already inspected, which DataEntryController restyles
        /// Gray, are drawn first, so the ones still to inspect stay on top.
        /// </summary>
        public void DrawJob(Bitmap bmp, double dMapX, double dMapY, double dMapScale, bool bInspectionMode = false)
        {
            // m2pix, p2m and SnapToFeature read these stored values afterwards, so a snap uses the
            // scale of the latest draw.
            _dCen.x = dMapX;
            _dCen.y = dMapY;

            _dScale = dMapScale;
            _winPixSize.X = bmp.Width;
            _winPixSize.Y = bmp.Height;

            Canvas c = new Canvas(bmp);

            // The map's filter (SelteTia.GetFilterFile): lines of class names to show, or "All".
            string sFilterFile = SelteTia.SelteTia.GetFilterFile();
            // The filter text is split on commas and line breaks, with empty entries dropped. With
            // no filter file every class is shown. Otherwise a class must appear by its exact
            // name, case included, unless some entry is "All".
            string[] sShown = File.Exists(sFilterFile) ? File.ReadAllText(sFilterFile).Split(new[] { ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries) : new[] { "All" };

            //features
            foreach (kmtFeature jobfeature in _lKMTFeatures.OrderBy(f => bInspectionMode && f.featureColour.ToArgb() != Color.Gray.ToArgb()))
            {
                // The loop's OrderBy has a bool key, which sorts false before true and keeps ties
                // stable. Outside inspection mode every key is false, so file order stays. In
                // inspection mode Gray features come first and the others are painted over them,
                // each group in file order.
                if (jobfeature.nodeList == null || jobfeature.nodeList.Count == 0 || !(sShown.Contains("All") || sShown.Contains(jobfeature.sClass)))
                {
                    continue;
                }

                // A point uses only its first node, while lines and areas use every node.
                if (jobfeature.iFeatureType == 1)
                {
                    Point p = m2pix(jobfeature.nodeList[0]);
                    DrawVectorSymbol(c, p, jobfeature.featureStyle, jobfeature.featureColour);
                }

                if (jobfeature.iFeatureType == 2)
                {
                    DrawVectorPolyLine(c, jobfeature.nodeList, jobfeature.featureStyle, jobfeature.featureColour);
                }

                if (jobfeature.iFeatureType == 3)
                {
                    DrawVectorPolyArea(c, jobfeature.nodeList, jobfeature.featureStyle, jobfeature.featureColour);
                }
            }

            //selected features
            foreach (kmtFeature jobfeature in _SelectedFeatures)
            {
                // Selected features are drawn last, always in Orange, over their normal rendering.
                // Unlike the pass above, this pass ignores the class filter.
                if (jobfeature.nodeList == null || jobfeature.nodeList.Count == 0)
                {
                    continue;
                }

                if (jobfeature.iFeatureType == 1)
                {
                    Point p = m2pix(jobfeature.nodeList[0]);
                    DrawVectorSymbol(c, p, jobfeature.featureStyle, Color.Orange);
                }

                if (jobfeature.iFeatureType == 2)
                {
                    DrawVectorPolyLine(c, jobfeature.nodeList, jobfeature.featureStyle, Color.Orange);
                }

                if (jobfeature.iFeatureType == 3)
                {
                    DrawVectorPolyArea(c, jobfeature.nodeList, jobfeature.featureStyle, Color.Orange);
                }
            }
        }

        /// <summary>
        /// Converts each node to pixels with the current view, then joins consecutive pixels with
        /// 15-pixel lines in the given colour. A line with one node is drawn as a square symbol
        /// instead.
        /// </summary>
        protected void DrawVectorPolyLine(Canvas c, List<PT3D> nodes, int style, Color color)
        {
            List<Point> lpPix = new List<Point>();

            foreach (PT3D node in nodes)
            {
                Point p = m2pix(node);
                lpPix.Add(p);
            }

            if (lpPix.Count == 0)
            {
                return;
            }

            Paint stroke = new Paint();

            stroke.Color = color;
            stroke.SetStyle(Paint.Style.Stroke);
            stroke.StrokeWidth = 15;

            if (lpPix.Count == 1)
            {
                DrawVectorSymbol(c, lpPix[0], 2, color);
                return;
            }

            if (lpPix.Count > 1)
            {
                for (int n = 1; n < lpPix.Count; n++)
                {
                    Point p1 = lpPix[n - 1];
                    Point p2 = lpPix[n];
                    c.DrawLine(p1.X, p1.Y, p2.X, p2.Y, stroke);
                }
            }
        }

        /// <summary>
        /// Draws the ring's edges as 15-pixel black lines, then fills the same ring with the given
        /// colour. One node becomes a square symbol. Two nodes give a fill of no area, so only the
        /// black edge shows.
        /// </summary>
        protected void DrawVectorPolyArea(Canvas c, List<PT3D> nodes, int style, Color color)
        {
            List<Point> lpPix = new List<Point>();

            foreach (PT3D node in nodes)
            {
                Point p = m2pix(node);
                lpPix.Add(p);
            }

            if (lpPix.Count == 0)
            {
                return;
            }

            Paint stroke = new Paint();

            stroke.Color = Color.Black;
            stroke.SetStyle(Paint.Style.Fill);
            stroke.StrokeWidth = 15;

            if (lpPix.Count == 1)
            {
                DrawVectorSymbol(c, lpPix[0], 2, color);
                return;
            }

            if (lpPix.Count > 1)
            {
                for (int n = 1; n < lpPix.Count; n++)
                {
                    Point p1 = lpPix[n - 1];
                    Point p2 = lpPix[n];
                    c.DrawLine(p1.X, p1.Y, p2.X, p2.Y, stroke);

                    // On the final segment the closing edge back to the first node is added, so
                    // the outline looks closed whether or not the stored ring repeats its first
                    // node.
                    if (n == lpPix.Count - 1)
                    {
                        c.DrawLine(lpPix[lpPix.Count - 1].X, lpPix[lpPix.Count - 1].Y, lpPix[0].X, lpPix[0].Y, stroke);
                    }
                }

                // The fill path runs around the ring, returns to the first node and steps on to
                // the second. Filling treats the path as closed either way.
                Android.Graphics.Path p2f = new Android.Graphics.Path();

                p2f.MoveTo(lpPix[0].X, lpPix[0].Y);

                for (int n = 1; n < lpPix.Count; n++)
                {
                    p2f.LineTo(lpPix[n].X, lpPix[n].Y);
                    if (n == lpPix.Count - 1)
                    {
                        p2f.LineTo(lpPix[0].X, lpPix[0].Y);
                        p2f.LineTo(lpPix[1].X, lpPix[1].Y);
                    }
                }

                Paint fill = new Paint();
                // An alpha of 100 out of 255 makes the fill translucent, so the map beneath shows
                // through.
                color.A = 100;
                fill.Color = color;
                stroke.SetStyle(Paint.Style.Fill);
                c.DrawPath(p2f, fill);
            }
        }

        /// <summary>
        /// Scales symbol offsets about their own origin, in place. Convert.ToInt32 rounds halves to
        /// the even integer: at factor 2.5 the cross offset 3 becomes 7.5 and then 8, and -3
        /// becomes -8. This must run before ptArrayMove, or the anchor position would be scaled
        /// too.
        /// </summary>
        private void ScalePointarray(Point[] ptArray, double dScale)
        {
            for (int i = 0; i <= ptArray.Length - 1; i++)

            {
                ptArray[i].X = System.Convert.ToInt32(System.Convert.ToDouble(ptArray[i].X) * dScale);
                ptArray[i].Y = System.Convert.ToInt32(System.Convert.ToDouble(ptArray[i].Y) * dScale);
            }
        }

        /// <summary>
        /// Shifts the offsets in place so the symbol's (0,0) lands on pOrigin.
        /// </summary>
        private void ptArrayMove(Point[] ptArray, Point pOrigin)
        {
            for (int i = 0; i <= ptArray.GetLength(0) - 1; i++)
            {
                ptArray[i].X = pOrigin.X + ptArray[i].X;
                ptArray[i].Y = pOrigin.Y + ptArray[i].Y;
            }
        }

        /// <summary>
        /// Builds an open path through the points in order, so p must hold at least one point. A
        /// filled path is closed implicitly, but a stroked one draws only the listed segments,
        /// which is why the outlines repeat their first point at the end.
        /// </summary>
        public void CanvasFillPolly(Canvas c, Point[] p, Color color, bool fill)
        {
            Android.Graphics.Path path = new Android.Graphics.Path();

            path.MoveTo(p[0].X, p[0].Y);

            for (int k = 1; k < p.Length; k++)
            {
                path.LineTo(p[k].X, p[k].Y);
            }

            Paint paint = new Paint
            {
                Color = color
            };

            if (fill)
            {
                paint.SetStyle(Paint.Style.Fill);
            }
            else
            {
                paint.SetStyle(Paint.Style.Stroke);
            }

            c.DrawPath(path, paint);
        }

        /// <summary>
        /// r is a radius in pixels. With fill false only the outline is drawn, at the paint's
        /// default stroke width.
        /// </summary>
        public void CanvasFillCircle(Canvas c, Point p, float r, Color color, bool fill)
        {
            Paint paint = new Paint
            {
                Color = color
            };

            if (fill)
            {
                paint.SetStyle(Paint.Style.Fill);
            }
            else
            {
                paint.SetStyle(Paint.Style.Stroke);
            }

            c.DrawCircle(p.X, p.Y, r, paint);
        }

        /// <summary>
        /// Turns a pixel count into map distance at the latest drawn scale: 50 pixels at 0.5 map
        /// units per pixel is 25.
        /// </summary>
        public double p2m(int pix)
        {
            return System.Convert.ToDouble(pix) * _dScale;
        }

        /// <summary>
        /// An iFunc of 0 clears the sketch and its times, and 1 appends a node. Any other value
        /// does nothing.
        /// </summary>
        public void AddNewLineNode(int iFunc, double pointX, double pointY, double pointZ = 0.0)
        {
            if (iFunc == 0)
            {
                _lNewLineNodes.Clear();
                _dtStartGeom = _dtEndGeom = default(DateTime);
            }

            if (iFunc == 1)
            {
                PT3D newNode = new PT3D(pointX, pointY, pointZ);
                if (_lNewLineNodes.Count == 0)
                {
                    // The start time is set only for the first node after a clear, and the end
                    // time on every node, so the pair brackets when the sketch was drawn. Both use
                    // local time.
                    _dtStartGeom = DateTime.Now;
                }
                _dtEndGeom = DateTime.Now;
                _lNewLineNodes.Add(newNode);
            }
        }

        public DateTime getStartGeom()
        {
            return _dtStartGeom;
        }

        public DateTime getEndGeom()
        {
            return _dtEndGeom;
        }

        /// <summary>
        /// Returns the live sketch list, not a copy, so a caller's changes alter what is drawn and
        /// exported.
        /// </summary>
        public List<PT3D> LineNodes()
        {
            return _lNewLineNodes;
        }

        /// <summary>
        /// Returns the live feature list, so changes to it or its features show in the next DrawJob
        /// and in snapping.
        /// </summary>
        public List<kmtFeature> KMTFeatures()
        {
            return _lKMTFeatures;
        }

        /// <summary>
        /// Replaces the sketch with the nodes of a line or area geometry. An empty or POINT
        /// geometry leaves the sketch empty. The sketch times are left as they were.
        /// </summary>
        public void RestoreNodeList(string sGEOM)
        {
            _lNewLineNodes.Clear();

            if (sGEOM == string.Empty)
            {
                return;
            }

            if (sGEOM.StartsWith("POINT"))
            {
                return;
            }

            SelteTia.SelteTia.WKTtoPTS(sGEOM, _lNewLineNodes);
        }

        /// <summary>
        /// Drops the newest sketch node. The start and end times keep their values even when the
        /// sketch becomes empty.
        /// </summary>
        public void RemoveLastLine()
        {
            if (_lNewLineNodes.Count == 0)
            {
                return;
            }

            _lNewLineNodes.RemoveAt(_lNewLineNodes.Count - 1);
        }

        /// <summary>
        /// bPoly is passed on to PTStoWKT along with the sketch nodes.
        /// </summary>
        public string GetNewLineNodesAsWkt(bool bPoly)
        {
            return SelteTia.SelteTia.PTStoWKT(_lNewLineNodes, bPoly);
        }

        /// <summary>
        /// Draws the sketch in pure green, or as a yellow square while it has only one node.
        /// </summary>
        public void DisplayNewLineNodes(Bitmap bmp)
        {
            DisplayLineNodes(bmp, Color.Rgb(0, 255, 0), null);
        }

        /// <summary>
        /// Draws the given nodes, or the sketch when lNodes is null, as segments in this colour.
        /// </summary>
        public void DisplayLineNodes(Bitmap bmp, Color color, List<PT3D> lNodes)
        {
            // When lNodes is null the sketch is drawn. The same null test chooses the single-node
            // colour below.
            List<PT3D> lDraw = lNodes ?? _lNewLineNodes;

            if (lDraw.Count == 0)
            {
                return;
            }

            Paint stroke = new Paint();

            stroke.Color = color;
            stroke.SetStyle(Paint.Style.Stroke);
            // Lines here are 10 pixels wide, thinner than the 15 used for job features.
            stroke.StrokeWidth = 10;

            Canvas c = new Canvas(bmp);

            // A sketch with one node is shown as a yellow square, other single nodes as a square
            // in their colour, and longer lists as segments.
            if (lDraw.Count == 1)
            {
                Point p = m2pix(lDraw[0]);
                DrawVectorSymbol(c, p, 2, lNodes == null ? Color.Yellow : color);
                return;
            }

            if (lDraw.Count > 1)
            {
                for (int n = 1; n < lDraw.Count; n++)
                {
                    Point p1 = m2pix(lDraw[n - 1]);
                    Point p2 = m2pix(lDraw[n]);

                    c.DrawLine(p1.X, p1.Y, p2.X, p2.Y, stroke);
                }
            }
        }

        /// <summary>
        /// Bands the screen density into a symbol size factor. For example, a density of 3.0 falls
        /// in the band up to 3.5, so symbols are drawn at twice their base pixel size, and 0.75 or
        /// less halves them.
        /// </summary>
        protected double GetDensitycale()
        {
            double dScale = 1.0;

            //normal is 1.0
            if (_fDen <= 0.75)
            {
                dScale = 0.5;
            }
            else if (_fDen <= 1.5)
            {
                dScale = 1.0;
            }
            else if (_fDen <= 2.5)
            {
                dScale = 1.5;
            }
            else if (_fDen <= 3.5)
            {
                dScale = 2.0;
            }
            else
            {
                dScale = 2.5;
            }

            return dScale;
        }

        /// <summary>
        /// Offsets are in base pixels relative to p, with negative Y upward, and all are scaled by
        /// GetDensitycale. Numbers above 99 fall back to symbol 1. Numbers from 9 to 99, and zero
        /// or below, draw nothing.
        /// </summary>
        public void DrawVectorSymbol(Canvas gBuffer, Point p, int iSymbolNum, Color c)
        {
            double xDen = GetDensitycale();

            if (iSymbolNum > 99)
            {
                iSymbolNum = 1;
            }

            //Triangle with square on it
            if (iSymbolNum == 1)
            {
                // The pin's tip at (0,0) sits exactly on p. The black outline drawn afterwards
                // traces the body and both the lower and upper edges of the head.
                Point[] ptArray = {new Point(-12, -24), new Point(0, 0),
												new Point(12, -24), new Point(8, -28),
													   new Point(0, -30), new Point(-8, -28),
												new Point(-12, -24)
								};

                ScalePointarray(ptArray, xDen);
                ptArrayMove(ptArray, p);
                CanvasFillPolly(gBuffer, ptArray, c, true);

                Point[] ptArray2 = {new Point(-12, -24), new Point(0, 0),
								new Point(12, -24),new Point(8, -20),
								new Point(0, -18), new Point(-8, -20),
								new Point(-12, -24),new Point(-8, -28),
								new Point(0, -30), new Point(8, -28),
								new Point(12, -24)
								};

                ScalePointarray(ptArray2, xDen);
                ptArrayMove(ptArray2, p);
                CanvasFillPolly(gBuffer, ptArray2, Color.Black, false);

                return;
            }


            //square
            if (iSymbolNum == 2)
            {
                Point[] ptArray = {new Point(-12, -12), new Point(12, -12),
												new Point(12,12),  new Point(-12, 12),
												new Point(-12,  -12)
								};

                ScalePointarray(ptArray, xDen);
                ptArrayMove(ptArray, p);
                CanvasFillPolly(gBuffer, ptArray, c, true);
                return;
            }

            //small circle
            if (iSymbolNum == 3)
            {
                int iRad = System.Convert.ToInt32(xDen * 4);

                CanvasFillCircle(gBuffer, p, iRad, c, true);
                return;
            }

            //big circle
            if (iSymbolNum == 4)
            {
                // Drawn filled and then stroked, both in the same colour and radius.
                int iRad = System.Convert.ToInt32(xDen * 7);

                CanvasFillCircle(gBuffer, p, iRad, c, true);
                CanvasFillCircle(gBuffer, p, iRad, c, false);
                return;
            }

            //diamond
            if (iSymbolNum == 5)
            {
                Point[] ptArray = {new Point(-8, 0), new Point(0, -12),
												new Point(8, 0), new Point(0, 12),
												new Point(-8, 0)
								};

                ScalePointarray(ptArray, xDen);
                ptArrayMove(ptArray, p);
                CanvasFillPolly(gBuffer, ptArray, c, true);
                return;
            }

            //triangle
            if (iSymbolNum == 6)
            {
                Point[] ptArray = {new Point(0, -8), new Point(8, 8),
												new Point(-8, 8)
								};

                ScalePointarray(ptArray, xDen);
                ptArrayMove(ptArray, p);
                CanvasFillPolly(gBuffer, ptArray, c, true);

                return;
            }

            //easter cross
            if (iSymbolNum == 7)
            {
                Point[] ptArray = {new Point(-10, -3), new Point(-3, -3),
												new Point(-3, -10), new Point(3, -10),
												new Point(3, -3), new Point(10, -3),
												new Point(10, 3), new Point(3, 3),
												new Point(3, 10), new Point(-3, 10),
												new Point(-3, 10), new Point(-3, 3),
												new Point(-10, 3), new Point(-10, -3)
								};

                ScalePointarray(ptArray, xDen);
                ptArrayMove(ptArray, p);
                CanvasFillPolly(gBuffer, ptArray, c, true);
                return;
            }

            //star
            if (iSymbolNum == 8)
            {
                Point[] ptArray = new Point[11];
                double angle = Math.PI;
                double radius = 0.0;

                // Eleven points alternate between radius 10 and radius 4, starting at angle PI and
                // stepping by pi/5. After ten steps point 10 is back at the start angle, which
                // closes the outline. The values passed by ref start at zero and are overwritten
                // by the result, and the casts truncate.
                for (int i = 0; i <= 10; i++)
                {
                    radius = KMTMaths.isOdd(i) ? 4.0 : 10.0;

                    double ptArrayX = System.Convert.ToDouble(ptArray[i].X);
                    double ptArrayY = System.Convert.ToDouble(ptArray[i].Y);

                    KMTMaths.BrgDistCalc2D(0.0, 0.0, angle, radius, ref ptArrayX, ref ptArrayY);
                    angle += 0.628318530717959;

                    ptArray[i].X = (int)ptArrayX;
                    ptArray[i].Y = (int)ptArrayY;
                }

                ScalePointarray(ptArray, xDen);
                ptArrayMove(ptArray, p);
                CanvasFillPolly(gBuffer, ptArray, c, true);
                return;
            }
        }

        /// <summary>
        /// Sets the class and foid that GetSelectedFeatureType and getSelectedFeature read. The
        /// selected list drawn in orange is not changed.
        /// </summary>
        public void setSelectedFeature(string sClass, string sFoid)
        {
            _sClass = sClass;
            _sFoid = sFoid;
        }

        /// <summary>
        /// The job feature with the selected class and foid, or null if there is none.
        /// </summary>
        public kmtFeature GetSelectedFeatureType()
        {
            return _lKMTFeatures.Find(f => f.sClass == _sClass && f.sFoid == _sFoid);
        }

        /// <summary>
        /// The features found under the last snap, as a list of their own.
        /// </summary>
        public List<kmtFeature> getSamePosFeatures()
        {
            // A copy, so a later snap or ClearSelectedFeatureList does not change the returned
            // list.
            return new List<kmtFeature>(_SelectedFeatures);
        }

        public void ClearSelectedFeatureList()
        {
            _SelectedFeatures.Clear();
        }

        /// <summary>
        /// There is no duplicate check, so adding a feature twice draws and lists it twice.
        /// </summary>
        public void AddSelectedItem(kmtFeature feature)
        {
            _SelectedFeatures.Add(feature);
        }

        /// <summary>
        /// The value of the feature's iAnno'th annotation field (1 is the first). The field names
        /// follow the colour and symbol in the line's _STYLE ("Red,1,Name"), as DataEntryController
        /// appends the form's MapAnno; with bFromForm they come from the MapAnno of the form
        /// sClass itself where it has one.
        /// </summary>
        public string GetMapAnnoText(int iAnno, string sClass, string sData, bool bFromForm)
        {
            string sAnno = SelteTia.SelteTia.ExtractJSONfield("_STYLE", sData);
            // With _STYLE "Red,1,Name" and iAnno 1, iField is 2, the field after colour and
            // symbol, so the value of sData's Name field is returned. A form's MapAnno holds only
            // the names, so there iAnno 1 becomes index 0.
            int iField = iAnno + 1;
            string sForm = SelteTia.SelteTia.GetFormsFolder() + "/" + sClass + ".JSN";

            if (bFromForm && File.Exists(sForm))
            {
                // Reads the form lazily and takes the first line with a non-empty MapAnno.
                // FirstOrDefault gives null when no line has one, and then the record's own _STYLE
                // stays in use.
                string sFormAnno = File.ReadLines(sForm).Select(l => SelteTia.SelteTia.ExtractJSONfield("MapAnno", l)).FirstOrDefault(a => a != string.Empty);
                if (sFormAnno != null)
                {
                    sAnno = sFormAnno;
                    iField = iAnno - 1;
                }
            }

            return SelteTia.SelteTia.ExtractJSONfield(SelteTia.SelteTia.getCSVField(iField, sAnno, ","), sData);
        }

        /// <summary>
        /// bCombined gives the class and foid joined by a slash; otherwise only the foid is
        /// returned.
        /// </summary>
        public string getSelectedFeature(bool bCombined)
        {
            if (bCombined)
            {
                return _sClass + "/" + _sFoid;
            }
            return _sFoid;
        }

        /// <summary>
        /// Selects the job features within pixRad pixels of X,Y and moves X,Y onto one of them. A
        /// radius of 0 takes only features exactly there. With bDuplicate the tap places a copy of
        /// the selected record, so X,Y snap but the selected class and foid stay.
        /// </summary>
        public bool SnapToFeature(ref double X, ref double Y, bool bDuplicate = false, int pixRad = 50)
        {
            bool makePoly;

            // sort out search radius
            double searchRad = p2m(pixRad);
            // The two corners bound a square of that half-width. Only point features test the
            // square, and then the exact circular distance decides.
            MapRender.dPoint llCorner = new MapRender.dPoint(X - searchRad, Y + searchRad);
            MapRender.dPoint urCorner = new MapRender.dPoint(X + searchRad, Y - searchRad);

            // The selection is cleared before searching, so a snap that finds nothing still leaves
            // it empty.
            _SelectedFeatures.Clear();
            PT3D lastFeature = new PT3D(0, 0, 0);
            makePoly = false;
            foreach (kmtFeature jobFeature in _lKMTFeatures)
            {

                if (jobFeature.iFeatureType == 1)
                {
                    //don't snap to a text label, nor to a geometry that gave no node
                    if (jobFeature.featureStyle == 9 || jobFeature.nodeList.Count == 0)
                    {
                        continue;
                    }
                    if (jobFeature.nodeList[0].x < llCorner.dX)
                    {
                        continue;
                    }

                    if (jobFeature.nodeList[0].y > llCorner.dY)
                    {
                        continue;
                    }
                    if (jobFeature.nodeList[0].x > urCorner.dX)
                    {
                        continue;
                    }
                    if (jobFeature.nodeList[0].y < urCorner.dY)
                    {
                        continue;
                    }

                    double newDist = SelteTia.SelteTia.GetDist(jobFeature.nodeList[0].x, jobFeature.nodeList[0].y, X, Y);
                    if (newDist <= searchRad)
                    {
                        _SelectedFeatures.Add(jobFeature);
                        lastFeature = jobFeature.nodeList[0];
                    }
                }
                else if ((jobFeature.iFeatureType == 2) | (jobFeature.iFeatureType == 3))
                {
                    // Lines and areas are tested node by node against the radius, with no box
                    // test. A tap near the middle of a long segment but away from its nodes does
                    // not select it.
                    bool addfeat = false;
                    PT3D lastNode = null;
                    foreach (PT3D node in jobFeature.nodeList)
                    {
                        double newDist = SelteTia.SelteTia.GetDist(node.x, node.y, X, Y);
                        if (newDist <= searchRad)
                        {
                            addfeat = true;
                            // Each node inside the radius overwrites the earlier one, so the snap
                            // goes to the last matching node of the last selected feature, not to
                            // the nearest one.
                            lastNode = node;
                        }
                    }

                    //don't snap to a laser feature but add it for makepoly
                    if ((addfeat) && (jobFeature.featureStyle == 3) && (jobFeature.sClass == "Laser"))
                    {
                        // Such a Laser feature is not selected and never moves X and Y.
                        addfeat = false;
                    }

                    if (addfeat)
                    {
                        _SelectedFeatures.Add(jobFeature);
                        lastFeature = lastNode;
                    }

                    makePoly = true;
                }
            }

            if (_SelectedFeatures.Count == 0)
            {
                // With nothing selected, X and Y stay as they were.
                return false;
            }

            // X and Y move to the last matched point or node, but the selected class and foid come
            // from the first selected feature. With several matches the two can belong to
            // different features.
            X = lastFeature.x;
            Y = lastFeature.y;

            if (bDuplicate)
            {
                return true;
            }
            _sClass = _SelectedFeatures[0].sClass;
            _sFoid = _SelectedFeatures[0].sFoid;

            return true;
        }
    }
}
