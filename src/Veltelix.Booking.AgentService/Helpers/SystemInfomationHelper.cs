/*
 * Builds text that describes the host: the agent's assembly version, the .NET runtime in use, OS
 * and machine details, and the .NET Core runtimes listed by running the dotnet host. Only the
 * runtime listing can fail. In that case it logs the error and returns a fallback line instead of
 * throwing.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Veltelix.Booking.Core.Extensions;
using Veltelix.Logger;

namespace Veltelix.Booking.AgentService.Helpers
{
    /// <summary>
    /// Reads the running machine's facts for log/system-info.txt.
    /// </summary>
    public class SystemInfomationHelper
    {
        private readonly ILogger _logger;

        public SystemInfomationHelper(ILogger logger)
        {
            _logger = logger;
        }

        public string BookingAgentVersion
        {
            // Returns the four-part version of the assembly that contains this class.
            get { return typeof(SystemInfomationHelper).Assembly.GetName().Version.ToString(); }
        }

        public string DotNetFrameworkVersion
        {
            get { return $"{RuntimeInformation.FrameworkDescription} (CLR {Environment.Version})"; }
        }

        public string GetSystemInfo()
        {
            return $"OS: {RuntimeInformation.OSDescription} {RuntimeInformation.OSArchitecture} ({Environment.OSVersion})" + Environment.NewLine +
                   $"Machine: {Environment.MachineName}, processors: {Environment.ProcessorCount}";
        }

        /// <summary>
        /// Lists the .NET Core runtimes that the dotnet host reports; none are listed when it is not installed.
        /// </summary>
        public string GetDotNetCoreVersion()
        {
            try
            {
                // Starts dotnet --list-runtimes with no window and with its output redirected. If
                // the executable cannot be started, the exception goes to the catch, which returns
                // the not-found line.
                using (var process = Process.Start(new ProcessStartInfo("dotnet", "--list-runtimes") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true }))
                {
                    // Output is read to the end before WaitForExit, so the child process cannot
                    // block on a full output pipe.
                    var runtimes = process.StandardOutput.ReadToEnd().Trim();
                    process.WaitForExit();
                    return ".Net Core versions:" + Environment.NewLine + runtimes;
                }
            }
            catch (Exception ex)
            {
                _logger.WriteException("Can't read .Net Core versions.", ex);
                return ".Net Core versions: not found";
            }
        }
    }
}
