// Stand-in for the Windows audio host's WMI: Win32_SoundDevice answers with the endpoints of the
// device folder (see CoreAudio.cs), and any other class finds nothing.
using NAudio.CoreAudioApi;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string _queryString;

        public ManagementObjectSearcher(string queryString)
        {
            _queryString = queryString;
        }

        public List<ManagementObject> Get()
        {
            var found = new List<ManagementObject>();
            // Only the class name after FROM is read, so every endpoint comes back for any
            // Win32_SoundDevice query; real WMI also applies WHERE clauses.
            Match match = Regex.Match(_queryString, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase);
            if (match.Success && match.Groups[1].Value.Equals("Win32_SoundDevice", StringComparison.OrdinalIgnoreCase))
            {
                var enumerator = new MMDeviceEnumerator();
                foreach (DataFlow flow in new[] { DataFlow.Capture, DataFlow.Render })
                {
                    foreach (MMDevice device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
                    {
                        found.Add(new ManagementObject(device));
                    }
                }
            }

            return found;
        }
    }

    public class ManagementObject
    {
        internal ManagementObject(MMDevice device)
        {
            Properties = new List<PropertyData>
            {
                new PropertyData("Name", device.FriendlyName),
                new PropertyData("DeviceID", device.ID),
                new PropertyData("Status", "OK")
            };
        }

        public List<PropertyData> Properties { get; }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }
}
