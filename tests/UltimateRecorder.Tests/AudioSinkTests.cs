/*
 * Drives MyAudioSink straight through its AudioSink callbacks with synthetic 100 ms buffers of 16
 * kHz mono 16-bit PCM, always calling Started before any Samples. The first test checks the volume
 * reported for each buffer and the detection edges against volumeThreshold. The second records
 * into saved/ in isolated storage and checks which buffers reach the WAV file and the header
 * fields written at stop.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Windows.Media;
using SecurityToolkit;
using Xunit;

namespace UltimateRecorder.Tests
{
    public class AudioSinkTests
    {
        /// <summary>
        /// 16000 samples a second of 2 bytes each make 32000 bytes a second, so one second of data
        /// is 32000 bytes and 100 ms is 3200.
        /// </summary>
        private static readonly AudioFormat Pcm16k = new AudioFormat(WaveFormatType.Pcm, 16000, 16, 1);

        /// <summary>100 ms of samples of the given magnitude, alternating in sign.</summary>
        private static byte[] Buffer100ms(short magnitude)
        {
            // 1600 samples of 2 bytes fill 3200 bytes; every sample has absolute value magnitude,
            // so the mean amplitude equals magnitude, e.g. 3000 for Buffer100ms(3000).
            var b = new byte[3200];
            for (int i = 0; i < 1600; i++) BitConverter.GetBytes((short)(i % 2 == 0 ? magnitude : -magnitude)).CopyTo(b, i * 2);
            return b;
        }

        [Fact]
        public void VolumeIsTheMeanAmplitudeAndDetectionIsRaisedOnCrossingsOnly()
        {
            var sink = new MyAudioSink { volumeThreshold = 1000 };
            var detected = new List<bool>();
            var volumes = new List<int>();
            sink.AudioDetected += (s, e) => detected.Add(e.Value);
            sink.AudioVolumeChange += (s, e) => volumes.Add(e.Value);
            ((AudioSink)sink).Started(Pcm16k);
            foreach (short m in new short[] { 500, 3000, 3000, 500, 500 })
                ((AudioSink)sink).Samples(0, 1000000, Buffer100ms(m));

            Assert.Equal(new[] { 500, 3000, 3000, 500, 500 }, volumes);
            // With the threshold at 1000, going from 500 to 3000 raises true, the second 3000
            // raises nothing, going from 3000 to 500 raises false and the last 500 raises nothing.
            Assert.Equal(new[] { true, false }, detected);
            Assert.False(sink.AudioDetecting);

            // No 16-bit magnitude can pass int.MaxValue, so even the loudest buffer adds no edge.
            sink.volumeThreshold = int.MaxValue;
            ((AudioSink)sink).Samples(0, 1000000, Buffer100ms(short.MaxValue));
            Assert.Equal(new[] { true, false }, detected);
        }

        [Fact]
        public void RecordingSkipsTheFirst200msSilenceAndPausesThenStopsGrowingAtTheMaximum()
        {
            PhoneApp.ClearStore();
            AppSettings.SaveSetting(AppSettings.Settings.SilenceThreshold, "100");
            var sink = new MyAudioSink { maxWavSize_sec = 1 };
            using (var store = IsolatedStorageFile.GetUserStoreForApplication()) store.CreateDirectory("saved");
            sink.StartRecord("saved/rec", true, true);
            ((AudioSink)sink).Started(Pcm16k);
            Action<short> feed = m => ((AudioSink)sink).Samples(0, 1000000, Buffer100ms(m));

            feed(2000); feed(2000);     // the first 200 ms
            feed(50);                   // silence
            feed(2000);                 // written
            sink.PauseRecord(true);
            feed(2000);                 // paused
            sink.PauseRecord(false);
            feed(2000);                 // written
            sink.StopRecord();
            Assert.False(sink.isRecording);
            // Two of the six buffers are written, 2 x 3200 = 6400 data bytes, after the 44-byte
            // header.
            Assert.Equal(6400 + 44, PhoneApp.ReadSaved("rec_0.wav").Length);

            // Twelve buffers are 1.2 s of sound, but maxWavSize_sec = 1 caps the data at 32000
            // bytes.
            sink.StartRecord("saved/max.wav", false, false);
            for (int i = 0; i < 12; i++) feed(2000);
            Assert.Equal(1, sink.RecDuration_sec);
            sink.StopRecord();
            // The saved name drops the given extension and adds the length in whole seconds: 1
            // here, and 0 for the 0.2 s recording above.
            var wav = PhoneApp.ReadSaved("max_1.wav");
            Assert.Equal(32000 + 44, wav.Length);
            // Standard WAV layout: the RIFF size at offset 4 is the data size plus 36, then the
            // sample rate at 24, the byte rate at 28, bits per sample at 34 and the data size at
            // 40.
            Assert.Equal(32000 + 36, BitConverter.ToInt32(wav, 4));
            Assert.Equal(16000, BitConverter.ToInt32(wav, 24));
            Assert.Equal(32000, BitConverter.ToInt32(wav, 28));
            Assert.Equal(16, BitConverter.ToInt16(wav, 34));
            Assert.Equal(32000, BitConverter.ToInt32(wav, 40));
        }
    }
}
