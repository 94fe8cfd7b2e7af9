/*
 * Records one endpoint into a 44.1 kHz stereo WAV file in the local application-data Temp folder
 * and reports a level to an optional callback. Record disposes any earlier capture and writer,
 * builds a fresh WasapiCapture, unmutes the endpoint and starts capturing. Each DataAvailable
 * buffer updates the level, is appended to the file, and stops the capture once 30 seconds are
 * written. The file is complete only after RecordingStopped closes the writer and raises
 * RecordingStoppedEvent.
 */
using IXVEVO.Omen.Core.Common.Extensions;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.IO;
using System.Linq;

namespace IXVEVO.Omen.VirtualAudio.AudioUtility
{
    public class AudioRecorder : IDisposable
    {
        private IWaveIn _captureDevice;
        private WaveFileWriter _writer;
        private string _outputFilename;
        private MMDevice _selectedRecordDevice;
        /// <summary>
        /// The folder is not created here; if it is missing, the writer throws inside Record and
        /// the error is logged.
        /// </summary>
        private readonly string _outputFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp");
        private const int SAMPLE_RATE = 44100;

        private readonly Action<int> _inputLevelUpdateCallback;

        public EventHandler<StoppedEventArgs> RecordingStoppedEvent { get; set; }

        public AudioRecorder(MMDevice selectedRecordDevice, Action<int> inputLevelUpdateCallback = null)
        {
            _selectedRecordDevice = selectedRecordDevice;
            _inputLevelUpdateCallback = inputLevelUpdateCallback;
        }

        /// <summary>
        /// Stop sets this false as soon as it asks the capture to stop, before the file is
        /// finalized.
        /// </summary>
        public bool IsRecording { get; private set; }

        public void Dispose()
        {
            Cleanup();
        }

        public bool Record()
        {
            try
            {
                // Cleanup always leaves _captureDevice null, so every call creates a new capture.
                Cleanup();

                if (_captureDevice == null)
                {
                    _captureDevice = CreateWaveInDevice();
                }
                    
                // Unmuting changes the endpoint's system mute setting, so the file doesn't hold
                // silence.
                _selectedRecordDevice.AudioEndpointVolume.Mute = false;
                // The same format always gives the same name, so each recording overwrites the
                // last one; here the name is "WasapiCapture 44kHz stereo.wav", because 44100 /
                // 1000 is 44 in integer division.
                _outputFilename = GetFileName();
                _writer = new WaveFileWriter(Path.Combine(_outputFolder, _outputFilename), _captureDevice.WaveFormat);
                _captureDevice.StartRecording();
                IsRecording = true;
            }
            catch (Exception ex)
            {
                LoggingExtensions.LogError($"AudioRecorder.Record() exception: {ex}");
            }
            return IsRecording;
        }

        public bool Stop()
        {
            if (_captureDevice != null)
            {
                // The writer is closed later, when RecordingStopped fires, not here.
                _captureDevice.StopRecording();
                IsRecording = false;
            }
            return !IsRecording;
        }

        private string GetFileName()
        {
            string deviceType = _captureDevice.GetType().Name;
            string sampleRate = $"{(_captureDevice.WaveFormat.SampleRate / 1000)}kHz";
            string channel = _captureDevice.WaveFormat.Channels == 1 ? "mono" : "stereo";

            return deviceType + " " + sampleRate + " " + channel + ".wav";
        }

        /// <summary>
        /// Valid only after Record has set the name; before that, Path.Combine gets null and
        /// throws.
        /// </summary>
        public string GetRecordFile()
        {
            return Path.Combine(_outputFolder, _outputFilename);
        }

        private IWaveIn CreateWaveInDevice()
        {
            int channels = 2;

            var capture = new WasapiCapture(_selectedRecordDevice)
            {
                WaveFormat = new WaveFormat(SAMPLE_RATE, channels)
            };

            capture.DataAvailable += OnDataAvailable;
            capture.RecordingStopped += OnRecordingStopped;

            return capture;
        }

        private void Cleanup()
        {
            if (_captureDevice != null)
            {
                // The handlers are detached before disposal, so a stop raised while disposing
                // reaches neither OnRecordingStopped nor RecordingStoppedEvent.
                _captureDevice.DataAvailable -= OnDataAvailable;
                _captureDevice.RecordingStopped -= OnRecordingStopped;

                _captureDevice.Dispose();
                _captureDevice = null;
            }

            FinalizeWaveFile();
        }

        private void FinalizeWaveFile()
        {
            _writer?.Dispose();
            _writer = null;
        }

        private void OnDataAvailable(object sender, WaveInEventArgs e)
        {
            int inputLevel = (int)GetInputLevel(e);
            _inputLevelUpdateCallback?.Invoke(inputLevel);

            _writer.Write(e.Buffer, 0, e.BytesRecorded);
            // 16-bit stereo at 44100 Hz averages 176400 bytes per second, so the limit is reached
            // at 5292000 bytes.
            var seconds = (int)(_writer.Length / _writer.WaveFormat.AverageBytesPerSecond);
            if (seconds >= 30)
            {
                Stop();
            }
        }

        /// <summary>
        /// Reads the buffer as interleaved 16-bit stereo. The left-channel maximum is turned into a
        /// percent of full scale and multiplied by 10, so a maximum of 3277 gives about 100. Only
        /// the recorded bytes count, and fewer than 4 give 0.
        /// </summary>
        private static double GetInputLevel(WaveInEventArgs e)
        {
            int numOfChannels = 2;
            int numOfBytesPerChannel = 2;
            // A 1764-byte buffer holds 441 left/right sample pairs.
            int numOfSamples = e.BytesRecorded / numOfChannels / numOfBytesPerChannel;
            var channelLeft = new short[numOfSamples];
            var channelRight = new short[numOfSamples];

            for (int i = 0; i < numOfSamples; i++)
            {
                var byteIndex = i * numOfChannels * numOfBytesPerChannel;
                channelLeft[i] = BitConverter.ToInt16(e.Buffer, byteIndex);
                channelRight[i] = BitConverter.ToInt16(e.Buffer, byteIndex + numOfBytesPerChannel);
            }

            return channelLeft.DefaultIfEmpty().Max() / 327.68 * 10d;
        }

        /// <summary>
        /// The writer is disposed before subscribers run, so they find a complete WAV file.
        /// </summary>
        private void OnRecordingStopped(object sender, StoppedEventArgs e)
        {
            FinalizeWaveFile();
            RecordingStoppedEvent?.Invoke(sender, e);
        }
    }
}
