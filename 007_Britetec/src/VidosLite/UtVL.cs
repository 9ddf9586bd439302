/*
 * Runs external programs through the command interpreter named by ComSpec with /c, in three forms:
 * start and return, wait and check the exit code, or wait and also capture standard output as
 * lines. The remaining helpers build on these or stand alone: a WMI property lookup, deletion of a
 * scheduled task checked by querying schtasks before and after, a version string packed from
 * VersionInfo, and a 32-bit byte-order swap. ExecuteCommand and GetWMIClassProperty log failures
 * and return false or an empty string rather than throwing.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using Britetec.Forms;
using System.Text;

using Britetec.Util;
using System.Management;
// The viewer's namespace holds a WMI stand-in (stubs/Keyboard/Management.cs); this class keeps System.Management.
using ObjectQuery = System.Management.ObjectQuery;
using ManagementObjectSearcher = System.Management.ManagementObjectSearcher;
using ManagementObject = System.Management.ManagementObject;
using System.Threading;

using System.IO.Compression;
using System.Web;
using Britetec;
using Britetec.VidosLite.Viewer;

namespace Britetec.VidosLite
{
public class UtVL
{
    /// <summary>
    /// Executes a command line command without waiting to its termination and ignores the exit code
    /// </summary>
    /// <param name="command">The full path of the executable</param>
    /// <param name="arguments">The arguments to the executable</param>
    /// <returns>Success of the call</returns>
    public static bool ExecuteCommand(string command, string arguments)
    {
        // This overload does not wait, so true only means the process started; its exit code and
        // output are never seen.
        Process process = null;
        try
        {
            string executableName = command;
            string workingDirectory = ".";

            // Splits a path at its last backslash, so C:\Tools\app.exe runs app.exe from C:\Tools,
            // while a bare name such as netsh runs from the current directory.
            int iLastBackslash = command.LastIndexOf("\\");
            if (iLastBackslash >= 0)
            {
                executableName = command.Substring(iLastBackslash + 1, command.Length - iLastBackslash - 1);
                workingDirectory = command.Substring(0, iLastBackslash);
            }

            // cmd /c runs the line and exits, which also lets cmd built-ins such as start serve as
            // the command.
            string commandLine = "/c " + executableName + " " + arguments;
            Logger.Log(Logger.LogType.Debug, "Executing command \"{0}\" with arguments \"{1}\" in \"{2}\"", executableName, arguments, workingDirectory);
            process = new Process();
            process.StartInfo.FileName = Environment.GetEnvironmentVariable("ComSpec");
            process.StartInfo.Arguments = commandLine;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = false;
            process.StartInfo.WorkingDirectory = workingDirectory;
            process.StartInfo.Verb = "runas";
            process.StartInfo.CreateNoWindow = true;
            process.Start();
        } 
        catch (Exception e) 
        {
            Logger.Log(Logger.LogType.Error, "Failed to execute command: {0}", e.Message);
            // If a step throws after the Process object exists, the process is killed and
            // disposed, and errors from that cleanup are ignored.
            if (process != null) { try { process.Kill(); process.Dispose(); process = null; } catch { } }
            return false;
        }
        return true;
    } // ExecuteCommand()

    /// <summary>
    /// Executes a command line command and compares the exit code with the expected value.
    /// </summary>
    /// <param name="command">The full path of the executable</param>
    /// <param name="arguments">The arguments to the executable</param>
    /// <param name="expectedExitCode">The expected exit code</param>
    /// <returns>Success of the call</returns>
    public static bool ExecuteCommand(string command, string arguments, int expectedExitCode)
    {
        Process process = null;
        try
        {
            string executableName = command;
            string workingDirectory = ".";

            int iLastBackslash = command.LastIndexOf("\\");
            if (iLastBackslash >= 0)
            {
                executableName = command.Substring(iLastBackslash + 1);
                workingDirectory = command.Substring(0, iLastBackslash);
            }

            string commandLine = "/c " + executableName + " " + arguments;
            Logger.Log(Logger.LogType.Debug, "Executing command \"{0}\" with arguments \"{1}\" in \"{2}\", expected exit code {3}", executableName, arguments, workingDirectory, expectedExitCode);
            process = new Process();
            process.StartInfo.FileName = Environment.GetEnvironmentVariable("ComSpec");
            process.StartInfo.Arguments = commandLine;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = false;
            process.StartInfo.WorkingDirectory = workingDirectory;
            process.StartInfo.Verb = "runas";
            process.StartInfo.CreateNoWindow = true;
            process.Start();

            // Polls every 100 ms with no timeout, so the caller waits for as long as the command
            // runs.
            while (!process.HasExited) 
                System.Threading.Thread.Sleep(100);

            // Passing int.MinValue as expectedExitCode skips the check; otherwise any code other
            // than the expected one or the reboot-required one counts as failure.
            int exitCode = process.ExitCode;
            process.Dispose();
            process = null;

            // 3010 seems to be returned from Microsoft patches if additional actions are required. Just ignore it
            if (expectedExitCode != int.MinValue && exitCode != expectedExitCode && exitCode != (int)EXIT_CODE.ERROR_SUCCESS_REBOOT_REQUIRED)
            {
                Logger.Log(Logger.LogType.Error, "Failed to execute command, unexpected exit code {0}", exitCode);
                return false;
            }
        } 
        catch (Exception e) 
        {
            Logger.Log(Logger.LogType.Error, "Failed to execute command: {0}", e.Message);
            if (process != null) { try { process.Kill(); process.Dispose(); process = null; } catch { } }
            return false;
        }
        return true;
    } // ExecuteCommand()

    /// <summary>
    /// Execute a command and catch the output.
    /// </summary>
    /// <param name="command">The full path of the executable</param>
    /// <param name="arguments">The arguments to the executable</param>
    /// <param name="expectedExitCode">The expected exit code</param>
    /// <param name="standardOutput">The command's standard output returned as an array of strings (lines)</param>
    /// <returns>Return of the command execution as indicated by the exit code</returns>
    public static bool ExecuteCommand(string command, string arguments, int expectedExitCode, out string[] standardOutput)
    {
        standardOutput = null;
        Process process = null;
        try
        {
            string executableName = command;
            string workingDirectory = ".";

            int iLastBackslash = command.LastIndexOf("\\");
            if (iLastBackslash >= 0)
            {
                executableName = command.Substring(iLastBackslash + 1);
                workingDirectory = command.Substring(0, iLastBackslash);
            }

            string commandLine = "/c " + executableName + " " + arguments;
            Logger.Log(Logger.LogType.Debug, "Executing command \"{0}\" with arguments \"{1}\" in \"{2}\", expected exit code {3}", executableName, arguments, workingDirectory, expectedExitCode);
            process = new Process();
            process.StartInfo.FileName = Environment.GetEnvironmentVariable("ComSpec");
            process.StartInfo.Arguments = commandLine;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.WorkingDirectory = workingDirectory;
            process.StartInfo.Verb = "runas";
            process.StartInfo.CreateNoWindow = true;
            process.Start();
            // ReadToEnd blocks until the process closes its output, so the first pass normally
            // collects everything, and reading while waiting keeps a full output pipe from
            // stalling the child.
            StringBuilder sb = new StringBuilder();
            while (!process.HasExited) 
            {
                Thread.Sleep(100);
                sb.Append(process.StandardOutput.ReadToEnd());
            }
            // pick up the last part
            sb.Append(process.StandardOutput.ReadToEnd());
            // remove the CR and split into lines
            standardOutput = sb.ToString().Replace("\r", "").Split(new char[] { '\n' });

            // Output that ends in a newline leaves an empty last line. The lines are assigned even
            // when the exit-code check fails, but stay null if an exception comes first.
            int exitCode = process.ExitCode;
            process.Dispose();
            process = null;

            // 3010 seems to be returned from Microsoft patches if additional actions are required. Just ignore it
            if (expectedExitCode != int.MinValue && exitCode != expectedExitCode && exitCode != (int)EXIT_CODE.ERROR_SUCCESS_REBOOT_REQUIRED)
            {
                Logger.Log(Logger.LogType.Error, "Failed to execute command, unexpected exit code {0}", exitCode);
                return false;
            }
        } 
        catch (Exception e) 
        {
            Logger.Log(Logger.LogType.Error, "Failed to execute command: {0}", e.Message);
            if (process != null) { try { process.Kill(); process.Dispose(); process = null; } catch { } }
            return false;
        }
        return true;
    } // ExecuteCommand()

    // get property of supplied class/instanceName
    public static string GetWMIClassProperty(string wmiClassName, string propertyName)
    {
        String theProperty;
        theProperty = "";
        try
        {
            // The class name is joined straight into the WQL query. Every instance is visited, so
            // the last one with a non-null value wins, and no match or an error gives an empty
            // string.
            string query = "SELECT * FROM " + wmiClassName;
            ObjectQuery q = new ObjectQuery(query);

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(q))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    if (mo[propertyName] != null)
                        theProperty = mo[propertyName].ToString();
                }
            }
        }
        catch (Exception e)
        {
            Logger.Log(Logger.LogType.Error, "Getting property " + propertyName + " on " + wmiClassName + " raised an exception: " + e.ToString());
            theProperty = "";
        }
        return theProperty;
    }

    public static bool DeleteSchedulerTask(string taskName)
    {
        // The name goes inside double quotes on a cmd /c line, so quotes and percent signs are
        // refused.
        if (taskName != null && taskName.IndexOfAny(new char[] { '"', '%' }) >= 0)
        {
            Logger.Log(Logger.LogType.Error, "Invalid scheduler task name");
            return false;
        }

        // Query existing tasks names
        string[] response;
        // int.MinValue turns off the exit-code check, so a query for a missing task still succeeds
        // and its output is simply searched; false here means schtasks could not be run.
        if (!ExecuteCommand("schtasks", String.Format("/query /fo CSV /nh /tn \"{0}\"", taskName), int.MinValue, out response)) return false;

        bool taskExists = false;
        foreach (string line in response)
        {
            // Matches case-insensitively as a substring of any output line.
            if (line.ToLower().IndexOf(taskName.ToLower()) >= 0)
            {
                taskExists = true;
                break;
            }
        }

        if (taskExists)
        {
            Logger.Log(Logger.LogType.Debug, "Deleting task \"{0}\"", taskName);
            // The non-waiting overload returns as soon as cmd starts and its result is ignored, so
            // the 500 ms pause and the second query decide success.
            ExecuteCommand("start", String.Format("/wait schtasks /delete /tn \"{0}\" /f", taskName));
            System.Threading.Thread.Sleep(500);

            // double check if it worked
            if (!ExecuteCommand("schtasks", String.Format("/query /fo CSV /nh /tn \"{0}\"", taskName), int.MinValue, out response)) return false;

            foreach (string line in response)
            {
                if (line.ToLower().IndexOf(taskName.ToLower()) >= 0)
                {
                    Logger.Log(Logger.LogType.Error, "Failed to delete scheduler task \"{0}\", task still exists after deletion", taskName);
                    return false;
                }
            }
        }
        // Returns true when the task was absent to begin with or is gone after deletion.
        return true;
    } // DeleteSchedulerTask()

    public static string GetRcpVersionStringFromVersionInfo()
    {
        uint uiBuildNumber = 0;
        // The build number is the text after the last dot, which must not be empty or start the
        // string. Otherwise, or if it has non-digits, an error is logged and the number stays 0.
        int iLastDot = VersionInfo.FileVersion.LastIndexOf('.');
        if (iLastDot > 0 && iLastDot < (VersionInfo.FileVersion.Length - 1))
        {
            string buildNumber = VersionInfo.FileVersion.Substring(iLastDot + 1);
            bool allDigits = true;
            for (int i = 0; i < buildNumber.Length; i++)
            {
                if (!Char.IsDigit(buildNumber[i]))
                {
                    allDigits = false;
                    break;
                }
            }
            if (allDigits)
                uiBuildNumber = Convert.ToUInt32(buildNumber) % 10000;
            else
            {
                Logger.Log(Logger.LogType.Error,
                    "VersionInfo.BuildNumber is wrong! Value is {0}, complete version info is {1}.",
                           buildNumber, VersionInfo.FileVersion);
            }
        }
        else Logger.Log(Logger.LogType.Error, "Wrong VersionInfo: Value is {0}.", VersionInfo.FileVersion);

        // Packs four two-digit fields: the build's low two digits, its high two digits, Major and
        // Minor. A FileVersion ending in .41234 keeps 1234 after the modulo, so with Major 1 and
        // Minor 2 the result is 34120102.
        return String.Format("{0:D2}{1:D2}{2:D2}{3:D2}", uiBuildNumber % 100, uiBuildNumber / 100, VersionInfo.Major, VersionInfo.Minor);
    }


    public static uint ReverseByteOrder(uint ip)
    {
        // Swaps all four bytes, so 0x0100A8C0 becomes 0xC0A80001; this converts between the
        // lowest-byte-first form ToAddressString reads and highest-byte-first order.
        return ((ip >> 24)) | ((ip & 0xFF0000) >> 8) | ((ip & 0xFF00) << 8) | ((ip << 24));
    }



} // UtVL
}
