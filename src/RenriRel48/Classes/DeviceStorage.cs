/*
 * Holds the process-wide DeviceStorage singleton. It keeps the known Device objects in a JSON file
 * under the roaming application data folder and turns a command line into CurrentDevice.
 * HandleCommandLine parses a device URL and launch arguments, reuses a stored Device with the same
 * absolute URI or creates one, and subscribes to its four events. Each handler re-raises the event
 * with DeviceStorage as the sender, so UI code can listen here. Instance loads the file on first
 * access, and Serialize writes the list back.
 */
using System;
using System.IO;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Xml;
using System.Xml.Schema;
using System.Xaml;
using System.Text.RegularExpressions;

namespace PelvoBex.Classes
{
    public class DeviceStorage
    {
        /// <summary>
        /// This value is written into each saved file, but DeSerialize never checks it.
        /// </summary>
        private static readonly string CurrentVersion = "1";
        private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RenriRel");
        private static readonly string FileName = Path.Combine(FilePath, "RenriRel.json");
        /// <summary>
        /// These settings are passed only when reading. Serialize calls SerializeObject without
        /// them, so the saved file is written with Json.NET defaults.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore, ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor, PreserveReferencesHandling = PreserveReferencesHandling.All, Formatting = Newtonsoft.Json.Formatting.Indented };
        public EventHandler<StatusChangedEventArgs> StatusMessageChangedEvent;
        public EventHandler<ProgressChangedEventArgs> ProgressValueChangedEvent;
        public EventHandler<ExitProgramEventArgs> ExitApplicationEvent;
        public EventHandler<DeviceErrorEventArgs> DeviceErrorEvent;

        private readonly List<Device> _allDevices = new List<Device>();
        private static readonly object InstanceLocker = new object();
        private static DeviceStorage _instance;
        private string _statusMessage;
        /// <summary>
        /// Holds arguments handed over by HandleCommandLineOnWindowsQueue; null means the process's
        /// own command line is read.
        /// </summary>
        private IList<string> sentargs = null;


        private bool spewDiscoveryMessages = true;

        public Device CurrentDevice;
        public SimpleLogger Logger = new SimpleLogger();

        private DeviceStorage()
        {
        }

        /// <summary>
        /// Although static, this writes through _instance, so Instance must have been created
        /// first. It is called from Device's background task, so StatusMessage is also set from
        /// that thread.
        /// </summary>
        public static void UpdateStatusMessageAndShowProgressIndicatorForConnect(string statusMessage, bool showIndicator)
        {
            _instance.StatusMessage = statusMessage;
        }

        /// <summary>
        /// Handles a new set of arguments. The old device's handlers are removed first so its
        /// events stop reaching this storage. CurrentDevice is then cleared, because
        /// HandleCommandLine creates a new Device only when CurrentDevice is null.
        /// </summary>
        public void HandleCommandLineOnWindowsQueue(IList<string> args = null)
        {
            sentargs = args;
            if (CurrentDevice != null)
            {
                UnsubscribeFromDeviceEvents();
            }
            CurrentDevice = null;
            HandleCommandLine();
        }

        /// <summary>
        /// The setter only stores the value and raises no change notification.
        /// </summary>
        public string StatusMessage
        {
            get
            {
                return _statusMessage;
            }
            set
            {
                if (_statusMessage != value)
                {
                    _statusMessage = value;
                }
            }
        }

