// Stand-in for Windows' ADSI WinNT directory provider (System.DirectoryServices), which Mono lacks.
// It holds only what LicenseHelper calls: for "WinNT://<this machine's name>,Computer" the children hold
// this computer's built-in administrator account, whose "objectSID" is S-1-5-21-a-b-c-500, with a, b and c
// read from this machine's /etc/machine-id.
using System.Collections;
using System.Collections.Generic;

namespace System.DirectoryServices
{
    internal class DirectoryEntry
    {
        private readonly string path;
        private readonly byte[] objectSid;

        public DirectoryEntry(string path)
        {
            this.path = path;
        }

        private DirectoryEntry(string path, byte[] objectSid)
        {
            this.path = path;
            this.objectSid = objectSid;
        }

        public DirectoryEntries Children
        {
            get
            {
                List<DirectoryEntry> children = new List<DirectoryEntry>();
                // Any other path gives an empty collection here, while ADSI would bind that path
                // and list all of its objects.
                if (string.Equals(path, string.Format("WinNT://{0},Computer", Environment.MachineName), StringComparison.OrdinalIgnoreCase))
                {
                    children.Add(new DirectoryEntry(string.Format("WinNT://{0}/Administrator", Environment.MachineName), GetAdministratorSid()));
                }
                return new DirectoryEntries(children);
            }
        }

        public object InvokeGet(string propertyName)
        {
            if (string.Equals(propertyName, "objectSID", StringComparison.OrdinalIgnoreCase))
            {
                return objectSid;
            }
            // In this stub any other property name throws NotSupportedException, unlike ADSI's
            // InvokeGet, which reads the named property.
            throw new NotSupportedException(propertyName);
        }

        private static byte[] GetAdministratorSid()
        {
            string machineId = IO.File.ReadAllText("/etc/machine-id").Trim();
            uint[] parts = new uint[3];
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = Convert.ToUInt32(machineId.Substring(i * 8, 8), 16);
            }
            Security.Principal.SecurityIdentifier sid = new Security.Principal.SecurityIdentifier(string.Format("S-1-5-21-{0}-{1}-{2}-500", parts[0], parts[1], parts[2]));
            byte[] binaryForm = new byte[sid.BinaryLength];
            sid.GetBinaryForm(binaryForm, 0);
            return binaryForm;
        }
    }

    internal class DirectoryEntries : IEnumerable
    {
        private readonly List<DirectoryEntry> entries;

        public DirectoryEntries(List<DirectoryEntry> entries)
        {
            this.entries = entries;
        }

        public IEnumerator GetEnumerator()
        {
            return entries.GetEnumerator();
        }
    }
}
