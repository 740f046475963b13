using System.Collections.Generic;

/// <summary>
/// This interface needs to be implemented by the Application class of single-instance WPF applications.
/// </summary>
public interface ISingleInstanceApp
{
    /// <summary>
    /// Called when a new instance of the program is attempted to be started.
    /// </summary>
    /// <param name="args">The command line arguments for the new instance.
    /// The first element is usually the path to the application assembly.</param>
    /// <returns>True to continue execution, or false to quit the program.</returns>
    bool SignalExternalCommandLineArgs(IList<string> args);
}
