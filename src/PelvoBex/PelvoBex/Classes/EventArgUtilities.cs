using System;
using System.Net;

namespace PelvoBex.Classes
{
    /// <summary>
    /// Simple event class to contain data about a StatusChange event.
    /// Inherits System.EventArgs and implements System.IDisposable.
    /// Use the 'RaiseEvent' method to instantly raise and dispose an event.
    /// </summary>
    public class StatusChangedEventArgs : System.EventArgs, System.IDisposable
    {
        /// <summary>
        /// The args object is disposed as soon as Invoke returns, so a handler must copy Message
        /// while it runs; kept references later read null and IsDisposed true.
        /// </summary>
        public static void RaiseEvent(System.EventHandler<StatusChangedEventArgs> @event, object sender,string statusMessage)
        {
            // @event is a copy of the caller's delegate, so the null check and Invoke see the same
            // subscriber list even if one unsubscribes meanwhile; null means no args are created.
            if (@event != null)
                using (StatusChangedEventArgs a = StatusChangedEventArgs.Create(statusMessage))
                    @event.Invoke(sender, a);
        }

        private static StatusChangedEventArgs Create(string message) => new StatusChangedEventArgs { Message = message };
        /// <summary>
        /// The private constructor forces creation through RaiseEvent, so every instance ends
        /// inside a using block.
        /// </summary>
        private StatusChangedEventArgs() { }

        /// <summary>
        /// Common Dispose() implementation. Dispose of any class members you have here.
        /// </summary>
        public void Dispose()
        {
            if (this.IsDisposed)
                return;

            // The flag is set before DoDispose, so a repeated Dispose, even one made from within
            // DoDispose, returns at once.
            this.IsDisposed = true;
            this.DoDispose(true);
            this.Message = null;
            // Only instances never disposed are left for the finalizer.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Derived class should dispose of any class members here using
        /// protected scope so that exceptions don't affect/prevent the calling
        /// scope from properly disposing of children classes.
        /// </summary>
        protected virtual void DoDispose(bool disposing) { }


        /// <summary>
        /// Passes false so overrides of DoDispose skip managed members, which may already be
        /// finalized.
        /// </summary>
        ~StatusChangedEventArgs()
        {
            if (this.IsDisposed) return;
            this.DoDispose(false);
        }

        public string Message { get; private set; }
        public bool IsDisposed { get; private set; }
    }


    /// <summary>
    /// Simple event class to contain data about a ProgressChanged event.
    /// Inherits System.EventArgs and implements System.IDisposable.
    /// Use the 'RaiseEvent' method to instantly raise and dispose an event.
    /// </summary>
    public class ProgressChangedEventArgs : System.EventArgs, System.IDisposable
    {
        /// <summary>
        /// Same pattern as StatusChangedEventArgs: handlers run synchronously and the args are
        /// disposed right after.
        /// </summary>
        public static void RaiseEvent(System.EventHandler<ProgressChangedEventArgs> @event, object sender, double progressValue)
        {
            if(@event != null)
                using (ProgressChangedEventArgs a = ProgressChangedEventArgs.Create(progressValue))
                    @event.Invoke(sender, a);
        }

        private static ProgressChangedEventArgs Create(double progress) => new ProgressChangedEventArgs { ProgressValue = progress };
        private ProgressChangedEventArgs() { }

        /// <summary>
        /// Common Dispose() implementation. Dispose of any class members you have here.
        /// </summary>
        public void Dispose()
        {
            if (this.IsDisposed)
                return;

            this.IsDisposed = true;
            this.DoDispose(true);
            // After disposal a handler that kept the args reads a progress of 0.
            this.ProgressValue = 0;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Derived class should dispose of any class members here using
        /// protected scope so that exceptions don't affect/prevent the calling
        /// scope from properly disposing of children classes.
        /// </summary>
        protected virtual void DoDispose(bool disposing) { }


        ~ProgressChangedEventArgs()
        {
            if (this.IsDisposed) return;
            this.DoDispose(false);
        }

        public double ProgressValue { get; private set; }
        public bool IsDisposed { get; private set; }
    }


    /// <summary>
    /// Simple event class to contain data about an ExitProgram event.
    /// Inherits System.EventArgs and implements System.IDisposable.
    /// Use the 'RaiseEvent' method to instantly raise and dispose an event.
    /// </summary>
    public class ExitProgramEventArgs : System.EventArgs, System.IDisposable
    {
        /// <summary>
        /// Same raise-and-dispose pattern; Close is left unchanged by Dispose.
        /// </summary>
        public static void RaiseEvent(System.EventHandler<ExitProgramEventArgs> @event, object sender, bool close)
        {
            if (@event != null)
                using (ExitProgramEventArgs a = ExitProgramEventArgs.Create(close))
                    @event.Invoke(sender, a);
        }

        private static ExitProgramEventArgs Create(bool close) => new ExitProgramEventArgs { Close = close };
        private ExitProgramEventArgs() { }

        /// <summary>
        /// Common Dispose() implementation. Dispose of any class members you have here.
        /// </summary>
        public void Dispose()
        {
            if (this.IsDisposed)
                return;

            this.IsDisposed = true;
            this.DoDispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Derived class should dispose of any class members here using
        /// protected scope so that exceptions don't affect/prevent the calling
        /// scope from properly disposing of children classes.
        /// </summary>
        protected virtual void DoDispose(bool disposing) { }


        ~ExitProgramEventArgs()
        {
            if (this.IsDisposed) return;
            this.DoDispose(false);
        }

        public bool Close { get; private set; }
        public bool IsDisposed { get; private set; }
    }


    /// <summary>
    /// Simple event class to contain data about an DeviceErrorEvent event.
    /// Inherits System.EventArgs and implements System.IDisposable.
    /// Use the 'RaiseEvent' method to instantly raise and dispose an event.
    /// </summary>
    public class DeviceErrorEventArgs : System.EventArgs, System.IDisposable
    {
        /// <summary>
        /// Same raise-and-dispose pattern; StatusCode is left unchanged by Dispose.
        /// </summary>
        public static void RaiseEvent(System.EventHandler<DeviceErrorEventArgs> @event, object sender, HttpStatusCode statusCode)
        {
            if (@event != null)
                using (DeviceErrorEventArgs a = DeviceErrorEventArgs.Create(statusCode))
                    @event.Invoke(sender, a);
        }

        private static DeviceErrorEventArgs Create(HttpStatusCode statusCode) => new DeviceErrorEventArgs { StatusCode = statusCode };
        private DeviceErrorEventArgs() { }

        /// <summary>
        /// Common Dispose() implementation. Dispose of any class members you have here.
        /// </summary>
        public void Dispose()
        {
            if (this.IsDisposed)
                return;

            this.IsDisposed = true;
            this.DoDispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Derived class should dispose of any class members here using
        /// protected scope so that exceptions don't affect/prevent the calling
        /// scope from properly disposing of children classes.
        /// </summary>
        protected virtual void DoDispose(bool disposing) { }


        ~DeviceErrorEventArgs()
        {
            if (this.IsDisposed) return;
            this.DoDispose(false);
        }

        public HttpStatusCode StatusCode { get; private set; }
        public bool IsDisposed { get; private set; }
    }
}
