/*
 * Stand-in for the WMI classes of Windows' System.Management, with only what DriverCaller's
 * processor query uses: every processor of this machine is one ManagementObject whose AddressWidth
 * is the operating system's address width.
 */
using System.Collections;

namespace System.Management
{
    public class ConnectionOptions
    {
    }

    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options)
        {
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
        }
    }

    public class ManagementObjectSearcher
    {
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection();
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < Environment.ProcessorCount; i++)
            {
                yield return new ManagementObject();
            }
        }
    }

    public class ManagementObject
    {
        public object this[string propertyName]
        {
            get
            {
                if (propertyName != "AddressWidth")
                {
                    throw new ArgumentException("Not found: " + propertyName);
                }
                return (ushort)(Environment.Is64BitOperatingSystem ? 64 : 32);
            }
        }
    }
}
