/*
 * Reports whether the current Windows identity is in the Administrators role; any exception while
 * checking counts as not an administrator.
 */
using System;
using System.Security.Principal;

namespace Updater.Prerequsites
{
    public static class PrerequisiteUtility
    {
        public static bool IsAdminUser
        {
            get
            {
                try
                {
                    return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }
}
