/*
 * Receives camera frames as a VideoSink, keeps a copy of the latest frame, converts 32-bit ARGB
 * frames to one grey byte per pixel, and asks a Motiondetector for a motion pixel count on that
 * grey frame. OnSample drops frames that overlap a running one and hands the rest to
 * ProcessSample. ProcessSample counts frames for FPS, raises the frame, motion-pixel and motion
 * start/stop events, and updates the detector's MasterBmp. OnCaptureStarted and OnFormatChange
 * call Reset so the buffers are reallocated at the next sample's size. The Get...Bmp methods
 * rebuild WriteableBitmaps from the stored arrays, optionally with motion pixels painted red.
 */
using System;
using System.Windows.Media;
using Venetasoft.WP7;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;

namespace SecurityToolkit
{
    public class MyVideoSink : VideoSink, IDisposable
    {
        /// <summary>
        /// Format reported by OnFormatChange; it decides whether samples are read as 8-bit grey or
        /// 32-bit ARGB, and it gives bitmap sizes.
        /// </summary>
        VideoFormat vidFormat;
        Motiondetector motion;
        /// <summary>
        /// Grey frame used for detection: a copy of the sample in 8-bit mode, or a fresh conversion
        /// of the 32-bit copy otherwise.
        /// </summary>
        byte[] lastCaptured8bppPixels;
        /// <summary>
        /// Raw copy of the last 32-bit sample, four bytes per pixel; not filled in 8-bit mode.
        /// </summary>
        byte[] lastCaptured32bppPixels;
        /// <summary>
        /// Set while ProcessSample runs, so OnSample drops frames that arrive in the meantime.
        /// </summary>
        bool busySampling;
        /// <summary>
        /// Times only the copy, conversion and motion count step; the result goes to
        /// lastGetMotionPixelsCountDuration_ms.
        /// </summary>
        Stopwatch cron;

        /// <summary>
        /// True from the frame whose count first exceeds MotionDetectThreshold until the next frame
        /// at or below it, so MotionDetected fires only on changes.
        /// </summary>
        public bool MotionDetecting;

        public event EventHandler<ValueEventArgs<bool>> MotionDetected;
        public event EventHandler<ValueEventArgs<byte[]>> CaptureImageCompleted;
        public event EventHandler<ValueEventArgs<IList<int>>> MotionPixelsChange;

        /// <summary>
        /// For reading a frame.
        /// If VideoSink is set with PixelFormat 32 BPP - the byte array will be returned with each pixel in it's ARGB format.
        ///  Therefor the returned byte array is 4X the size of the pixels.
        /// </summary>
        public byte[] LastSample
        {
            get
            {
                // The grey buffer is returned only in 8-bit mode; in 32-bit mode the ARGB copy is
                // returned even though a grey conversion exists. With neither set, throw null
                // raises a NullReferenceException.
                if (vidFormat.PixelFormat == PixelFormatType.Format8bppGrayscale && lastCaptured8bppPixels != null)
                    return lastCaptured8bppPixels;
                else if (lastCaptured32bppPixels != null)
                    return lastCaptured32bppPixels;
                else throw null;
            }
        }

        public int FPS
        {
            get
            {
                if (startCapture == null)
                    ResetFPS();

                // ResetFPS clears frames after 100, so this is the rate over the current window:
                // 30 frames in 1.5 s gives 20.
                return (int)(frames / startCapture.Elapsed.TotalSeconds);
            }
        }

        /// <summary>
        /// Motion detection is disabled when set to 255.
        /// </summary>
        public byte MotionSensitivity
        {
            get
            {
                // After Dispose motion is null, so this reads 0 and writes are ignored.
                if (motion != null)
                    return motion.Threshold;
                else return 0;
            }
            set
            {
                if (motion != null)
                    motion.Threshold = value;
            }
        }

        /// <summary>
        /// Default: 5000 pixels.
        /// </summary>
        public int MotionDetectThreshold { get; set; }

        public int LastMotionPixelCount
        {
            get { return lastMotionPixelCount; }
        }

        public MyVideoSink()
        {
            motion = new Motiondetector();
            MotionDetectThreshold = 5000;
            cron = new Stopwatch();
        }

