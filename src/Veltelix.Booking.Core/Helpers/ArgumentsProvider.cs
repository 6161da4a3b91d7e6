/*
 * Resolves named switches and values from the process command line first and from the
 * application's appSettings second, so a command-line argument wins over the config file. Any
 * exception during lookup becomes false or null.
 */
using System;
using System.Configuration;
using System.Linq;

namespace Veltelix.Booking.Core.Helpers
{
    public class ArgumentsProvider
    {
        /// <summary>
        /// The argument is lowercased before it is compared with "with-" plus the flag, so callers
        /// pass the flag name in lowercase. With no such argument, an appSettings value of "true",
        /// in any letter case, still counts.
        /// </summary>
        public bool HasFlag(string flag)
        {
            try
            {
                var commandLineFlag = System.Environment.GetCommandLineArgs()
                    .Any(x => x.ToLowerInvariant() == $"with-{flag}");

                if (!commandLineFlag)
                {
                    var configFlag = GetFromConfig(flag);
                    if(configFlag != null && configFlag.Equals("true", StringComparison.InvariantCultureIgnoreCase))
                    {
                        return true;
                    }
                }
                return commandLineFlag;
            }
            catch
            {
                return false;
            }
        }

        public string GetValue(string name)
        {
            try
            {
                // For name "barcode-scale", the argument "with-barcode-scale-3" yields "3". Unlike
                // HasFlag, this match is case-sensitive.
                string valuePrefix = $"with-{name}-";
                string commandLineValue = System.Environment.GetCommandLineArgs()
                    .FirstOrDefault(x => x.StartsWith(valuePrefix));

                if(commandLineValue != null)
                {
                    return commandLineValue.Remove(0, valuePrefix.Length);
                }

                // Returns null when the key is absent from appSettings.
                return GetFromConfig(name);
            }
            catch
            {
                return null;
            }
        }

        private string GetFromConfig(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }
    }
}
