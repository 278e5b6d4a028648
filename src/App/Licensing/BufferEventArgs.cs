/*
 * Event data holding a byte buffer that handlers may read or replace, and a Handled flag they can
 * set; both are also held in internal fields.
 */
using System;

namespace App.Licensing
{
    public class BufferEventArgs : EventArgs
    {
        internal byte[] buffer;
        internal bool handled;

        public byte[] Buffer
        {
            get
            {
                return buffer;
            }
            set
            {
                buffer = value;
            }
        }

        public bool Handled
        {
            get
            {
                return handled;
            }
            set
            {
                handled = value;
            }
        }
    }
}