        protected override void OnCaptureStarted()
        {
            // Reset drops the old frames and baseline; ResetFPS then restarts the stopwatch that
            // FPS divides by.
            Reset();
            ResetFPS();
        }

        protected override void OnCaptureStopped()
        {
            MotionDetecting = false;
        }

        protected override void OnFormatChange(VideoFormat videoFormat)
        {
            vidFormat = videoFormat;

            // Buffers are sized from the first sample, so clearing them here lets the next sample
            // allocate at the new size instead of copying into an array of the old size.
            Reset();
        }

        protected override void OnSample(long sampleTime, long frameDuration, byte[] sampleData)
        {
            // if previous sampling still under processing, do not process now
            if (busySampling || sampleData.Length == 0)
                return;
            // The finally block clears the flag even when processing or an event handler throws;
            // otherwise every later sample would be dropped.
            busySampling = true;
            try
            {
                ProcessSample(sampleData);
            }
            finally
            {
                busySampling = false;
            }
        }

        void ProcessSample(byte[] sampleData)
        {
            // On the 101st frame since a reset, ResetFPS sets frames back to 0, which also
            // triggers the baseline refresh at the end of this method.
            frames++;
            if (frames > 100)
                ResetFPS();

            // Handlers get sampleData itself, not a copy, and they get it even when detection is
            // off.
            if (CaptureImageCompleted != null)
                CaptureImageCompleted(this, new ValueEventArgs<byte[]>(sampleData));

            // motion is null after Dispose, and returning here also keeps the nulled cron from
            // being used.
            if (motion == null || MotionSensitivity == 255)
                return; // No detection


            cron.Reset();
            cron.Start();

            if (vidFormat.PixelFormat == PixelFormatType.Format8bppGrayscale)
            {
                // 8bppGrayScale - Process directly
                if (lastCaptured8bppPixels == null)
                    lastCaptured8bppPixels = new byte[sampleData.Length];
                // Copies into the existing array, whose length comes from the first sample after
                // Reset.
                Buffer.BlockCopy(sampleData, 0, lastCaptured8bppPixels, 0, sampleData.Length);
            }
            else
            {
                if (lastCaptured32bppPixels == null)
                    lastCaptured32bppPixels = new byte[sampleData.Length];

                // Save lastCaptured32bppPixels
                Buffer.BlockCopy(sampleData, 0, lastCaptured32bppPixels, 0, sampleData.Length);

                // Convert to 8bppPixels:
                lastCaptured8bppPixels = To8bppByteArray(lastCaptured32bppPixels);
            }

            // The motion pixel count for this grey frame, compared below with
            // MotionDetectThreshold.
            lastMotionPixelCount = motion.GetMotionPixelCount(lastCaptured8bppPixels);
            cron.Stop();

            lastGetMotionPixelsCountDuration_ms = (int)cron.ElapsedMilliseconds;

            if (MotionPixelsChange != null)
                MotionPixelsChange(this, new ValueEventArgs<IList<int>>(motion.LastMotionIndexes));

            // With threshold 5000, counts of 4000, 6000, 7000 and 3000 raise MotionDetected(true)
            // at 6000, nothing at 7000, and MotionDetected(false) at 3000.
            if (lastMotionPixelCount > MotionDetectThreshold)
            {
                if (!MotionDetecting)
                {
                    MotionDetecting = true;

                    // Use the unWrinkeled lastCaptured for display of the detected image
                    if (vidFormat.PixelFormat == PixelFormatType.Format8bppGrayscale && lastCaptured8bppPixels != null)
                    {
                        // This is reused while its size fits, so it holds the frame that started
                        // the latest motion event, in the current pixel format.
                        if (lastMotionDetectBmp == null || lastMotionDetectBmp.Length != lastCaptured8bppPixels.Length)
                            lastMotionDetectBmp = new byte[lastCaptured8bppPixels.Length];
                        Buffer.BlockCopy(lastCaptured8bppPixels, 0, lastMotionDetectBmp, 0, lastCaptured8bppPixels.Length);
                    }
                    else if (lastCaptured32bppPixels != null)
                    {
                        // The same snapshot for 32-bit mode, kept as ARGB so
                        // GetLastMotionCapturedBmp can rebuild the colour frame.
                        if (lastMotionDetectBmp == null || lastMotionDetectBmp.Length != lastCaptured32bppPixels.Length)
                            lastMotionDetectBmp = new byte[lastCaptured32bppPixels.Length];
                        Buffer.BlockCopy(lastCaptured32bppPixels, 0, lastMotionDetectBmp, 0, lastCaptured32bppPixels.Length);
                    }
                    else
                        throw new Exception("lastCaptured8bppPixels and lastCaptured32bppPixels both null!");

                    if (MotionDetected != null)
                        MotionDetected(this, new ValueEventArgs<bool>(true));
                }

                // While the count stays above the threshold, each frame becomes the MasterBmp for
                // the next comparison.
                motion.MasterBmp = lastCaptured8bppPixels;
            }
            else
                if (MotionDetecting)
                {
                    MotionDetecting = false;
                    if (MotionDetected != null)
                        MotionDetected(this, new ValueEventArgs<bool>(false));
                }

            // frames is 0 here only when the increment above passed 100 and ResetFPS cleared it,
            // so the baseline is also refreshed every 101 frames without motion.
            if (frames == 0)
                motion.MasterBmp = lastCaptured8bppPixels;
        }

