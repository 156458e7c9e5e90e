/*
 * Attaches the process to the console of the process that launched it on Windows, then routes
 * Console output and error through auto-flushing UTF-8 writers, so text written by this windowed
 * program can reach that terminal.
 */
using System.Runtime.InteropServices;
using System.IO;
using System.Text;

namespace GitManager;

internal static class CliConsole
{
    /// <summary>
    /// Passing -1 to AttachConsole selects the parent process's console rather than a specific
    /// process id.
    /// </summary>
    private const int AttachParentProcess = -1;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int processId);

    public static void Attach()
    {
        if (!OperatingSystem.IsWindows()) return;
        AttachConsole(AttachParentProcess);
        try
        {
            Console.OutputEncoding = Encoding.UTF8;
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
        }
        catch
        {
            // Output redirection may provide different encodings; argument parsing remains usable.
        }
    }
}
