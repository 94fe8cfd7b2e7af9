/*
 * Records from a stub capture endpoint through AudioRecorder and checks the WAV file it leaves in
 * Temp under folder.Root. The first test records about one second from an endpoint that starts
 * muted, and inspects the file both from inside the stop handler and afterwards. The second leaves
 * out the Temp folder so that Record fails. The third never calls Stop and waits for the recorder
 * to end the recording by itself.
 */
using IXVEVO.Omen.VirtualAudio.AudioUtility;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace AudioUtility.Tests
{
    public class AudioRecorderTests
    {
        [Fact]
        public void RecordsInputIntoLocalApplicationData()
        {
            using (var folder = new DeviceFolder())
            {
                Directory.CreateDirectory(Path.Combine(folder.Root, "Temp"));
                // AddCapture returns the file path; its file name without the extension is the
                // stub endpoint's FriendlyName, which GetCaptureDevice matches against.
                MMDevice device = AudioDevices.GetCaptureDevice(Path.GetFileNameWithoutExtension(folder.AddCapture("Microphone", 22050)));
                device.AudioEndpointVolume.Mute = true;
                var levels = new ConcurrentQueue<int>();
                var stopped = new ManualResetEventSlim();
                TimeSpan heard = TimeSpan.Zero;
                string file;
                using (var recorder = new AudioRecorder(device, levels.Enqueue))
                {
                    // A subscriber may open the recording as soon as it is told of the stop.
                    recorder.RecordingStoppedEvent = (sender, e) =>
                    {
                        using (var reader = new WaveFileReader(recorder.GetRecordFile()))
                        {
                            // The value of heard is set in the handler and checked below, after
                            // stopped.Wait, against the same 0.8 to 1.5 s range as the file.
                            heard = reader.TotalTime;
                        }
                        stopped.Set();
                    };
                    Assert.True(recorder.Record());
                    // Record clears the mute, so the recording holds sound instead of the zeros a
                    // muted stub endpoint produces.
                    Assert.False(device.AudioEndpointVolume.Mute);
                    Thread.Sleep(1000);
                    // The stub's StopRecording only sets a flag and returns, so the stop event has
                    // to be awaited separately.
                    Assert.True(recorder.Stop());
                    Assert.True(stopped.Wait(5000));
                    file = recorder.GetRecordFile();
                }

                // The file sits in Temp under folder.Root and has a fixed name that does not
                // depend on the endpoint's name.
                Assert.Equal(Path.Combine(folder.Root, "Temp", "WasapiCapture 44kHz stereo.wav"), file);
                Assert.NotEmpty(levels);
                // One second at 100 ms per stub buffer is about ten buffers; the range leaves room
                // for timing slack on either side.
                Assert.InRange(heard.TotalSeconds, 0.8, 1.5);
                using (var reader = new WaveFileReader(file))
                {
                    // The recording is 44.1 kHz 16-bit stereo whatever the endpoint file's own
                    // format is; the stub converts the audio to that format.
                    Assert.Equal(new WaveFormat(44100, 16, 2), reader.WaveFormat);
                    Assert.InRange(reader.TotalTime.TotalSeconds, 0.8, 1.5);
                    float[] samples = DeviceFolder.ReadSamples(reader.ToSampleProvider());
                    // A peak between 0.45 and 0.55 is not zero, so this is not the silence a muted
                    // endpoint would record.
                    Assert.InRange(samples.Max(), 0.45f, 0.55f);
                    // Every frame has equal left and right samples.
                    Assert.All(Enumerable.Range(0, samples.Length / 2), n => Assert.Equal(samples[2 * n], samples[2 * n + 1]));
                }
            }
        }

        [Fact]
        public void RecordFailsWithoutTempFolder()
        {
            using (var folder = new DeviceFolder())
            {
                folder.AddCapture("Microphone");
                using (var recorder = new AudioRecorder(AudioDevices.GetDefaultCaptureDevice()))
                {
                    // Without Temp, Record logs a DirectoryNotFoundException, returns false, and
                    // leaves IsRecording false.
                    Assert.False(recorder.Record());
                    Assert.False(recorder.IsRecording);
                }
                Assert.Contains("[ERROR] AudioRecorder.Record() exception: System.IO.DirectoryNotFoundException", folder.Log.ToString());
            }
        }

        [Fact]
        public void RecordingStopsItselfAtThirtySeconds()
        {
            using (var folder = new DeviceFolder())
            {
                Directory.CreateDirectory(Path.Combine(folder.Root, "Temp"));
                folder.AddCapture("Microphone");
                var stopped = new ManualResetEventSlim();
                string file;
                using (var recorder = new AudioRecorder(AudioDevices.GetDefaultCaptureDevice()))
                {
                    recorder.RecordingStoppedEvent = (sender, e) => stopped.Set();
                    Assert.True(recorder.Record());
                    // Nothing calls Stop here, so the event must come from the recorder's own
                    // limit; 45 s leaves room above the 30 s cap.
                    Assert.True(stopped.Wait(TimeSpan.FromSeconds(45)));
                    Assert.False(recorder.IsRecording);
                    file = recorder.GetRecordFile();
                }

                using (var reader = new WaveFileReader(file))
                {
                    // The file must hold exactly 30 s of audio, with no tolerance.
                    Assert.Equal(TimeSpan.FromSeconds(30), reader.TotalTime);
                }
            }
        }
    }
}
