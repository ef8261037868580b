/*
 * Plugs a command into Visual Studio as an add-in. OnConnection stores the automation object and
 * the add-in, and during UI setup it registers one named command. QueryStatus later reports that
 * command as enabled, and Exec opens a modal ClassForm that is handed the stored automation
 * object. OnConnection must therefore run before Exec. The other lifecycle callbacks do nothing.
 */
using System;
using System.Runtime.InteropServices;
using EnvDTE;
using Extensibility;

namespace VSPropertyGenerator {

    /// <summary>
    /// The add-in's start: Visual Studio loads this class, lets it register its command
    /// and runs that command through it.
    /// </summary>
    [ProgId("VSPropertyGenerator.Connect")]
    public class Connect : IDTExtensibility2, IDTCommandTarget {
        /// <summary>
        /// This is the full name under which the command registered below reaches QueryStatus and
        /// Exec: the ProgID, a dot, then "GenerateProperties". Both methods act only on this name.
        /// </summary>
        private const string commandName = "VSPropertyGenerator.Connect.GenerateProperties";

        private _DTE applicationObject;
        private AddIn addInInstance;

        #region IDTExtensibility2

        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom) {
            applicationObject = (_DTE) application;
            addInInstance = (AddIn) addInInst;
            // The command is added only in ext_cm_UISetup mode; any other connect mode just stores
            // the two objects.
            if (connectMode == ext_ConnectMode.ext_cm_UISetup) {
                object[] contextGUIDS = new object[] { };
                applicationObject.Commands.AddNamedCommand(addInInstance, "GenerateProperties", "Generate Properties", "Generates properties for the fields of a class", true, 59, ref contextGUIDS, (int) vsCommandStatus.vsCommandStatusSupported + (int) vsCommandStatus.vsCommandStatusEnabled);
            }
        }

        public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom) {
        }

        public void OnAddInsUpdate(ref Array custom) {
        }

        public void OnStartupComplete(ref Array custom) {
        }

        public void OnBeginShutdown(ref Array custom) {
        }

        #endregion

        #region IDTCommandTarget

        public void QueryStatus(string cmdName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText) {
            // Answers only when no status text is asked for; any other request leaves status as it
            // came in.
            if (neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone && cmdName == commandName) {
                status = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
            }
        }

        public void Exec(string cmdName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled) {
            // For any other command or execute option, handled stays false.
            handled = false;
            if (executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault && cmdName == commandName) {
                // ShowDialog blocks until the dialog closes, so Exec returns only after the user
                // has finished, and using then disposes the form.
                using (ClassForm form = new ClassForm()) {
                    form.ApplicationObject = applicationObject;
                    form.ShowDialog();
                }
                handled = true;
            }
        }

        #endregion
    }
}
