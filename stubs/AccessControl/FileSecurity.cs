/*
 * Stand-in for the NTFS security descriptor of a file or folder (System.Security.AccessControl's
 * FileSecurity), which Mono cannot read on Linux. Compiled into the app under Mono, with only the
 * members the app calls: the owner, taken from the Unix owner. Root stands for Administrators;
 * any other user gets the Unix-user SID S-1-22-1-<uid>.
 */
using System.Security.Principal;
using Mono.Unix;

namespace System.Security.AccessControl
{
    internal sealed class FileSecurity
    {
        private readonly long _uid;

        public FileSecurity(string fileName, AccessControlSections includeSections) =>
            _uid = UnixFileSystemInfo.GetFileSystemEntry(fileName).OwnerUserId;

        public IdentityReference GetOwner(Type targetType) => _uid == 0
            ? new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
            : new SecurityIdentifier("S-1-22-1-" + _uid);
    }
}
