/*
 * Starts and stops a Vite frontend dev server as an npm child process held in one static field, so
 * at most one server is tracked per process. Starting checks for the Starter/ClientApp folder and
 * its local vite.js, then runs "npm run dev" there. Stopping sends SIGINT through /bin/kill on
 * non-Windows systems and falls back to a forced kill; on Windows it kills the process directly.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TalteRex
{
    public class Vite
    {
        private static Process _viteProcess = null!;

        /// <summary>
        /// Runs /bin/kill -2 on the process id and waits for kill itself to finish. It returns true
        /// only when kill exits with 0, and false on a non-zero exit or on any exception, such as a
        /// missing /bin/kill.
        /// </summary>
        public static bool SendSigInt(Process process)
        {
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = "/bin/kill",
                    Arguments = $"-2 {process.Id}", // Signal 2 is SIGINT
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using var line = Process.Start(startInfo)!;
                line.WaitForExit();
                return line.ExitCode == 0; // Check if command succeeded
            }
            catch
            {
                return false;
            }
        }

        public static void StartViteDevelopmentServer()
        {
            // A second start is refused while the tracked process is still alive; a process that
            // has already exited is simply replaced.
            if (_viteProcess != null && !_viteProcess.HasExited)
                throw new InvalidOperationException("Vite development server is already running");
            
            if (!Directory.Exists(Path.Combine(Directory.GetCurrentDirectory(), "Starter", "ClientApp")))
                throw new DirectoryNotFoundException("ClientApp folder not found");
            
            if (!File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "Starter", "ClientApp", "node_modules", "vite", "bin", "vite.js")))
                throw new FileNotFoundException("Vite not found");

            // Windows needs npm.cmd because npm is a batch script there and UseShellExecute is
            // false.
            var startInfo = new ProcessStartInfo
            {
                FileName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "npm.cmd" : "npm",
                Arguments = "run dev",
                WorkingDirectory = Path.Combine(Directory.GetCurrentDirectory(), "Starter", "ClientApp"),
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            _viteProcess = Process.Start(startInfo)!;
            _viteProcess.BeginOutputReadLine();
            _viteProcess.BeginErrorReadLine();

        }

        public static void StopViteDevelopmentServer()
        {
            if (_viteProcess != null && !_viteProcess.HasExited)
            {
                Console.WriteLine("Shutting down Vite process...");

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    _viteProcess.Kill(true); // Windows: Force kill
                }
                else
                {
                    try
                    {
                        Console.WriteLine("Sending SIGINT (Ctrl+C) to Vite process...");
                        var result = SendSigInt(_viteProcess);

                        // A false result covers both a failed kill command and a kill that could
                        // not be started; either way Kill follows.
                        if (!result)
                        {
                            Console.WriteLine("SIGINT failed. Forcing kill...");
                            _viteProcess.Kill();
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error sending SIGINT: {ex.Message}");
                        _viteProcess.Kill();
                    }
                }

                // The process is disposed whether it was stopped by SIGINT or by Kill.
                _viteProcess.Dispose();
                _viteProcess = null!;
                Console.WriteLine("Vite process stopped.");
            }
        }
    }
}
