// Stand-in for Android.Hardware: the compass sensors. The phone here has no accelerometer or
// magnetometer readings to give, so listeners hear nothing; the maths turning readings into an
// orientation is Android's own formula.
using System;
using System.Collections.Generic;

namespace Android.Hardware
{
    public enum SensorType { Accelerometer = 1, MagneticField = 2, Orientation = 3, Gyroscope = 4 }
    public enum SensorDelay { Fastest = 0, Game = 1, Ui = 2, Normal = 3 }
    public enum SensorStatus { Unreliable = 0, AccuracyLow = 1, AccuracyMedium = 2, AccuracyHigh = 3 }

    public class Sensor : Java.Lang.Object
    {
        internal Sensor(SensorType type) { Type = type; }
        public SensorType Type { get; }
    }

    public class SensorEvent : Java.Lang.Object
    {
        public Sensor Sensor { get; set; }
        public IList<float> Values { get; set; } = new float[3];
        public SensorStatus Accuracy { get; set; }
        public long Timestamp { get; set; }
    }

    public interface ISensorEventListener
    {
        void OnSensorChanged(SensorEvent e);
        void OnAccuracyChanged(Sensor sensor, SensorStatus accuracy);
    }

    public class SensorManager : Java.Lang.Object
    {
        readonly List<ISensorEventListener> _listeners = new List<ISensorEventListener>();
        public Sensor GetDefaultSensor(SensorType type) => new Sensor(type);
        public bool RegisterListener(ISensorEventListener listener, Sensor sensor, SensorDelay rate) { _listeners.Add(listener); return true; }
        public void UnregisterListener(ISensorEventListener listener) => _listeners.RemoveAll(l => l == listener);

        /// <summary>The rotation matrix from gravity and the geomagnetic field; false when they give none.</summary>
        public static bool GetRotationMatrix(float[] R, float[] I, float[] gravity, float[] geomagnetic)
        {
            float ax = gravity[0], ay = gravity[1], az = gravity[2];
            float ex = geomagnetic[0], ey = geomagnetic[1], ez = geomagnetic[2];
            float hx = ey * az - ez * ay, hy = ez * ax - ex * az, hz = ex * ay - ey * ax;
            float normH = (float)Math.Sqrt(hx * hx + hy * hy + hz * hz);
            if (normH < 0.1f) return false;
            hx /= normH; hy /= normH; hz /= normH;
            float normA = (float)Math.Sqrt(ax * ax + ay * ay + az * az);
            ax /= normA; ay /= normA; az /= normA;
            float mx = ay * hz - az * hy, my = az * hx - ax * hz, mz = ax * hy - ay * hx;
            if (R != null) { R[0] = hx; R[1] = hy; R[2] = hz; R[3] = mx; R[4] = my; R[5] = mz; R[6] = ax; R[7] = ay; R[8] = az; }
            return true;
        }

        /// <summary>Azimuth, pitch and roll in radians from a rotation matrix.</summary>
        public static float[] GetOrientation(float[] R, float[] values)
        {
            values[0] = (float)Math.Atan2(R[1], R[4]);
            values[1] = (float)Math.Asin(Math.Max(-1, Math.Min(1, -R[7])));
            values[2] = (float)Math.Atan2(-R[6], R[8]);
            return values;
        }
    }
}
