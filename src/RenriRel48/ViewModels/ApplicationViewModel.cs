/*
 * Exposes status, progress and credential state for the main window, updated by handlers for
 * events from the shared DeviceStorage. A device error fills in the user name and shows the
 * credentials panel. The connect command writes the entered credentials back to the current
 * device, saves them and reconnects.
 */
using System.ComponentModel;
using System.Security;
using System.Windows.Input;
using PelvoBex.Classes;
using ProgressChangedEventArgs = PelvoBex.Classes.ProgressChangedEventArgs;

namespace PelvoBex.ViewModels
{
    public class ApplicationViewModel : INotifyPropertyChanged
    {
        private string _statusMessage;
        private double _progressValue;
        private string _userName;
        private bool _credentialsRequired;

        public event PropertyChangedEventHandler PropertyChanged;

        public ApplicationViewModel()
        {
            DeviceStorage storage = DeviceStorage.Instance;
            // These subscriptions are never removed, so this instance stays referenced by the
            // storage singleton.
            storage.StatusMessageChangedEvent += OnStatusMessageChanged;
            storage.ProgressValueChangedEvent += OnProgressValueChanged;
            storage.DeviceErrorEvent += OnDeviceError;
            // Help goes straight to the storage, while connect first passes through this view
            // model so the entered credentials can be copied.
            ConnectCommand = new RelayCommand(OnConnectExecuted);
            HelpCommand = new RelayCommand(storage.OnHelpExecuted);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                _statusMessage = value;
                RaisePropertyChanged(nameof(StatusMessage));
            }
        }

        public double ProgressValue
        {
            get => _progressValue;
            set
            {
                _progressValue = value;
                RaisePropertyChanged(nameof(ProgressValue));
            }
        }

        public string UserName
        {
            get => _userName;
            set
            {
                _userName = value;
                RaisePropertyChanged(nameof(UserName));
            }
        }

        public bool CredentialsRequired
        {
            get => _credentialsRequired;
            set
            {
                _credentialsRequired = value;
                RaisePropertyChanged(nameof(CredentialsRequired));
            }
        }

        /// <summary>
        /// Raises no change notification; it is only read when the connect command runs.
        /// </summary>
        public SecureString SecurePassword { get; set; }

        public ICommand ConnectCommand { get; }

        public ICommand HelpCommand { get; }

        private void OnStatusMessageChanged(object sender, StatusChangedEventArgs e)
        {
            StatusMessage = e.Message;
        }

        private void OnProgressValueChanged(object sender, ProgressChangedEventArgs e)
        {
            ProgressValue = e.ProgressValue;
        }

        private void OnDeviceError(object sender, DeviceErrorEventArgs e)
        {
            // the panel shows now: fill it from the device that refused, which a second launch may have changed
            UserName = DeviceStorage.Instance.CurrentDevice.UserName;
            CredentialsRequired = true;
        }

        /// <summary>
        /// Order matters: the credentials are copied onto the device and stored through
        /// UpdateDevice and Serialize before the connect starts, so the saved state already holds
        /// what this attempt uses.
        /// </summary>
        private void OnConnectExecuted()
        {
            DeviceStorage storage = DeviceStorage.Instance;
            Device device = storage.CurrentDevice;
            device.UserName = UserName;
            device.SecurePassword = SecurePassword;
            storage.UpdateDevice(device);
            storage.Serialize();
            device.OnExecuteConnect();
        }

        private void RaisePropertyChanged(string propertyName)
        {
            // Null-conditional, so a property set before any binding subscribes raises nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
