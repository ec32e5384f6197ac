/*
 * Feeds MyMediaStreamSource with video frames and PCM buffers, plays it through a MediaElement
 * created on the UI dispatcher, and then checks the samples the element received. The tests cover
 * order, timestamps, filler output on empty queues, pacing by arrival rate, cutting of long
 * queues, closing and reopening, and the debug and error events. Timestamps are in 100-ns ticks,
 * so half a second is 5,000,000. Sample bytes are read back under a lock on their stream, because
 * one stream can back more than one sample.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SecurityToolkit;
using Xunit;

namespace UltimateRecorder.Tests
{
    /// <summary>MyMediaStreamSource played by a MediaElement on the UI thread, as a player uses it.</summary>
    public class StreamSourceTests
    {
        const long HalfSecond = 5000000;

        /// <summary>
        /// Invoke runs synchronously on the UI dispatcher; the MediaElement is created and driven
        /// only there.
        /// </summary>
        static void UI(Action a) { Deployment.Current.Dispatcher.Invoke(a); }

        static MediaElement Play(MediaStreamSource source)
        {
            MediaElement me = null;
            // Source is attached in one dispatcher call and Play comes in the next, so playback
            // starts on an attached source.
            UI(() => { me = new MediaElement(); me.SetSource(source); });
            UI(() => me.Play());
            return me;
        }

        static MediaStreamSample[] Samples(MediaElement me, MediaStreamType type)
        {
            // Locks ReceivedSamples because the element adds to it while the test reads.
            lock (me.ReceivedSamples) return me.ReceivedSamples.Where(s => s.MediaStreamDescription.Type == type).ToArray();
        }

        /// <summary>The sample's bytes, read as a pipeline reads them: Count bytes from Offset.</summary>
        static byte[] Bytes(MediaStreamSample s)
        {
            // The position is set inside the lock, so two samples sharing a stream cannot move
            // each other's read position.
            lock (s.Stream)
            {
                s.Stream.Position = s.Offset;
                var b = new byte[s.Count];
                int n = 0, r;
                while (n < b.Length && (r = s.Stream.Read(b, n, b.Length - n)) > 0) n += r;
                // Take(n) trims the result if the stream ends before Count bytes.
                return b.Take(n).ToArray();
            }
        }

        /// <summary>
        /// A 640x480 frame at 4 bytes per pixel with every byte set to value, so the first byte
        /// identifies the frame.
        /// </summary>
        static byte[] Frame(byte value) { var b = new byte[640 * 480 * 4]; Array.Fill(b, value); return b; }

        /// <summary>Half a second of 16 kHz 16-bit PCM: a 440 Hz tone of the given amplitude.</summary>
        static byte[] Pcm(int amplitude)
        {
            // 8000 two-byte samples; the sine of 2π·440·i/16000 gives 440 Hz at 16 kHz, scaled by
            // amplitude and cast to short.
            var b = new byte[16000];
            for (int i = 0; i < 8000; i++)
                BitConverter.GetBytes((short)(amplitude * Math.Sin(2 * Math.PI * 440 * i / 16000))).CopyTo(b, 2 * i);
            return b;
        }

        /// <summary>
        /// Differences between consecutive timestamps; for example 0, 5e6, 15e6 gives 5e6 and 1e7.
        /// </summary>
        static long[] Steps(MediaStreamSample[] s) { return s.Skip(1).Select((x, i) => x.Timestamp - s[i].Timestamp).ToArray(); }

        [Fact]
        public void QueuedFramesAndPcmComeOutInOrderWithTimestamps()
        {
            var src = new MyMediaStreamSource();
            var frames = new[] { Frame(10), Frame(20), Frame(30) };
            var pcm = new[] { Pcm(1000), Pcm(2000), Pcm(3000) };
            foreach (var f in frames) src.AddVideoSample(new Sample(f));
            foreach (var p in pcm) src.AddAudioSample(new Sample(p));
            var me = Play(src);
            // 1.2 s of playback covers the three queued buffers and a little more.
            Thread.Sleep(1200);
            UI(() => me.Source = null);

            var audio = Samples(me, MediaStreamType.Audio);
            // Three queued buffers come out, plus one or two of silence after the queue empties.
            Assert.InRange(audio.Length, 4, 5);
            Assert.Equal(pcm, audio.Take(3).Select(Bytes));
            // The fourth buffer is 16000 zero bytes, the silence filler.
            Assert.Equal(new byte[16000], Bytes(audio[3]));
            Assert.All(Steps(audio), d => Assert.Equal(HalfSecond, d));

            // Capped at the queue length: 2 left → 0.5 s, 1 left → 1 s.
            var video = Samples(me, MediaStreamType.Video);
            Assert.Equal(frames, video.Select(Bytes));
            // Expected video times are 0, 0.5 s and 1.5 s.
            Assert.Equal(new long[] { 0, HalfSecond, 3 * HalfSecond }, video.Select(s => s.Timestamp));
        }

        [Fact]
        public void VideoIsPacedByTheArrivalRate()
        {
            // One frame, a pause, then eleven: a slow arrival rate with more than ten frames queued.
            var src = new MyMediaStreamSource(true, false);
            // Records each arrival so that GetAverage gives the arrival rate; with the 2.6 s gap
            // it is asserted to fall between 1.5 and 7.9 per second.
            var rate = new TimeAverage(20);
            for (int i = 0; i < 12; i++)
            {
                // The pause after the first frame lowers the average rate while still leaving
                // eleven frames to queue.
                if (i == 1) Thread.Sleep(2600);
                src.AddVideoSample(new Sample(Frame((byte)i)));
                rate.AddSample();
            }
            double fps = rate.GetAverage(20);
            Assert.InRange(fps, 1.5, 7.9);

            var me = Play(src);
            Thread.Sleep(1100);
            UI(() => me.Source = null);
            var video = Samples(me, MediaStreamType.Video);
            Assert.Empty(Samples(me, MediaStreamType.Audio));
            // Frames come out in arrival order, each one known by its first byte.
            Assert.Equal(Enumerable.Range(0, video.Length).Select(i => (byte)i), video.Select(s => Bytes(s)[0]));
            var steps = Steps(video);
            Assert.True(steps.Length >= 2);
            Assert.Equal(TimeSpan.FromSeconds(1 / 8.0).Ticks, steps[0]);         // 11 queued: forced up to 8
            // The next step must follow the measured rate within 2 percent; for example, 4 fps
            // allows 0.245–0.255 s.
            Assert.InRange(steps[1], TimeSpan.FromSeconds(0.98 / fps).Ticks, TimeSpan.FromSeconds(1.02 / fps).Ticks);
        }

        [Fact]
        public void EmptyQueuesGiveBlackThenTheLastFrameAndSilence()
        {
            var src = new MyMediaStreamSource();
            var buffering = new List<MediaStreamType>();
            // The handler locks the list because the event can fire while the test reads it.
            src.Buffering += (s, e) => { lock (buffering) buffering.Add(e.Value); };
            var me = Play(src);
            // Playback starts on empty queues, and the frame arrives about 300 ms in.
            Thread.Sleep(300);
            src.AddVideoSample(new Sample(Frame(7)));
            Thread.Sleep(1900);
            UI(() => me.Source = null);

            var audio = Samples(me, MediaStreamType.Audio);
            // About 2.2 s of play gives five to seven silent buffers, each half a second after the
            // previous one from 0.
            Assert.InRange(audio.Length, 5, 7);
            Assert.All(audio, a => Assert.Equal(new byte[16000], Bytes(a)));
            Assert.Equal(Enumerable.Range(0, audio.Length).Select(i => i * HalfSecond), audio.Select(a => a.Timestamp));

            var video = Samples(me, MediaStreamType.Video);
            // The element asks one sample ahead: black at 0 s and 1 s, then the frame, then it again.
            Assert.Equal(4, video.Length);
            Assert.Equal(new byte[640 * 480 * 4], Bytes(video[0]));
            Assert.Equal(new byte[640 * 480 * 4], Bytes(video[1]));
            Assert.Equal(Frame(7), Bytes(video[2]));
            Assert.Equal(Frame(7), Bytes(video[3]));   // the last frame again, its stream reused
            // Each video sample here is one second after the previous.
            Assert.Equal(new long[] { 0, 2 * HalfSecond, 4 * HalfSecond, 6 * HalfSecond }, video.Select(v => v.Timestamp));
            lock (buffering)
            {
                // Every silent audio sample raised Buffering, while only three of the four video
                // samples did.
                Assert.Equal(audio.Length, buffering.Count(t => t == MediaStreamType.Audio));
                Assert.Equal(3, buffering.Count(t => t == MediaStreamType.Video));
            }
        }

        /// <summary>
        /// With 60 frames and 25 buffers, both over the limits of 50 and 20 named in the debug
        /// messages, playback is expected to start at frame 50 and buffer 20, keeping the newest 10
        /// and 5. With exactly 50 and 20, nothing is cut.
        /// </summary>
        [Theory]
        [InlineData(60, 25, 50, 20)]
        [InlineData(50, 20, 0, 0)]
        public void LongQueuesAreCutToTheNewest(int frames, int buffers, int firstFrame, int firstBuffer)
        {
            var src = new MyMediaStreamSource();
            var debug = new List<string>();
            src.OnDebugInfo += (s, e) => { lock (debug) debug.Add(e.Message); };
            for (int i = 0; i < frames; i++) src.AddVideoSample(new Sample(Frame((byte)i)));
            for (int i = 0; i < buffers; i++) src.AddAudioSample(new Sample(Pcm(100 * i)));
            var me = Play(src);
            Thread.Sleep(250);
            // Pausing stops further requests so the queue counts stay still, and the short sleep
            // lets a request already in flight finish.
            UI(() => me.Pause());
            Thread.Sleep(50);

            Assert.Equal(Pcm(100 * firstBuffer), Bytes(Samples(me, MediaStreamType.Audio)[0]));
            // What was neither cut nor delivered must still be queued.
            Assert.Equal(buffers - firstBuffer - Samples(me, MediaStreamType.Audio).Length, src.AudioBufferListCount);
            var video = Samples(me, MediaStreamType.Video);
            Assert.Equal(firstFrame, Bytes(video[0])[0]);
            Assert.Equal(frames - firstFrame - video.Length, src.VideoBufferListCount);
            lock (debug)
            {
                Assert.Equal(frames > 50, debug.Contains(" videoBufferList.Count > 50 => clean..."));
                Assert.Equal(buffers > 20, debug.Contains(" audioBufferList.Count > 20 => clean..."));
            }
            UI(() => me.Source = null);
        }

        [Fact]
        public void ClearingOrReplacingTheSourceClosesItAndDisposeEndsIt()
        {
            var src = new MyMediaStreamSource();
            var debug = new List<string>();
            // The listener throws after recording each message, and samples must still be
            // delivered.
            src.OnDebugInfo += (s, e) => { lock (debug) debug.Add(e.Message); throw new Exception("faulty listener"); };
            for (int i = 0; i < 3; i++) { src.AddVideoSample(new Sample(Frame(9))); src.AddAudioSample(new Sample(Pcm(500))); }
            var me = Play(src);
            Thread.Sleep(700);
            // Clearing Source must close the element, empty both queues and log CloseMedia().
            UI(() => me.Source = null);
            UI(() => Assert.Equal(MediaElementState.Closed, me.CurrentState));
            Assert.Equal(0, src.VideoBufferListCount + src.AudioBufferListCount);
            int received;
            lock (me.ReceivedSamples) received = me.ReceivedSamples.Count;
            Assert.True(received >= 4);     // delivered despite the throwing listener
            lock (debug) Assert.Contains("CloseMedia()", debug);

            // Reopened: time starts at zero again and the old last frame is gone (black).
            UI(() => me.SetSource(src));
            UI(() => me.Play());
            Thread.Sleep(200);
            MediaStreamSample[] again;
            // Skips the first run's samples so only the reopened run is checked.
            lock (me.ReceivedSamples) again = me.ReceivedSamples.Skip(received).ToArray();
            var video = again.First(s => s.MediaStreamDescription.Type == MediaStreamType.Video);
            Assert.Equal(0, video.Timestamp);
            Assert.Equal(new byte[640 * 480 * 4], Bytes(video));
            Assert.Equal(0, again.First(s => s.MediaStreamDescription.Type == MediaStreamType.Audio).Timestamp);

            // Replaced: the old source is closed, then disposed.
            src.AddVideoSample(new Sample(Frame(1)));
            // Replacing the source must close the old one, which empties its queue, including the
            // frame just added.
            UI(() => me.SetSource(new MyMediaStreamSource(false, true)));
            Assert.Equal(0, src.VideoBufferListCount);
            Thread.Sleep(100);
            src.Dispose();
            // After Dispose, adding either kind of sample is expected to throw
            // NullReferenceException.
            Assert.Throws<NullReferenceException>(() => src.AddVideoSample(new Sample(Frame(1))));
            Assert.Throws<NullReferenceException>(() => src.AddAudioSample(new Sample(Pcm(1))));
            UI(() => me.Source = null);
        }

        [Fact]
        public void DebugAndErrorEventsFire()
        {
            var src = new MyMediaStreamSource();
            var debug = new List<string>();
            var errors = new List<Venetasoft.WP7.ErrorEventArgs>();
            src.OnDebugInfo += (s, e) => { lock (debug) debug.Add(e.Message); };
            src.OnErrorMessage += (s, e) => { lock (errors) errors.Add(e); };
            // Null samples are queued to reach the error paths: each kind reports one error and
            // nothing is delivered.
            src.AddVideoSample(null);
            src.AddAudioSample(null);
            var me = Play(src);
            Thread.Sleep(300);
            UI(() => me.Source = null);

            Assert.Empty(me.ReceivedSamples);
            lock (debug)
            {
                Assert.Contains("OpenMediaAsync", debug);
                // The null still counts as a queued entry in the debug message.
                Assert.Contains(debug, m => m.StartsWith("GetSampleAsync(Video) - videoBufferList.Count: 1"));
            }
            lock (errors)
            {
                Assert.Equal(2, errors.Count);
                Assert.Contains(errors, e => e.Message.Contains("::GetVideoSample") && e.Message.Contains("null sample!"));
                Assert.Contains(errors, e => e.Message.Contains("::GetAudioSample") && e.Message.Contains("audio sample is null!"));
            }
        }
    }
}
