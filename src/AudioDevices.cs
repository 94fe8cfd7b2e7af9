/*
 * Looks up Windows Core Audio endpoints through NAudio. The query methods list active capture or
 * render endpoints and log each one. The Get methods pick an endpoint by a substring of its
 * friendly name or by its default role, and the WaveIn and WaveOut device numbers are listed
 * separately. Default-device changes go through an IPolicyConfig COM object, whose argument
 * layouts the nested interop types describe. Every method builds its own MMDeviceEnumerator, so no
 * state is shared between calls.
 */
using IXVEVO.Omen.Core.Common.Extensions;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;

namespace IXVEVO.Omen.VirtualAudio.AudioUtility
{
    public static class AudioDevices
    {
        /// <summary>
        /// A friendly-name fragment for the substring matching done by GetCaptureDevice and
        /// GetRenderDevice.
        /// </summary>
        public const string OMEN_CAM_VOICE_DEVICE = "OMEN Cam & Voice";
        public static IPolicyConfig GetAduioPolicyConfig()
        {
            // Creates the COM class registered under this fixed class id and casts it to
            // IPolicyConfig; any failure to create or cast throws here, and
            // SetDefaultCaptureDevice catches it.
            return (IPolicyConfig)System.Activator.CreateInstance(System.Type.GetTypeFromCLSID(new System.Guid("{870af99c-171d-4f9e-af0d-e63df40c2bc9}"), true));
        }
        public static MMDeviceCollection QueryCaptureDevices()
        {
            // Only endpoints in the Active state are returned, so disabled or unplugged
            // microphones are left out.
            var enumerator = new MMDeviceEnumerator();
            MMDeviceCollection deviceCollectionList
                = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);

            foreach (MMDevice deviceDetail in deviceCollectionList)
            {
                LoggingExtensions.LogInfo($"Capture Device Name={deviceDetail.FriendlyName} State={deviceDetail.State}");
            }

            return deviceCollectionList;
        }

        /// <summary>
        /// Returns the first active capture endpoint, in enumeration order, whose friendly name
        /// contains deviceName as a case-sensitive ordinal substring, so OMEN_CAM_VOICE_DEVICE
        /// would match a name such as "Microphone (OMEN Cam &amp; Voice)". An empty deviceName
        /// matches the first device, a null one throws, and no match logs a warning and returns
        /// null.
        /// </summary>
        public static MMDevice GetCaptureDevice(string deviceName)
        {
            var enumerator = new MMDeviceEnumerator();
            MMDeviceCollection deviceCollectionList
                = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);

            foreach (MMDevice deviceDetail in deviceCollectionList)
            {
                if (deviceDetail.FriendlyName.Contains(deviceName))
                {
                    LoggingExtensions.LogInfo($"GetCaptureDevice() Get Capture Device={deviceDetail.FriendlyName} State={deviceDetail.State}");
                    return deviceDetail;
                }    
            }

            LoggingExtensions.LogWarn("GetCaptureDevice Can't Get Render Device by name " + deviceName);

