/*
 * Enumerates local microphones, speakers and cameras into a snapshot that carries a status string
 * per device kind, and defines the v3 signaling message with its wire codec. Refresh fills audio
 * first, using NAudio's WaveIn API and winmm's waveOut functions. It then fills cameras by loading
 * Microsoft.MixedReality.WebRTC through reflection and blocking on its capture-device query;
 * RefreshAudioOnly skips the camera step. Each discovery step catches its own exceptions and
 * writes the outcome into the snapshot's status text, so a failed discovery yields a status
 * message rather than an exception. ReapersWebRtcSignalCodec writes a signal as "SIPSORCERY3:"
 * plus Base64 of its UTF-8 JSON, and TryDecode reverses that.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace ObneBex.Services.Camera.Sipsorcery
{
    // File-owner hard rule:
    // ReapersConferenceDeviceCatalog owns hardware enumeration only.
    public sealed class ReapersConferenceDeviceSnapshot
    {
        /// <summary>
        /// The three lists are created empty by the constructor and filled in place by the catalog;
        /// private setters keep the list instances fixed, so only their contents change.
        /// </summary>
        public List<CameraConferenceDevice> Cameras { get; private set; }
        public List<CameraConferenceDevice> Microphones { get; private set; }
        public List<CameraConferenceDevice> Speakers { get; private set; }
        /// <summary>
        /// Both status strings start as "Not checked" and are overwritten by the discovery step for
        /// that device kind, on success and on failure alike.
        /// </summary>
        public string CameraStatus { get; set; }
        public string AudioStatus { get; set; }

        public ReapersConferenceDeviceSnapshot()
        {
            Cameras = new List<CameraConferenceDevice>();
            Microphones = new List<CameraConferenceDevice>();
            Speakers = new List<CameraConferenceDevice>();
            CameraStatus = "Not checked";
            AudioStatus = "Not checked";
        }
    }

    public static class ReapersConferenceDeviceCatalog
    {
        /// <summary>
        /// Audio runs before cameras, and each step traps its own errors, so a camera failure
        /// leaves the audio lists and AudioStatus intact, and the reverse.
        /// </summary>
        public static ReapersConferenceDeviceSnapshot Refresh()
        {
            ReapersConferenceDeviceSnapshot snapshot = new ReapersConferenceDeviceSnapshot();
            RefreshAudio(snapshot);
            RefreshCameras(snapshot);
            return snapshot;
        }

        /// <summary>
        /// Only microphones and speakers are filled; the camera list stays empty and CameraStatus
        /// explains why instead of keeping "Not checked".
        /// </summary>
        public static ReapersConferenceDeviceSnapshot RefreshAudioOnly()
        {
            ReapersConferenceDeviceSnapshot snapshot = new ReapersConferenceDeviceSnapshot();
            RefreshAudio(snapshot);
            snapshot.CameraStatus = "Camera discovery deferred until explicitly requested.";
            return snapshot;
        }

        // File-owner hard rule: microphone and speaker discovery stays in this catalog and touches no camera device.
        private static void RefreshAudio(ReapersConferenceDeviceSnapshot snapshot)
        {
            try
            {
                // Ids use the zero-based WaveIn index while fallback names are one-based, so a
                // nameless device 0 becomes "wavein:0" named "Microphone 1".
                for (int i = 0; i < NAudio.Wave.WaveInEvent.DeviceCount; i++)
                {
                    NAudio.Wave.WaveInCapabilities capabilities = NAudio.Wave.WaveInEvent.GetCapabilities(i);
                    snapshot.Microphones.Add(new CameraConferenceDevice
                    {
                        Id = "wavein:" + i.ToString(),
                        Name = string.IsNullOrWhiteSpace(capabilities.ProductName) ? "Microphone " + (i + 1).ToString() : capabilities.ProductName
                    });
                }

                // Speakers follow the same scheme with "waveout:" ids and "Speakers n" fallback
                // names; the count comes from winmm and is read again on each pass of the loop.
                for (int i = 0; i < WaveOutDeviceCount(); i++)
                {
                    NAudio.Wave.WaveOutCapabilities capabilities = GetWaveOutCapabilities(i);
                    snapshot.Speakers.Add(new CameraConferenceDevice
                    {
                        Id = "waveout:" + i.ToString(),
                        Name = string.IsNullOrWhiteSpace(capabilities.ProductName) ? "Speakers " + (i + 1).ToString() : capabilities.ProductName
                    });
                }

                // With two microphones and one speaker this reads "2 microphone(s), 1 speaker
                // device(s) found.".
                snapshot.AudioStatus = snapshot.Microphones.Count.ToString() + " microphone(s), " + snapshot.Speakers.Count.ToString() + " speaker device(s) found.";
            }
            catch (Exception exception)
            {
                // Devices added before the exception stay in the lists; only the status text
                // reports the failure.
                snapshot.AudioStatus = "Audio device discovery failed: " + exception.Message;
            }
        }

        // If DeviceVideoTrackSource is unavailable, return an honest status instead of manufacturing camera names.
        private static void RefreshCameras(ReapersConferenceDeviceSnapshot snapshot)
        {
            try
            {
                // LoadMixedRealityAssembly logs its own errors and returns null, which lands in
                // the "not loaded" branch below.
                Assembly mixedRealityAssembly = LoadMixedRealityAssembly();

                if (mixedRealityAssembly == null)
                {
                    snapshot.CameraStatus = "Microsoft.MixedReality.WebRTC is not loaded.";
                    return;
                }

                Type deviceSourceType = mixedRealityAssembly.GetType("Microsoft.MixedReality.WebRTC.DeviceVideoTrackSource");
                if (deviceSourceType == null)
                {
                    snapshot.CameraStatus = "DeviceVideoTrackSource is unavailable.";
                    return;
                }

                // Only a public static method with this name is accepted; it is called with no
                // arguments on a null target.
                MethodInfo getCaptureDevicesMethod = deviceSourceType.GetMethod("GetCaptureDevicesAsync", BindingFlags.Public | BindingFlags.Static);
                if (getCaptureDevicesMethod == null)
                {
                    snapshot.CameraStatus = "Camera enumeration API is unavailable.";
                    return;
                }

                object taskObject = getCaptureDevicesMethod.Invoke(null, null);
                Task task = taskObject as Task;
                if (task == null)
                {
                    snapshot.CameraStatus = "Camera enumeration did not return a task.";
                    return;
                }

                // Blocks the calling thread until enumeration finishes; if the task faults,
                // GetResult rethrows its exception, and the catch below turns it into
                // CameraStatus.
                task.GetAwaiter().GetResult();

                // Result is read by reflection because the task's generic result type is not known
                // at compile time. A non-generic Task has no Result, which leaves devices null and
                // the camera list empty.
                PropertyInfo resultProperty = taskObject.GetType().GetProperty("Result");
                System.Collections.IEnumerable devices = resultProperty == null
                    ? null
                    : resultProperty.GetValue(taskObject, null) as System.Collections.IEnumerable;

                if (devices != null)
                {
                    // Each device is read through reflection by property or field name, so any
                    // element type exposing those members works.
                    foreach (object device in devices)
                    {
                        if (device == null)
                        {
                            continue;
                        }

                        Type deviceType = device.GetType();
                        // The lowercase member name is tried before the capitalised one;
                        // ReadStringProperty returns "" when neither yields a value.
                        string id = ReadStringProperty(deviceType, device, "id", "Id");
                        string name = ReadStringProperty(deviceType, device, "name", "Name");
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            // The fallback number counts cameras already added, so after two named
                            // cameras a nameless third becomes "Camera 3"; skipped null entries do
                            // not advance it.
                            name = "Camera " + (snapshot.Cameras.Count + 1).ToString();
                        }

                        snapshot.Cameras.Add(new CameraConferenceDevice
                        {
                            Id = string.IsNullOrWhiteSpace(id) ? "" : id,
                            Name = name
                        });
                    }
                }

                // A completed enumeration that yields nothing, including a missing Result, is
                // reported as "no devices" rather than as a failure.
                snapshot.CameraStatus = snapshot.Cameras.Count == 0
                    ? "No physical camera devices were returned by Windows WebRTC enumeration."
                    : snapshot.Cameras.Count.ToString() + " physical camera(s) found.";
            }
            catch (Exception exception)
            {
                // Covers reflection, invocation and enumeration errors alike.
                snapshot.CameraStatus = "Camera device discovery failed: " + exception.Message;
            }
        }

        // NAudio 2.2.1 keeps the WaveOut device list in NAudio.WinForms, which is not used here, so
        // the speakers are counted and described through winmm directly.
        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern int waveOutGetNumDevs();

        /// <summary>
        /// CharSet.Auto selects the Unicode entry point on current Windows. The out struct uses
        /// NAudio's WaveOutCapabilities layout, and its size is passed explicitly so winmm knows
        /// how much to fill.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("winmm.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern int waveOutGetDevCaps(IntPtr deviceId, out NAudio.Wave.WaveOutCapabilities capabilities, int size);

        /// <summary>
        /// Counts output devices straight from winmm; each returned index is valid for
        /// GetWaveOutCapabilities.
        /// </summary>
        private static int WaveOutDeviceCount()
        {
            return waveOutGetNumDevs();
        }

        /// <summary>
        /// A nonzero winmm result becomes an InvalidOperationException. That exception ends
        /// RefreshAudio's speaker loop and surfaces as the AudioStatus failure message, leaving
        /// earlier entries in place.
        /// </summary>
        private static NAudio.Wave.WaveOutCapabilities GetWaveOutCapabilities(int deviceNumber)
        {
            NAudio.Wave.WaveOutCapabilities capabilities;
            // The int device number converts implicitly to the native-sized IntPtr parameter.
            int result = waveOutGetDevCaps(deviceNumber, out capabilities, System.Runtime.InteropServices.Marshal.SizeOf(typeof(NAudio.Wave.WaveOutCapabilities)));
            if (result != 0)
            {
                throw new InvalidOperationException("waveOutGetDevCaps failed with code " + result.ToString() + ".");
            }

            return capabilities;
        }

        /// <summary>
        /// Looks up the WebRTC assembly in three stages: assemblies already loaded in the
        /// AppDomain, then three fixed files under the base directory, then default probing by
        /// name. Any exception is logged and mapped to null.
        /// </summary>
        private static Assembly LoadMixedRealityAssembly()
        {
            try
            {
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < assemblies.Length; i++)
                {
                    AssemblyName assemblyName = assemblies[i].GetName();
                    // Matches the simple assembly name case-insensitively, ignoring version and
                    // public key.
                    if (string.Equals(assemblyName.Name, "Microsoft.MixedReality.WebRTC", StringComparison.OrdinalIgnoreCase))
                    {
                        return assemblies[i];
                    }
                }

                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                // The candidates are checked in order, and the first file that exists is loaded.
                string[] candidates =
                {
                    Path.Combine(baseDirectory, "Microsoft.MixedReality.WebRTC.dll"),
                    Path.Combine(baseDirectory, "References", "Microsoft.MixedReality.WebRTC.dll"),
                    Path.Combine(baseDirectory, "ThirdParty", "WebRTC", "Microsoft.MixedReality.WebRTC.dll")
                };

                for (int i = 0; i < candidates.Length; i++)
                {
                    if (File.Exists(candidates[i]))
                    {
                        return Assembly.LoadFrom(candidates[i]);
                    }
                }

                // If default probing also fails, Assembly.Load throws; the catch logs it and
                // returns null.
                return Assembly.Load("Microsoft.MixedReality.WebRTC");
            }
            catch (Exception exception)
            {
                AppLogger.Error("LoadMixedRealityAssembly failed.", exception);

                return null;
            }
        }

        /// <summary>
        /// For each name in order, it checks a public or non-public instance property and then a
        /// field of that name; the first non-null value's ToString wins. A property holding null
        /// falls through to a same-named field, then to the next name. Returns "" when nothing
        /// matches or reflection throws, for example on an ambiguous property match.
        /// </summary>
        private static string ReadStringProperty(Type type, object instance, params string[] names)
        {
            try
            {
                for (int i = 0; i < names.Length; i++)
                {
                    PropertyInfo property = type.GetProperty(
                        names[i],
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

                    if (property != null)
                    {
                        object value = property.GetValue(instance, null);
                        if (value != null)
                        {
                            return value.ToString();
                        }
                    }

                    FieldInfo field = type.GetField(
                        names[i],
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

                    if (field != null)
                    {
                        object value = field.GetValue(instance);
                        if (value != null)
                        {
                            return value.ToString();
                        }
                    }
                }

                return "";
            }
            catch (Exception exception)
            {
                AppLogger.Error("ReadStringProperty failed.", exception);

                return "";
            }
        }
    }

    // File-owner hard rule:
    // ReapersWebRtcSignal stays JSON-compatible with SignalTransportClient v3.
    // General Exception rule: defaults must construct safely even if JSON omits fields.
    public sealed class ReapersWebRtcSignal
    {
        /// <summary>
        /// Json.NET builds the object with this type's parameterless constructor and then assigns
        /// only the fields present in the JSON. Omitted fields keep the constructor defaults.
        /// </summary>
        public string Version { get; set; }
        public ReapersWebRtcSignalType Type { get; set; }
        public string CallId { get; set; }
        public string FromUser { get; set; }
        public string ToUser { get; set; }
        public string Room { get; set; }
        public string Sdp { get; set; }
        public string Candidate { get; set; }
        public string SdpMid { get; set; }
        /// <summary>
        /// Not set by the constructor, so it stays 0 when the JSON omits it.
        /// </summary>
        public int SdpMLineIndex { get; set; }
        public string Detail { get; set; }
        /// <summary>
        /// Set to construction time, but a CreatedUtc value in decoded JSON replaces it.
        /// </summary>
        public DateTime CreatedUtc { get; set; }

        public ReapersWebRtcSignal()
        {
            Version = "3";
            CallId = "";
            FromUser = "";
            ToUser = "";
            Room = "";
            Sdp = "";
            Candidate = "";
            SdpMid = "";
            Detail = "";
            CreatedUtc = DateTime.UtcNow;
        }
    }

    // General Exception rule: keep the event object immutable after construction so Dispatcher.BeginInvoke never observes partial state.
    public sealed class ReapersWebRtcStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Private setters mean each value is fixed by the constructor and cannot change after the
        /// event is raised.
        /// </summary>
        public string CallId { get; private set; }
        public string RemoteUser { get; private set; }
        public ReapersWebRtcPeerState State { get; private set; }
        public string Detail { get; private set; }

        // General Exception rule: normalize nulls so state logging never throws while reporting a previous WebRTC failure.
        public ReapersWebRtcStateChangedEventArgs(string callId, string remoteUser, ReapersWebRtcPeerState state, string detail)
        {
            CallId = callId ?? "";
            RemoteUser = remoteUser ?? "";
            State = state;
            Detail = detail ?? "";
        }
    }

    // General Exception rule: invalid v3 JSON is logged and rejected without killing the receive loop.
    public static class ReapersWebRtcSignalCodec
    {
        /// <summary>
        /// Matched with an ordinal, case-sensitive StartsWith in TryDecode.
        /// </summary>
        public const string Prefix = "SIPSORCERY3:";

        /// <summary>
        /// Builds the frame as JSON, then UTF-8 bytes, then Base64, then the prefix. Base64
        /// contains no line breaks, so the frame stays one line.
        /// </summary>
        public static string Encode(ReapersWebRtcSignal signal)
        {
            if (signal == null)
            {
                throw new ArgumentNullException("signal");
            }

            string json = JsonConvert.SerializeObject(signal);
            string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
            return Prefix + base64;
        }

        // General Exception rule: malformed v3 frames are ignored locally so reconnect/signaling cannot die from bad input.
        public static bool TryDecode(string line, out ReapersWebRtcSignal signal)
        {
            signal = null;

            try
            {
                // Null, blank, or differently prefixed lines are rejected without logging, so
                // ordinary non-v3 traffic is not reported as an error.
                if (string.IsNullOrWhiteSpace(line) ||
                    !line.StartsWith(Prefix, StringComparison.Ordinal))
                {
                    return false;
                }

                string encoded = line.Substring(Prefix.Length);
                if (string.IsNullOrWhiteSpace(encoded))
                {
                    return false;
                }

                // Invalid Base64 throws FormatException, and malformed JSON throws from Json.NET;
                // both reach the logging catch and return false.
                byte[] bytes = Convert.FromBase64String(encoded);
                string json = Encoding.UTF8.GetString(bytes);
                signal = JsonConvert.DeserializeObject<ReapersWebRtcSignal>(json);
                // A signal without a CallId returns false but stays assigned to the out parameter,
                // so callers must test the return value rather than the out value.
                return signal != null && !string.IsNullOrWhiteSpace(signal.CallId);
            }
            catch (Exception exception)
            {
                AppLogger.Error("TryDecode failed.", exception);

                // Clears any partly decoded value so a failed decode always reports null.
                signal = null;
                return false;
            }
        }
    }
}
