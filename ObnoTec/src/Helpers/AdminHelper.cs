/*
 * Reports whether the current Windows user's token is in the built-in Administrators role, checked
 * again on every call.
 */
using System.Security.Principal;

namespace ObnoTec.Helpers
{
    static class AdminHelper
    {
        public static bool IsAdmin()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
