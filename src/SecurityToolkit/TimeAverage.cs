/*
 * Records event timestamps in a bounded queue and reports how many events per second happened
 * across the most recent intervals. AddSample fills the queue, GetAverage reads it, and Reset or
 * Dispose empty it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SecurityToolkit
{
    public class TimeAverage :IDisposable
    {
        public int NumSamples = 100;
        private Queue<DateTime> _samples = new Queue<DateTime>();

        public TimeAverage()
        {
            
        }

        public TimeAverage(int numSamples = 100)
        {
            NumSamples = numSamples;
        }

        public void AddSample()
        {
            _samples.Enqueue(DateTime.Now);
            // Dropping the oldest entry keeps at most NumSamples timestamps, so older events stop
            // affecting the rate.
            if (_samples.Count > NumSamples)
                _samples.Dequeue();
        }

        public void Reset()
        {
            _samples.Clear();
        }

        public double GetAverage(int numSamples = 0)
        {
            if (_samples.Count == 0)
            {
                return 0;
            }

            if (_samples.Count == 1 || numSamples == 1)
            {
                return 1;
            }

            // All kept samples span one interval fewer than their count, so the rate counts intervals.
            if (numSamples == 0 || numSamples >= _samples.Count)
            {
                numSamples = _samples.Count - 1;
            }

            int startIdx = 0;
            if (numSamples < _samples.Count)
            {
                // The start lies numSamples intervals back from the newest entry; with five
                // samples and numSamples 2, startIdx is 2.
                startIdx = _samples.Count - numSamples - 1;
            }

            var start = _samples.ElementAt(startIdx);
            var end = _samples.ElementAt(_samples.Count - 1);
            double totalSeconds = (end.Subtract(start)).TotalSeconds;

            // Intervals divided by elapsed seconds: five samples one second apart give 4 / 4.0 =
            // 1.0 per second.
            return Math.Round(numSamples / totalSeconds, 1);
        }

        public void Dispose()
        {
            _samples.Clear();
            _samples = null;
        }
    }
}
