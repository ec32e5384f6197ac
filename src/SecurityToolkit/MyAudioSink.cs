/*
 * Receives microphone buffers through the AudioSink callbacks and computes each buffer's mean
 * absolute amplitude. It raises the volume, data and threshold-crossing events, and while
 * recording it appends the raw bytes to an isolated-storage file. StartRecord opens the file
 * behind a 44-byte placeholder header, OnSamples appends PCM data and counts it in dataBytes, and
 * StopRecord rewrites the header from the captured format and that count, then renames the file
 * with its length in seconds. The locker object makes OnSamples' checks and writes take turns with
 * StartRecord and StopRecord, so a buffer is not written to a stream StopRecord has disposed.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows.Media;
using Venetasoft.WP7;

namespace SecurityToolkit
{
    /// <summary>
    /// Measures the microphone's volume, raises AudioDetected when it crosses volumeThreshold,
    /// and records the sound into a WAV file in isolated storage.
    /// </summary>
    public class MyAudioSink : AudioSink, IDisposable
    {
        AudioFormat audioFormat;
        Stream wavStream;
        string wavPath;
        /// <summary>
        /// Count of audio bytes written after the header; it drives RecDuration_sec, the size cap
        /// and both length fields of the header.
        /// </summary>
        long dataBytes;
        bool paused;
        /// <summary>
        /// Capture time already discarded, in 100-ns ticks, so 2,000,000 ticks is 200 ms.
        /// </summary>
        long skippedFirst_ticks;
        bool skipFirst200ms;
        /// <summary>
        /// Read from settings at StartRecord; with SkipSilence on, buffers whose mean amplitude is
        /// below it are not written.
        /// </summary>
        int silenceThreshold;
        object locker = new object();

        /// <summary>
        /// Whether the last buffer was above volumeThreshold; AudioDetected fires only when this
        /// flips.
        /// </summary>
        public bool AudioDetecting;

        /// <summary>
        /// Mean absolute amplitude above which sound is detected; int.MaxValue turns detection off.
        /// </summary>
        public int volumeThreshold = int.MaxValue;

        /// <summary>
        /// The recording stops growing at this length; 0 means no limit.
        /// </summary>
        public int maxWavSize_sec;

        public event EventHandler<ValueEventArgs<bool>> AudioDetected;
        public event EventHandler<ValueEventArgs<int>> AudioVolumeChange;
        public event EventHandler<ValueEventArgs<byte[]>> CapturedAudio;

        public bool SkipSilence { get; set; }
        public int Volume { get; private set; }
        public bool isRecording { get; private set; }
        public DateTime StartRecordDate { get; private set; }

        /// <summary>
        /// Whole seconds of written audio: 16 kHz mono 16-bit is 32,000 bytes a second, so 100,000
        /// bytes give 3; it is 0 before any format is known.
        /// </summary>
        public int RecDuration_sec
        {
            get
            {
                int bytesPerSec = BytesPerSec;
                return bytesPerSec == 0 ? 0 : (int)(dataBytes / bytesPerSec);
            }
        }

        private int BytesPerSec
        {
            get { return audioFormat == null ? 0 : audioFormat.SamplesPerSecond * audioFormat.Channels * audioFormat.BitsPerSample / 8; }
        }

        protected override void OnCaptureStarted()
        {
        }

        protected override void OnCaptureStopped()
        {
        }

        /// <summary>
        /// Kept for the byte rate and the WAV header; until the first format arrives BytesPerSec is
        /// 0, which makes the duration 0 and turns off the size cap.
        /// </summary>
        protected override void OnFormatChange(AudioFormat audioFormat)
        {
            this.audioFormat = audioFormat;
        }

        protected override void OnSamples(long sampleTimeInHundredNanoseconds, long sampleDurationInHundredNanoseconds, byte[] sampleData)
        {
            // Mean absolute amplitude of the 16-bit samples.
            long sum = 0;
            // Two bytes per sample; an odd trailing byte is ignored, and an empty buffer gives
            // volume 0.
            int count = sampleData.Length / 2;
            // The cast to int before Math.Abs matters, since Math.Abs on the short -32768 throws
            // an overflow.
            for (int i = 0; i < count; i++)
                sum += Math.Abs((int)BitConverter.ToInt16(sampleData, i * 2));
            Volume = count == 0 ? 0 : (int)(sum / count);

            // Both events fire for every buffer, before any recording check, so listeners get data
            // even while nothing is recorded.
            if (AudioVolumeChange != null) AudioVolumeChange(this, new ValueEventArgs<int>(Volume));
            if (CapturedAudio != null) CapturedAudio(this, new ValueEventArgs<byte[]>(sampleData));

            // AudioDetected is raised only when the volume crosses the threshold.
            if (Volume > volumeThreshold)
            {
                if (!AudioDetecting)
                {
                    AudioDetecting = true;
                    if (AudioDetected != null) AudioDetected(this, new ValueEventArgs<bool>(true));
                }
            }
            else if (AudioDetecting)
            {
                AudioDetecting = false;
                if (AudioDetected != null) AudioDetected(this, new ValueEventArgs<bool>(false));
            }

            lock (locker)
            {
                if (!isRecording || wavStream == null || paused) return;
                // The first 200 ms are dropped in whole buffers: with 100 ms buffers the totals go
                // 0 then 1,000,000, both under the limit, so two are skipped and the third is
                // written.
                if (skipFirst200ms && skippedFirst_ticks < 2000000)
                {
                    skippedFirst_ticks += sampleDurationInHundredNanoseconds;
                    return;
                }
                // Dropped silent buffers are not counted, so the seconds in the file name measure
                // sound kept, not time elapsed.
                if (SkipSilence && Volume < silenceThreshold) return;

                long count2write = sampleData.Length;
                // With a 60 s cap at 32,000 bytes a second the limit is 1,920,000 bytes; a buffer
                // that would pass it is cut to the remaining bytes, and later buffers write
                // nothing.
                if (maxWavSize_sec > 0 && BytesPerSec > 0)
                    count2write = Math.Min(count2write, (long)maxWavSize_sec * BytesPerSec - dataBytes);
                if (count2write <= 0) return;

                wavStream.Write(sampleData, 0, (int)count2write);
                dataBytes += count2write;
            }
        }

        /// <summary>
        /// Starts writing the sound to filePath (".wav" is appended when missing); the header is
        /// completed by StopRecord, once the format and length are known.
        /// </summary>
        public void StartRecord(string filePath, bool skipSilence, bool skipAudioFirst200ms)
        {
            lock (locker)
            {
                // A second call while recording is ignored, so it cannot replace the open stream.
                if (isRecording) return;
                if (!filePath.ToLower().EndsWith(".wav")) filePath += ".wav";
                wavPath = filePath;
                var isoStore = IsolatedStorageFile.GetUserStoreForApplication();
                wavStream = new IsolatedStorageFileStream(wavPath, FileMode.Create, FileAccess.Write, isoStore);
                // Reserves the 44 header bytes, which StopRecord overwrites once dataBytes is
                // known.
                wavStream.Write(new byte[44], 0, 44);
                dataBytes = 0;
                paused = false;
                skippedFirst_ticks = 0;
                skipFirst200ms = skipAudioFirst200ms;
                SkipSilence = skipSilence;
                // The setting must hold an integer; it is 100 when unset.
                silenceThreshold = int.Parse(AppSettings.GetSetting(AppSettings.Settings.SilenceThreshold, "100"));
                StartRecordDate = DateTime.Now;
                isRecording = true;
            }
        }

        public void PauseRecord(bool pause)
        {
            // Paused buffers are dropped without being counted, so pauses do not lengthen the
            // recorded duration.
            paused = pause;
        }

        /// <summary>
        /// Completes the WAV header and renames the file to name_seconds.wav.
        /// </summary>
        public void StopRecord()
        {
            lock (locker)
            {
                if (!isRecording) return;
                isRecording = false;
                paused = false;

                // Falls back to a fixed PCM format when OnFormatChange never ran, so the header
                // can still be written.
                AudioFormat f = audioFormat ?? new AudioFormat(WaveFormatType.Pcm, 16000, 16, 1);
                // Bytes per sample frame, e.g. 2 for 16-bit mono; the byte-rate field is
                // SamplesPerSecond times this.
                int blockAlign = f.Channels * f.BitsPerSample / 8;
                wavStream.Position = 0;
                // BinaryWriter writes these ASCII chars as one byte each and the integers
                // little-endian, as the RIFF format expects.
                var w = new BinaryWriter(wavStream);
                w.Write(new char[] { 'R', 'I', 'F', 'F' });
                // RIFF size is the file length minus 8, that is the 36 header bytes after it plus
                // the data: 64,000 data bytes give 64,036.
                w.Write((int)(36 + dataBytes));
                w.Write(new char[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' });
                // 16 is the fmt chunk's length and the 1 that follows marks PCM.
                w.Write(16);
                w.Write((short)1);
                w.Write((short)f.Channels);
                w.Write(f.SamplesPerSecond);
                w.Write(f.SamplesPerSecond * blockAlign);
                w.Write((short)blockAlign);
                w.Write((short)f.BitsPerSample);
                w.Write(new char[] { 'd', 'a', 't', 'a' });
                w.Write((int)dataBytes);
                w.Flush();
                // The stream is closed before the move below, which needs the file free.
                wavStream.Dispose();
                wavStream = null;

                using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // saved/abc.wav recorded for 12 s becomes saved/abc_12.wav; StartRecord
                    // guarantees the last four characters are the extension, and an existing file
                    // of the new name is replaced.
                    string newPath = wavPath.Substring(0, wavPath.Length - 4) + "_" + RecDuration_sec + ".wav";
                    if (isoStore.FileExists(newPath)) isoStore.DeleteFile(newPath);
                    isoStore.MoveFile(wavPath, newPath);
                }
            }
        }

        /// <summary>
        /// Clears detection without raising AudioDetected, so a listener last told true gets no
        /// false.
        /// </summary>
        public void Reset()
        {
            Volume = 0;
            AudioDetecting = false;
        }

        /// <summary>
        /// StopRecord comes first so an open recording gets its header and final name before state
        /// is cleared.
        /// </summary>
        public void Dispose()
        {
            StopRecord();
            Reset();
        }
    }
}
