/*
 * Plays WAV files through AudioPlayback onto a render endpoint of the stub device folder, whose
 * WasapiOut writes everything it plays into the endpoint's own file. The first test compares that
 * file with the source sample by sample. The second walks through Play, Pause, Play, Stop and Play
 * again, counting stop events. The third checks that an empty or missing path makes Play return
 * false and log the error.
 */
using IXVEVO.Omen.VirtualAudio.AudioUtility;
using NAudio.Wave;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Xunit;

namespace AudioUtility.Tests
{
    public class AudioPlaybackTests
    {
        [Fact]
        public void PlaysFileToItsEndIntoRenderEndpoint()
        {
            using (var folder = new DeviceFolder())
            {
                string render = folder.AddRender("Speakers");
                string file = DeviceFolder.WriteSine(Path.Combine(folder.Root, "tone.wav"), 8000, 1, 0.5);
                var levels = new ConcurrentQueue<int>();
                var stopped = new ManualResetEventSlim();
                // AudioPlayback calls levels.Enqueue with each output level as it is measured.
                var playback = new AudioPlayback(file, AudioDevices.GetRenderDevice("Speakers"), levels.Enqueue);
                playback.OnPlaybackStopped = (sender, e) => stopped.Set();

                Assert.True(playback.Play());
                // The stub plays in real time on its own thread, so the test waits up to 5 s for
                // OnPlaybackStopped, which is raised once the source is used up.
                Assert.True(stopped.Wait(5000));
                Assert.True(playback.IsStopped);
                // Every level must lie between 0 and 100, and at least one must be above zero
                // because the tone is not silent.
                Assert.All(levels, level => Assert.InRange(level, 0, 100));
                Assert.Contains(levels, level => level > 0);

                float[] input;
                using (var reader = new AudioFileReader(file))
                {
                    input = DeviceFolder.ReadSamples(reader);
                }
                using (var reader = new WaveFileReader(render))
                {
                    // The endpoint file holds 32-bit float stereo at the source's rate. Each mono
                    // input sample appears in both channels, so the output has twice as many
                    // samples: input n sits at 2n and 2n+1.
                    Assert.Equal(WaveFormat.CreateIeeeFloatWaveFormat(8000, 2), reader.WaveFormat);
                    float[] output = DeviceFolder.ReadSamples(reader.ToSampleProvider());
                    Assert.Equal(input.Length * 2, output.Length);
                    for (int n = 0; n < input.Length; n++)
                    {
                        Assert.Equal(input[n], output[2 * n]);
                        Assert.Equal(input[n], output[2 * n + 1]);
                    }
                }
            }
        }

        [Fact]
        public void PausesResumesAndStops()
        {
            using (var folder = new DeviceFolder())
            {
                folder.AddRender("Speakers");
                // A 5-second tone outlasts the whole sequence, so no stop comes from reaching the
                // end of the file.
                string file = DeviceFolder.WriteSine(Path.Combine(folder.Root, "tone.wav"), 8000, 1, 5);
                int stoppedCount = 0;
                var playback = new AudioPlayback(file, AudioDevices.GetRenderDevice("Speakers"));
                playback.OnPlaybackStopped = (sender, e) => Interlocked.Increment(ref stoppedCount);

                Assert.True(playback.Play());
                Assert.True(playback.Pause());
                Assert.False(playback.IsPlayed);
                Assert.True(playback.Play());
                Assert.False(playback.IsPaused);
                Assert.True(playback.Stop());
                Assert.False(playback.IsPlayed);
                // The stub's Stop joins its thread, which raises PlaybackStopped before exiting,
                // so the count is already 1 when Stop returns.
                Assert.Equal(1, stoppedCount);
                // Play works again after a Stop.
                Assert.True(playback.Play());
                Assert.True(playback.Stop());
            }
        }

        [Fact]
        public void PlayWithoutAFileFails()
        {
            using (var folder = new DeviceFolder())
            {
                folder.AddRender("Speakers");

                // Both an empty path and a missing file make Play return false; the missing file
                // is logged as a FileNotFoundException.
                Assert.False(new AudioPlayback("", AudioDevices.GetRenderDevice("Speakers")).Play());
                Assert.False(new AudioPlayback(Path.Combine(folder.Root, "missing.wav"), AudioDevices.GetRenderDevice("Speakers")).Play());
                Assert.Contains("[ERROR] AudioPlayback.Play() exception: System.IO.FileNotFoundException", folder.Log.ToString());
            }
        }
    }
}
