// Stand-in for the Windows audio host (Core Audio over COM), which Linux does not have. Its devices
// are a folder of WAV files named by the AUDIO_DEVICES_DIR setting: capture/<name>.wav is an active
// input endpoint whose sound is that file, render/<name>.wav an active output endpoint that is
// written to when something plays on it. The folder is read on each call.
using NAudio.Wave;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow
    {
        Render,
        Capture
    }

    [Flags]
    public enum DeviceState
    {
        Active = 1
    }

    public enum Role
    {
        Console,
        Multimedia,
        Communications
    }

    public enum AudioClientShareMode
    {
        Shared
    }

    public class MMDeviceEnumerator
    {
        /// <summary>
        /// The endpoints of the flow, ordered by name. Every endpoint is Active.
        /// </summary>
        public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask)
        {
            var devices = new List<MMDevice>();
            string root = Environment.GetEnvironmentVariable("AUDIO_DEVICES_DIR");
            if (!string.IsNullOrEmpty(root) && (stateMask & DeviceState.Active) != 0)
            {
                string folder = Path.Combine(root, dataFlow == DataFlow.Capture ? "capture" : "render");
                if (Directory.Exists(folder))
                {
                    devices.AddRange(Directory.GetFiles(folder, "*.wav").OrderBy(f => f, StringComparer.Ordinal).Select(f => new MMDevice(f)));
                }
            }

            return new MMDeviceCollection(devices);
        }

        /// <summary>
        /// The first endpoint of the flow serves every role. Without one it throws as the host does
        /// (element not found).
        /// </summary>
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            MMDevice device = EnumerateAudioEndPoints(dataFlow, DeviceState.Active).FirstOrDefault();
            if (device == null)
            {
                throw new COMException("Element not found.", unchecked((int)0x80070490));
            }

            return device;
        }
    }

    public class MMDeviceCollection : IEnumerable<MMDevice>
    {
        private readonly List<MMDevice> _devices;

        internal MMDeviceCollection(List<MMDevice> devices)
        {
            _devices = devices;
        }

        public IEnumerator<MMDevice> GetEnumerator()
        {
            return _devices.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// One endpoint: its ID is the file's path. The meter and the mute belong to the endpoint, so
    /// every MMDevice of the same file shares them.
    /// </summary>
    public class MMDevice
    {
        private static readonly ConcurrentDictionary<string, AudioMeterInformation> Meters = new ConcurrentDictionary<string, AudioMeterInformation>();
        private static readonly ConcurrentDictionary<string, AudioEndpointVolume> Volumes = new ConcurrentDictionary<string, AudioEndpointVolume>();

        internal MMDevice(string id)
        {
            ID = id;
        }

        public string ID { get; }
        public string FriendlyName => Path.GetFileNameWithoutExtension(ID);
        public DeviceState State => DeviceState.Active;
        public AudioMeterInformation AudioMeterInformation => Meters.GetOrAdd(ID, id => new AudioMeterInformation());
        public AudioEndpointVolume AudioEndpointVolume => Volumes.GetOrAdd(ID, id => new AudioEndpointVolume());

        public override string ToString()
        {
            return FriendlyName;
        }
    }

    public class AudioMeterInformation
    {
        /// <summary>
        /// The peak, 0 to 1, of the latest buffer played or recorded on the endpoint.
        /// </summary>
        public float MasterPeakValue { get; private set; }

        /// <summary>
        /// Takes the peak of a buffer of 16-bit PCM or 32-bit float samples.
        /// </summary>
        internal void Measure(WaveFormat format, byte[] buffer, int count)
        {
            float peak = 0;
            int bytesPerSample = format.BitsPerSample / 8;
            for (int i = 0; i + bytesPerSample <= count; i += bytesPerSample)
            {
                float sample = format.Encoding == WaveFormatEncoding.IeeeFloat ? BitConverter.ToSingle(buffer, i) : BitConverter.ToInt16(buffer, i) / 32768f;
                peak = Math.Max(peak, Math.Abs(sample));
            }

            MasterPeakValue = Math.Min(peak, 1);
        }
    }

    /// <summary>
    /// A muted input endpoint records silence.
    /// </summary>
    public class AudioEndpointVolume
    {
        public bool Mute { get; set; }
    }
}
