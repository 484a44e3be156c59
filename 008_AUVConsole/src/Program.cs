using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using AUVCoreDomain;

namespace AUVConsole
{
    /// <summary>
    /// The console: composes the parts found in its own folder, starts every module, and stops
    /// them on Enter or at the end of input. The one argument is the log folder (default logs).
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string logFolder = args.Length > 0 ? args[0] : "logs";
            Directory.CreateDirectory(logFolder);

            string folder = AppContext.BaseDirectory;
            CompositionContainer container = new CompositionContainer(new DirectoryCatalog(folder));
            // The module manager imports the container itself.
            container.ComposeExportedValue(container);

            AUVCoreLogger logger = container.GetExportedValue<AUVCoreLogger>();
            AUVCoreModuleManager moduleManager = container.GetExportedValue<AUVCoreModuleManager>();
            AUVCoreControlManager controlManager = container.GetExportedValue<AUVCoreControlManager>();

            logger.Initilize(logFolder);
            moduleManager.Initilize(folder);
            controlManager.Strat();

            Console.WriteLine("The modules run; press Enter to stop them.");
            Console.ReadLine();

            controlManager.GlobalStop();
            moduleManager.Dispose();
            logger.Dispose();
        }
    }
}
