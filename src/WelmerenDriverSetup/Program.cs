using System;
using System.Linq;
using System.Security.Principal;
using System.Windows.Forms;
namespace WelmerenDriverSetup
{
    internal static class Program
    {
        // "--self-test" prints the checks and exits with their code; otherwise the setup window opens.
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Contains("--self-test"))
            {
                using var identity = WindowsIdentity.GetCurrent();
                return DriverSetupRunner.SelfTest(Console.Out, new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator));
            }
            Application.EnableVisualStyles();
            Application.Run(new SetupForm());
            return 0;
        }
    }
}
