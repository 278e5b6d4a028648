/*
 * Event data wrapping a byte payload given at construction. Handlers can swap the array through
 * Payload and set Handled, and both values stay in internal fields open to the assembly.
 */
using System;

namespace App.Licensing
{
    public class PayloadEventArgs2 : EventArgs
    {
        internal byte[] payload;
        internal bool handled;

        internal PayloadEventArgs2(byte[] payload)
        {
            // Keeps the caller's array reference, so changes to its contents are seen by both
            // sides.
            this.payload = payload;
        }

        public byte[] Payload
        {
            get
            {
                return payload;
            }
            set
            {
                payload = value;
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
