using log4net;
using log4net.Config;
using Norvinix.Util;
using System;
using System.IO;
using System.Windows.Forms;

namespace Norvinix
{
    internal static class Program
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(Program));

        [STAThread]
        private static void Main()
        {
            GlobalContext.Properties["LogFile"] = Path.Combine(LocalConfiguration.AppDataFolder, "norvinix.log");
            XmlConfigurator.Configure(new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log4net.config")));
            AppDomain.CurrentDomain.UnhandledException += (s, e) => logger.Fatal("Unhandled exception", e.ExceptionObject as Exception);
            Application.ThreadException += (s, e) => logger.Error("Unhandled UI exception", e.Exception);

            LocalConfiguration.Load();
            logger.Info("Norvinix " + ProcessUtils.GetApplicationVersion() + " starting");

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var app = new NorvinixDesktopApp();
            app.Start();
            Application.Run();
            logger.Info("Norvinix stopped");
        }
    }
}
