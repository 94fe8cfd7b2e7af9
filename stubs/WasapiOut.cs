// Stand-in for the Windows audio host's WASAPI output: what is played on a render endpoint of the
// device folder (see CoreAudio.cs) is written into its file, paced in real time like a device.
using NAudio.CoreAudioApi;
using System;
using System.Threading;

namespace NAudio.Wave
{
    public class WasapiOut : IWavePlayer
    {
        private readonly MMDevice _device;
        private readonly int _latency;
        private readonly object _lock = new object();
        private IWaveProvider _source;
        private WaveFileWriter _writer;
        private Thread _thread;

        public WasapiOut(MMDevice device, AudioClientShareMode shareMode, bool useEventSync, int latency)
        {
            _device = device;
            _latency = latency;
        }

        public event EventHandler<StoppedEventArgs> PlaybackStopped;

        public PlaybackState PlaybackState { get; private set; }
        public float Volume { get; set; } = 1;
        public WaveFormat OutputWaveFormat => _source?.WaveFormat;

        public void Init(IWaveProvider waveProvider)
        {
            _source = waveProvider;
        }

        /// <summary>
        /// The first Play after Init begins the endpoint's file; a Play after Pause resumes.
        /// </summary>
        public void Play()
        {
            lock (_lock)
            {
                if (_thread == null)
                {
                    _writer = new WaveFileWriter(_device.ID, _source.WaveFormat);
                    _thread = new Thread(PlayThread) { IsBackground = true };
                    _thread.Start();
                }
                PlaybackState = PlaybackState.Playing;
                Monitor.PulseAll(_lock);
            }
        }

        public void Pause()
        {
            lock (_lock)
            {
                if (PlaybackState == PlaybackState.Playing)
                {
                    PlaybackState = PlaybackState.Paused;
                }
            }
        }

        /// <summary>
        /// Ends the thread and waits for it, unless called from it (a PlaybackStopped handler).
        /// </summary>
        public void Stop()
        {
            Thread thread;
            lock (_lock)
            {
                thread = _thread;
                PlaybackState = PlaybackState.Stopped;
                Monitor.PulseAll(_lock);
            }
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Every latency, reads one latency's worth of audio into the file and the endpoint's meter,
        /// until the source ends or Stop is called. Then finishes the file and raises PlaybackStopped.
        /// </summary>
        private void PlayThread()
        {
            Exception error = null;
            try
            {
                var buffer = new byte[_source.WaveFormat.ConvertLatencyToByteSize(_latency)];
                while (true)
                {
                    lock (_lock)
                    {
                        while (PlaybackState == PlaybackState.Paused)
                        {
                            Monitor.Wait(_lock);
                        }
                        if (PlaybackState == PlaybackState.Stopped)
                        {
                            break;
                        }
                    }

                    int read = _source.Read(buffer, 0, buffer.Length);
                    if (read == 0)
                    {
                        break;
                    }
                    _writer.Write(buffer, 0, read);
                    _device.AudioMeterInformation.Measure(_source.WaveFormat, buffer, read);

                    lock (_lock)
                    {
                        if (PlaybackState == PlaybackState.Playing)
                        {
                            Monitor.Wait(_lock, _latency);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }

            lock (_lock)
            {
                _writer.Dispose();
                _writer = null;
                _thread = null;
                PlaybackState = PlaybackState.Stopped;
            }
            PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
        }
    }
}
