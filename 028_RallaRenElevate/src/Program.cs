/*
 * Starts the command named by the first argument through the shell, passing the remaining
 * arguments re-quoted so the target sees them unchanged. Main joins the later arguments after
 * running each through QuoteArgument, then calls Process.Start and returns an exit code. Problems
 * are reported in a message box rather than on the console.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;

namespace RallaRen.Elevate
{
    class Program
    {
        /// <summary>
        /// Exit codes returned by Main: 0 once the process has started, 1 with no arguments, 2 when
        /// Process.Start throws.
        /// </summary>
        const int ReturnCodeSuccess = 0;
        const int ReturnCodeInvalidArgument = 1;
        const int ReturnCodeFailedToStart = 2;

        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 0)
                {
                MessageBox.Show("Argument missing: shell command to execute", "Application error");
                return ReturnCodeInvalidArgument;                
                }

            string leadingCommand = args[0];
            string arguments = string.Empty;

            // Compose the argument. We'll assume everything after the command is arguments, though this is not always the case.
            for(int index = 1; index < args.Length; index++)
                {
                // Each argument is followed by one space. An argument that is empty or holds spaces,
                // tabs or quotes is quoted again, so the target sees the same arguments.
                arguments += QuoteArgument(args[index]) + " ";
                }

            try
                {
                ProcessStartInfo leadingCommandStartInfo = new ProcessStartInfo
                    {
                    UseShellExecute = true,
                    FileName = leadingCommand,
                    Arguments = arguments
                    };

                // Main returns as soon as the process starts; it neither waits for the command nor
                // passes on its exit code.
                Process.Start(leadingCommandStartInfo);
                return ReturnCodeSuccess;
                }
            catch (Exception ex)
                {
                // Any exception from starting the command, such as a missing file, is shown with
                // its message and ends with code 2.
                MessageBox.Show(string.Format("Failed to execute command [{0}]. Error: {1}", leadingCommand, ex.Message), "Application error");
                return ReturnCodeFailedToStart;
                }
        }

        private static string QuoteArgument(string argument)
        {
            // Non-empty arguments with no space, tab or quote pass through unchanged.
            if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
                return argument;

            StringBuilder result = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in argument)
                {
                // Backslashes are counted, not written yet, because their meaning depends on
                // whether a quote follows.
                if (c == '\\')
                    {
                    backslashes++;
                    continue;
                    }
                // Before a quote, pending backslashes are doubled and one more escapes the quote:
                // a\"b becomes "a\\\"b".
                if (c == '"')
                    result.Append('\\', backslashes * 2 + 1);
                else
                    result.Append('\\', backslashes);
                backslashes = 0;
                result.Append(c);
                }
            // Trailing backslashes are doubled so they cannot escape the closing quote: my dir\
            // becomes "my dir\\".
            result.Append('\\', backslashes * 2);
            result.Append('"');
            return result.ToString();
        }
    }
}
