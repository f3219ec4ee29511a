/*
 * Starts the viewer executable kept in a Program subfolder beside this launcher and exits without
 * waiting for it. Returns 0 once the process is started, or shows a warning box and returns 1 if
 * the file is missing or cannot be started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

#pragma warning disable CA1014

namespace VetSliceCdLauncher
{
    internal static class Program
    {
        private const string ProgramFolder = "Program";
        private const string ViewerExe = "VetSliceCdViewer.exe";

        /// <summary>
        /// Always returns the English text; the Korean argument is not used.
        /// </summary>
        private static string T(string ko, string en)
        {
            return en;
        }

        [STAThread]
        private static int Main()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Built from the launcher's own folder rather than the current directory, so a
            // launcher at D:\ looks for D:\Program\VetSliceCdViewer.exe.
            string exePath = Path.Combine(baseDir, ProgramFolder, ViewerExe);
            if (!File.Exists(exePath))
            {
                MessageBox.Show(
                    T("영상 보기 프로그램을 찾지 못했습니다.\n", "Could not find the image viewer.\n") + exePath +
                    T("\n\nCD/USB의 '", "\n\nCheck that the '") + ProgramFolder + T("' 폴더가 함께 복사됐는지 확인하세요.", "' folder on the CD/USB was copied with it."),
                    T("VetSlice 영상보기", "VetSlice Viewer"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return 1;
            }

            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(exePath);
                // The started process resolves relative paths against the Program folder, not the
                // launcher's folder.
                startInfo.WorkingDirectory = Path.GetDirectoryName(exePath);
                startInfo.UseShellExecute = false;
                Process.Start(startInfo);
                // Returns as soon as the process starts, so the viewer's own exit code is never
                // seen here.
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    T("영상 보기 프로그램을 실행하지 못했습니다.\n", "Could not start the image viewer.\n") + ex.Message,
                    T("VetSlice 영상보기", "VetSlice Viewer"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return 1;
            }
        }
    }
}
