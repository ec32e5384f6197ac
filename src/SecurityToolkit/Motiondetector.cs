/*
 * Detects motion by comparing a current frame array byte by byte with a stored master array and
 * recording every index whose absolute difference exceeds the threshold. GetMotionPixelCount seeds
 * the master from the first frame when none is set, refills LastMotionIndexes and returns their
 * count. PaintMotionPixels then colors those indexes in a bitmap's Pixels. The master changes only
 * through MasterBmp or Dispose, so each call compares against the same reference until the caller
 * replaces it.
 */
using System;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using Venetasoft.WP7;
using System.Collections.Generic;

namespace SecurityToolkit
{
    public class Motiondetector : IDisposable
    {
        byte _threshold = 50;
        byte[] _masterPixels = null;
        List<int> _lastMotionIndexes = new List<int>();

        public byte Threshold
        {
            set
            {
                _threshold = value;
            }
            get
            {
                return _threshold;
            }
        }

        public byte[] MasterBmp
        {
            set
            {
                if (value == null)
                {
                    _masterPixels = null;
                }
                else
                {
                    // The buffer is allocated only once. A later array longer than the first makes
                    // BlockCopy throw, and a shorter one leaves the old tail bytes in place.
                    if (_masterPixels == null)
                    {
                        _masterPixels = new byte[value.Length];
                    }

                    Buffer.BlockCopy(value, 0, _masterPixels, 0, value.Length);
                }
            }
            get
            {
                return _masterPixels;
            }
        }

        public List<int> LastMotionIndexes
        {
            get
            {
                return _lastMotionIndexes;
            }
        }

        public Motiondetector()
        {
        }

        public Motiondetector(byte threshold = 50)
        {
            _threshold = threshold;
        }

        public int GetMotionPixelCount(byte[] current)
        {
            List<int> motionIndexes = new List<int>();

            if (current == null) 
                return 0;

            if (_masterPixels == null) 
                MasterBmp = current;

            // The loop runs over the master's length, so current must be at least that long. Byte
            // operands are promoted to int before subtracting, so there is no wraparound: master
            // 10 and current 200 give 190. With threshold 50, a difference of 60 counts and
            // exactly 50 does not.
            for (int p = 0; p < _masterPixels.Length; p++)
            {
                if (Math.Abs(_masterPixels[p] - current[p]) > Threshold)
                {
                    motionIndexes.Add(p);
                }
            }

            _lastMotionIndexes.Clear();
            _lastMotionIndexes.AddRange(motionIndexes);

            return _lastMotionIndexes.Count;
        }

        public WriteableBitmap PaintMotionPixels(WriteableBitmap ARGBbmp, Color color)
        {
            try
            {
                if (_lastMotionIndexes == null || _lastMotionIndexes.Count == 0)
                    return ARGBbmp;

                int clr = Color2Int(color);

                int[] indexesArray = _lastMotionIndexes.ToArray();

                for (int i = 0; i < indexesArray.Length; i++)
                {
                    // Each recorded index is used directly as an element index of Pixels. An
                    // out-of-range index or a null bitmap ends in the catch, and null is returned.
                    ARGBbmp.Pixels[indexesArray[i]] = clr;
                }

                return ARGBbmp;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Same packing as Color2Int, but built from separate byte values.
        /// </summary>
        private int ARGB2Color(byte A, byte R, byte G, byte B)
        {
            return ((int)A << 24) |
                    ((int)R << 16) |
                    ((int)G << 8) |
                    ((int)B);
        }

        private int Color2Int(Color color)
        {
            // Packs alpha into the top byte: opaque red (A 255, R 255, G 0, B 0) becomes
            // 0xFFFF0000, which is a negative int.
            return ((int)color.A << 24) |
                    ((int)color.R << 16) |
                    ((int)color.G << 8) |
                    ((int)color.B);
        }

        public void Dispose()
        {
            // Once the master is gone, the next GetMotionPixelCount re-seeds it from its input.
            if (_masterPixels != null)
            {
                Array.Clear(_masterPixels, 0, _masterPixels.Length);
                _masterPixels = null;
            }
        }
    }
}
