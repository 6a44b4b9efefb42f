/*
 * Drives CompassManager through the emulated sensors. Each test sets which sensors the phone has,
 * starts a manager whose CompassStatusUpdated events go into a blocking queue, sends emulated
 * readings, and then waits on that queue for a given status. Updates come from a timer thread, so
 * tests wait with a timeout and do not read the manager straight after a send. Dispose stops any
 * manager that a test started.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using CompassLibrary;
using Microsoft.Devices.Sensors;
using Xunit;

// The emulated sensors are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CompassLibrary.Tests
{
    public class CompassManagerTests : IDisposable
    {
        private readonly BlockingCollection<CompassStatusUpdatedEventArgs> updates = new BlockingCollection<CompassStatusUpdatedEventArgs>();
        private CompassManager manager;

        public CompassManagerTests()
        {
            // The emulator's flags are static, so each test resets them here; otherwise a test
            // that adds motion or fails Start would affect the tests after it.
            SensorEmulator.HasCompass = true;
            SensorEmulator.HasMotion = false;
            SensorEmulator.HasGyroscope = false;
            SensorEmulator.FailStart = false;
        }

        public void Dispose()
        {
            if (manager != null)
                manager.Stop();
        }

        private void Start(CompassNorthReading north = CompassNorthReading.TrueNorth)
        {
            manager = new CompassManager() { CompassNorthReading = north };
            // The handler is subscribed before Start, so updates raised from Start on are queued.
            manager.CompassStatusUpdated += (sender, e) => updates.Add(e);
            manager.Start();
        }

        /// <summary>
        /// Skips reported updates until one has the status, and returns its heading.
        /// </summary>
        private double WaitFor(CompassStatus status)
        {
            CompassStatusUpdatedEventArgs update;
            // Each take waits up to 5 seconds, and updates with other statuses are dropped for
            // good, so a later WaitFor sees only updates that come after the one returned here.
            while (updates.TryTake(out update, TimeSpan.FromSeconds(5)))
            {
                if (update.CompassStatus == status)
                    return update.Heading;
            }
            throw new TimeoutException(status + " was not reported; the last status is " + manager.CurrentStatus);
        }

        private static void SendCompass(double trueHeading, double accuracy = 5, double magneticHeading = 0)
        {
            SensorEmulator.Send(new CompassReading() { TrueHeading = trueHeading, MagneticHeading = magneticHeading, HeadingAccuracy = accuracy });
        }

        [Fact]
        public void CompassReadingIsReportedAsCounterclockwiseHeading()
        {
            Start();
            WaitFor(CompassStatus.Starting);
            SendCompass(45, accuracy: -7);

            // A true heading of 45 is reported as -45, and an accuracy of -7 is reported as 7.
            Assert.Equal(-45, WaitFor(CompassStatus.CollectingData), 3);
            Assert.Equal(7, manager.HeadingAccuracy);
        }

        [Fact]
        public void MagneticNorthReadsMagneticHeading()
        {
            Start(CompassNorthReading.MagnaticNorth);
            SendCompass(45, magneticHeading: 90);

            // IEEERemainder maps either -90 or 270 to -90, and adding 360 gives 270, so the
            // magnetic heading of 90 passes in either form.
            Assert.Equal(270, Math.IEEERemainder(WaitFor(CompassStatus.CollectingData), 360) + 360, 3);
        }

        [Fact]
        public void HeadingsAcrossNorthAverageToNorth()
        {
            Start();
            SendCompass(350);
            // 350 is reported as 10 (-350 plus 360). A later reading of 10 on the other side of
            // north must bring the smoothed value near 0, not near 180 as a plain average of 350
            // and 10 would.
            Assert.Equal(10, WaitFor(CompassStatus.CollectingData), 3);
            SendCompass(10);

            Assert.InRange(WaitFor(CompassStatus.CollectingData), -1, 1);
        }

        [Fact]
        public void ChangeUnderOneDegreeIsIgnored()
        {
            Start();
            SendCompass(45);
            WaitFor(CompassStatus.CollectingData);
            // 45.5 is half a degree from 45, so the heading is to stay at -45; the accuracy
            // changes from 5 to 8 only so that the wait below can tell the reading was taken.
            SendCompass(45.5, accuracy: 8);

            // The accuracy shows that a tick has run since the second reading.
            Assert.True(SpinWait.SpinUntil(() => manager.HeadingAccuracy == 8, TimeSpan.FromSeconds(5)));
            Assert.Equal(-45, manager.Heading, 3);
        }

        [Fact]
        public void MotionYawGivesHeadingWhenGyroscopeMotionAndCompassArePresent()
        {
            SensorEmulator.HasMotion = true;
            SensorEmulator.HasGyroscope = true;
            Start();
            SensorEmulator.Send(new MotionReading() { Attitude = new AttitudeReading() { Yaw = 1 } });
            SendCompass(200);

            // A yaw of 1 radian is 57.296°, and the compass reading of 200 must not be the heading
            // when the motion sensor is in use.
            Assert.Equal(57.296, WaitFor(CompassStatus.CollectingData), 2);
        }

        [Fact]
        public void WithoutCompassNothingIsSupported()
        {
            SensorEmulator.HasCompass = false;
            Start();
            // Both Start and Stop run while no compass exists, and the empty queue shows that
            // neither raised any update.
            manager.Stop();

            Assert.False(manager.Supported);
            Assert.Equal(CompassStatus.NotSupported, manager.CurrentStatus);
            Assert.Empty(updates);
        }

        [Fact]
        public void CalibrationRunsUntilAccuracyIsTenDegrees()
        {
            Start();
            SendCompass(45, accuracy: 20);
            WaitFor(CompassStatus.CollectingData);

            // Calibration is to go through RequiresCalibration and Calibrating, and accuracy must
            // fall from 20 to 10 before CalibrationCompleted; FinishCalipration then returns the
            // manager to CollectingData.
            SensorEmulator.RequestCalibration();
            WaitFor(CompassStatus.RequiresCalibration);
            WaitFor(CompassStatus.Calibrating);
            SendCompass(45, accuracy: 10);
            WaitFor(CompassStatus.CalibrationCompleted);
            manager.FinishCalipration();

            Assert.Equal(-45, WaitFor(CompassStatus.CollectingData), 3);
        }

        [Fact]
        public void SensorThatFailsToStartGivesError()
        {
            SensorEmulator.FailStart = true;
            Start();

            // No wait is needed: the status is Error as soon as Start returns.
            Assert.Equal(CompassStatus.Error, manager.CurrentStatus);
        }

        [Fact]
        public void ReadingsAfterStopChangeNothingAndStartWorksAgain()
        {
            Start();
            SendCompass(45);
            WaitFor(CompassStatus.CollectingData);
            manager.Stop();
            WaitFor(CompassStatus.Stopped);
            // This reading arrives while stopped; after the restart the first CollectingData must
            // still carry -45, not the heading from 200.
            SendCompass(200);

            manager.Start();
            WaitFor(CompassStatus.Starting);
            Assert.Equal(-45, WaitFor(CompassStatus.CollectingData), 3);
        }
    }
}
