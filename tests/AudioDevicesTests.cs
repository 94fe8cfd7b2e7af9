/*
 * Checks AudioDevices against the stub device folder. Each test creates its endpoints as WAV files
 * through DeviceFolder, calls the static queries, and compares both their results and the lines
 * written to folder.Log. Together the tests pin down these rules: endpoints sort by name, lookups
 * match part of a name and are case-sensitive, legacy lists cut names to 31 characters, and
 * default lookups give null or false instead of throwing when a flow has no endpoints.
 */
using IXVEVO.Omen.VirtualAudio.AudioUtility;
using NAudio.CoreAudioApi;
using System.Linq;
using Xunit;

namespace AudioUtility.Tests
{
    public class AudioDevicesTests
    {
        [Fact]
        public void ListsCaptureAndRenderEndpointsByName()
        {
            using (var folder = new DeviceFolder())
            {
                folder.AddCapture("Microphone B");
                folder.AddCapture("Microphone A");
                folder.AddRender("Speakers");

                // Microphone B is added before Microphone A, but the stub enumerator sorts file
                // paths ordinally, so A comes first.
                Assert.Equal(new[] { "Microphone A", "Microphone B" }, AudioDevices.QueryCaptureDevices().Select(d => d.FriendlyName));
                Assert.Equal(new[] { "Speakers" }, AudioDevices.QueryRenderDevices().Select(d => d.FriendlyName));
                // Each query logs one line per endpoint with its flow, name and state.
                Assert.Contains("Capture Device Name=Microphone A State=Active", folder.Log.ToString());
                Assert.Contains("Render Device Name=Speakers State=Active", folder.Log.ToString());
            }
        }

        [Fact]
        public void FindsEndpointByPartOfItsName()
        {
            using (var folder = new DeviceFolder())
            {
                string id = folder.AddCapture("USB Headset Microphone");
                folder.AddRender("USB Headset Earphones");

                // "Headset" is part of "USB Headset Microphone", so that endpoint is found, and
                // its ID is the file path that AddCapture returned.
                Assert.Equal(id, AudioDevices.GetCaptureDevice("Headset").ID);
                Assert.Equal("USB Headset Earphones", AudioDevices.GetRenderDevice("Earphones").FriendlyName);
                // The lower-case "headset" finds nothing, which shows the match is case-sensitive.
                Assert.Null(AudioDevices.GetCaptureDevice("headset"));
                // No render name contains "Monitor", so the lookup returns null and logs a warning
                // instead of throwing.
                Assert.Null(AudioDevices.GetRenderDevice("Monitor"));
                Assert.Contains("[WARN] GetRenderDevice Can't Get Render Device by name Monitor", folder.Log.ToString());
            }
        }

        [Fact]
        public void LegacyListsCutNamesToWinmmLength()
        {
            using (var folder = new DeviceFolder())
            {
                folder.AddCapture("Line In", channels: 2);
                folder.AddCapture("Microphone Array with a very long name");
                folder.AddRender("Headphones with a name over 31 characters");

                // The 38-character name keeps only its first 31 characters, "Microphone Array with
                // a very lo", while "Line In" is short enough to stay whole.
                Assert.Equal(new[] { "Line In", "Microphone Array with a very lo" }, AudioDevices.QueryCaptureDevicesName());
                Assert.Contains("Device 0: Line In, 2 channels", folder.Log.ToString());
                // The second capture endpoint reports 1 channel because it was added without the
                // channels argument.
                Assert.Contains("Device 1: Microphone Array with a very lo, 1 channels", folder.Log.ToString());
                var render = Assert.Single(AudioDevices.QueryRenderDevicesV2());
                // The cut leaves the 31st character, a space, at the end of the name.
                Assert.Equal("Headphones with a name over 31 ", render.ProductName);
                // This value comes from the fixed 2 in the stub's WaveOut, not from the file.
                Assert.Equal(2, render.Channels);
            }
        }

        [Fact]
        public void WmiQueryLogsEachEndpointsProperties()
        {
            using (var folder = new DeviceFolder())
            {
                string id = folder.AddCapture("Microphone");
                folder.AddRender("Speakers");

                // A single WMI query covers both capture and render endpoints.
                AudioDevices.QueryAudioDevicesWMI();

                string log = folder.Log.ToString();
                Assert.Contains("Name:Microphone", log);
                Assert.Contains($"DeviceID:{id}", log);
                Assert.Contains("Name:Speakers", log);
                // Splitting on Status:OK yields one more piece than there are matches, so 3 pieces
                // means 2 endpoints were logged.
                Assert.Equal(2, log.Split("Status:OK").Length - 1);
            }
        }

        [Fact]
        public void DefaultsServeEveryRole()
        {
            using (var folder = new DeviceFolder())
            {
                folder.AddCapture("Microphone B");
                folder.AddCapture("Microphone A");
                folder.AddRender("Speakers");

                // The first endpoint in name order is the default, so Microphone A wins even
                // though it was added second.
                Assert.Equal("Microphone A", AudioDevices.GetDefaultCaptureDevice().FriendlyName);
                Assert.Equal("Speakers", AudioDevices.GetDefaultRenderDevice().FriendlyName);
                // Both role methods return true and fill all three out parameters with that same
                // default endpoint.
                Assert.True(AudioDevices.GetDeafultCaptureRoles(out MMDevice communication, out MMDevice console, out MMDevice media));
                Assert.All(new[] { communication, console, media }, d => Assert.Equal("Microphone A", d.FriendlyName));
                Assert.True(AudioDevices.GetDefaultRenderRoles(out communication, out console, out media));
                Assert.All(new[] { communication, console, media }, d => Assert.Equal("Speakers", d.FriendlyName));
            }
        }

        [Fact]
        public void DefaultsAreNullOrFalseWithoutEndpoints()
        {
            using (var folder = new DeviceFolder())
            {
                // With no endpoints, the stub's GetDefaultAudioEndpoint throws a COMException;
                // AudioDevices logs it and returns null.
                Assert.Null(AudioDevices.GetDefaultCaptureDevice());
                Assert.Null(AudioDevices.GetDefaultRenderDevice());
                // The role methods report false and leave every out parameter null.
                Assert.False(AudioDevices.GetDeafultCaptureRoles(out MMDevice communication, out MMDevice console, out MMDevice media));
                Assert.All(new[] { communication, console, media }, Assert.Null);
                Assert.False(AudioDevices.GetDefaultRenderRoles(out communication, out console, out media));
                Assert.All(new[] { communication, console, media }, Assert.Null);
                Assert.Contains("[ERROR] GetDefaultRenderDevice() exception=System.Runtime.InteropServices.COMException", folder.Log.ToString());
            }
        }

        [Fact]
        public void SetDefaultCaptureDeviceRefusesNull()
        {
            // A null device is refused with false, and no device folder is set up for this test.
            Assert.False(AudioDevices.SetDefaultCaptureDevice(null));
        }
    }
}
