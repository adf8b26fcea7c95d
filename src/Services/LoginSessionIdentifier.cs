using System.Runtime.InteropServices;

namespace RalvoLio.Windows.Services;

/// <summary>
/// An id of the OS login session this process runs in: the same for the whole login, different
/// after a new login. On Windows it is the logon session's LUID from the process token; elsewhere
/// the process's session with its leader's start time and the boot id.
/// </summary>
public static class LoginSessionIdentifier
{
    public static string? Current()
    {
        try
        {
            return OperatingSystem.IsWindows() ? WindowsLogonId() : UnixSessionId();
        }
        catch
        {
            return null;
        }
    }

    private static string? UnixSessionId()
    {
        var audit = File.Exists("/proc/self/sessionid") ? File.ReadAllText("/proc/self/sessionid").Trim() : "";
        if (audit.Length > 0 && audit != "4294967295") return "audit:" + audit;
        // Field 6 of /proc/self/stat is the session id; field 22 of the leader's stat is its start time.
        var sid = StatFields("/proc/self/stat")[3];
        var leader = File.Exists($"/proc/{sid}/stat") ? StatFields($"/proc/{sid}/stat")[19] : "";
        var boot = File.ReadAllText("/proc/sys/kernel/random/boot_id").Trim();
        return $"sid:{sid}:{leader}:{boot}";
    }

    /// <summary>The fields after the command name, which may itself hold spaces.</summary>
    private static string[] StatFields(string path)
    {
        var text = File.ReadAllText(path);
        return text.Substring(text.LastIndexOf(')') + 2).Split(' ');
    }

    private static string? WindowsLogonId()
    {
        if (!OpenProcessToken(GetCurrentProcess(), 0x0008 /* TOKEN_QUERY */, out var token)) return null;
        try
        {
            // TOKEN_STATISTICS: TokenId (LUID) then AuthenticationId (LUID), the logon session.
            var buffer = Marshal.AllocHGlobal(64);
            try
            {
                if (!GetTokenInformation(token, 10 /* TokenStatistics */, buffer, 64, out _)) return null;
                return "luid:" + Marshal.ReadInt64(buffer, 8).ToString("x");
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        finally { CloseHandle(token); }
    }

    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr token, int infoClass, IntPtr info, int length, out int returned);
}
