using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SelteTia
{
    /// <summary>
    /// Converts WGS84/ETRS89 latitude, longitude and ellipsoid height to the grid named by the
    /// PROJECTION setting and back: "UKOSTN" (British National Grid, OSGB36), "Ireland 1975"
    /// (Irish Grid) or "ITM" (Irish Transverse Mercator). Any other name is taken as UKOSTN.
    /// UKOSTN uses the OSTN02 shifts of the TRN file and falls back to the 7-parameter Helmert
    /// transformation where the file is absent or does not cover the point.
    /// </summary>
    public class UKCoordSys
    {
        // Ellipsoid semi-axes: GRS80 (ETRS89, taken for WGS84 too), Airy 1830 and Airy Modified.
        const double GRS80_A = 6378137.000, GRS80_B = 6356752.3141;
        const double AIRY_A = 6377563.396, AIRY_B = 6356256.909;
        const double AIRYMOD_A = 6377340.189, AIRYMOD_B = 6356034.447;

        // Helmert WGS84 to the local datum: tx, ty, tz (m), s (ppm), rx, ry, rz (arc seconds).
        static readonly double[] WGS84_TO_OSGB36 = { -446.448, 125.157, -542.060, 20.4894, -0.1502, -0.2470, -0.8421 };
        static readonly double[] WGS84_TO_IRELAND1975 = { -482.530, 130.596, -564.557, -8.150, 1.042, 0.214, 0.631 };

        // The OSTN02 nodes of the last TRN file read, by point_id: east shift, north shift, geoid height, datum flag.
        static string _sTrnPath;
        static DateTime _dtTrnTime;
        static Dictionary<int, double[]> _trnNodes;

        string _sProjection;
        double _dA, _dB, _dF0, _dLat0, _dLon0, _dE0, _dN0;
        double[] _dHelmert;
        Dictionary<int, double[]> _nodes;

        public void SetCoordSystem(string projection, string trnPath)
        {
            _sProjection = (projection == "Ireland 1975" || projection == "ITM") ? projection : "UKOSTN";
            switch (_sProjection)
            {
                case "Ireland 1975":
                    SetGrid(AIRYMOD_A, AIRYMOD_B, 1.000035, 53.5, -8, 200000, 250000);
                    _dHelmert = WGS84_TO_IRELAND1975;
                    break;
                case "ITM":
                    SetGrid(GRS80_A, GRS80_B, 0.999820, 53.5, -8, 600000, 750000);
                    break;
                default:
                    SetGrid(AIRY_A, AIRY_B, 0.9996012717, 49, -2, 400000, -100000);
                    _dHelmert = WGS84_TO_OSGB36;
                    _nodes = ReadTrn(trnPath);
                    break;
            }
        }

        public void LatLngAltToENZ(double lat, double lng, double alt, out double e, out double n, out double z)
        {
            z = alt;
            if (_sProjection == "ITM")
            {
                ToGrid(lat, lng, GRS80_A, GRS80_B, out e, out n);
                return;
            }
            if (_sProjection == "UKOSTN")
            {
                // OSTN02: ETRS89 on the National Grid projection, then the shifts at that point.
                ToGrid(lat, lng, GRS80_A, GRS80_B, out e, out n);
                double[] shift = Shift(e, n);
                if (shift != null)
                {
                    e += shift[0];
                    n += shift[1];
                    z = alt - shift[2];
                    return;
                }
            }
            Helmert(ref lat, ref lng, ref z, _dHelmert, 1, GRS80_A, GRS80_B, _dA, _dB);
            ToGrid(lat, lng, _dA, _dB, out e, out n);
        }

        /// <summary>
        /// hem is the HEMCODE setting; all three grids are northern, so it changes nothing here.
        /// </summary>
        public void ENZToLatLngAlt(double e, double n, double z, out double lat, out double lng, out double alt, string hem)
        {
            alt = z;
            if (_sProjection == "ITM")
            {
                FromGrid(e, n, GRS80_A, GRS80_B, out lat, out lng);
                return;
            }
            if (_sProjection == "UKOSTN")
            {
                // OSTN02 inverse: take the shifts again at each new ETRS89 position until it settles.
                double x = e, y = n;
                double[] shift = Shift(x, y);
                for (int i = 0; i < 20 && shift != null; i++)
                {
                    double x1 = e - shift[0], y1 = n - shift[1];
                    bool bDone = Math.Abs(x1 - x) < 0.0001 && Math.Abs(y1 - y) < 0.0001;
                    x = x1;
                    y = y1;
                    if (bDone)
                    {
                        FromGrid(x, y, GRS80_A, GRS80_B, out lat, out lng);
                        alt = z + shift[2];
                        return;
                    }
                    shift = Shift(x, y);
                }
            }
            FromGrid(e, n, _dA, _dB, out lat, out lng);
            Helmert(ref lat, ref lng, ref alt, _dHelmert, -1, _dA, _dB, GRS80_A, GRS80_B);
        }

        void SetGrid(double a, double b, double f0, double lat0, double lon0, double e0, double n0)
        {
            _dA = a;
            _dB = b;
            _dF0 = f0;
            _dLat0 = lat0 * Math.PI / 180;
            _dLon0 = lon0 * Math.PI / 180;
            _dE0 = e0;
            _dN0 = n0;
        }

        static Dictionary<int, double[]> ReadTrn(string sPath)
        {
            // The whole grid has 877,000 rows, so it is read once and kept until the file changes.
            DateTime dtTime = File.GetLastWriteTimeUtc(sPath);
            if (_trnNodes != null && sPath == _sTrnPath && dtTime == _dtTrnTime)
            {
                return _trnNodes;
            }
            Dictionary<int, double[]> nodes = new Dictionary<int, double[]>();
            if (File.Exists(sPath))
            {
                foreach (string sLine in File.ReadLines(sPath))
                {
                    // point_id, ETRS89 easting, ETRS89 northing, east shift, north shift, geoid height, datum flag
                    string[] fields = sLine.Split(',');
                    int iId;
                    if (fields.Length < 7 || !int.TryParse(fields[0], out iId))
                    {
                        continue;
                    }
                    nodes[iId] = new double[] { ParseField(fields[3]), ParseField(fields[4]), ParseField(fields[5]), ParseField(fields[6]) };
                }
            }
            _sTrnPath = sPath;
            _dtTrnTime = dtTime;
            _trnNodes = nodes;
            return nodes;
        }

        static double ParseField(string sValue)
        {
            return double.Parse(sValue.Trim(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The OSTN02 shifts (east, north, geoid height) at an ETRS89 grid position, interpolated
        /// between the four 1 km nodes around it; null where a node is missing or outside the datum.
        /// </summary>
        double[] Shift(double x, double y)
        {
            if (_nodes == null || x < 0 || y < 0 || x >= 700000)
            {
                return null;
            }
            int iEast = (int)(x / 1000), iNorth = (int)(y / 1000);
            double t = x / 1000 - iEast, u = y / 1000 - iNorth;
            double[][] corners = { Node(iEast, iNorth), Node(iEast + 1, iNorth), Node(iEast + 1, iNorth + 1), Node(iEast, iNorth + 1) };
            double[] weights = { (1 - t) * (1 - u), t * (1 - u), t * u, (1 - t) * u };
            double[] shift = new double[3];
            for (int i = 0; i < 4; i++)
            {
                if (corners[i] == null || corners[i][3] == 0)
                {
                    return null;
                }
                for (int j = 0; j < 3; j++)
                {
                    shift[j] += weights[i] * corners[i][j];
                }
            }
            return shift;
        }

        double[] Node(int iEast, int iNorth)
        {
            double[] node;
            return _nodes.TryGetValue(iEast + iNorth * 701 + 1, out node) ? node : null;
        }

        /// <summary>The meridional arc from the true origin's latitude to lat.</summary>
        double Meridian(double lat, double b, double n)
        {
            double dl = lat - _dLat0, sl = lat + _dLat0;
            return b * _dF0 * ((1 + n + 1.25 * n * n + 1.25 * n * n * n) * dl
                - (3 * n + 3 * n * n + 21.0 / 8 * n * n * n) * Math.Sin(dl) * Math.Cos(sl)
                + (15.0 / 8 * n * n + 15.0 / 8 * n * n * n) * Math.Sin(2 * dl) * Math.Cos(2 * sl)
                - 35.0 / 24 * n * n * n * Math.Sin(3 * dl) * Math.Cos(3 * sl));
        }

        /// <summary>Transverse Mercator, latitude/longitude in degrees to easting/northing.</summary>
        void ToGrid(double lat, double lng, double a, double b, out double e, out double n)
        {
            double phi = lat * Math.PI / 180, dLam = lng * Math.PI / 180 - _dLon0;
            double e2 = (a * a - b * b) / (a * a), n1 = (a - b) / (a + b);
            double sin = Math.Sin(phi), cos = Math.Cos(phi), tan2 = Math.Tan(phi) * Math.Tan(phi);
            double nu = a * _dF0 / Math.Sqrt(1 - e2 * sin * sin);
            double rho = a * _dF0 * (1 - e2) / Math.Pow(1 - e2 * sin * sin, 1.5);
            double eta2 = nu / rho - 1;
            double I = Meridian(phi, b, n1) + _dN0;
            double II = nu / 2 * sin * cos;
            double III = nu / 24 * sin * Math.Pow(cos, 3) * (5 - tan2 + 9 * eta2);
            double IIIA = nu / 720 * sin * Math.Pow(cos, 5) * (61 - 58 * tan2 + tan2 * tan2);
            double IV = nu * cos;
            double V = nu / 6 * Math.Pow(cos, 3) * (nu / rho - tan2);
            double VI = nu / 120 * Math.Pow(cos, 5) * (5 - 18 * tan2 + tan2 * tan2 + 14 * eta2 - 58 * tan2 * eta2);
            n = I + II * dLam * dLam + III * Math.Pow(dLam, 4) + IIIA * Math.Pow(dLam, 6);
            e = _dE0 + IV * dLam + V * Math.Pow(dLam, 3) + VI * Math.Pow(dLam, 5);
        }

        /// <summary>Transverse Mercator, easting/northing to latitude/longitude in degrees.</summary>
        void FromGrid(double e, double n, double a, double b, out double lat, out double lng)
        {
            double e2 = (a * a - b * b) / (a * a), n1 = (a - b) / (a + b);
            double phi = (n - _dN0) / (a * _dF0) + _dLat0;
            for (int i = 0; i < 20 && Math.Abs(n - _dN0 - Meridian(phi, b, n1)) >= 0.00001; i++)
            {
                phi += (n - _dN0 - Meridian(phi, b, n1)) / (a * _dF0);
            }
            double sin = Math.Sin(phi), tan = Math.Tan(phi), tan2 = tan * tan, sec = 1 / Math.Cos(phi);
            double nu = a * _dF0 / Math.Sqrt(1 - e2 * sin * sin);
            double rho = a * _dF0 * (1 - e2) / Math.Pow(1 - e2 * sin * sin, 1.5);
            double eta2 = nu / rho - 1;
            double VII = tan / (2 * rho * nu);
            double VIII = tan / (24 * rho * Math.Pow(nu, 3)) * (5 + 3 * tan2 + eta2 - 9 * tan2 * eta2);
            double IX = tan / (720 * rho * Math.Pow(nu, 5)) * (61 + 90 * tan2 + 45 * tan2 * tan2);
            double X = sec / nu;
            double XI = sec / (6 * Math.Pow(nu, 3)) * (nu / rho + 2 * tan2);
            double XII = sec / (120 * Math.Pow(nu, 5)) * (5 + 28 * tan2 + 24 * tan2 * tan2);
            double XIIA = sec / (5040 * Math.Pow(nu, 7)) * (61 + 662 * tan2 + 1320 * tan2 * tan2 + 720 * tan2 * tan2 * tan2);
            double dE = e - _dE0;
            phi = phi - VII * dE * dE + VIII * Math.Pow(dE, 4) - IX * Math.Pow(dE, 6);
            double lam = _dLon0 + X * dE - XI * Math.Pow(dE, 3) + XII * Math.Pow(dE, 5) - XIIA * Math.Pow(dE, 7);
            lat = phi * 180 / Math.PI;
            lng = lam * 180 / Math.PI;
        }

        /// <summary>
        /// The 7-parameter Helmert transformation (position vector) of a latitude, longitude and
        /// height from one ellipsoid to another; sign -1 applies the inverse parameters.
        /// </summary>
        static void Helmert(ref double lat, ref double lng, ref double h, double[] p, int sign, double a1, double b1, double a2, double b2)
        {
            double phi = lat * Math.PI / 180, lam = lng * Math.PI / 180;
            double e2 = (a1 * a1 - b1 * b1) / (a1 * a1);
            double nu = a1 / Math.Sqrt(1 - e2 * Math.Sin(phi) * Math.Sin(phi));
            double x = (nu + h) * Math.Cos(phi) * Math.Cos(lam);
            double y = (nu + h) * Math.Cos(phi) * Math.Sin(lam);
            double z = ((1 - e2) * nu + h) * Math.Sin(phi);

            double sec = Math.PI / 180 / 3600;
            double s = 1 + sign * p[3] * 1e-6, rx = sign * p[4] * sec, ry = sign * p[5] * sec, rz = sign * p[6] * sec;
            double x2 = sign * p[0] + s * x - rz * y + ry * z;
            double y2 = sign * p[1] + rz * x + s * y - rx * z;
            double z2 = sign * p[2] - ry * x + rx * y + s * z;

            e2 = (a2 * a2 - b2 * b2) / (a2 * a2);
            double pr = Math.Sqrt(x2 * x2 + y2 * y2);
            phi = Math.Atan2(z2, pr * (1 - e2));
            for (int i = 0; i < 10; i++)
            {
                nu = a2 / Math.Sqrt(1 - e2 * Math.Sin(phi) * Math.Sin(phi));
                phi = Math.Atan2(z2 + e2 * nu * Math.Sin(phi), pr);
            }
            nu = a2 / Math.Sqrt(1 - e2 * Math.Sin(phi) * Math.Sin(phi));
            h = pr / Math.Cos(phi) - nu;
            lat = phi * 180 / Math.PI;
            lng = Math.Atan2(y2, x2) * 180 / Math.PI;
        }
    }
}
