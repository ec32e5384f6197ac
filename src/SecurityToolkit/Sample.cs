/*
 * Holds one raw media buffer together with the local time at which it was wrapped.
 */
using System;

namespace SecurityToolkit
{
    public class Sample
    {
        private DateTime Time;
        private Byte[] Buffer;

        public DateTime sampleTime
        {
            get { return Time; }
            set { Time = value; }
        }

        public Byte[] sampleBuffer
        {
            get { return Buffer; }
            set { Buffer = value; }
        }

        public Sample(Byte[] data)
        {
            // The array is kept by reference, not copied.
            this.Buffer = data;
            this.Time = DateTime.Now;
        }
    }
}
