/*
 * Event argument that carries one text line for a log event.
 */
#region

using System;

#endregion

namespace PhotometryExport
{
    public class LogEventArgs : EventArgs
    {
        public string LogLine { get; set; }
    }
}