        /// <summary>
        /// The fast path skips the lock. The lock ensures only one thread constructs the instance
        /// and loads the saved devices into it.
        /// </summary>
        public static DeviceStorage Instance
        {
            get
            {
                if (_instance != null)
                {
                    return _instance;
                }
                lock (InstanceLocker)
                {
                    if (_instance == null)
                    {
                        _instance = new DeviceStorage();
                        _instance.DeSerialize();
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Creates the folder if needed and overwrites RenriRel.json with every device plus
        /// CurrentVersion. Each Device contributes only its JsonProperty members. Errors are shown
        /// in a message box and not rethrown, so callers cannot tell that the save failed.
        /// </summary>
        public void Serialize()
        {
            try
            {
                Logger.Log(@"Save Discovery Data");
                Directory.CreateDirectory(FilePath);
                SerializableDeviceStorage data = new SerializableDeviceStorage { Devices = this._allDevices, Version = CurrentVersion };

                using (StreamWriter jsonFile = new StreamWriter(FileName))
                {
                    jsonFile.Write(JsonConvert.SerializeObject(data));
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Cannot Serialize DeviceStorage: " + e.Message, "Error");
            }
        }

        /// <summary>
        /// Appends the stored devices to the current list rather than replacing it; a missing file
        /// leaves the list unchanged. A file holding JSON null gives a null storage, and the
        /// exception that follows is reported through the same message box.
        /// </summary>
        public void DeSerialize()
        {
            try
            {
                if (File.Exists(FileName))
                {
                    using (StreamReader r = new StreamReader(FileName))
                    {
                        var storage = JsonConvert.DeserializeObject<SerializableDeviceStorage>(r.ReadToEnd(), JsonSettings);
                        this._allDevices.AddRange(storage.Devices);
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Cannot DeSerialize DeviceStorage " + e.Message, "Error");
            }
        }

        /// <summary>
        /// Replaces by URI: a device with an equal URI is removed before the new one is added at
        /// the end. This method therefore never leaves two entries for one URI.
        /// </summary>
        public void UpdateDevice(Device device)
        {
            RemoveDevice(device);

            _allDevices.Add(device);
        }

        /// <summary>
        /// Removes only the first device whose URI equals the given one. Uri.Equals compares URI
        /// values, not object identity.
        /// </summary>
        public void RemoveDevice(Device device)
        {
            Device deviceToRemove = null;
            foreach (var asset in _allDevices)
            {
                if (asset.URI.Equals(device.URI))
                {
                    deviceToRemove = asset;
                    break;
                }
            }

            if (deviceToRemove != null)
            {
                _allDevices.Remove(deviceToRemove);
            }
        }

        public void HandleCommandLine()
        {
            string[] args;
            if (sentargs == null)
            {
                args = Environment.GetCommandLineArgs();
            }
            else
            {
                args = sentargs.ToArray();
            }

            // args[0] is the program path, so a length of 1 means no URL was given and the
            // application shuts down.
            if(args.Length == 1)
            {
                MessageBox.Show("No Arguments supplied. Cannot run");
                Application.Current.Shutdown();
                return;
            }

            string url = args[1];
            Logger.Log("HandleCommandLine args[1] = " + args[1]);
            url = Uri.UnescapeDataString(url);

            // Removes every occurrence of the prefix, compared case-insensitively, not only a
            // leading one.
            url = Regex.Replace(url, @"renrirel:", "", RegexOptions.IgnoreCase);

            string urlString = url;
            string urlArguments = null;

            int parameterStartIndex = url.IndexOf("--");
            if (parameterStartIndex != -1)
            {
                urlString = url.Substring(0, parameterStartIndex);
                urlArguments = " "+url.Substring(parameterStartIndex);
            }
            else
            {
                StringBuilder builder = new StringBuilder(512);
                for (int index = 2; index < args.Length; index++)
                {
                    builder.Append(" ").Append(args[index].Trim());
                }
                urlArguments = builder.ToString();
            }

            Uri uri = Device.ParseLocationString(urlString);

            // inspect _instance.all Devices to see if there is a match
            // to this uri... if so,  use that one.

            foreach (var discoveredDevice in _instance._allDevices)
            {
                if (discoveredDevice.URI.AbsoluteUri == uri.AbsoluteUri)
                {
                    this.CurrentDevice = discoveredDevice;
                    // A stored device gets the current arguments but keeps its stored credentials.
                    this.CurrentDevice.UriParameters = urlArguments;
                    break;
                }
            }

            if (this.CurrentDevice == null)
            {
                // A new device receives the whole unescaped url, including arguments, as its
                // project location, plus an empty user name and password.
                this.CurrentDevice = new Device(url, uri, urlArguments, "", "");
            }
            // UnsubscribeFromDeviceEvents is the matching removal; it runs before a new command
            // line is handled and when the device finishes.
            CurrentDevice.StatusMessageChangedEvent += OnDeviceStatusChanged;
            CurrentDevice.ProgressValueChangedEvent += OnProgressValueChanged;
            CurrentDevice.DeviceFinishedEvent += OnDeviceFinishedEventHandler;
            CurrentDevice.DeviceErrorEvent += this.OnDeviceErrorEventHandler;
        }

        /// <summary>
        /// CurrentDevice must be non-null here.
        /// </summary>
        void UnsubscribeFromDeviceEvents() 
        {
            CurrentDevice.StatusMessageChangedEvent -= OnDeviceStatusChanged;
            CurrentDevice.ProgressValueChangedEvent -= OnProgressValueChanged;
            CurrentDevice.DeviceFinishedEvent -= OnDeviceFinishedEventHandler;
            CurrentDevice.DeviceErrorEvent -= this.OnDeviceErrorEventHandler;
        }

        /// <summary>
        /// This and the two forwarders below re-raise the device's event with this storage as the
        /// sender, carrying the same payload.
        /// </summary>
        private void OnDeviceErrorEventHandler(object sender, DeviceErrorEventArgs e)
        {
            EventHandler<DeviceErrorEventArgs> tempEvent = DeviceErrorEvent;
            if (tempEvent != null)
            {
                DeviceErrorEventArgs.RaiseEvent(tempEvent, this, e.StatusCode);
            }
        }

        /// <summary>
        /// Detaches from the device before forwarding, so no later event from that device reaches
        /// this storage. It runs on the device's background task.
        /// </summary>
        private void OnDeviceFinishedEventHandler(object sender, ExitProgramEventArgs e)
        {
            UnsubscribeFromDeviceEvents();
            EventHandler<ExitProgramEventArgs> tempEvent = ExitApplicationEvent;
            if (tempEvent != null)
            {
                ExitProgramEventArgs.RaiseEvent(tempEvent, this, e.Close);
            }
        }

        private void OnProgressValueChanged(object sender, ProgressChangedEventArgs e)
        {
            EventHandler<ProgressChangedEventArgs> tempEvent = ProgressValueChangedEvent;
            if (tempEvent != null)
            {
                ProgressChangedEventArgs.RaiseEvent(tempEvent, this, e.ProgressValue);
            }
        }

        private void OnDeviceStatusChanged(object sender, StatusChangedEventArgs e)
        {
            EventHandler<StatusChangedEventArgs> tempEvent = StatusMessageChangedEvent;
            if (tempEvent != null)
            {
                StatusChangedEventArgs.RaiseEvent(tempEvent, this, e.Message);
            }
        }

        /// <summary>
        /// Opens a fixed help page through Process.Start.
        /// </summary>
        internal void OnHelpExecuted()
        {
            System.Diagnostics.Process.Start("https://docs.vendor.example/en-us/8525/index.htm?cshid=Desktop-Setup-App");
        }
    }
}
