/*
 * Read-only event data for a failure: the exception and its UpdateInfo are set through internal
 * fields, as are start and end times, which have no public accessor.
 */
using System;

namespace App.Licensing
{
    public class ErrorEventArgs : EventArgs
    {
        internal Exception error;
        internal UpdateInfo info;
        internal DateTime startTime;
        internal DateTime endTime;

        internal ErrorEventArgs()
        {
        }

        public UpdateInfo Info
        {
            get
            {
                return info;
            }
        }

        public Exception Error
        {
            get
            {
                return error;
            }
        }
    }
}
