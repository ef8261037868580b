// A stand-in for Visual Studio: the host's part. It loads the add-in, opens each file named on the command
// line as the active document, runs the add-in's command on it and prints the editor's text when the dialog
// has closed. The files on disk stay as they were.
using System;
using System.IO;
using System.Runtime.InteropServices;
using EnvDTE;
using Extensibility;
using VSPropertyGenerator;

namespace VisualStudio {

    public static class Program {

        /// <summary>Loads the add-in as Visual Studio does when it sets up the add-in's UI.</summary>
        public static Connect Start(Dte dte) {
            Connect connect = new Connect();
            Array custom = new object[0];
            AddIn addIn = Proxy.Make<AddIn>(new { ProgID = Marshal.GenerateProgIdForType(typeof(Connect)) });
            // Only OnConnection is called here; Visual Studio also raises the add-in's later
            // events, such as OnDisconnection.
            connect.OnConnection(Proxy.Make<_DTE>(dte), ext_ConnectMode.ext_cm_UISetup, addIn, ref custom);
            return connect;
        }

        /// <summary>Opens the text as the active document, runs the add-in's command on it and returns the text then.</summary>
        public static string RunCommand(Dte dte, Connect connect, string text) {
            TextDocument document = new TextDocument(text);
            dte.ActiveDocument = Proxy.Make<Document>(document);
            object none = null;
            bool handled = false;
            connect.Exec(dte.Command, vsCommandExecOption.vsCommandExecOptionDoDefault, ref none, ref none, ref handled);
            return document.Text;
        }

        [STAThread]
        public static void Main(string[] args) {
            Dte dte = new Dte();
            Connect connect = Start(dte);
            foreach (string path in args) {
                Console.Write(RunCommand(dte, connect, File.ReadAllText(path)));
            }
        }
    }
}
