/*
 * Tells whether the current Windows identity is in the built-in Administrators role.
 */
using System.Security.Principal;

namespace BrilaLix.hyperDroid.Common
{
    public static class User
    {
        public static bool IsAdministrator()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
