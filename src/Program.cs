/*
 * Entry point: it initialises HTTP and UTF-8 console output, then runs the command-line mode when
 * the first argument is "--cli" or "/cli", using its result as the exit code, and otherwise opens
 * the main window.
 */
using System;
using System.Windows.Forms;

namespace YunXLite
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Http.Init();
            try { Console.OutputEncoding = System.Text.Encoding.UTF8; } catch { }

            // 命令行模式：--cli ...（不弹出 GUI）
            if (args.Length > 0 && (args[0] == "--cli" || args[0] == "/cli"))
            {
                Environment.ExitCode = Cli.Run(args);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
