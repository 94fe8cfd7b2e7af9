// Stand-in for the Windows audio host's legacy winmm device lists, over the endpoints of the device
// folder (see CoreAudio.cs): waveIn lists the capture endpoints, waveOut the render endpoints.
using NAudio.CoreAudioApi;
using System.Linq;

namespace NAudio.Wave
{
    public static class WaveIn
    {
        public static int DeviceCount => WaveOut.Endpoints(DataFlow.Capture).Count();

        public static WaveInCapabilities GetCapabilities(int devNumber)
        {
            MMDevice device = WaveOut.Endpoints(DataFlow.Capture).ElementAt(devNumber);
            using (var reader = new WaveFileReader(device.ID))
            {
                return new WaveInCapabilities(WaveOut.ProductName(device), reader.WaveFormat.Channels);
            }
        }
    }

    public static class WaveOut
    {
        public static int DeviceCount => Endpoints(DataFlow.Render).Count();

        public static WaveOutCapabilities GetCapabilities(int devNumber)
        {
            // Channels is always 2 here, whereas winmm reports the device's own channel count.
            return new WaveOutCapabilities(ProductName(Endpoints(DataFlow.Render).ElementAt(devNumber)), 2);
        }

        /// <summary>
        /// winmm's product name field holds at most 31 characters.
        /// </summary>
        internal static string ProductName(MMDevice device)
        {
            string name = device.FriendlyName;
            return name.Length > 31 ? name.Substring(0, 31) : name;
        }

        internal static MMDeviceCollection Endpoints(DataFlow dataFlow)
        {
            return new MMDeviceEnumerator().EnumerateAudioEndPoints(dataFlow, DeviceState.Active);
        }
    }

    public struct WaveInCapabilities
    {
        internal WaveInCapabilities(string productName, int channels)
        {
            ProductName = productName;
            Channels = channels;
        }

        public string ProductName { get; }
        public int Channels { get; }
    }

    public struct WaveOutCapabilities
    {
        internal WaveOutCapabilities(string productName, int channels)
        {
            ProductName = productName;
            Channels = channels;
        }

        public string ProductName { get; }
        public int Channels { get; }
    }
}
