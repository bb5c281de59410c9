using System;
using System.Configuration;
using System.Diagnostics;
using System.Diagnostics.Eventing;
using System.IO;
using System.Windows.Forms;

namespace UpdaterNamespace
{
    /// <summary>
    /// entry point of the updater
    /// </summary>
    static class Updater
    {
        /// <summary>
        /// main entry function that starts the updated.
        /// </summary>
        /// <param name="args">rguments passed to the updater</param>
        [STAThread]
        public static void Main(string[] args)
        {
            string webUpdateJson = null;
            string server = ConfigurationManager.AppSettings["UpdateServer"];

            try
            {
                // A failed download returns an empty string rather than null, so it still reaches
                // the deserializer below.
                webUpdateJson = UpdaterNetworkLib.downloadHTTP(server + "update.json").data;
            }
            catch
            {
                webUpdateJson = null;
            }


            if (webUpdateJson == null)
            {
                return;
            }

            

            Update web_update = null;

            try
            {
                web_update = Newtonsoft.Json.JsonConvert.DeserializeObject<Update>(webUpdateJson);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return;
            }
            
            // A local update.json marks an existing install; without it the install is treated as
            // new.
            if (File.Exists("update.json"))
            {
                string currentUpdateJson = File.ReadAllText("update.json");
                // Version is a double, so a manifest value of 1.10 reads as 1.1 and counts as
                // older than 1.9.
                Update current_update = Newtonsoft.Json.JsonConvert.DeserializeObject<Update>(currentUpdateJson);

                // Check if web version is newer than the current version
                if (web_update != null && (web_update.Version > current_update.Version || !File.Exists(current_update.executable)))
                {
                    InformationGUI _IG = new InformationGUI(web_update, current_update);
                    // Only the download-completed handler clears this flag. A form closed after an
                    // error, or by the user, leaves it true, and Main then returns without
                    // starting the launcher.
                    _IG.updating = true;
                   
                    string url = null;
                    // An existing executable selects the launcher package; a missing one selects
                    // the application package.
                    if (File.Exists(Directory.GetCurrentDirectory() + @"\" + current_update.executable))
                    {
                        url = server + "data/Launcher.zip";
                    }
                    else
                    {
                        url = server + "data/updated_applications/" + web_update.executable + ".zip";
                    }
                    _IG.downloadUpdate(url);
                    // Blocks until the form closes.
                    Application.Run(_IG);
                    if (_IG.updating)
                    {
                        return;
                    }
                
                }

            }
            //Initialize information GUI, pass no current version if update.json does not exist -> assume new installation
            else if (web_update != null)
                {
                    InformationGUI _IG = new InformationGUI(web_update, null);
                    _IG.updating = true;
                    string url = server + "data/Launcher.zip";
                    _IG.downloadUpdate(url);
                    Application.Run(_IG);
                    if (_IG.updating)
                    {
                        return;
                    }
                }

            //launches the launcher if everything is okay
            updateLauncher();
            // Resolved against the working directory, which is also where the packages are
            // extracted.
            Process.Start("launcher.exe");
            return;
        }

        /// <summary>
        /// Kills a process with a given naem
        /// </summary>
        /// <param name="processname">name of the process to be killed</param>
        public static void killProcess(string processname)
        {
            // Kill currently running process
            try
            {
                // The name is given without the .exe extension.
                Process[] process = Process.GetProcessesByName(processname);

                foreach (Process p in process)
                {
                    p.Kill();
                    // Waits without a limit. Any exception ends the loop and leaves the later
                    // processes running.
                    p.WaitForExit(); // possibly with a timeout
                }
            }
            catch
            {
                Console.WriteLine("Current process could not be killed");
            }

        }

        /// <summary>
        /// Stops the running launcher
        /// </summary>
        public static void updateLauncher()
        {
            killProcess("launcher");
        }

        /// <summary>
        /// Stops the running launcher before the application package is updated
        /// </summary>
        public static void updateAppPackage()
        {
            killProcess("launcher");
        }
    }

    //Class defining the network return from network lib
    class networkUpdater
    {
        public bool complete = false; //complete = whether downloading was sucessfull
        public string data = null;
        public string responseStatus = null; //status of dgetting a file
    }
}
