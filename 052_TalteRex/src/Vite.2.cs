/*
 * Starts and stops a Vite development server by running "npm run dev" in Starter/ClientApp. The
 * process is tracked in one static field, so Start throws while a tracked process is still alive.
 * Stop sends SIGINT through /bin/kill on non-Windows systems and falls back to Kill, and on
 * Windows it calls Kill directly. It then disposes and clears the field so Start can run again.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace TalteRex;

public class Vite
{
    /// <summary>
    /// Null before the first start and after every stop.
    /// </summary>
    private static Process? _viteProcess;

    /// <summary>
    /// Returns true only when /bin/kill exits with code 0. Any exception, such as a missing
    /// /bin/kill, yields false.
    /// </summary>
    public static bool SendSigInt(Process process)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "/bin/kill",
                Arguments = $"-2 {process.Id}",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            var proc = Process.Start(psi)!;
            proc.WaitForExit();
            return proc.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    public static void StartViteDevelopmentServer()
    {
        // A tracked process that has already exited does not block a restart.
        if (_viteProcess != null && !_viteProcess.HasExited)
        {
            throw new InvalidOperationException("Vite development server is already running");
        }

        var clientAppPath = Path.Combine(Directory.GetCurrentDirectory(), "Starter", "ClientApp");
        if (!Directory.Exists(clientAppPath))
        {
            throw new DirectoryNotFoundException("ClientApp folder not found");
        }

        // The existence of vite.js only confirms that dependencies are installed. The command
        // actually launched is npm.
        var vitePath = Path.Combine(Directory.GetCurrentDirectory(), "Starter", "ClientApp", "node_modules", "vite", "bin", "vite.js");
        if (!File.Exists(vitePath))
        {
            throw new FileNotFoundException("Vite not found");
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "npm.cmd" : "npm",
            Arguments = $"run dev",
            WorkingDirectory = Path.Combine(Directory.GetCurrentDirectory(), "Starter", "ClientApp"),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        _viteProcess = Process.Start(startInfo);
        // Redirected output is drained asynchronously so the child process does not block on full
        // pipes. With no handlers attached, the lines are discarded.
        _viteProcess?.BeginOutputReadLine();
        _viteProcess?.BeginErrorReadLine();
    }

    public static void StopViteDevelopmentServer()
    {
        if (_viteProcess != null && !_viteProcess.HasExited)
        {
            Console.WriteLine("Shutting down Vite process...");

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Windows has no SIGINT to send, so the process is terminated at once.
                _viteProcess.Kill();
            }
            else
            {
                try
                {
                    Console.WriteLine("Sending SIGINT (Ctrl+C) to Vite process...");
                    bool success = SendSigInt(_viteProcess);

                    if (!success)
                    {
                        Console.WriteLine("SIGINT failed. Forcing kill...");
                        _viteProcess.Kill();
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error sending SIGINT: " + e.Message);
                    _viteProcess.Kill();
                }
            }

            // Disposing and clearing the field lets a later StartViteDevelopmentServer call start
            // a fresh process.
            _viteProcess.Dispose();
            _viteProcess = null;
            Console.WriteLine("Vite process stopped.");
        }
    }
}
