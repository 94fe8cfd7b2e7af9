/*
 * Sets up a throwaway audio device tree for tests: a temporary root with capture and render
 * subfolders, named by environment variables, while standard output is captured. Capture endpoints
 * are WAV sine files made by WriteSine, and render endpoints are empty files. ReadSamples drains a
 * sample provider into one array. Create the folder before the code under test reads the
 * variables, and dispose it to restore output and variables and delete the tree.
 */
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

// The tests share the process's environment and standard output.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AudioUtility.Tests
{
    /// <summary>
    /// A temporary device folder that AUDIO_DEVICES_DIR points at, also made LocalApplicationData
    /// through XDG_DATA_HOME. Standard output goes to Log while it lives.
    /// </summary>
    public sealed class DeviceFolder : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so these keep the values from before
        /// the swap and Dispose can put them back.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private readonly string _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public DeviceFolder()
        {
            Root = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(Root, "capture"));
            Directory.CreateDirectory(Path.Combine(Root, "render"));
            Environment.SetEnvironmentVariable("AUDIO_DEVICES_DIR", Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
            // Log's initializer has already run, so Log is non-null here.
            Console.SetOut(Log);
        }

        public string Root { get; }
        public StringWriter Log { get; } = new StringWriter();

        /// <summary>
        /// A capture endpoint whose sound is a 440 Hz sine of amplitude 0.5, in 16-bit PCM.
        /// </summary>
        public string AddCapture(string name, int sampleRate = 8000, int channels = 1, double seconds = 0.5)
        {
            return WriteSine(Path.Combine(Root, "capture", name + ".wav"), sampleRate, channels, seconds);
        }

        public string AddRender(string name)
        {
            string path = Path.Combine(Root, "render", name + ".wav");
            File.WriteAllBytes(path, new byte[0]);
            return path;
        }

        public static string WriteSine(string path, int sampleRate, int channels, double seconds)
        {
            using (var writer = new WaveFileWriter(path, new WaveFormat(sampleRate, 16, channels)))
            {
                // Frame count is truncated: 8000 Hz for 0.5 s gives 4000 frames, and with two
                // channels 8000 samples.
                for (int n = 0; n < (int)(sampleRate * seconds); n++)
                {
                    // The writer converts each float to 16-bit PCM.
                    float sample = 0.5f * (float)Math.Sin(2 * Math.PI * 440 * n / sampleRate);
                    for (int c = 0; c < channels; c++)
                    {
                        writer.WriteSample(sample);
                    }
                }
            }
            return path;
        }

        public static float[] ReadSamples(ISampleProvider provider)
        {
            var samples = new List<float>();
            var buffer = new float[4096];
            int read;
            // Reading stops only when Read returns 0, so a provider that never ends would loop
            // forever.
            while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
            {
                samples.AddRange(new ArraySegment<float>(buffer, 0, read));
            }
            return samples.ToArray();
        }

        public void Dispose()
        {
            Console.SetOut(_console);
            Environment.SetEnvironmentVariable("AUDIO_DEVICES_DIR", null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
            // Deletes recursively, removing every endpoint file that was added.
            Directory.Delete(Root, true);
        }
    }
}
