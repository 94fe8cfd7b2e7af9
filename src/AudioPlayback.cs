/*
 * Plays one audio file through a chosen render endpoint with WASAPI in shared mode and reports a
 * 0–100 level to an optional callback. Play opens the file the first time it runs, wraps it in a
 * SampleChannel and a MeteringSampleProvider, and starts a WasapiOut. Pause keeps the player,
 * while Stop disposes the player and the reader, so the next Play reopens the file from the start.
 * Levels come from two sources: the stream meter, and a 50 ms timer that polls the endpoint's peak
 * meter.
 */
using IXVEVO.Omen.Core.Common.Extensions;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Timers;

namespace IXVEVO.Omen.VirtualAudio.AudioUtility
{
    public class AudioPlayback
    {
        private IWavePlayer _wavePlayer;
        private string _fileName;
        private AudioFileReader _audioFileReader;
        private Action<float> _setVolumeDelegate;
        private MMDevice _playbackDevice;
        private readonly Action<int> _outputLevelUpdateCallback;
        /// <summary>
        /// Attached only when CreateWaveOut builds a player, so it must be set before Play; later
        /// changes don't reach the current player.
        /// </summary>
        public EventHandler<StoppedEventArgs> OnPlaybackStopped { get; set; }
        private Timer _timer = new Timer();

        /// <summary>
        /// The timer is wired only when a callback is given; without one, starting it raises no
        /// handled ticks.
        /// </summary>
        public AudioPlayback(string waveFile,MMDevice selectedAudioDevice, Action<int> outputLevelUpdateCallback = null)
        {
            _fileName = waveFile;
            _playbackDevice = selectedAudioDevice;

            if (outputLevelUpdateCallback != null)
            {
                _timer.Stop();
                _timer.Interval = 50;
                _timer.Elapsed += Timer_Tick;
                _outputLevelUpdateCallback = outputLevelUpdateCallback;
            }
        }
        private void Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                // MasterPeakValue runs from 0 to 1, so 0.237 becomes 24; exceptions, for example
                // from a removed device, are swallowed.
                int level = (int)Math.Round(_playbackDevice.AudioMeterInformation.MasterPeakValue * 100);
                _outputLevelUpdateCallback?.Invoke(level);
            }
            catch (Exception)
            {
                // ignore
            }
        }
        public bool IsPlayed => _wavePlayer != null && _wavePlayer.PlaybackState == PlaybackState.Playing;
        
        public bool IsPaused =>_wavePlayer != null && _wavePlayer.PlaybackState == PlaybackState.Paused;
        public bool IsStopped => _wavePlayer == null || _wavePlayer.PlaybackState == PlaybackState.Stopped;

        /// <summary>
        /// An existing player that isn't playing is resumed in place; otherwise the file is opened
        /// afresh. With no player and no file name, the method returns false.
        /// </summary>
        public bool Play()
        {
            if (_wavePlayer != null)
            {
                if (_wavePlayer.PlaybackState != PlaybackState.Playing)
                {
                    _wavePlayer.Play();
                    _timer?.Start();
                }
            }
            else if (!string.IsNullOrEmpty(_fileName))
            {
                try
                {
                    CreateWaveOut();
                    ISampleProvider sampleChannel = CreateInputStream(_fileName);
                    // Passing false keeps the samples as 32-bit float.
                    _wavePlayer.Init(sampleChannel, false);
                    _wavePlayer.Play();
                    _timer?.Start();
                }
                catch (Exception ex)
                {
                    LoggingExtensions.LogError($"AudioPlayback.Play() exception: {ex}");
                }
            }

            return IsPlayed;
        }

        public bool Pause()
        {
            if (_wavePlayer != null && _wavePlayer.PlaybackState == PlaybackState.Playing)
            {
                _wavePlayer.Pause();
                _timer?.Stop();
            }
            return IsPaused;
        }

        public bool Stop()
        {
            // Acts only after Play opened a reader; CloseWaveOut then disposes both the player and
            // the reader.
            if (_audioFileReader != null)
            {
                _audioFileReader.Position = 0;
                _timer?.Stop();
                CloseWaveOut();
            }

            return IsStopped;
        }

        private ISampleProvider CreateInputStream(string fileName)
        {
            _audioFileReader = new AudioFileReader(fileName);

            // Passing true turns mono sources into stereo.
            var sampleChannel = new SampleChannel(_audioFileReader, true);

            _setVolumeDelegate = (vol) => sampleChannel.Volume = vol;

            var postVolumeMeter = new MeteringSampleProvider(sampleChannel);
            postVolumeMeter.StreamVolume += OnPostVolumeMeter;

            return postVolumeMeter;
        }

        private void CreateWaveOut()
        {
            CloseWaveOut();

            var useEventSync = true;

            // 300 is the latency in milliseconds.
            _wavePlayer = new WasapiOut(_playbackDevice, AudioClientShareMode.Shared, useEventSync, 300);
            _wavePlayer.PlaybackStopped += OnPlaybackStopped;
        }

        private void CloseWaveOut()
        {
            // The player is stopped and disposed before the reader it pulls samples from.
            if (_wavePlayer != null)
            {
                _wavePlayer.Stop();
                _wavePlayer.Dispose();
                _wavePlayer = null;
            }
            if (_audioFileReader != null)
            {
                _audioFileReader.Dispose();
                _setVolumeDelegate = null;
                _audioFileReader = null;
            }
        }
        private void OnPostVolumeMeter(object sender, StreamVolumeEventArgs e)
        {
            // Maps the first channel's peak from −60..+3 dB onto 0–100: a peak of 1.0 is 0 dB,
            // giving 60/63·100 = 95, and a zero peak gives −∞, which is clamped to −60 and gives
            // 0.
            float maxDecibel = 3;
            float minDecibel = -60;

            var peak = e.MaxSampleValues[0];
            var decibelBefore = (float)(20 * Math.Log10(peak));
            float decibel = decibelBefore < minDecibel ? minDecibel : decibelBefore;
            decibel = decibel > maxDecibel ? maxDecibel : decibel;
            var level = (int)(((decibel - minDecibel) / (maxDecibel - minDecibel)) * 100);
            _outputLevelUpdateCallback?.Invoke(level);
        }
    }
}