            return null;
        }

        public static List<string> QueryCaptureDevicesName()
        {
            var devices = new List<string>();
            // Uses waveIn numbering, so the name at list index n belongs to WaveIn device n.
            for (int n = 0; n < WaveIn.DeviceCount; n++)
            {
                var caps = WaveIn.GetCapabilities(n);
                LoggingExtensions.LogInfo($"Device {n}: {caps.ProductName}, {caps.Channels} channels");

                devices.Add(caps.ProductName);
            }

            return devices;
        }

        public static Dictionary<string, object> QueryAudioDevicesWMI()
        {
            var deviceList = new Dictionary<string, object>();
            // Writes every WMI property of every Win32_SoundDevice instance to the log as
            // Name:Value pairs.
            var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SoundDevice");

            var devices = searcher.Get();
            foreach (ManagementObject device in devices)
            {
                foreach (var prop in device.Properties)
                {
                    LoggingExtensions.LogInfo($"{prop.Name}:{prop.Value}");
                }
            }

            return deviceList;
        }
        public static MMDeviceCollection QueryRenderDevices()
        {
            // Same as QueryCaptureDevices, but for active playback endpoints.
            var enumerator = new MMDeviceEnumerator();
            MMDeviceCollection deviceCollectionList
                = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);

            foreach (MMDevice deviceDetail in deviceCollectionList)
            {
                LoggingExtensions.LogInfo($"Render Device Name={deviceDetail.FriendlyName} State={deviceDetail.State}");
            }

            return deviceCollectionList;
        }

        /// <summary>
        /// Mirrors GetCaptureDevice for playback: it returns the first active render endpoint whose
        /// friendly name contains deviceName, or null after a warning.
        /// </summary>
        public static MMDevice GetRenderDevice(string deviceName)
        {
            var enumerator = new MMDeviceEnumerator();
            MMDeviceCollection deviceCollectionList
                = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);

            foreach (MMDevice deviceDetail in deviceCollectionList)
            {
                if (deviceDetail.FriendlyName.Contains(deviceName))
                {
                    LoggingExtensions.LogInfo($"GetRenderDevice() Get Render Device={deviceDetail.FriendlyName} State={deviceDetail.State}");
                    return deviceDetail;
                }
            }

            LoggingExtensions.LogWarn("GetRenderDevice Can't Get Render Device by name " + deviceName);

            return null;
        }

        public static MMDevice GetDefaultRenderDevice()
        {
            try
            {
                var enumerator = new MMDeviceEnumerator();
                // Asks for the Console-role default; any exception from the enumerator, such as
                // when no default device exists, is logged and becomes null.
                return enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);
            }
            catch (System.Exception ex)
            {
                LoggingExtensions.LogError($"GetDefaultRenderDevice() exception={ex}");
            }

            return null;
        }

        public static MMDevice GetDefaultCaptureDevice()
        {
            try
            {
                var enumerator = new MMDeviceEnumerator();
                // Capture-side twin of GetDefaultRenderDevice: the Console-role default
                // microphone, or null after a logged exception.
                return enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
            }
            catch (System.Exception ex)
            {
                LoggingExtensions.LogError($"GetDefaultCaptureDevice() exception={ex}");
            }

            return null;
        }

        /// <summary>
        /// Makes the endpoint the default for the Console and then the Communications role, leaving
        /// Multimedia alone; only device.ID is passed. A null device returns false without creating
        /// the policy object. An exception is logged and gives false, and if the second call
        /// throws, the Console change has already taken effect.
        /// </summary>
        public static bool SetDefaultCaptureDevice(MMDevice device)
        {
            bool isSuccess = false;
            if (device == null) return isSuccess;

            try
            {
                var policy = GetAduioPolicyConfig();
                if (policy != null)
                {
                    policy.SetDefaultEndpoint(device.ID, ERole.eConsole);
                    policy.SetDefaultEndpoint(device.ID, ERole.eCommunications);
                }
                isSuccess = true;
            }
            catch (System.Exception ex)
            {
                LoggingExtensions.LogError($"SetDefaultCaptureDevice() exception={ex}");
            }

            return isSuccess;
        }

        /// <summary>
        /// The out values start as null and are filled in the order Communications, Console,
        /// Multimedia, and they may name one device or three. If a later lookup throws, the method
        /// returns false but the out values already filled keep their devices.
        /// </summary>
        public static bool GetDeafultCaptureRoles(out MMDevice captureCommunication, out MMDevice captureConsole, out MMDevice captureMedia)
        {
            bool isSuccess = false;
            captureCommunication = null; captureConsole = null; captureMedia = null;

            try
            {
                var enumerator = new MMDeviceEnumerator();
                captureCommunication = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
                captureConsole = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
                captureMedia = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);

                LoggingExtensions.LogInfo($"Default Capture Devices: Communication:{captureCommunication}, Console:{captureConsole},Media:{captureMedia}");

                isSuccess = true;
            }
            catch (System.Exception ex)
            {
                LoggingExtensions.LogError($"GetRenderRoles() exception={ex}");
            }

            return isSuccess;
        }
        /// <summary>
        /// Render counterpart with the same order and the same partial fill on failure; it logs
        /// nothing on success.
        /// </summary>
        public static bool GetDefaultRenderRoles(out MMDevice renderCommuication, out MMDevice renderConsole, out MMDevice renderMedia)
        {
            bool isSuccess = false;
            renderCommuication = null; renderConsole = null; renderMedia = null;

            try
            {
                var enumerator = new MMDeviceEnumerator();
                renderCommuication = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Communications);
                renderConsole = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);
                renderMedia = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);

                isSuccess = true;
            }
            catch (System.Exception ex)
            {
                LoggingExtensions.LogError($"GetRenderRoles() exception={ex}");
            }

            return isSuccess;
        }


        /// <summary>
        /// The CLR calls an IUnknown-based COM interface by vtable slot, so the members must keep
        /// this exact order: adding, removing or reordering one calls the wrong native function.
        /// pszDeviceName takes an endpoint ID string such as MMDevice.ID, not a friendly name.
        /// </summary>
        [ComImport]
        [Guid("f8679f50-850a-41cf-9c72-430f290290c8")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IPolicyConfig
        {
            HRESULT GetMixFormat([MarshalAs(UnmanagedType.LPWStr), In] string pszDeviceName, out WAVEFORMATEXTENSIBLE ppFormat);
            HRESULT GetDeviceFormat([MarshalAs(UnmanagedType.LPWStr), In] string pszDeviceName, [MarshalAs(UnmanagedType.Bool), In] bool bDefault, out WAVEFORMATEXTENSIBLE ppFormat);
            HRESULT ResetDeviceFormat([MarshalAs(UnmanagedType.LPWStr), In] string pszDeviceName);
            HRESULT SetDeviceFormat([MarshalAs(UnmanagedType.LPWStr), In] string pszDeviceName, [MarshalAs(UnmanagedType.LPStruct), In] WAVEFORMATEXTENSIBLE pEndpointFormat, [MarshalAs(UnmanagedType.LPStruct), In] WAVEFORMATEXTENSIBLE pMixFormat);
            HRESULT GetProcessingPeriod([MarshalAs(UnmanagedType.LPWStr), In] string pszDeviceName, [MarshalAs(UnmanagedType.Bool), In] bool bDefault, out long pmftDefaultPeriod, out long pmftMinimumPeriod);
            HRESULT SetProcessingPeriod([MarshalAs(UnmanagedType.LPWStr), In] string pszDeviceName, long pmftPeriod);
            HRESULT GetShareMode([MarshalAs(UnmanagedType.LPWStr), In] string pszDeviceName, out DeviceShareMode pMode);
            HRESULT SetShareMode([MarshalAs(UnmanagedType.LPWStr), In] string pszDeviceName, [In] DeviceShareMode mode);
            HRESULT GetPropertyValue([MarshalAs(UnmanagedType.LPWStr), In] string pszDeviceName, [MarshalAs(UnmanagedType.Bool), In] bool bFxStore, ref PROPERTYKEY pKey, out PROPVARIANT pv);
            HRESULT SetPropertyValue([MarshalAs(UnmanagedType.LPWStr), In] string pszDeviceName, [MarshalAs(UnmanagedType.Bool), In] bool bFxStore, [In] ref PROPERTYKEY pKey, ref PROPVARIANT pv);
            /// <summary>
            /// The role is marshaled as a 32-bit unsigned value from ERole, so eConsole passes 0
            /// and eCommunications passes 2.
            /// </summary>
            HRESULT SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr), In] string pszDeviceName, [MarshalAs(UnmanagedType.U4), In] ERole role);
            HRESULT SetEndpointVisibility([MarshalAs(UnmanagedType.LPWStr), In] string pszDeviceName, [MarshalAs(UnmanagedType.Bool), In] bool bVisible);
        }

        /// <summary>
        /// Speaker-position bits for a channel mask, combined with OR: stereo is FrontLeft |
        /// FrontRight = 0x3, and adding FrontCenter, LowFrequency, BackLeft and BackRight gives
        /// 0x3F.
        /// </summary>
        [System.Flags]
        public enum WaveMask
        {
            None = 0,
            FrontLeft = 0x1,
            FrontRight = 0x2,
            FrontCenter = 0x4,
            LowFrequency = 0x8,
            BackLeft = 0x10,
            BackRight = 0x20,
            FrontLeftOfCenter = 0x40,
            FrontRightOfCenter = 0x80,
            BackCenter = 0x100,
            SideLeft = 0x200,
            SideRight = 0x400,
            TopCenter = 0x800,
            TopFrontLeft = 0x1000,
            TopFrontCenter = 0x2000,
            TopFrontRight = 0x4000,
            TopBackLeft = 0x8000,
            TopBackCenter = 0x10000,
            TopBackRight = 0x20000,
        }

        /// <summary>
        /// Pack = 2 keeps the fields back to back: five shorts and two ints give 2+2+4+4+2+2+2 = 18
        /// bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        public class WAVEFORMATEX
        {
            public short wFormatTag;
            public short nChannels;
            public int nSamplesPerSec;
            public int nAvgBytesPerSec;
            public short nBlockAlign;
            public short wBitsPerSample;
            public short cbSize;
        }

        /// <summary>
        /// The three fields at offset 0 overlap, so writing one overwrites the others. The
        /// extension is 22 bytes: a 2-byte shared field, a 4-byte mask and a 16-byte GUID.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 1)]
        public class WAVEFORMATEXTENSIBLE : WAVEFORMATEX
        {
            [FieldOffset(0)]
            public short wValidBitsPerSample;
            [FieldOffset(0)]
            public short wSamplesPerBlock;
            [FieldOffset(0)]
            public short wReserved;
            [FieldOffset(2)]
            public WaveMask dwChannelMask;
            [FieldOffset(6)]
            public System.Guid SubFormat;
        }

        /// <summary>
        /// An 8-byte header holds varType and three reserved words, and every value field shares
        /// offset 8. Only the member that matches varType holds meaningful data, and writing one
        /// member overwrites the rest.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 1)]
        public struct PROPVARIANT
        {
            [FieldOffset(0)]
            public ushort varType;
            [FieldOffset(2)]
            public ushort wReserved1;
            [FieldOffset(4)]
            public ushort wReserved2;
            [FieldOffset(6)]
            public ushort wReserved3;
            [FieldOffset(8)]
            public byte bVal;
            [FieldOffset(8)]
            public sbyte cVal;
            [FieldOffset(8)]
            public ushort uiVal;
            [FieldOffset(8)]
            public short iVal;
            [FieldOffset(8)]
            public uint uintVal;
            [FieldOffset(8)]
            public int intVal;
            [FieldOffset(8)]
            public ulong ulVal;
            [FieldOffset(8)]
            public long lVal;
            [FieldOffset(8)]
            public float fltVal;
            [FieldOffset(8)]
            public double dblVal;
            [FieldOffset(8)]
            public short boolVal;
            [FieldOffset(8)]
            public System.IntPtr pclsidVal;
            [FieldOffset(8)]
            public System.IntPtr pszVal;
            [FieldOffset(8)]
            public System.IntPtr pwszVal;
            [FieldOffset(8)]
            public System.IntPtr punkVal;
            [FieldOffset(8)]
            public PROPARRAY ca;
            [FieldOffset(8)]
            public System.Runtime.InteropServices.ComTypes.FILETIME filetime;
        }

        /// <summary>
        /// A counted array: cElems items starting at the unmanaged pointer pElems.
        /// </summary>
        public struct PROPARRAY
        {
            public uint cElems;
            public System.IntPtr pElems;
        }

        /// <summary>
        /// The fields are private, so a key can only be built through the constructor before it is
        /// passed by reference.
        /// </summary>
        public struct PROPERTYKEY
        {
            private System.Guid fmtid;
            private uint pid;
            public PROPERTYKEY(System.Guid InputId, uint InputPid)
            {
                fmtid = InputId;
                pid = InputPid;
            }
        }

        /// <summary>
        /// The implicit values, Shared 0 and Exclusive 1, are what gets passed, so the member order
        /// matters.
        /// </summary>
        public enum DeviceShareMode
        {
            Shared,
            Exclusive
        }

        /// <summary>
        /// ERole_enum_count is the number of real roles, not a role to pass.
        /// </summary>
        public enum ERole : int
        {
            eConsole = 0,
            eMultimedia = 1,
            eCommunications = 2,
            ERole_enum_count = 3
        }

        /// <summary>
        /// Unsigned, so failure codes with the top bit set fit without going negative; S_FALSE,
        /// like S_OK, is a success code.
        /// </summary>
        public enum HRESULT : uint
        {
            S_OK = 0x00000000,
            S_FALSE = 0x00000001,
            E_NOINTERFACE = 0x80004002,
            E_NOTIMPL = 0x80004001,
            E_FAIL = 0x80004005,
            E_UNEXPECTED = 0x8000FFFF
        }

        /// <summary>
        /// The waveOut counterpart of QueryCaptureDevicesName, which keeps the whole capabilities
        /// record at index n for WaveOut device n.
        /// </summary>
        public static List<WaveOutCapabilities> QueryRenderDevicesV2()
        {
            var devices = new List<WaveOutCapabilities>();
            for (int n = 0; n < WaveOut.DeviceCount; n++)
            {
                var caps = WaveOut.GetCapabilities(n);
                LoggingExtensions.LogInfo($"Render Device {n}: {caps.ProductName}, {caps.Channels} channels");
                devices.Add(caps);
            }

            return devices;
        }
    }
}
