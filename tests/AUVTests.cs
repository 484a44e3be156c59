/*
 * Tests that compose the control manager, logger, module manager and three sample modules through
 * MEF, and start them the way the console does. Run builds and starts the parts, and Log stops
 * them before reading the XML log back. Reply asks a module for data and waits for one answer. A
 * null Reply marks a module that no longer answers. Run.Within runs a blocking call on a task, so
 * a call that hangs fails the test after ten seconds instead of stalling the run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using AUVCoreDomain;
using AUVLogManager;
using AUVModuleDomain;
using Xunit;

namespace AUVTests
{
    public class AUVTests
    {
        [Fact]
        public void StartRegistersAndWiresTheModulesAndStopsCleanly()
        {
            using Run run = new Run();
            // The wait gives the modules time to write their startup messages before Log stops the
            // run and reads the file.
            Thread.Sleep(500);
            List<XElement> log = run.Log();

            // Only ModuleThree's messages are kept, each as "Type: Message", so the assertion
            // checks both the contents and the order of what ModuleThree logged.
            string[] added = log.Where(m => Text(m, "ModulName") == "ModuleThree")
                .Select(m => Text(m, "LogMessageType") + ": " + Text(m, "Message")).ToArray();
            Assert.Equal(new[] { "Information: Module One added", "Information: Module Two added" }, added);
            Assert.DoesNotContain(log, m => Text(m, "LogMessageType") == "Error");
        }

        [Fact]
        public void ModulesPullAndCombineEachOthersReadings()
        {
            using Run run = new Run();
            // These first replies come before the modules have had time to exchange readings, as a
            // baseline for the replies taken one second later.
            Reply firstOne = Reply.From(run.Module("ModuleOne"));
            Reply firstThree = Reply.From(run.Module("ModuleThree"));
            Thread.Sleep(1000);
            Reply one = Reply.From(run.Module("ModuleOne"));
            Reply three = Reply.From(run.Module("ModuleThree"));

            Assert.Equal(new[] { "X", "Y", "Z" }, three.Data.Keys);
            // The values are compared as a sequence, so this fails only when all three are "0".
            Assert.NotEqual(new[] { "0", "0", "0" }, three.Data.Values);
            // Each value changes only when the module has computed from the readings it pulled.
            Assert.NotEqual(firstThree.Data, three.Data);
            Assert.NotEqual(firstOne.Data, one.Data);

            // A reply from one module waits on ModuleThree's queue until the other module replies.
            LoggerManager logger = Run.StandaloneLogger();
            // This module is created directly rather than composed, so only the readings passed in
            // the loop below reach it.
            SampleModuleThree.SampleModule alone = new SampleModuleThree.SampleModule();
            alone.InitilizeLogger(logger);
            alone.Initilize("");
            alone.Start();
            // The 100 ms gaps let each reading arrive before the next one, so the order of the
            // list is the order the module sees.
            foreach (string[] reading in new[] { new[] { "ModuleTwo", "10" }, new[] { "ModuleTwo", "10" },
                new[] { "ModuleOne", "3" }, new[] { "ModuleTwo", "1000" }, new[] { "ModuleOne", "3" } })
            {
                Thread.Sleep(100);
                alone.UpdateData(reading[0], new Dictionary<string, string> { { "X", reading[1] } });
            }
            Thread.Sleep(100);
            // With ModuleOne's 3 and ModuleTwo's 10, the bounds are 3*100*10/1000 = 3 and
            // 3*199*10/1000 = 5.97, which the range of 3 to 6 covers.
            string x = Reply.From(alone).Data["X"];
            Run.Within(alone.Stop);
            logger.Dispose();
            // X is 3 * (100 to 199) * 10 / 1000 when the second reading of ModuleTwo is kept.
            Assert.InRange(double.Parse(x), 3, 6);
        }

        [Fact]
        public void ControlManagerStopsOneModuleOrAllAndReturns()
        {
            using Run run = new Run();
            // After Pause, ModuleOne and ModuleThree still answer requests, as the asserts below
            // require.
            run.ControlManager.Pause();
            Run.Within(() => run.ControlManager.StopModule("ModuleTwo"));

            // The short timeout turns "no answer within 500 ms" into null, which is how a stopped
            // module is recognised.
            Assert.Null(Reply.From(run.Module("ModuleTwo"), 500));
            Assert.NotNull(Reply.From(run.Module("ModuleOne")));
            Assert.NotNull(Reply.From(run.Module("ModuleThree")));

            // Stop is expected to stop every module, so ModuleThree no longer answers afterwards.
            Run.Within(run.ControlManager.Stop);
            Assert.Null(Reply.From(run.Module("ModuleThree"), 500));
        }

        [Fact]
        public void ModuleManagerDisposeStopsRunningModules()
        {
            // There is no using here because only the module manager's Dispose is under test, and
            // the logger is disposed by hand afterwards.
            Run run = new Run();
            Run.Within(run.ModuleManager.Dispose);
            run.Logger.Dispose();

            Assert.Null(Reply.From(run.Module("ModuleOne"), 500));

            // The loop passes only if Dispose on a module that was initialised but never started
            // returns without throwing.
            foreach (IAUVModule never in new IAUVModule[] { new ModuleTwo.SampleModule(),
                new SampleModuleOne.SampleModule(), new SampleModuleThree.SampleModule() })
            {
                never.Initilize("");
                ((IDisposable)never).Dispose();
            }
        }

        [Fact]
        public void ModuleManagerWithNoModulesSaysSo()
        {
            using Run run = new Run(false);
            // Run(false) leaves the sample module assemblies out of the catalog, so the module
            // manager finds none.
            Assert.Contains(run.Log(), m => Text(m, "Message") == "!!!! No modules to manage !!!");
        }

        [Fact]
        public void LoggerWritesEachTypeAndErrorReportsStopTheNamedModule()
        {
            using Run run = new Run();
            IAUVLogger logger = run.Logger;
            logger.LogData("Test", DateTime.Now, "data");
            logger.LogStatus("Test", DateTime.Now, "status");
            logger.LogNotResponding("Test", DateTime.Now, "Nobody", "late");
            logger.LogError("Test", DateTime.Now, "ModuleTwo", "fault");

            // The report naming no module comes first, and the manager still stops ModuleTwo after it.
            Assert.True(SpinWait.SpinUntil(() => Reply.From(run.Module("ModuleTwo"), 300) == null, 10000));
            // An error report naming ModuleTwo leaves ModuleThree running.
            Assert.NotNull(Reply.From(run.Module("ModuleThree")));

            List<XElement> log = run.Log();
            string[] written = log.Where(m => Text(m, "ModulName") == "Test")
                .Select(m => Text(m, "LogMessageType") + ": " + Text(m, "Message")).ToArray();
            Assert.Equal(new[] { "Information: data", "Status: status", "Error: NOT RESPONDING: late", "Error: ERROR: fault" }, written);
            // Besides the "NOT RESPONDING" line under Test, the not-responding report also leaves
            // a separate message naming Nobody.
            Assert.Contains(log, m => Text(m, "Message") == "ERROR: status checkTO: Nobody");

            // A logger made without MEF has no module manager to report errors to, and goes on.
            LoggerManager alone = Run.StandaloneLogger();
            ((IAUVLogger)alone).LogError("Test", DateTime.Now, "ModuleTwo", "fault");
            alone.Dispose();
        }

        static string Text(XElement message, string name)
        {
            // Element returns null for a missing child, so reading Value then throws and fails the
            // test.
            return message.Element(name).Value;
        }
    }

    /// <summary>
    /// Composes the parts and starts them as the console does, from the part assemblies, with the
    /// log in a new temporary folder; Dispose stops them as the console does.
    /// </summary>
    class Run : IDisposable
    {
        public CompositionContainer Container;
        public AUVCoreLogger Logger;
        public AUVCoreModuleManager ModuleManager;
        public AUVCoreControlManager ControlManager;
        /// <summary>
        /// Each Run gets a fresh temporary folder, so Log's Single sees only this run's log file.
        /// </summary>
        string logFolder = Directory.CreateTempSubdirectory().FullName;
        bool stopped;

        public Run(bool withModules = true)
        {
            // The parts come from the assemblies of known types rather than a directory scan, so
            // withModules decides whether the sample modules exist at all.
            AggregateCatalog catalog = new AggregateCatalog(
                new AssemblyCatalog(typeof(AUVControlManager.ControlManager).Assembly),
                new AssemblyCatalog(typeof(AUVLogManager.LoggerManager).Assembly),
                new AssemblyCatalog(typeof(AUVModuleManager.ModuleManager).Assembly));
            if (withModules)
            {
                catalog.Catalogs.Add(new AssemblyCatalog(typeof(ModuleTwo.SampleModule).Assembly));
                catalog.Catalogs.Add(new AssemblyCatalog(typeof(SampleModuleOne.SampleModule).Assembly));
                catalog.Catalogs.Add(new AssemblyCatalog(typeof(SampleModuleThree.SampleModule).Assembly));
            }
            Container = new CompositionContainer(catalog);
            // The container is registered as an export before any part is requested, as in the
            // console.
            Container.ComposeExportedValue(Container);

            Logger = Container.GetExportedValue<AUVCoreLogger>();
            ModuleManager = Container.GetExportedValue<AUVCoreModuleManager>();
            ControlManager = Container.GetExportedValue<AUVCoreControlManager>();

            // Same order as the console: logger, then module manager on the test output folder,
            // then start.
            Logger.Initilize(logFolder);
            ModuleManager.Initilize(AppContext.BaseDirectory);
            ControlManager.Strat();
        }

        public IAUVPublisher Module(string name)
        {
            // Single throws unless exactly one exported publisher reports that name.
            return Container.GetExportedValues<IAUVPublisher>().Single(m => m.Name() == name);
        }

        public void Dispose()
        {
            // The flag lets Log's Dispose and the using statement's Dispose run together without
            // stopping and disposing the parts twice.
            if (stopped)
                return;
            stopped = true;
            ControlManager.GlobalStop();
            ModuleManager.Dispose();
            Logger.Dispose();
        }

        /// <summary>
        /// Stops everything, then reads the messages of the one well-formed file in the log folder.
        /// </summary>
        public List<XElement> Log()
        {
            Within(Dispose);
            // Single throws unless the folder holds exactly one file.
            return XDocument.Load(Directory.GetFiles(logFolder).Single()).Root.Elements("LogMessage").ToList();
        }

        /// <summary>
        /// A logger made without MEF, as its doc allows, writing in a new temporary folder.
        /// </summary>
        public static LoggerManager StandaloneLogger()
        {
            LoggerManager logger = new LoggerManager();
            logger.Initilize(Directory.CreateTempSubdirectory().FullName);
            return logger;
        }

        public static void Within(Action action)
        {
            // On a timeout the task keeps running in the background; only the assertion fails.
            Assert.True(Task.Run(action).Wait(TimeSpan.FromSeconds(10)), "did not return");
        }
    }

    /// <summary>
    /// A subscriber that takes one answer to its RequestData.
    /// </summary>
    class Reply : IAUVSubscriber
    {
        public IDictionary<string, string> Data;
        /// <summary>
        /// The event is set on the first UpdateData; any later answer still overwrites Data.
        /// </summary>
        ManualResetEventSlim answered = new ManualResetEventSlim();

        public string Name()
        {
            return "Test";
        }

        public void UpdateData(string componentID, IDictionary<string, string> data)
        {
            Data = data;
            answered.Set();
        }

        /// <summary>
        /// The answer of publisher, or null when none comes within the time given.
        /// </summary>
        public static Reply From(IAUVPublisher publisher, int milliseconds = 2000)
        {
            Reply reply = new Reply();
            publisher.RequestData("x,y,z", reply);
            // Wait returns false on timeout, which becomes null.
            return reply.answered.Wait(milliseconds) ? reply : null;
        }
    }
}
