/*
 * Downloads a project file from the device URI over HTTP or HTTPS, saves it under the temp folder
 * and starts it as a PelvoBex: URI followed by the stored arguments. A Device carries the URI, the
 * argument string and the credentials. The user name and password can also be kept as
 * RSA-encrypted bytes through EncryptDecrypter. OnExecuteConnect starts TaskOnExecuteConnect on a
 * background task, and that method runs a state machine of GET, login POST and save-and-launch
 * steps. Those steps share one cookie container and the last response. Status, progress, errors
 * and completion go out through four delegate fields, which DeviceStorage subscribes to and
 * re-raises.
 */
using System;
using System.Net;
using Newtonsoft.Json;
using System.Security;
using System.Threading.Tasks;
using System.Net.Http;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace PelvoBex.Classes
{
    /// <summary>
    /// OptIn means Json.NET writes only the members marked JsonProperty: URI, PasswordBytes and
    /// UserBytes. _userName, _password, _securePassword and _urlArguments are never saved.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Device
    {
        /// <summary>
        /// These four delegate fields are how a Device reports back. DeviceStorage attaches its
        /// handlers in HandleCommandLine and removes them in UnsubscribeFromDeviceEvents.
        /// </summary>
        public EventHandler<StatusChangedEventArgs> StatusMessageChangedEvent;
        public EventHandler<ProgressChangedEventArgs> ProgressValueChangedEvent;
        public EventHandler<ExitProgramEventArgs> DeviceFinishedEvent;
        public EventHandler<DeviceErrorEventArgs> DeviceErrorEvent;

        /// <summary>
        /// These are the states of the loop in TaskOnExecuteConnect, and the loop never assigns
        /// Unknown. The two AttemptToGetC3pFileSecure states share one case and behave differently
        /// only when the server answers 401.
        /// </summary>
        private enum ConnectState
        {
            Unknown,
            ErrorState,
            AttemptToGetC3pFileSecure,
            ReadStreamAndSave,
            AttemptToGetFileUnSecure,
            SendLoginSecure,
            AttemptToGetC3pFileSecureCredentials,
        }

        private static string _downloadDirectory = Path.GetTempPath();
        private static string _downloadFilename = "RenriRel.c3p";
        /// <summary>
        /// Path.GetTempPath ends with a directory separator, so plain concatenation gives a valid
        /// path. Every connect writes to this same file.
        /// </summary>
        private static string _downloadFullFilePath = _downloadDirectory + _downloadFilename;

        /// <summary>
        /// This is the relative path of the login form. SendLoginSecure joins it to the device's
        /// scheme, host and port.
        /// </summary>
        private static string loginURI = "userlogin.html";

        private string _projectLocation;
        /// <summary>
        /// These extra launch arguments are appended verbatim after the file URI in RunFile.
        /// HandleCommandLine builds them with a leading space.
        /// </summary>
        private string _urlArguments;

        private System.Uri _uri;
        private string _password;
        private string _userName;
        /// <summary>
        /// When set, this takes priority over PasswordBytes and _password in
        /// GetPasswordFromSecureString.
        /// </summary>
        private SecureString _securePassword;

        /// <summary>
        /// Holds the RSA-encrypted UTF-16 bytes of the password. Only the SecurePassword setter
        /// fills it, and GetPasswordFromSecureString reads it while no SecureString is set.
        /// </summary>
        [JsonProperty]
        public byte[] PasswordBytes;

        /// <summary>
        /// Holds the encrypted UTF-16 bytes of the user name. The UserName setter writes it and the
        /// getter decrypts it lazily.
        /// </summary>
        [JsonProperty]
        public byte[] UserBytes;

        public static Uri ParseLocationString(string urlString)
        {
            try
            {
                return new UriBuilder(urlString).Uri;
            }
            catch(Exception )
            {

            }
            return null;
        }

        /// <summary>
        /// userName and password go straight into the fields, bypassing the UserName and
        /// SecurePassword setters. As a result UserBytes and PasswordBytes stay unset and these
        /// values are not written by Json.NET.
        /// </summary>
        public Device(string projectLocation, System.Uri uri, string urlArguments, string userName, string password)
        {
            _projectLocation = projectLocation;
            _uri = uri;
            _urlArguments = urlArguments;
            _userName = userName;
            _password = password;
        }

        /// <summary>
        /// This property is read-only and serialized. RemoveDevice matches devices by it with
        /// Uri.Equals, and HandleCommandLine matches them by its AbsoluteUri.
        /// </summary>
        [JsonProperty]
        public System.Uri URI
        {
            get
            {
                return _uri;
            }
        }

        /// <summary>
        /// Not serialized. HandleCommandLine overwrites it on a stored device with the current
        /// command line's arguments.
        /// </summary>
        public string UriParameters { get => _urlArguments; set => _urlArguments = value; }

        /// <summary>
        /// True only for the https scheme, compared case-insensitively; every other scheme takes
        /// the unsecured GET path. _uri must be non-null here.
        /// </summary>
        public bool UseSsl
        {
            get
            {
                return _uri.Scheme.ToLower().Equals("https");
            }
        }

        /// <summary>
        /// The getter decrypts UserBytes only while _userName is null, then caches the result. The
        /// setter re-encrypts on each change to a non-null value. Setting null clears _userName but
        /// keeps the old UserBytes, so the next read decrypts the previous name again.
        /// </summary>
        public string UserName
        {
            get
            {
                if(_userName == null && UserBytes != null)
                {
                    // UnicodeEncoding is UTF-16 little-endian, the same encoding the setter uses,
                    // so the bytes round-trip.
                    var encoding = new System.Text.UnicodeEncoding();
                    byte[] decryptedByteUserName = EncryptDecrypter.Decrypt(UserBytes);
                    _userName = encoding.GetString(decryptedByteUserName, 0, decryptedByteUserName.Length);
                }

                return _userName;
            }
            set
            {
                if(_userName != value)
                {
                    _userName = value;
                    if(_userName != null)
                    {
                        var encoding = new System.Text.UnicodeEncoding();
                        UserBytes = EncryptDecrypter.Encrypt(encoding.GetBytes(_userName));
                    }
                }
            }
        }

        public string Password
        {
            get
            {
                return GetPasswordFromSecureString();
            }
        }

        /// <summary>
        /// Sources are checked in this order. With no SecureString, PasswordBytes are decrypted if
        /// present; otherwise _password is returned, or an empty string if that is null. A set
        /// SecureString wins over both. Unlike UserName, the result is not cached, so every read
        /// decrypts again.
        /// </summary>
        private string GetPasswordFromSecureString()
        {

            // unwrape the securestring
            IntPtr valuePtr = IntPtr.Zero;
            if (_securePassword == null && PasswordBytes != null)
            {
                var encoding = new System.Text.UnicodeEncoding();
                byte[] decryptedBytePassword = EncryptDecrypter.Decrypt(PasswordBytes);

                return encoding.GetString(decryptedBytePassword, 0, decryptedBytePassword.Length);
            }
            else if (_securePassword == null)
            {
                return _password ?? "";
            }
            else
            {
                try
                {
                    // Copies the SecureString into unmanaged UTF-16 memory so PtrToStringUni can
                    // build a managed string. The finally block zeroes that buffer and frees it
                    // even when PtrToStringUni throws.
                    valuePtr = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(_securePassword);
                    return System.Runtime.InteropServices.Marshal.PtrToStringUni(valuePtr);
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocUnicode(valuePtr);
                }
            }

        }
        /// <summary>
        /// Assigning re-encrypts PasswordBytes from the new value. Setting null makes
        /// GetPasswordFromSecureString fall back to the existing PasswordBytes, so the previous
        /// password is encrypted again.
        /// </summary>
        public SecureString SecurePassword
        {
            get
            {
                return _securePassword;
            }
            set
            {
                if (_securePassword != value)
                {
                    _securePassword = value;
                    // _securePassword is assigned before GetPasswordFromSecureString runs, so the
                    // new value is the one that gets encrypted.
                    var encoding = new System.Text.UnicodeEncoding();
                    string passwordUnencryptedString = GetPasswordFromSecureString();
                    PasswordBytes = EncryptDecrypter.Encrypt(encoding.GetBytes(passwordUnencryptedString));
                }
            }
        }

        /// <summary>
        /// The delegate is copied to a local before the null check. A handler removed by another
        /// thread between the check and the call then cannot cause a null invocation. The three
        /// Raise methods below use the same pattern.
        /// </summary>
        private void RaiseProgressValueChanged(Double value)
        {
            EventHandler<ProgressChangedEventArgs> tempEvent = ProgressValueChangedEvent;
            if (tempEvent != null)
            {
                ProgressChangedEventArgs.RaiseEvent(tempEvent, this, value);
            }
        }

        private void RaiseDeviceStatusChanged(string message)
        {
            EventHandler<StatusChangedEventArgs> tempEvent = StatusMessageChangedEvent;
            if (tempEvent != null)
            {
                StatusChangedEventArgs.RaiseEvent(tempEvent, this, message);
            }
        }

        private void RaiseDeviceFinishedEvent(bool close)
        {
            EventHandler<ExitProgramEventArgs> tempEvent = DeviceFinishedEvent;
            if (tempEvent != null)
            {
                ExitProgramEventArgs.RaiseEvent(tempEvent, this, close);
            }
        }

        /// <summary>
        /// Only 401 and 403 outcomes are reported this way. Every other failure goes through an
        /// exception and the outer catch's message box.
        /// </summary>
        private void RaiseConnectionErrorEvent(HttpStatusCode statusCode)
        {
            EventHandler<DeviceErrorEventArgs> tempEvent = DeviceErrorEvent;
            if (tempEvent != null)
            {
                DeviceErrorEventArgs.RaiseEvent(tempEvent, this, statusCode);
            }
        }

        /// <summary>
        /// Asks each process named PelvoBex to close by sending a close message to its main window.
        /// It neither waits for them to exit nor kills them. Any exception is logged and swallowed,
        /// so the launch in RunFile still follows.
        /// </summary>
        private void KillEmAll(SimpleLogger Logger)
        {
            try
            {
                foreach (var process in Process.GetProcessesByName("PelvoBex"))
                {
                    Logger.Log("Stop Running PelvoBex " + process.Id);
                    process.CloseMainWindow();
                }
            }
            catch(Exception e)
            {
                Logger.Log("Error when stopping old PelvoBex" + e.Message);
            }
        }

        private void RunFile(string fileToRun, SimpleLogger Logger)
        {
            KillEmAll(Logger);

            string fmt = "PelvoBex:file:///{0}{1}";
            Logger.Log("Launch " + string.Format(fmt, fileToRun, UriParameters));
            Process.Start(string.Format(fmt, fileToRun, UriParameters));
            
        }

        /// <summary>
        /// Returns at once. StartNew receives TaskOnExecuteConnect as an Action, so the task it
        /// creates ends at the method's first await, not when the connect finishes, and nothing
        /// here waits on it.
        /// </summary>
        internal void OnExecuteConnect()
        {
            Task.Factory.StartNew(TaskOnExecuteConnect);
        }

        /// <summary>
        /// Removes the previous download. File.OpenWrite in ReadStreamAndSave does not truncate, so
        /// without this step a shorter new file would keep the old file's trailing bytes.
        /// </summary>
        private void CleanTempFiles()
        {
            if(File.Exists(_downloadFullFilePath))
            {
                File.Delete(_downloadFullFilePath);
            }
        }

        /// <summary>
        /// Loops over ConnectState until done. HTTPS starts with the secure GET and HTTP with the
        /// plain GET. On HTTPS, a 301 leads to a form login whose cookies are reused by the next
        /// GET, and a first 401 retries the same GET once under the Credentials state. A 200 leads
        /// to ReadStreamAndSave, which saves and launches the file. exitProgram stays true only on
        /// that path, so only a successful launch raises DeviceFinishedEvent.
        /// </summary>
        private async void TaskOnExecuteConnect()
        {
            bool exitProgram = true;
            bool done = false;
            // Shared between states. Each GET state stores its response here, ReadStreamAndSave
            // reads its body, and ErrorState reads its status. It is closed once more after the
            // loop.
            HttpWebResponse lastHttpWebResponse = null;
            ConnectState currentState = ConnectState.AttemptToGetFileUnSecure;
            if (UseSsl)
            {
                currentState = ConnectState.AttemptToGetC3pFileSecure;
            }
            // Collects cookies from the login response so each later secure GET can send them.
            // While it is empty, those GETs send a NetworkCredential instead.
            CookieContainer cookies = new CookieContainer();
            SimpleLogger Logger = DeviceStorage.Instance.Logger;
            RaiseDeviceStatusChanged("Connecting...");
            Logger.Log("Start Connecting");

            try
            {
                Logger.Log("Clean temp files.");
                CleanTempFiles();

                while (!done)
                {
                    // This is a static call that writes through DeviceStorage._instance. Instance
                    // was already read above to get the logger, so the singleton exists by this
                    // point.
                    DeviceStorage.UpdateStatusMessageAndShowProgressIndicatorForConnect("Connecting...", true);
                    Logger.Log("current State: " + currentState.ToString());
                    switch (currentState)
                    {
                        // Only SendLoginSecure moves here, when the login reply is neither 301 nor
                        // 200. The loop then ends without a launch and the status code is shown.
                        case ConnectState.ErrorState:
                            {
                                done = true;
                                exitProgram = false;
                                if (lastHttpWebResponse != null)
                                {
                                    var text = "UnHandled response status: " + lastHttpWebResponse.StatusCode;
                                    Logger.Log(text);
                                    RaiseDeviceStatusChanged(text);
                                    MessageBox.Show(text, "Error");
                                }
                                else
                                {
                                    var text = "UnHandled response status: Unknown ?? ? ";
                                    Logger.Log(text);
                                    RaiseDeviceStatusChanged(text);
                                    MessageBox.Show(text, "Error");
                                }
                                break;
                            }
                        // Form-encodes login and passwd and POSTs them to userlogin.html on the
                        // device's scheme, host and port. The body is encoded first so
                        // ContentLength can be set exactly before the request stream is written.
                        case ConnectState.SendLoginSecure:
                            {
                                FormUrlEncodedContent formContent =
                                    new FormUrlEncodedContent(new[]
                                    {
                                        new KeyValuePair<string, string>("login", this.UserName),
                                        new KeyValuePair<string, string>("passwd", this.Password),
                                    }
                                    );

                                var bytes = await formContent.ReadAsByteArrayAsync();
                                UriBuilder crestronNetDesktopURI =
                                    new UriBuilder(_uri.Scheme, _uri.Host.ToLowerInvariant(), _uri.Port,
                                        loginURI);

                                HttpWebRequest httpWebRequest = CreateRequest(crestronNetDesktopURI.ToString(), "POST");

                                // A fresh container is attached so HttpWebResponse parses the
                                // reply's Set-Cookie headers into Cookies. This request itself
                                // carries no earlier cookies.
                                httpWebRequest.CookieContainer = new CookieContainer();

                                UriBuilder refererURI =
                                   new UriBuilder(_uri.Scheme, _uri.Host.ToLowerInvariant(), -1,
                                       loginURI);
                                httpWebRequest.Referer = refererURI.ToString();
                                // The origin header carries only the lower-cased host name, with
                                // no scheme.
                                httpWebRequest.Headers.Add("origin", _uri.Host.ToLowerInvariant());
                                httpWebRequest.ContentLength = bytes.Length;
                                Stream formStream = httpWebRequest.GetRequestStream();
                                formStream.Write(bytes, 0, bytes.Length);
                                formStream.Close();

                                HttpWebResponse loginResponse = null;
                                try
                                {
                                    loginResponse = GetResponse(httpWebRequest, Logger);
                                }
                                catch (WebException ex)
                                {
                                    // Only a 403 becomes a handled failure. Any other web error is
                                    // rethrown to the outer catch. The dialog appears only when a
                                    // user name is set, but DeviceErrorEvent is raised either way.
                                    if (ex.Status == WebExceptionStatus.ProtocolError && 
                                        ((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Forbidden)
                                    {
                                        Logger.Log("Response to Login attempt was " + HttpStatusCode.Forbidden);
                                        if (UserName != null && UserName.Length > 0)
                                        {
                                            MessageBox.Show("Access Denied. Check user name and password", "Credentials Required");
                                        }
                                        RaiseConnectionErrorEvent(HttpStatusCode.Forbidden);
                                        exitProgram = false;
                                        done = true;
                                        // This break leaves the switch, not the while loop. done
                                        // being true is what ends the loop.
                                        break;
                                    }
                                    else
                                    {
                                        throw;
                                    }
                                }
                                // The response is closed after its cookies are copied. Its
                                // StatusCode stays readable for the checks below and for
                                // ErrorState.
                                lastHttpWebResponse = loginResponse;
                                if (lastHttpWebResponse != null && lastHttpWebResponse.Cookies != null)
                                {
                                    Logger.Log("save Cookies");
                                    RaiseDeviceStatusChanged("Storing Cookies...");
                                    cookies.Add(lastHttpWebResponse.Cookies);
                                }
                                loginResponse.Close();
                                // ErrorState is the default, and only a 301 or a 200 below
                                // replaces it. Both go back to a GET, which now sends the stored
                                // cookies.
                                currentState = ConnectState.ErrorState;
                                if (lastHttpWebResponse != null &&
                                    lastHttpWebResponse.StatusCode == HttpStatusCode.Moved)
                                {
                                    RaiseDeviceStatusChanged("Initial Response Received...");
                                    Logger.Log("StatusCode == HttpStatusCode.Moved");
                                    if (UseSsl)
                                    {
                                        currentState = ConnectState.AttemptToGetC3pFileSecure;
                                    }
                                    else
                                    {
                                        currentState = ConnectState.AttemptToGetFileUnSecure;
                                    }
                                }
                                if (lastHttpWebResponse != null &&
                                    lastHttpWebResponse.StatusCode == HttpStatusCode.OK)
                                {
                                    RaiseDeviceStatusChanged("Response OK.");
                                    Logger.Log("StatusCode == HttpStatusCode.OK");
                                    currentState = ConnectState.AttemptToGetC3pFileSecure;
                                }
                                break;
                            }
                        // A plain GET of the full URI with no cookies or credentials.
                        // CreateRequest turns off redirects, so a 301 arrives as a status and is
                        // treated as the plain web port being refused. Any status other than 200
                        // ends the run through the outer catch.
                        case ConnectState.AttemptToGetFileUnSecure:
                            {
                                UriBuilder crestronNetDesktopURI = new UriBuilder(_uri.AbsoluteUri);
                                HttpWebRequest httpWebRequest = CreateRequest(crestronNetDesktopURI.ToString(), "GET");
                                httpWebRequest.ContentType = null;

                                try
                                {
                                    lastHttpWebResponse = GetResponse(httpWebRequest, Logger);
                                }
                                catch (WebException ex)
                                {
                                    // Any protocol error keeps the program open. A 404 is replaced
                                    // by a shorter message, and everything else is rethrown
                                    // unchanged.
                                    if (ex.Status == WebExceptionStatus.ProtocolError)
                                    {
                                        exitProgram = false;
                                        if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.NotFound)
                                        {
                                            RaiseDeviceStatusChanged("Exception: File Not Found.");
                                            Logger.Log("Exception HttpStatusCode.NotFound: " + _uri.AbsoluteUri);
                                            throw new Exception("File not found.");
                                        }
                                    }
                                    throw;
                                }
                                if (lastHttpWebResponse.StatusCode == HttpStatusCode.OK)
                                { 
                                    // The 200 response stays open so ReadStreamAndSave can read
                                    // its body.
                                    currentState = ConnectState.ReadStreamAndSave;
                                }
                                else if (lastHttpWebResponse.StatusCode == HttpStatusCode.MovedPermanently)
                                {
                                    lastHttpWebResponse.Close();
                                    RaiseDeviceStatusChanged("Access Denied.");
                                    exitProgram = false;
                                    throw new Exception("Access to file denied using Unsecured Web Port");
                                }
                                else
                                {
                                    throw new Exception("Cannot download, Status Code: " + lastHttpWebResponse.StatusCode);
                                }
                                break;
                            }
                        // Both states send the same GET. On a 401, the first state switches to the
                        // Credentials state for one more try, while the Credentials state gives up
                        // and raises DeviceErrorEvent.
                        case ConnectState.AttemptToGetC3pFileSecure:
                        case ConnectState.AttemptToGetC3pFileSecureCredentials:
                            {
                                UriBuilder crestronNetDesktopURI = new UriBuilder(_uri.AbsoluteUri);
                                HttpWebRequest httpWebRequest = CreateRequest(crestronNetDesktopURI.ToString(), "GET");
                                httpWebRequest.ContentType = null;
                                RaiseDeviceStatusChanged("Attempting to Download project file.");
                                Logger.Log("Attempt to get " + _uri.AbsoluteUri);
                                // A new container is built per request and filled with only the
                                // shared cookies that match this URI.
                                httpWebRequest.CookieContainer = new CookieContainer();

                                if (cookies != null && cookies.Count > 0)
                                {
                                    Logger.Log("reuse Cookies");
                                    httpWebRequest.CookieContainer.Add(cookies.GetCookies(crestronNetDesktopURI.Uri));
                                }
                                else
                                {
                                    // Credentials are sent only while no cookies have been stored,
                                    // which means before any login reply delivered cookies.
                                    httpWebRequest.Credentials =
                                        new System.Net.NetworkCredential(this.UserName, this.Password);
                                }
                                try
                                {
                                    lastHttpWebResponse = GetResponse(httpWebRequest, Logger);
                                }
                                catch (WebException ex)
                                {
                                    // Any web failure in this state keeps the program open.
                                    exitProgram = false;

                                    if (ex.Status == WebExceptionStatus.ProtocolError)
                                    {
                                        if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.NotFound)
                                        {
                                            Logger.Log("HttpStatusCode.NotFound: " + _uri.AbsoluteUri);
                                            RaiseDeviceStatusChanged("Project File Not Found.");
                                            throw new Exception("File not found.");
                                        }
                                        else if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Unauthorized)
                                        {
                                            if (currentState == ConnectState.AttemptToGetC3pFileSecureCredentials)
                                            {
                                                Logger.Log("Response to Login attempt was " + HttpStatusCode.Unauthorized);
                                                if (UserName != null && UserName.Length > 0)
                                                {
                                                    MessageBox.Show("Access Denied. Check user name and password");
                                                }
                                                RaiseConnectionErrorEvent(HttpStatusCode.Unauthorized);
                                                done = true;
                                            }
                                            else 
                                            {
                                                currentState = ConnectState.AttemptToGetC3pFileSecureCredentials;
                                            }
                                            // This break leaves the switch. On the first 401, done
                                            // is still false, so the loop runs the Credentials
                                            // state next.
                                            break;
                                            
                                        }
                                        else if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Forbidden)
                                        {
                                            Logger.Log("Response to Login attempt was " + HttpStatusCode.Forbidden);
                                            if (UserName != null && UserName.Length > 0)
                                            {
                                                MessageBox.Show("Access Denied. Check user name and password");
                                            }
                                            RaiseConnectionErrorEvent(HttpStatusCode.Forbidden);
                                            done = true;
                                            break;
                                        }
                                        else
                                        {
                                            throw;
                                        }
                                    }
                                    else if (ex.Status == WebExceptionStatus.ConnectFailure)
                                    {

                                        Logger.Log("Connect failure. Check Host");
                                        RaiseDeviceStatusChanged("Connect Failure.");
                                        // The outer catch turns this into a message box; the
                                        // original WebException text is not shown.
                                        throw new Exception("Connection Failure. The system failed to respond.");
                                    }
                                    else
                                    {
                                        throw;
                                    }
                                }
                                Logger.Log("Status Code: " + lastHttpWebResponse.StatusCode);
                                currentState = ConnectState.ErrorState;
                                if (lastHttpWebResponse.StatusCode == HttpStatusCode.OK)
                                {
                                    currentState = ConnectState.ReadStreamAndSave;
                                }
                                else if (lastHttpWebResponse.StatusCode == HttpStatusCode.MovedPermanently)
                                {
                                    // A 301 here means a login is needed. The response is closed,
                                    // the loop posts the login form next, and then it comes back
                                    // here with cookies.
                                    currentState = ConnectState.SendLoginSecure;
                                    lastHttpWebResponse.Close();

                                }
                                else if (lastHttpWebResponse.StatusCode == HttpStatusCode.NotFound)
                                {
                                    exitProgram = false;
                                    throw new Exception("The project file was not found.");
                                }
                                else
                                {
                                    exitProgram = false;
                                    throw new Exception("Cannot download, StatusCode: " + lastHttpWebResponse.StatusCode.ToString());
                                }
                                break;
                            }
                        // Copies the body to the temp file in 4096-byte chunks and raises progress
                        // before each write. onePercent is 100 divided by ContentLength/4096 in
                        // whole chunks. Example: a 409600-byte body gives 100 chunks, so if every
                        // read fills the buffer, progress runs 0, 1, …, 99, and the final 100 is
                        // raised after the launch.
                        case ConnectState.ReadStreamAndSave:
                            {
                                byte[] buffer = new byte[4096];
                                double progressvalue = 0;
                                try
                                {
                                    FileStream fileStream = File.OpenWrite(_downloadFullFilePath);
                                    RaiseDeviceStatusChanged("Loading Project File.");
                                    Logger.Log("Saved to " + _downloadFullFilePath);
                                    double onePercent = 100D / (lastHttpWebResponse.ContentLength / buffer.Length);
                                    using (Stream responsestream = lastHttpWebResponse.GetResponseStream())
                                    {
                                        int bytesRead = responsestream.Read(buffer, 0, buffer.Length);
                                        while (bytesRead > 0)
                                        {
                                            RaiseProgressValueChanged(progressvalue);
                                            fileStream.Write(buffer, 0, bytesRead);
                                            bytesRead = responsestream.Read(buffer, 0, buffer.Length);
                                            progressvalue += onePercent;
                                        }
                                    }
                                    fileStream.Flush();
                                    fileStream.Close();
                                }
                                finally
                                {
                                    // The response is closed even when reading or writing throws.
                                    // The outer catch then shows the error and no launch happens.
                                    lastHttpWebResponse.Close();
                                }

                                // The file stream was closed above, so the started process can
                                // open the file.
                                RunFile(_downloadFullFilePath, Logger);

                                RaiseProgressValueChanged(100);
                                done = true;

                                break;
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception from the loop ends up here, including those built from status
                // codes. It is logged and shown, and the application keeps running.
                exitProgram = false;
                Logger.Log(ex.Message);
                MessageBox.Show(ex.Message, "Connect Error: ");
            }

            // Releases the last response on paths that did not close it, for example when an
            // exception left it open.
            if (lastHttpWebResponse != null)
            {
                lastHttpWebResponse.Close();
            }
            Logger.Log("Done Connecting");
            DeviceStorage.UpdateStatusMessageAndShowProgressIndicatorForConnect("", false);
            RaiseDeviceStatusChanged("Finished!");
            // DeviceStorage forwards this as ExitApplicationEvent with close set to true.
            if (exitProgram)
            {
                RaiseDeviceFinishedEvent(true);
            }
        }

        /// <summary>
        /// Every request turns off automatic redirects so the state machine sees 301 replies
        /// itself. It sets ContentLength to 0, which SendLoginSecure then overwrites. It accepts a
        /// server certificate only when validation reported no SSL policy errors.
        /// </summary>
        private HttpWebRequest CreateRequest(string urlString, string method)
        {

            var httpWebRequest = (HttpWebRequest)WebRequest.Create(urlString);
            httpWebRequest.Method = method;
            httpWebRequest.ContentLength = 0;
            httpWebRequest.AllowAutoRedirect = false;
            httpWebRequest.ServerCertificateValidationCallback = (o, cert, chain, error) => error == SslPolicyErrors.None;
            return httpWebRequest;
        }

        /// <summary>
        /// Logs a JSON summary of the request before sending and of the response after. A
        /// WebException from GetResponse propagates to the caller without a response log entry.
        /// </summary>
        private HttpWebResponse GetResponse(HttpWebRequest httpWebRequest, SimpleLogger Logger)
        {
            Logger.Log(HttpWebRequestDump(httpWebRequest));
            HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();

            Logger.Log(HttpWebResponseDump(httpWebResponse));
            return httpWebResponse;
        }

        /// <summary>
        /// Only the method, URI, Referer, content type and length are logged. Headers, cookies and
        /// credentials are left out.
        /// </summary>
        private string HttpWebRequestDump(HttpWebRequest httpWebRequest)
        {
            var requestInfo = new { httpWebRequest.Method, httpWebRequest.RequestUri, httpWebRequest.Referer, httpWebRequest.ContentType, httpWebRequest.ContentLength };
            return Newtonsoft.Json.JsonConvert.SerializeObject(requestInfo,Formatting.Indented);
        }
        private string HttpWebResponseDump(HttpWebResponse httpWebResponse)
        {
            var responseInfo = new { httpWebResponse.StatusCode, httpWebResponse.StatusDescription, httpWebResponse.ResponseUri, httpWebResponse.ContentType, httpWebResponse.ContentLength };
            return Newtonsoft.Json.JsonConvert.SerializeObject(responseInfo, Formatting.Indented);
        }
    }
}
