// Stand-in for the Windows audio host's WASAPI capture: a capture endpoint of the device folder
// (see CoreAudio.cs) is heard by playing its file over and over, paced in real time like a device.
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Threading;

namespace NAudio.CoreAudioApi
{
    public class WasapiCapture : IWaveIn
    {
        private readonly MMDevice _device;
        private WaveFormat _waveFormat;
        private Thread _thread;
        private volatile bool _stopRequested;

        public WasapiCapture(MMDevice captureDevice)
        {
            _device = captureDevice;
        }

        public event EventHandler<WaveInEventArgs> DataAvailable;
        public event EventHandler<StoppedEventArgs> RecordingStopped;

        /// <summary>
        /// Until it is set, the format of the endpoint's file.
        /// </summary>
        public WaveFormat WaveFormat
        {
            get
            {
                if (_waveFormat == null)
                {
                    using (var reader = new WaveFileReader(_device.ID))
                    {
                        return reader.WaveFormat;
                    }
                }
                return _waveFormat;
            }
            set { _waveFormat = value; }
        }

        /// <summary>
        /// Opens the endpoint's file, turned into WaveFormat: its rate, its channels, and 16-bit PCM
        /// or 32-bit float.
        /// </summary>
        public void StartRecording()
        {
            var reader = new WaveFileReader(_device.ID);
            WaveFormat format = _waveFormat ?? reader.WaveFormat;
            var samples = new WdlResamplingSampleProvider(new MultiplexingSampleProvider(new[] { reader.ToSampleProvider() }, format.Channels), format.SampleRate);
            IWaveProvider source = format.Encoding == WaveFormatEncoding.IeeeFloat ? samples.ToWaveProvider() : samples.ToWaveProvider16();
            _stopRequested = false;
            _thread = new Thread(() => CaptureThread(reader, source, format)) { IsBackground = true };
            _thread.Start();
        }

        /// <summary>
        /// Only asks the thread to stop, so a DataAvailable handler may call it.
        /// </summary>
        public void StopRecording()
        {
            _stopRequested = true;
        }

        /// <summary>
        /// Stops, and waits for the thread unless called from it.
        /// </summary>
        public void Dispose()
        {
            StopRecording();
            if (_thread != null && _thread != Thread.CurrentThread)
            {
                _thread.Join();
            }
        }

        /// <summary>
        /// Every 100 ms raises DataAvailable with 100 ms of audio, from the file's start again at its
        /// end, as a live input never runs dry. A muted endpoint gives zeros.
        /// </summary>
        private void CaptureThread(WaveFileReader reader, IWaveProvider source, WaveFormat format)
        {
            Exception error = null;
            try
            {
                using (reader)
                {
                    while (!_stopRequested)
                    {
                        var buffer = new byte[format.ConvertLatencyToByteSize(100)];
                        int recorded = 0;
                        while (recorded < buffer.Length && reader.Length > 0)
                        {
                            int read = source.Read(buffer, recorded, buffer.Length - recorded);
                            if (read == 0)
                            {
                                reader.Position = 0;
                            }
                            recorded += read;
                        }
                        if (_device.AudioEndpointVolume.Mute)
                        {
                            Array.Clear(buffer, 0, buffer.Length);
                        }
                        _device.AudioMeterInformation.Measure(format, buffer, buffer.Length);
                        DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
                        Thread.Sleep(100);
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
        }
    }
}
