/*
 * Runs the external mp4chaps.exe with -c -Q on one MP4 file and waits for it to finish. It first
 * checks that both the file and the tool exist, and returns false with a Spanish message in errors
 * if either is missing. Any standard output the tool produced is shown in a message box; what it
 * wrote to standard error, or a nonzero exit code, is returned in errors as a failure.
 */
namespace DaisyToMp3
{
    using System.Diagnostics;
    using System.IO;
    using System.Windows.Forms;

    public static class Mp4Chaps
    {
        public static bool ConvertMp4ChaptersToQuickTimes(string mp4_file, out string errors)
        {
            string exe = Path.Combine(Application.StartupPath, @"External\mp4chaps.exe");
            string arguments = "-c -Q \"" + mp4_file + "\"";
            string standardOutput = null;
            string standardError = null;
            // The MP4 file is checked before the tool, so when both are missing the file message
            // is returned.
            if (!File.Exists(mp4_file))
            {
                errors = "No existe el fichero para el que convertir los capítulos.";
                return false;
            }
            if (!File.Exists(exe))
            {
                errors = "No existe el ejecutable mp4chaps.exe.";
                return false;
            }
            Process process = new Process();
            ProcessStartInfo startInfo = process.StartInfo;
            startInfo.FileName = exe;
            startInfo.Arguments = arguments;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardError = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.UseShellExecute = false;
            process.EnableRaisingEvents = true;
            process.Start();
            // Standard error is read on another thread while standard output is read here, before
            // waiting for the tool to exit, so a full pipe cannot block it. Any text it printed
            // appears in a blocking message box.
            System.Threading.Tasks.Task<string> leeErrores = process.StandardError.ReadToEndAsync();
            if (process.StandardOutput != null)
            {
                standardOutput = process.StandardOutput.ReadToEnd();
            }
            process.WaitForExit();
            standardError = leeErrores.Result;
            if (process.ExitCode != 0 && string.IsNullOrEmpty(standardError)) standardError = "mp4chaps.exe terminó con el código " + process.ExitCode + ".";
            process.Close();
            if (!string.IsNullOrEmpty(standardOutput)) MessageBox.Show(standardOutput);

            if (!string.IsNullOrEmpty(standardError))
            {
                errors = standardError;
                return false;
            }
            errors = null;
            return true;
        }
    }
}
