// Stand-in for WMI's Win32_Process owner lookup (System.Management does not work under Mono): answers
// "Select * From Win32_Process Where ProcessID = N" and GetOwner from this machine's /proc and /etc/passwd.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// Finds a process by id through its /proc folder and answers GetOwner by matching the status
    /// file's real uid against /etc/passwd, so a searcher's Get must supply the object first.
    /// </summary>
    public class ManagementObjectSearcher
    {
        private readonly string mQuery;
        public ManagementObjectSearcher(string query) { mQuery = query; }

        public ManagementObjectCollection Get()
        {
            var match = Regex.Match(mQuery, @"^\s*Select \* From Win32_Process Where ProcessID\s*=\s*(\d+)\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new NotSupportedException("Query not supported by the stand-in: " + mQuery);
            var found = new List<ManagementObject>();
            int pid = int.Parse(match.Groups[1].Value);
            if (Directory.Exists("/proc/" + pid))
                found.Add(new ManagementObject(pid));
            return new ManagementObjectCollection(found);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> mObjects;
        internal ManagementObjectCollection(List<ManagementObject> objects) { mObjects = objects; }
        public IEnumerator GetEnumerator() { return mObjects.GetEnumerator(); }
    }

    public class ManagementObject
    {
        private readonly int mProcessId;
        internal ManagementObject(int processId) { mProcessId = processId; }

        /// <summary>GetOwner: puts the owner's user name in args[0]; returns 0 on success, 2 when it cannot be read.</summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            if (methodName != "GetOwner")
                throw new NotSupportedException("Method not supported by the stand-in: " + methodName);
            try
            {
                string uid = null;
                foreach (string line in File.ReadAllLines("/proc/" + mProcessId + "/status"))
                    if (line.StartsWith("Uid:"))
                        uid = line.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)[1];
                foreach (string entry in File.ReadAllLines("/etc/passwd"))
                {
                    string[] fields = entry.Split(':');
                    if (fields.Length > 2 && fields[2] == uid)
                    {
                        // Only the user name is set here. WMI's GetOwner also returns the domain
                        // in args[1], which this stub leaves as passed.
                        args[0] = fields[0];
                        return 0u;
                    }
                }
            }
            catch (IOException)
            {
            }
            return 2u;
        }
    }
}
