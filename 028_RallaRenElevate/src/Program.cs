using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace RallaRen.Elevate
{
    class Program
    {
        const int ReturnCodeSuccess = 0;
        const int ReturnCodeInvalidArgument = 1;
        const int ReturnCodeFailedToStart = 2;

        /// <summary>
        /// Shell execution and the message boxes require a single-threaded apartment.
        /// </summary>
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
                // Each argument is followed by one space, so "a" "b c" becomes "a b c " with a
                // trailing space, and the target sees three arguments. Original quoting is not
                // restored.
                arguments += args[index] + " ";
                }

            try
                {
                ProcessStartInfo leadingCommandStartInfo = new ProcessStartInfo
                    {
                    UseShellExecute = true,
                    FileName = leadingCommand,
                    Arguments = arguments
                    };

                Process.Start(leadingCommandStartInfo);
                // Success means only that the shell started the command. It does not wait, so the
                // command's own exit code is never reported.
                return ReturnCodeSuccess;
                }
            catch (Exception ex)
                {
                // Any start failure, such as an unknown file, maps to exit code 2.
                MessageBox.Show(string.Format("Failed to execute command [{0}]. Error: {1}", leadingCommand, ex.Message), "Application error");
                return ReturnCodeFailedToStart;
                }
        }
    }
}
