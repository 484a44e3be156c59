/*
 * Forwards control commands to every module that MEF supplies. MEF composition fills the private
 * Modules list through ImportMany and the module manager through Import, so the command methods
 * expect a composed instance. Strat, Pause and Stop call the same method on each module in list
 * order. StopModule compares each module's Name() with the given name and stops every match, so
 * duplicates are all stopped.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using AUVCoreDomain;
using AUVModuleDomain;

namespace AUVControlManager
{
    public class ControlManager : AUVCoreControlManager,IAUVControlManager 
    {
        //外部属性
        [ImportMany]
        private List<IAUVModule> Modules;

        //外部依赖属性
        [Import]
        private IAUVModuleManager AUVModuleManager;

        public void Initilize(string config)
        {
        }

        public void GlobalStop()
        {
            // GlobalStop returns quietly on an uncomposed instance whose Modules is still null.
            if (Modules == null)
                return;
            foreach (IAUVModule module in Modules)
                module.Stop();
        }
        #region implement IAUVControlManager

        public void Strat()
        {
            foreach (IAUVModule module in Modules)
                module.Start();
        }

        public void Pause()
        {
            foreach (IAUVModule module in Modules)
               module.Pause();
        }

        public void Stop()
        {
            foreach (IAUVModule module in Modules)
                module.Stop();
        }

        public void StopModule(string moduleName)
        {
            foreach (IAUVModule module in Modules)
                if (module.Name() == moduleName)
                    module.Stop();
        }

        #endregion
    }
}
