using System.Security.AccessControl;
using System.Security.Principal;

namespace WindowsUtilities
{
    /// <summary>
    /// Checks the rights the current Windows user holds on a directory, from the directory's access control list.
    /// A failure is kept in <see cref="LastError"/> as "summary\n\ndetails" until <see cref="ResetError"/>.
    /// </summary>
    public class CurrentUserSecurity
    {
        private readonly WindowsIdentity _currentUser;
        private readonly WindowsPrincipal _currentPrincipal;

        public bool HasError { get; private set; }
        public string LastError { get; private set; } = "";

        public CurrentUserSecurity()
        {
            // If this fails, both fields stay null, and any later HasAccess call returns false
            // with its own error overwriting this one.
            try
            {
                _currentUser = WindowsIdentity.GetCurrent();
                _currentPrincipal = new WindowsPrincipal(_currentUser);
            }
            catch (Exception ex)
            {
                SetError("Unable to read the current user's identity.", ex);
            }
        }

        /// <summary>
        /// True when the rules that apply to the current user (directly or through a group) allow all of <paramref name="rights"/> and deny none.
        /// </summary>
        public bool HasAccess(DirectoryInfo directory, FileSystemRights rights)
        {
            try
            {
                FileSystemRights allowed = 0, denied = 0;
                // Explicit and inherited rules are both read, with identities as SIDs so they can
                // be compared with the user's token.
                foreach (FileSystemAccessRule rule in directory.GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier)))
                {
                    // Inherit-only rules apply to children, not to this directory.
                    if (rule.PropagationFlags.HasFlag(PropagationFlags.InheritOnly))
                        continue;
                    var sid = (SecurityIdentifier)rule.IdentityReference;
                    // A rule counts if it names the user or any group in the user's token.
                    if (!sid.Equals(_currentUser.User) && !_currentPrincipal.IsInRole(sid))
                        continue;
                    if (rule.AccessControlType == AccessControlType.Deny)
                        denied |= rule.FileSystemRights;
                    else
                        allowed |= rule.FileSystemRights;
                }
                // A deny from any matching rule wins. For example, asking for Read|Write when a
                // group denies Write returns false. Asking for no rights returns true.
                return (allowed & rights) == rights && (denied & rights) == 0;
            }
            catch (Exception ex)
            {
                SetError($"Unable to read the access rules of \"{directory.FullName}\".", ex);
                return false;
            }
        }

        public void ResetError()
        {
            HasError = false;
            LastError = "";
        }

        private void SetError(string summary, Exception ex)
        {
            HasError = true;
            LastError = summary + "\n\n" + ex.Message;
        }
    }
}
