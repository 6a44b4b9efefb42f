using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using CompassLibrary;
using Microsoft.Devices.Sensors;

namespace CompassExample
{
    /// <summary>
    /// Hosts CompassLibrary as a phone app would: the control shows each heading that the manager
    /// reports. Each number on the command line goes through the emulated compass as a true heading.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var manager = new CompassManager();
            var control = new CompassControl();
            control.ApplyTemplate();
            CompassStatusUpdatedEventArgs last = null;
            manager.CompassStatusUpdated += (sender, e) =>
            {
                control.HeadingAngle = e.Heading;
                Volatile.Write(ref last, e);
            };
            manager.Start();

            var parts = (FrameworkElement)VisualTreeHelper.GetChild(control, 0);
            foreach (var arg in args)
            {
                var trueHeading = double.Parse(arg, CultureInfo.InvariantCulture);
                // The compass sends a reading every 20 ms until the smoothed heading is within a
                // degree of 360 - trueHeading.
                for (var update = Volatile.Read(ref last); update.CompassStatus != CompassStatus.CollectingData
                    || Math.Abs(Math.IEEERemainder(update.Heading + trueHeading, 360)) >= 1; update = Volatile.Read(ref last))
                {
                    SensorEmulator.Send(new CompassReading() { TrueHeading = trueHeading, MagneticHeading = trueHeading, HeadingAccuracy = 5 });
                    Thread.Sleep(20);
                }
                Console.WriteLine("{0}: heading {1:0.0}; control shows {2}° {3}, needle at {4:0.0}",
                    manager.CurrentStatus, manager.Heading, ((Run)parts.FindName("DegreeText")).Text,
                    ((Run)parts.FindName("DirectionText")).Text, ((CompositeTransform)parts.FindName("PinCompositeTransform")).Rotation);
            }

            manager.Stop();
            Console.WriteLine("Final status: {0}", manager.CurrentStatus);
        }
    }
}
