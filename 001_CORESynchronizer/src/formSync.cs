/*
 * Runs the synchronizer's control window around one Processor. When an autorun file sits beside
 * the executable, the Processor starts at load and the window hides; otherwise an operator starts,
 * stops or runs each stage by hand. Each handler in the steps group disables the Start, Stop and
 * step controls, calls one or two Processor methods, reports through a message box and re-enables
 * the controls in finally. A file watcher on the executable's folder reacts to a write to
 * kill.now. It stops the Processor, closes the form, kills same-named processes from this folder
 * and exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CORE.Synchronizing;
using CORE.Support;
using LWP.Business;

namespace CORE.Synchronizer
{
    /// <summary>
    /// Main UI for controlling the synchronization.
    /// </summary>
    public partial class formSync : Form
    {
        /// <summary>
        /// Created once in the constructor and shared by every handler; EndProcesses reaches it
        /// through ?. so a null value is tolerated.
        /// </summary>
        Processor _processor;

        #region ctor
        /// <summary>
        /// ctor
        /// </summary>
        public formSync()
        {
            // Must run first so the controls and killTimer exist before the watcher or any handler
            // can touch them.
            InitializeComponent();
            // Runs before the Processor is constructed, so the JSON defaults are already set when
            // it is built.
            JSON.SetupDefaultJsonSettings();


            // The watcher is armed before _processor is assigned; a kill.now write in that gap
            // still gets through EndProcesses because of the ?. there.
            this.StartWatching();
            _processor = new Processor();

     
            
        }
        #endregion

        /// <summary>
        /// Watches last-write changes of any file directly in the executable's folder; subfolders
        /// are not watched because IncludeSubdirectories keeps its default of false.
        /// </summary>
        private void StartWatching()
        {      
            FileSystemWatcher watcher = new FileSystemWatcher
            {
                Path = Path.GetDirectoryName(Application.ExecutablePath),
                NotifyFilter = NotifyFilters.LastWrite,
                Filter = "*.*"
            };
            // Changed is raised on a thread-pool thread, not the UI thread; OnChanged moves the
            // kill onto the UI thread.
            watcher.Changed += new FileSystemEventHandler(OnChanged);
            // No Changed events arrive until this is set.
            watcher.EnableRaisingEvents = true;
        }

        #region Form Load
        /// <summary>
        /// When the Form Loads. fill in the Screen.
        /// </summary>
        private void FormSync_Load(object sender, EventArgs e)
        {
            // The file version of the executing assembly's file feeds both the window title and
            // the status label.
            var assembly = Assembly.GetExecutingAssembly();
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);

            this.Text = "Synchronizer - v" + fileVersionInfo.FileVersion;

            this.labelStatus.Text = "LimsConnect v" + fileVersionInfo.FileVersion + " Running...";

            this.labelPath.Text = "Running from " + AppDomain.CurrentDomain.BaseDirectory;

            // A file named exactly autorun, with no extension, in the executable's folder switches
            // the form to unattended mode.
            if (File.Exists(Path.GetDirectoryName(Application.ExecutablePath) + "\\autorun"))
            {
                // Calling the click handler with null arguments reuses its control-state changes
                // as well as starting the Processor.
                this.ButtonStartProcessor_Click(null, null);

                // The window is hidden once it has been shown, since Show would undo a hide done
                // during Load, so the status labels are not seen in autorun mode.
                this.BeginInvoke(new MethodInvoker(this.Hide));
            }
            else
            {
                buttonStartProcessor.Visible = true;
            }

        }





        /// <summary>
        /// catch the kill process file.
        /// </summary>
        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            // Writes to any other file are ignored; the match ignores case, so KILL.NOW also
            // triggers shutdown.
            if (String.Equals(e.Name, "kill.now", StringComparison.OrdinalIgnoreCase))
            {
                // The timer and Close belong to the UI thread, so the kill runs there.
                if (this.InvokeRequired)
                {
                    // Re-posts this same handler with the same arguments to the UI thread and
                    // returns; that second call finds InvokeRequired false and does the work.
                    this.BeginInvoke(new FileSystemEventHandler(OnChanged), sender, e);
                    return;
                }
                try
                {
                    killTimer.Interval = 5000;
                    killTimer.Enabled = true;
                    this.EndProcesses();
                }
                finally
                {
                    // Exit sits in finally so the application still exits when EndProcesses
                    // throws.
                    Application.Exit();
                }
            }
        }
        #endregion

        #region End Processes

        /// <summary>
        /// End the Syn and close.
        /// </summary>
        private void EndProcesses()
        {
            // Stop and Close share one try and any exception from either is swallowed, so the
            // process sweep below still runs.
            try
            {
                _processor?.Stop();
                this.Close();
            }
            catch { /*ignore*/}

        
            // Every process with this name is checked; if the current process matches, it is
            // killed as well and nothing after that Kill runs.
            var appToKill = Process.GetProcessesByName("Core.Synchronizer");
            foreach (var proc in appToKill)
            {
                // Exact, case-sensitive comparison of directory strings, so copies run from other
                // folders are left alone.
                if (Path.GetDirectoryName(proc.MainModule.FileName) == AppPath)
                {
                    proc.Kill();
                    proc.Dispose();
                }
            }

        }

        #endregion

        #region Processing
        #region Manual Button Presses

        /// <summary>
        /// kill switch just in case.  .kill file will also kill.
        /// </summary>
        private void killTimer_Tick(object sender, EventArgs e)
        {
            // Exit is requested before EndProcesses, so the request stands even if the cleanup
            // that follows throws.
            Application.Exit();

            this.EndProcesses();
        }

        /// <summary>
        /// Start up the processor.
        /// </summary>
        private void ButtonStartProcessor_Click(object sender, EventArgs e)
        {
            // Of the Start, Stop and step controls, only Stop is left enabled while the Processor
            // runs; the extra buttons outside the groups stay usable.
            EnableDisableAllButtons(false);
            buttonStop.Enabled = true;
            _processor.Start();
        }

        /// <summary>
        /// Stop the processor.
        /// </summary>
        private void ButtonStop_Click(object sender, EventArgs e)
        {
            // The Processor is stopped before the controls return, and Start, Stop and the steps
            // are all re-enabled together.
            _processor.Stop();

            EnableDisableAllButtons(true);
        }

        /// <summary>
        /// Check if Core is online yet.
        /// </summary>
        private void ButtonCheckCore_Click(object sender, EventArgs e)
        {
            EnableDisableAllButtons(false);
            try
            {
                // Each press resets the Core login before asking IsCoreOnline, and the true or
                // false result is shown as is.
                _processor.ResetCoreLogin();
                var ok = _processor.IsCoreOnline();
                MessageBox.Show(String.Format("Is Core OnLine: {0}", ok), "Check if Core is Online");
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.ToString(), "Error: Checking is CORE is Online", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                EnableDisableAllButtons(true);
            }
        }

        /// <summary>
        /// Check if all clients are online.
        /// </summary>
        private void ButtonCheckClients_Click(object sender, EventArgs e)
        {
            EnableDisableAllButtons(false);
            try
            {
                var results = this._processor.CheckClientsAreOnline();
                // Each entry from CheckClientsAreOnline becomes one line; an empty result shows an
                // empty box.
                var str = String.Join("\n", results.ToArray());
                MessageBox.Show(str, "Are All Clients Online:");
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.ToString(), "Error: Checking Clients are Online", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                EnableDisableAllButtons(true);
            }
        }


        /// <summary>
        /// Retrieve jounrals from core.
        /// </summary>
        private void ButtonGetJournalsFromCore_Click(object sender, EventArgs e)
        {
            EnableDisableAllButtons(false);
            try
            {
                var retrieved = _processor.RetrieveJournalsFromService();
                // Pending counts appear only when RetrieveJournalsFromService returns true; false
                // ends silently with the controls re-enabled.
                if (retrieved)
                {
                    var pending = _processor.HowManyPendingJournalsForClients();
                    var str = String.Join("\n", pending.ToArray());
                    MessageBox.Show("Journals needing processed on Clients: \n " + str, "RetrieveJournalsFromService");
                }
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.ToString(), "Error: Retrieving Journals from CORE", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                EnableDisableAllButtons(true);
            }
        }


        /// <summary>
        /// Retrieve journal on cliente machines that have completed core processing.
        /// </summary>
        private void ButtonProcessClientJournals_Click(object sender, EventArgs e)
        {
            EnableDisableAllButtons(false);
            try
            {
                // ProcessClientJournals returns nothing, so DONE! only means it finished without
                // throwing.
                _processor.ProcessClientJournals();
                MessageBox.Show("DONE!", "Processing Journals for Clients");
                
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.ToString(), "Error: Processing Client Journals", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                EnableDisableAllButtons(true);
            }
        }

        /// <summary>
        /// Retrive the journals from the clients.
        /// </summary>
        private void ButtonRetrieveJournals_Click(object sender, EventArgs e)
        {
            EnableDisableAllButtons(false);
            try
            {
                _processor.RetrieveJournalsFromClients();
                // After pulling journals from the clients, the count still waiting for Core is
                // shown in the message.
                var coreJournalsCount = this._processor.HowManyPendingJournalForCore();
                var str = String.Format("Done, we now have {0} journals to be processed by core!", coreJournalsCount);
                MessageBox.Show(str, "Core Journals");
            }
            catch (System.Exception ex)
            {
                // Unlike the other handlers, this one shows only ex.Message, without the stack
                // trace or inner exceptions.
                System.Windows.Forms.MessageBox.Show(ex.Message, "Error: Retrieving Journals from Clients", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                EnableDisableAllButtons(true);
            }
        }

        /// <summary>
        /// Cleans up, then processes the journals for CORE.
        /// </summary>
        private void ButtonProcessJournals_Click(object sender, EventArgs e)
        {
            EnableDisableAllButtons(false);
            try
            {
                // first need to see if we have things in the queue and put them in process.
                _processor.CleanUp();
                // Runs only after CleanUp returns; if CleanUp throws, no journals are processed
                // and the error box appears.
                _processor.ProcessCoreJournals();

                MessageBox.Show("Done!", "Core Journals");
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.ToString(), "Error: Processing Journals for CORE", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                EnableDisableAllButtons(true);
            }
        }

        /// <summary>
        /// Process Notifcation. When something chages on core we mail it to people.
        /// </summary>
        private void ButtonProcessNotifications_Click(object sender, EventArgs e)
        {
            EnableDisableAllButtons(false);
            try
            {
                _processor.ProcessNotifications();
                // Done! only confirms that ProcessNotifications returned without an exception; the
                // caption is shared with the journal step.
                MessageBox.Show("Done!", "Core Journals");
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.ToString(), "Error: Processing Notifications", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                EnableDisableAllButtons(true);
            }
        }

        #endregion


        #region utils

        /// <summary>
        /// Disabling groupboxSteps disables every step button inside it at once; button1, button2,
        /// button3 and buttonShowOutput are never touched here.
        /// </summary>
        private void EnableDisableAllButtons(bool isEnabled)
        {
            buttonStartProcessor.Enabled = isEnabled;
            buttonStop.Enabled = isEnabled;
            groupboxSteps.Enabled = isEnabled;
        }

        public String AppPath
        {
            get
            {
                // Returns the folder of the assembly whose code called this getter; EndProcesses
                // compares running processes against it.
                var assembly = Assembly.GetCallingAssembly();
                return Path.GetDirectoryName(assembly.Location);
            }
        }
        #endregion

    
        #endregion

        private void formSync_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Runs whenever the form reaches FormClosing, including the Close inside EndProcesses,
            // so a shutdown through there posts this notice.
            StatusLogger.AddToSlack("LimsConnect has been Shutdown!!!!");
        }

        private void buttonShowOutput_Click(object sender, EventArgs e)
        {
            EnableDisableAllButtons(false);
            try
            {
                // Sends a fixed test message; a failure is shown with its full exception text.
                StatusLogger.AddToSlack("Testing 123");
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.ToString(), "Test Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                EnableDisableAllButtons(true);
            }
        }

        private void groupboxSteps_Enter(object sender, EventArgs e)
        {

        }

        private void button1_Click(object sender, EventArgs e)
        {           
                // Runs the shutdown path directly, without arming killTimer or calling
                // Application.Exit as the kill.now path does.
                this.EndProcesses();
        }

        private void button2_Click(object sender, EventArgs e)
        {
            
                string targetDirectory = @"d:\quaroMex Consulting\aldanix.data.aims.dc\sync\journals\DC";

                // Only top-level files are taken, since GetFiles without a search option does not
                // recurse.
                var files = Directory.GetFiles(targetDirectory);


                foreach (var file in files)
                {
                    string prefix = @"100-Report.DquaroMex ConsultingALDANIX.Sync.aims.dcsFtpDCPHLInbox";

                    // new file name, remove the prefix
                    var newname = file.Replace(prefix, "");
                    File.Move(file, newname);


                }
            
        }

        private void button3_Click(object sender, EventArgs e)
        {
            // The same dictionary instance goes to FixStuff and FixStuff2 for every synchronizer,
            // so any change one call makes is seen by the later calls.
            var commands = new Dictionary<string, string> { { "OID",""}, {"ORIGREC", ""}, { "MakeNewSample","true"} };
            foreach (var item in _processor.ClientSynchronizers)
            {
                var synch = item.Value;
                synch.FixStuff(commands);
                // The Core journal step runs between FixStuff and FixStuff2 for each client
                // synchronizer, each time with its own CleanUp, Done! box and control re-enabling.
                ButtonProcessJournals_Click(null, null);
                synch.FixStuff2(commands);
                
            }
        }
    }
}