        /// <summary>
        /// Should be only called to release the VideoSink
        /// </summary>
        public void Dispose()
        {
            // With motion null, later samples skip detection and MotionSensitivity reads 0.
            if (motion != null)
            {
                motion.Dispose();
                motion = null;
            }

            if (lastCaptured32bppPixels != null)
            {
                // Zeroes the last camera frame before dropping the reference.
                Array.Clear(lastCaptured32bppPixels, 0, lastCaptured32bppPixels.Length);
                lastCaptured32bppPixels = null;
            }

            if (cron != null)
            {
                cron.Stop();
                cron = null;
            }
        }

        // Create bitmap
        public WriteableBitmap GetLastCapturedBmp()
        {
            // Size comes from vidFormat, so a format must have been reported before this call.
            WriteableBitmap bmp = new WriteableBitmap(vidFormat.PixelWidth, vidFormat.PixelHeight);

            // In 32-bit mode the grey conversion is also stored, so this grey path is taken
            // whenever a frame has been processed; the ARGB branch runs only when the grey buffer
            // is null.
            if (lastCaptured8bppPixels != null)
            {
                bmp = WriteableBitmapEx.From8bppByteArray(bmp, lastCaptured8bppPixels);
            }
            else if (lastCaptured32bppPixels != null)
            {
                bmp = WriteableBitmapEx.From32bppByteArray(bmp, lastCaptured32bppPixels);
            }
            else if (motion.MasterBmp != null)
                bmp = WriteableBitmapEx.From8bppByteArray(bmp, motion.MasterBmp);

            if (bmp == null)
                return null;

            return bmp;
        }

        public WriteableBitmap GetLastMotionCapturedBmp(bool overlayMotionPixels=true)
        {
            // Falls back to the device's desired format when no OnFormatChange has arrived yet.
            if (vidFormat == null)
                vidFormat = CaptureSource.VideoCaptureDevice.DesiredFormat;

            WriteableBitmap bmp = new WriteableBitmap(vidFormat.PixelWidth, vidFormat.PixelHeight);

            if (lastMotionDetectBmp != null)
            {
                // Decodes the snapshot by the current format's layout: four bytes per pixel for
                // ARGB, one otherwise.
                if (vidFormat.PixelFormat == PixelFormatType.Format32bppArgb)
                {
                    bmp = WriteableBitmapEx.From32bppByteArray(bmp, lastMotionDetectBmp);
                }
                else
                {
                    bmp = WriteableBitmapEx.From8bppByteArray(bmp, lastMotionDetectBmp);
                }
            }
            else if (lastCaptured8bppPixels != null)
            {
                bmp = WriteableBitmapEx.From8bppByteArray(bmp, lastCaptured8bppPixels);
            }
            else if (lastCaptured32bppPixels != null)
            {
                bmp = WriteableBitmapEx.From32bppByteArray(bmp, lastCaptured32bppPixels);
            }

            // no captured frames yet, return no bitmap:
            if (bmp == null)
                return null;

            WriteableBitmap bmpWithMotion = bmp;
            // Paints the detector's last motion pixels red on top of the frame.
            if (overlayMotionPixels)
                bmpWithMotion = motion.PaintMotionPixels(bmp, Colors.Red);

            return bmpWithMotion;
        }

