// Stand-in for the two members of Microsoft.VisualBasic.dll that ConnectAPI calls: Debian's Mono has no runtime
// Microsoft.VisualBasic.dll. Compiled in only where the OS is not Windows.
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Microsoft.VisualBasic.Devices
{
    public class ComputerInfo
    {
        /// <summary>
        /// The operating system's full name: PRETTY_NAME of /etc/os-release, else Environment.OSVersion
        /// </summary>
        public string OSFullName
        {
            get
            {
                const string key = "PRETTY_NAME=";
                string line = File.Exists("/etc/os-release") ? File.ReadAllLines("/etc/os-release").FirstOrDefault(l => l.StartsWith(key)) : null;
                return (line != null) ? line.Substring(key.Length).Trim('"') : Environment.OSVersion.VersionString;
            }
        }
    }
}

namespace Microsoft.VisualBasic.ApplicationServices
{
    public class AssemblyInfo
    {
        internal AssemblyInfo(Assembly assembly)
        {
            DirectoryPath = Path.GetDirectoryName(assembly.Location);
        }

        /// <summary>
        /// The folder that holds the assembly
        /// </summary>
        public string DirectoryPath { get; private set; }
    }

    public class ApplicationBase
    {
        /// <summary>
        /// Information on the entry assembly (the calling assembly where there is none)
        /// </summary>
        public AssemblyInfo Info
        {
            get { return new AssemblyInfo(Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly()); }
        }
    }
}
