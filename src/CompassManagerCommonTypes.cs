/*
 * Shared types: the event data CompassManager raises on each status or heading change, the north
 * reference for compass headings, and the reported status values.
 */
using System;

namespace CompassLibrary
{
    public class CompassStatusUpdatedEventArgs : EventArgs
    {
        public CompassStatus CompassStatus { get; set; }
        public double Heading { get; set; }
    }

    public enum CompassNorthReading
    {
        TrueNorth,
        MagnaticNorth,
    }

    public enum CompassStatus
    {
        NotSupported,
        RequiresCalibration,
        Calibrating,
        CalibrationCompleted,
        Starting,
        Error,
        CollectingData,
        Stopped,
    }
}