        public WriteableBitmap GetLastMotionPixelBmp()
        {
            // Zero motion pixels leaves nothing to draw, so no bitmap is made.
            if (lastMotionPixelCount == 0)
                return null;

            // Starts from an empty bitmap so only the red motion pixels appear.
            WriteableBitmap motionPixelBmp = new WriteableBitmap(vidFormat.PixelWidth, vidFormat.PixelHeight);
            return motion.PaintMotionPixels(motionPixelBmp, Colors.Red);
        }

        public void Reset()
        {
            // Buffers are set to null rather than cleared, so the next sample allocates them at
            // its own length.
            lastCaptured8bppPixels = null;
            lastCaptured32bppPixels = null;
            motion.MasterBmp = null;
            MotionDetecting = false;
            // frames is cleared but the FPS stopwatch keeps running; a new FPS window needs
            // ResetFPS as well, as OnCaptureStarted does.
            frames = 0;
            lastGetMotionPixelsCountDuration_ms = 0;
        }

        //##### FPS Start #####
        Stopwatch startCapture;
        int frames;
        int lastMotionPixelCount;
        /// <summary>
        /// Copy of the frame that started the latest motion event; Reset does not clear it, so it
        /// outlives format changes.
        /// </summary>
        byte[] lastMotionDetectBmp;

        /// <summary>
        /// Milliseconds the last copy, conversion and count took; Reset and ResetFPS clear it.
        /// </summary>
        public int lastGetMotionPixelsCountDuration_ms;

        public void ResetFPS()
        {
            frames = 0;
            lastGetMotionPixelsCountDuration_ms = 0;
            // Created on first use, which also covers reading FPS before capture starts.
            if (startCapture == null)
                startCapture = new Stopwatch();

            startCapture.Reset();
            startCapture.Start();
        }
        //##### FPS End #####

        private int bpp(PixelFormatType pixelFormat)
        {
            // Bits per pixel for the two handled formats; any other value throws.
            switch (pixelFormat)
            {
                case PixelFormatType.Format8bppGrayscale:
                    return 8;
                case PixelFormatType.Format32bppArgb:
                    return 32;
            }
            throw new Exception("Unknown pixelFormat");
        }

        // Will convert a 32bppPixels ARGB buffer to 8bppPixels buffer
        byte[] To8bppByteArray(byte[] ARGB32bppBuffer)
        {
            // One grey byte per 4-byte pixel: for 640x480 that is 307,200 bytes.
            byte[] bitmapArray = new byte[ARGB32bppBuffer.Length / 4];

            int counter = 0;
            // counter equals i / 4, the pixel index; the buffer length must be a multiple of four,
            // or i + 3 runs past the end.
            for (int i = 0; i < ARGB32bppBuffer.Length; i = i + 4)
            {
                // Each pixel is stored little-endian as blue, green, red, alpha.
                bitmapArray[counter] = ARGBTo8bpp(ARGB32bppBuffer[i + 3], ARGB32bppBuffer[i + 2], ARGB32bppBuffer[i + 1], ARGB32bppBuffer[i]);
                counter++;
            }

            return bitmapArray;
        }

        public byte ARGBTo8bpp(byte alpha, byte red, byte green, byte blue)
        {
            // Plain average with integer division: red 200, green 100 and blue 30 give 330 / 3 =
            // 110. The sum is at most 765, so it fits before dividing, and alpha is not used.
            byte grey = (byte)((red + green + blue) / 3);

            // Packs opaque alpha and grey into all three channels; the byte cast keeps only the
            // low eight bits, the blue channel, so the result equals grey.
            int argb = 0xff << 24 | grey << 16 | grey << 8 | grey;
            return (byte)argb;
        }
    }
}
