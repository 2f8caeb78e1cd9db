using System;
using System.Diagnostics;
using System.IO;

namespace ADPassChangeEmail.Tests
{
    /// <summary>
    /// Runs the built program as a user does: a child process with standard input closed, in a
    /// folder of the test's own.
    /// </summary>
    static class Run
    {
        public const string Log = @"C:\temp\PasswordChangelogfile.txt";

        public static string NewFolder()
        {
            return Directory.CreateTempSubdirectory("adpass-").FullName;
        }

        /// <summary>
        /// Writes ~/App.config with the given appSettings entries and returns its path.
        /// </summary>
        public static string WriteConfig(string folder, string settings)
        {
            string config = Path.Combine(folder, "~", "App.config");
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            File.WriteAllText(config, "<configuration><appSettings>" + settings + "</appSettings></configuration>");
            return config;
        }

        /// <summary>
        /// Starts a built program of the test's output folder in folder, with standard input closed.
        /// </summary>
        public static Process Start(string folder, string dll, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            Process process = Process.Start(start);
            process.StandardInput.Close();
            return process;
        }

        public static string Program(string folder, params string[] args)
        {
            using (Process process = Start(folder, "ADPassChangeEmail.dll", args))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
