/*
 * Keeps a session token taken from a custom URL scheme link. Before the first scene loads, Boot
 * registers the scheme for the current Windows user so that opening a link starts this executable
 * with the link as an argument. It then scans the command line for such a link and stores its
 * token query value in PlayerPrefs. Other code reads the stored token through GetSessionToken.
 */
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;

/// <summary>
/// spark:// deep link — регистрация протокола в Windows (HKCU) при запуске.
/// Из лаунчера: spark://play?token=...
/// </summary>
public static class SparkClientDeepLink
{
    public const string Protocol = "spark";
    private const string PrefToken = "spark_mmo_token";

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Boot()
    {
        RegisterProtocolIfNeeded();
        TryConsumeCommandLine();
    }

    public static string GetSessionToken()
    {
        return PlayerPrefs.GetString(PrefToken, string.Empty);
    }

    public static void SetSessionToken(string token)
    {
        // Null or empty tokens are ignored, so a link ending in "token=" leaves the earlier token
        // in place.
        if (string.IsNullOrEmpty(token))
            return;
        PlayerPrefs.SetString(PrefToken, token);
        PlayerPrefs.Save();
    }

    private static void TryConsumeCommandLine()
    {
        string[] args = Environment.GetCommandLineArgs();
        foreach (string arg in args)
        {
            if (string.IsNullOrEmpty(arg))
                continue;
            // Only the first argument that starts with the scheme is used.
            if (!arg.StartsWith(Protocol + "://", StringComparison.OrdinalIgnoreCase))
                continue;
            ApplyDeepLink(arg);
            break;
        }
    }

    private static void ApplyDeepLink(string url)
    {
        try
        {
            Uri uri = new Uri(url);
            string query = uri.Query;
            if (string.IsNullOrEmpty(query))
                return;
            if (query.StartsWith("?", StringComparison.Ordinal))
                query = query.Substring(1);
            string[] parts = query.Split('&');
            foreach (string part in parts)
            {
                int eq = part.IndexOf('=');
                // Pieces with no '=' or an empty key, such as "flag" or "=x", are skipped; a query
                // of ?token=a%20b stores "a b".
                if (eq <= 0)
                    continue;
                string key = Uri.UnescapeDataString(part.Substring(0, eq));
                string val = Uri.UnescapeDataString(part.Substring(eq + 1));
                if (string.Equals(key, "token", StringComparison.OrdinalIgnoreCase))
                {
                    SetSessionToken(val);
                    UnityEngine.Debug.Log("[SPARK] session token from deep link");
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning("[SPARK] deep link parse: " + ex.Message);
        }
    }

    /// <summary>Регистрация spark:// — реестр HKCU (PowerShell), без .reg-файла и regedit.</summary>
    public static void RegisterProtocolIfNeeded()
    {
        try
        {
            string exePath = Path.GetFullPath(Environment.GetCommandLineArgs()[0]);
            if (!File.Exists(exePath))
                return;

            // Single quotes in the path are doubled to fit a PowerShell single-quoted string; the
            // empty "URL Protocol" value marks the key as a URL scheme, and the open command
            // passes the link in as "%1".
            string script = "$exe='" + exePath.Replace("'", "''") + "'; " +
                "$k='HKCU:\\Software\\Classes\\spark'; " +
                "New-Item -Path $k -Force | Out-Null; " +
                "Set-ItemProperty -Path $k -Name '(default)' -Value 'URL:SPARK Protocol'; " +
                "New-ItemProperty -Path $k -Name 'URL Protocol' -Value '' -PropertyType String -Force | Out-Null; " +
                "New-Item -Path ($k+'\\shell\\open\\command') -Force | Out-Null; " +
                "Set-ItemProperty -Path ($k+'\\shell\\open\\command') -Name '(default)' -Value ('\"'+$exe+'\" \"%1\"')";

            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -WindowStyle Hidden -Command \"" + script.Replace("\"", "\\\"") + "\"",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (Process proc = Process.Start(psi))
            {
                // Startup waits at most 8 seconds for PowerShell; failures such as PowerShell
                // being absent end up in the warning below.
                if (proc != null)
                    proc.WaitForExit(8000);
            }
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning("[SPARK] protocol register: " + ex.Message);
        }
    }
}
