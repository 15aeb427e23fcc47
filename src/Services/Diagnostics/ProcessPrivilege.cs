/*
 * Reports in one line whether the process runs elevated. On Windows it checks Administrator role
 * membership; elsewhere it prints uid=0 for a privileged process, or else the user name.
 */
using System.Security.Principal;

namespace welretec.Services.Diagnostics;

/// <summary>로그용 프로세스 권한 한 줄 ("admin=true" 또는 "uid=1000").</summary>
public static class ProcessPrivilege
{
    public static string DescribeForLog()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var identity = WindowsIdentity.GetCurrent();
                var admin = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                return "admin=" + (admin ? "true" : "false");
            }
            return "uid=" + (Environment.IsPrivilegedProcess ? "0" : Environment.UserName);
        }
        catch (Exception ex)
        {
            // Any failure is returned as the exception type name instead of being thrown.
            return "privilege=unknown(" + ex.GetType().Name + ")";
        }
    }
}
