/*
 * Runs the library's main path end to end: it lists both endpoint flows, records from the default
 * capture endpoint, then plays that recording on the default render endpoint. The recording's path
 * is read from the recorder before the recorder is disposed, and is used after. Playback runs
 * apart from Main, so the main thread blocks on an event that OnPlaybackStopped sets.
 */
using IXVEVO.Omen.VirtualAudio.AudioUtility;
using System;
using System.IO;
using System.Threading;

namespace AudioUtility.Example
{
    /// <summary>
    /// Lists the endpoints, records about three seconds from the default input, then plays the
    /// recording on the default output.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // AudioRecorder writes into LocalApplicationData/Temp, which must already exist.
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Temp"));

            AudioDevices.QueryCaptureDevices();
            AudioDevices.QueryRenderDevices();

            string recording;
            using (var recorder = new AudioRecorder(AudioDevices.GetDefaultCaptureDevice(), level => Console.WriteLine($"Input level: {level}")))
            {
                // Record gives false when it cannot start, such as when the Temp folder is
                // missing, and the program then ends without playing anything.
                if (!recorder.Record())
                {
                    return;
                }
                // The length of the recording follows this sleep, because only Stop ends it here.
                Thread.Sleep(3000);
                recorder.Stop();
                recording = recorder.GetRecordFile();
            }
            Console.WriteLine($"Recording: {recording}");

            var stopped = new ManualResetEventSlim();
            var playback = new AudioPlayback(recording, AudioDevices.GetDefaultRenderDevice(), level => Console.WriteLine($"Output level: {level}"));
            playback.OnPlaybackStopped = (sender, e) => stopped.Set();
            // The wait only happens after a successful Play, because the event is never set if
            // Play fails.
            if (playback.Play())
            {
                stopped.Wait();
            }
        }
    }
}
