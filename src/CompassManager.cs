/*
 * Reads heading data from the phone's sensors and publishes a smoothed heading and a status
 * through the CompassStatusUpdated event. It uses the Motion sensor's yaw when a gyroscope, motion
 * and compass are all supported, and otherwise the compass heading, each with its own smoothing
 * factor. Sensor callbacks every 20 ms feed UpdateNextHeading and store the latest heading,
 * accuracy and validity in fields. A 66 ms DispatcherTimer reads those fields and reports them.
 * Nothing flows until Start runs, and Stop releases the sensors so that Start can run again.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Devices.Sensors;
using System.Windows.Threading;

namespace CompassLibrary
{
    public class CompassManager
    {
        private Compass compass;
        private Motion motion;
        private DispatcherTimer timer;

        /// <summary>
        /// Weight of each new sample in LowPass. With 0.1, a filtered value starting at 0 and fed 1
        /// goes 0.1, 0.19, 0.271; with 0.8 it goes 0.8, 0.96.
        /// </summary>
        private double smoothingFactor;

        /// <summary>
        /// Low-pass state of the heading's cosine and sine. Filtering the two parts instead of the
        /// angle keeps readings such as 359 and 1 from averaging toward 180. Both start at 0, and
        /// Stop does not reset them.
        /// </summary>
        private double headings_filtered_x;
        private double headings_filtered_y;

        /// <summary>
        /// Latest values written by the sensor callbacks and published by timer_Tick. nextHeading
        /// is in degrees, from -90 up to 270.
        /// </summary>
        private double nextHeading = 0;
        private double nextHeadingAccuracy = 0;

        private bool isDataValid = false;
        /// <summary>
        /// Set by a calibration request and cleared only by FinishCalipration, so timer_Tick keeps
        /// reporting calibration states until that is called.
        /// </summary>
        private bool calibrating = false;

        private const int UIUpdateTimerInterval = 66; // msec
        public CompassNorthReading CompassNorthReading { get; set; }
        public bool Supported { get; private set; }

        public CompassStatus CurrentStatus { get; private set; }
        public double Heading { get; private set; }
        public double HeadingAccuracy { get; private set; }

        private const double SmoothingFactorCompass = 0.1;
        private const double SmoothingFactorMotion = 0.8;

        private const double AccuracyDelta = 1.0;

        public event EventHandler<CompassStatusUpdatedEventArgs> CompassStatusUpdated;

        /// <summary>
        /// No handler can be subscribed during construction, so these status calls only set the
        /// properties. The timer is created only when a sensor is supported.
        /// </summary>
        public CompassManager()
        {
            CompassNorthReading = CompassNorthReading.TrueNorth;
            UpdateCompassStatus(CompassStatus.Stopped, 0);

            Supported = false;
            if (MotionSupported)
            {
                this.smoothingFactor = SmoothingFactorMotion;
                Supported = true;
            }
            else if(CompassSupported)
            {
                this.smoothingFactor = SmoothingFactorCompass;
                Supported = true;
            }
            if(!Supported)
            {
                UpdateCompassStatus(CompassStatus.NotSupported, 0);
                return;
            }
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(UIUpdateTimerInterval);
            timer.Tick += timer_Tick;
        }

        private static bool MotionSupported
        {
            get
            {
                return Gyroscope.IsSupported && Motion.IsSupported && Compass.IsSupported;
            }
        }

        private static bool CompassSupported
        {
            get
            {
                return Compass.IsSupported;
            }
        }

        public void Start()
        {
            if(!Supported)
                return;
            // A non-null compass means Start has already run, even after a failed start, until
            // Stop clears it.
            if (compass != null)
                return;

            compass = new Compass();
            if (MotionSupported)
            {
                this.motion = new Motion();
            }

            compass.TimeBetweenUpdates = TimeSpan.FromMilliseconds(20);
            compass.CurrentValueChanged += compass_CurrentValueChanged;
            if (motion != null)
            {
                motion.TimeBetweenUpdates = TimeSpan.FromMilliseconds(20);
                motion.CurrentValueChanged += motion_CurrentValueChanged;
                // With motion, the calibration request comes from the motion sensor, and otherwise
                // from the compass. The compass value handler is attached in both cases because it
                // supplies accuracy and validity.
                motion.Calibrate += compass_Calibrate;
            }
            else
            {
                compass.Calibrate += compass_Calibrate;
            }

            try
            {
                UpdateCompassStatus(CompassStatus.Starting, 0);
                compass.Start();
                if (motion != null)
                {
                    motion.Start();
                }
                timer.Start();
            }
            catch (InvalidOperationException)
            {
                // The sensors and handlers stay attached after this error until Stop is called.
                UpdateCompassStatus(CompassStatus.Error, 0);
            }
        }

        public void Stop()
        {
            if (compass == null)
                return;
            compass.CurrentValueChanged -= compass_CurrentValueChanged;
            compass.Calibrate -= compass_Calibrate;
            compass.Stop();
            if (motion != null)
            {
                motion.CurrentValueChanged -= motion_CurrentValueChanged;
                motion.Calibrate -= compass_Calibrate;
                motion.Stop();
                motion = null;
            }
            timer.Stop();

            UpdateCompassStatus(CompassStatus.Stopped, 0);
            compass = null;
        }

        public void FinishCalipration()
        {
            calibrating = false;
        }

        private void motion_CurrentValueChanged(object sender, SensorReadingEventArgs<MotionReading> e)
        {
            if(motion == null)
                return;

            UpdateNextHeading(e.SensorReading.Attitude.Yaw);
        }

        private void compass_CurrentValueChanged(object sender, SensorReadingEventArgs<CompassReading> e)
        {
            // The field is read once so the null check and the use see the same object even if
            // Stop clears it meanwhile.
            var currentCompass = compass;
            if (currentCompass == null)
                return;

            isDataValid = currentCompass.IsDataValid;

            nextHeadingAccuracy = Math.Abs(e.SensorReading.HeadingAccuracy);

            // With motion active, the heading comes from yaw, and this reading only supplies
            // accuracy and validity.
            if (motion == null)
            {
                var rawHeading = CompassNorthReading == CompassNorthReading.TrueNorth ? e.SensorReading.TrueHeading : e.SensorReading.MagneticHeading;
                // Compass headings grow clockwise. 360 minus the heading gives an angle growing
                // counterclockwise, so 90 becomes 270, before conversion to radians.
                var counterclockwiseDeg = 360.0 - rawHeading;
                var h = MathHelper.ToRadians((float)counterclockwiseDeg);
                this.UpdateNextHeading(h);
            }
        }

        private void UpdateNextHeading(double h)
        {
            var x = Math.Cos(h);
            var y = Math.Sin(h);

            var x1 = headings_filtered_x = LowPass(smoothingFactor, x, headings_filtered_x);
            var y1 = headings_filtered_y = LowPass(smoothingFactor, y, headings_filtered_y);

            if (x1 != 0)
            {
                // Atan alone covers -90 to 90 degrees. Adding pi when x1 is negative reaches the
                // left half-plane, so filtered (-0.5, 0.5) gives -45 + 180 = 135. When x1 is
                // exactly 0, the heading is left unchanged.
                var yaw = Math.Atan(y1 / x1) + (x1 < 0 ? Math.PI : 0);
                var headingDeg = MathHelper.ToDegrees((float)yaw);

                // Changes under one degree are ignored so small jitter does not produce new status
                // events.
                if (Math.Abs(headingDeg - this.nextHeading) >= AccuracyDelta)
                {
                    this.nextHeading = headingDeg;
                }
            }
        }

        private static double LowPass(double smoothingFactor, double input, double output)
        {
            return output + smoothingFactor * (input - output);
        }

        /// <summary>
        /// Outside calibration, a status is reported only while the compass data is valid. During
        /// calibration, an accuracy of 10 or less counts as complete.
        /// </summary>
        void timer_Tick(object sender, EventArgs e)
        {
            HeadingAccuracy = nextHeadingAccuracy;
            if (!calibrating)
            {
                if (isDataValid)
                    UpdateCompassStatus(CompassStatus.CollectingData, nextHeading);
            }
            else
            {
                if (HeadingAccuracy <= 10)
                    UpdateCompassStatus(CompassStatus.CalibrationCompleted, nextHeading);
                else
                    UpdateCompassStatus(CompassStatus.Calibrating, nextHeading);
            }
        }

        void compass_Calibrate(object sender, CalibrationEventArgs e)
        {
            calibrating = true;
            UpdateCompassStatus(CompassStatus.RequiresCalibration, nextHeading);
        }

        private void UpdateCompassStatus(CompassStatus newStatus, double newHeading)
        {
            // Raises the event only when the status or heading differs from the stored one, so
            // repeated ticks with the same values stay silent.
            if ((newStatus != CurrentStatus) || (newHeading != Heading))
            {
                CurrentStatus = newStatus;
                Heading = newHeading;

                OnCompassStatusUpdated(newStatus, newHeading);
            }
        }

        private void OnCompassStatusUpdated(CompassStatus status, double heading)
        {
            // Copied to a local so the null check and the call use the same delegate.
            var handler = CompassStatusUpdated;
            if (handler != null)
                handler(this, new CompassStatusUpdatedEventArgs() { CompassStatus = status, Heading = heading });
        }
    }
}
