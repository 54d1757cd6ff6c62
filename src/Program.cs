/*
 * Starts a bundled Node.js server script and optionally a browser pointed at a local dashboard.
 * With no flags, it starts Node silently, waits three seconds, opens the browser and exits,
 * leaving the server running. With "--server", it logs to a shared data folder, records the
 * server's PID in a file, pipes Node's output into the log, and blocks until Node exits. With
 * "--browser", it only opens the browser, even when "--server" is also given; in that case the
 * startup banner is still logged first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

class Program
{
    static void Main(string[] args)
    {
        // Flags must match exactly and in lowercase; any other arguments are ignored.
        bool isServerMode = Array.Exists(args, a => a == "--server");
        bool isBrowserMode = Array.Exists(args, a => a == "--browser");

        // Every path is resolved from the executable's own folder, not the current working
        // directory, so the launcher works from any shortcut.
        string appDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        string nodePath = Path.Combine(appDir, "nodejs", "node.exe");
        string serverScript = Path.Combine(appDir, "app", "server", "index.js");
        string browserExePath = Path.Combine(appDir, "LORVELORBrowser.exe");
        string serverDir = Path.Combine(appDir, "app", "server");

        // A null log path turns every Log call into a no-op, which is how the non-server modes
        // stay silent.
        string logPath = null;
        if (isServerMode)
        {
            string logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "BradeRio Corp",
                "PCSpeaker");
            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }
            logPath = Path.Combine(logDir, "pcspeaker.log");

            Log(logPath, "========================================");
            Log(logPath, "PCSpeaker Server Starting");
            Log(logPath, "========================================");
        }

        string pidFilePath = null;
        if (isServerMode)
        {
            pidFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "BradeRio Corp", "PCSpeaker", "pcspeaker.pid");
        }

        try
        {
            if (isBrowserMode)
            {
                LaunchBrowser(browserExePath);
                return;
            }

            if (!File.Exists(nodePath))
            {
                Log(logPath, "ERROR: node.exe not found at: " + nodePath);
                return;
            }

            if (!File.Exists(serverScript))
            {
                Log(logPath, "ERROR: index.js not found at: " + serverScript);
                return;
            }

            Log(logPath, "Starting Node.js server...");
            Log(logPath, "Node:   " + nodePath);
            Log(logPath, "Script: " + serverScript);
            Log(logPath, "Dir:    " + serverDir);

            // The script path is wrapped in quotes so that an install folder containing spaces
            // still reaches Node as one argument.
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = nodePath,
                Arguments = "\"" + serverScript + "\"",
                WorkingDirectory = serverDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = isServerMode,
                RedirectStandardError = isServerMode
            };

            Process serverProcess = Process.Start(psi);
            Log(logPath, string.Format("Server started (PID: {0})", serverProcess.Id));

            // A failed PID write is only logged; the server keeps running.
            if (isServerMode && pidFilePath != null)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(pidFilePath));
                    File.WriteAllText(pidFilePath, serverProcess.Id.ToString());
                    Log(logPath, string.Format("PID file written: {0} ({1})", pidFilePath, serverProcess.Id));
                }
                catch (Exception pidEx)
                {
                    Log(logPath, "ERROR writing PID file: " + pidEx.Message);
                }
            }

            if (isServerMode)
            {
                serverProcess.OutputDataReceived += (s, e) =>
                {
                    if (e.Data != null) Log(logPath, e.Data);
                };
                serverProcess.ErrorDataReceived += (s, e) =>
                {
                    if (e.Data != null) Log(logPath, "[ERR] " + e.Data);
                };
                // The handlers are attached before reading begins. Reading asynchronously keeps
                // Node from stalling when a redirected pipe buffer fills.
                serverProcess.BeginOutputReadLine();
                serverProcess.BeginErrorReadLine();
            }

            if (!isServerMode)
            {
                // This is a fixed delay, not a readiness check, so a slow server start can leave
                // the dashboard unreachable at first.
                System.Threading.Thread.Sleep(3000);
                LaunchBrowser(browserExePath);
            }

            if (isServerMode)
            {
                // This blocks the launcher for the server's whole lifetime, which is what keeps
                // the PID file valid.
                serverProcess.WaitForExit();
            }

            // The PID file is removed once Node exits; a failed delete is ignored.
            if (pidFilePath != null && File.Exists(pidFilePath))
            {
                try { File.Delete(pidFilePath); } catch { }
            }

            Log(logPath, "Server stopped.");
        }
        catch (Exception ex)
        {
            // Errors such as a failed Process.Start end up here, but they are recorded only in
            // server mode.
            Log(logPath, "ERROR: " + ex.Message);
            Log(logPath, ex.ToString());
        }
    }

    static void LaunchBrowser(string browserExePath)
    {
        // A missing browser executable is skipped silently.
        if (!File.Exists(browserExePath)) return;
        Process.Start(new ProcessStartInfo
        {
            FileName = browserExePath,
            Arguments = "https://localhost:38080/dashboard",
            UseShellExecute = false
        });
    }

    // The two output handlers call Log from two threads, so every append runs under this lock.
    static readonly object LogLock = new object();

    static void Log(string logPath, string message)
    {
        if (logPath == null) return;
        try
        {
            // For example, a message "Server stopped." becomes "[2024-01-05 09:03:07] Server
            // stopped.", stamped in local time.
            string line = string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}", DateTime.Now, message);
            lock (LogLock)
            {
                File.AppendAllText(logPath, line + Environment.NewLine);
            }
        }
        catch { }
    }
}
