using System;
using System.Security.Principal;

namespace BrideRen.Security
{
    public static class AdminHelper
    {
        /// <summary>
        /// True when the current user holds the Windows administrator role. Mono maps that role to
        /// root.
        /// </summary>
        public static bool IsRunningAsAdmin()
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
