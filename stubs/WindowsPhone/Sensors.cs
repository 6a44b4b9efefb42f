// Stand-in for the phone's sensors (Microsoft.Devices.Sensors): only the members that CompassLibrary
// calls. Readings and calibration requests come from SensorEmulator, not from hardware.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Devices.Sensors
{
    public class SensorReadingEventArgs<T> : EventArgs
    {
        public T SensorReading { get; set; }
    }

    public class CalibrationEventArgs : EventArgs
    {
    }

    public struct CompassReading
    {
        public double TrueHeading { get; set; }
        public double MagneticHeading { get; set; }
        public double HeadingAccuracy { get; set; }
    }

    public struct AttitudeReading
    {
        /// <summary>
        /// Radians.
        /// </summary>
        public float Yaw { get; set; }
    }

    public struct MotionReading
    {
        public AttitudeReading Attitude { get; set; }
    }

    /// <summary>
    /// What Compass and Motion share: a started sensor gets the emulator's readings and calibration
    /// requests until it is stopped.
    /// </summary>
    public abstract class SensorBase
    {
        public TimeSpan TimeBetweenUpdates { get; set; }
        public bool IsDataValid { get; protected set; }

        public event EventHandler<CalibrationEventArgs> Calibrate;

        public void Start()
        {
            if (SensorEmulator.FailStart)
                throw new InvalidOperationException("The sensor could not be started.");
            IsDataValid = false;
            SensorEmulator.Add(this);
        }

        public void Stop()
        {
            SensorEmulator.Remove(this);
        }

        internal void RequestCalibration()
        {
            var handler = Calibrate;
            if (handler != null)
                handler(this, new CalibrationEventArgs());
        }
    }

    public abstract class SensorBase<T> : SensorBase
    {
        public event EventHandler<SensorReadingEventArgs<T>> CurrentValueChanged;

        internal void Deliver(T reading)
        {
            IsDataValid = true;
            var handler = CurrentValueChanged;
            if (handler != null)
                handler(this, new SensorReadingEventArgs<T>() { SensorReading = reading });
        }
    }

    public class Compass : SensorBase<CompassReading>
    {
        public static bool IsSupported
        {
            get { return SensorEmulator.HasCompass; }
        }
    }

    public class Motion : SensorBase<MotionReading>
    {
        public static bool IsSupported
        {
            get { return SensorEmulator.HasMotion; }
        }
    }

    public class Gyroscope
    {
        public static bool IsSupported
        {
            get { return SensorEmulator.HasGyroscope; }
        }
    }

    /// <summary>
    /// Stand-in for the phone emulator's sensor panel: says which sensors the phone has, sends
    /// readings and calibration requests to the started sensors, and can make Start fail.
    /// </summary>
    public static class SensorEmulator
    {
        private static readonly List<SensorBase> started = new List<SensorBase>();

        public static bool HasCompass { get; set; } = true;
        public static bool HasMotion { get; set; }
        public static bool HasGyroscope { get; set; }

        /// <summary>
        /// Makes Start throw InvalidOperationException, as a sensor that can't start does.
        /// </summary>
        public static bool FailStart { get; set; }

        /// <summary>
        /// Delivers a CompassReading to every started Compass, or a MotionReading to every started
        /// Motion.
        /// </summary>
        public static void Send<T>(T reading)
        {
            foreach (var sensor in Started().OfType<SensorBase<T>>())
            {
                sensor.Deliver(reading);
            }
        }

        public static void RequestCalibration()
        {
            foreach (var sensor in Started())
            {
                sensor.RequestCalibration();
            }
        }

        internal static void Add(SensorBase sensor)
        {
            lock (started)
                started.Add(sensor);
        }

        internal static void Remove(SensorBase sensor)
        {
            lock (started)
                started.Remove(sensor);
        }

        private static SensorBase[] Started()
        {
            lock (started)
                return started.ToArray();
        }
    }
}
