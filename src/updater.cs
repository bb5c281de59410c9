/*
 * Defines the Update record that describes a package's version, description and executable, and
 * the InformationGUI form that downloads and installs a zip package while showing progress.
 * downloadUpdate recreates a tmp folder, starts an asynchronous download to tmp\Update.zip, and
 * its completion handler stops running launcher processes, extracts the archive into the current
 * directory, deletes tmp, sets updating to false and closes the form. Progress events only store
 * kilobyte counts, and a 50 ms timer copies them into the progress bar and text box. Program.Main
 * reads updating after Application.Run to decide whether to start the launcher.
 */
using Newtonsoft.Json;
using System;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using UpdaterNamespace;

///Class defining sturcture of a LanveTia games json
public class Update
{
    /// <summary>
    /// Version number of the software
    /// </summary>
    public double Version { get; set; }
    /// <summary>
    /// Description of the package
    /// </summary>
    public string Description { get; set; }
    /// <summary>
    /// main update executable
    /// </summary>
    public string executable { get; set; }
}

/// <summary>
/// class defining the gui of the updater
/// </summary>
public class InformationGUI : Form
{
    //update info variables
    private Update web_update = null;
    /// <summary>
    /// Null means no installed version is known; the current-version label then keeps its default
    /// text.
    /// </summary>
    private Update local_update = null;

    /// <summary>
    /// Boolean to undicate the current state of the updater
    /// </summary>
    public bool updating;

    /// <summary>
    /// InitializeComponent replaces these four controls with new instances, so these initializers
    /// are overwritten.
    /// </summary>
    public ProgressBar progressBar1 = new ProgressBar();
    public TextBox descriptionBox = new TextBox();
    public Label Current_version_label = new Label();
    public Label Latest_version_label = new Label();

    /// <summary>
    /// A WinForms timer ticks on the UI thread, so the controls are updated there rather than from
    /// download callbacks.
    /// </summary>
    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

    public InformationGUI(Update web_update, Update local_update)
    {
        this.web_update = web_update;
        this.local_update = local_update;

        InitializeComponent();

        // 50 ms gives about 20 progress-bar refreshes per second.
        timer.Interval = 50; // specify interval time as you want
        timer.Tick += new EventHandler(updateBar);
        timer.Start();
        currentDownloaded = 0;

        if (local_update != null)
        {
            Current_version_label.Text = "Current version: " + local_update.Version.ToString();
        }

        // web_update is dereferenced without a check, so it must not be null.
        Latest_version_label.Text = "Latest version: " + web_update.Version.ToString();
    }

    /// <summary>
    /// Fuction that downloads the update from a given url
    /// </summary>
    /// <param name="downloadUrl">url of resource to download</param>
    public void downloadUpdate(string downloadUrl)
    {
        using (var client = new WebClient())
        {
            client.DownloadProgressChanged += (o, e) =>
            {
                getDownloadProgress(e.BytesReceived, e.TotalBytesToReceive);
            };

            // Deleting the folder with its contents first leaves no old Update.zip behind.
            string download_dir = Directory.GetCurrentDirectory() + @"\tmp";
            if (Directory.Exists(download_dir))
            {
                Directory.Delete(download_dir, true);
            }
            Directory.CreateDirectory(download_dir);

            string tmpfile = download_dir + @"\Update.zip";
            // On a download error the form closes with updating still true, so Main returns
            // without starting the launcher.
            client.DownloadFileCompleted += (o, cm) =>
            {
                if (cm.Error != null)
                {
                    Console.WriteLine(cm.Error.Message);
                    this.Close();
                    return;
                }
                try
                {
                    // Both branches end up killing processes named "launcher" before files are
                    // overwritten.
                    if (local_update == null || File.Exists(Directory.GetCurrentDirectory() + @"\" + local_update.executable))
                    {
                        Updater.updateLauncher();
                    }
                    else
                    {
                        Updater.updateAppPackage();
                    }
                    // Allows up to 100 extraction attempts, 10 ms apart, when files are still
                    // locked.
                    int counter = 0;
                    untilSucess:
                    try
                    {
                        using (ZipArchive archive = ZipFile.OpenRead(tmpfile))
                        {
                            // The trailing separator makes the prefix check exact: with base
                            // "C:\app\", a path in "C:\app2" no longer matches.
                            string baseDir = Path.GetFullPath(Directory.GetCurrentDirectory());
                            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                            {
                                baseDir += Path.DirectorySeparatorChar;
                            }
                            foreach (ZipArchiveEntry entry in archive.Entries)
                            {
                                // Entries that resolve outside baseDir, such as "..\x.dll", fail
                                // the check and are skipped.
                                string destination = Path.GetFullPath(Path.Combine(baseDir, entry.FullName));
                                if (!destination.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }
                                // An empty Name marks a directory entry, whose FullName ends in a
                                // slash.
                                if (string.IsNullOrEmpty(entry.Name))
                                {
                                    Directory.CreateDirectory(destination);
                                    continue;
                                }
                                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                                entry.ExtractToFile(destination, true);
                            }
                        }
                    }
                    catch (IOException ex)
                    {
                        Console.WriteLine(ex.Message);
                        Thread.Sleep(10);
                        counter+=1;

                        // After the 100th failure the form closes with updating still true.
                        if (counter < 100)
                        {
                            goto untilSucess;
                        }

                        this.Close();
                        return;
                    }
                    Directory.Delete(download_dir, true);

                    //Update text labels of change in version
                    Current_version_label.Text = "Current version: " + web_update.Version.ToString();

                    // Update downloader state to false
                    updating = false;

                    timer.Stop(); //to avoid updating the progress bar after the download has finished
                    this.Close();
                }
                catch (UnauthorizedAccessException)
                {
                    // The form is not closed here, so updating stays true.
                    MessageBox.Show("You are trying to install in a directory that requires administrative privileges. Please run this update package as an administrator.", "Error");
                }
            };

            // Starts the download
            client.DownloadFileAsync(new Uri(downloadUrl), tmpfile);
        }
    }

    //download stats
    long currentDownloaded;
    /// <summary>
    /// Kilobytes to receive, written by getDownloadProgress and read on each timer tick.
    /// </summary>
    long total;
    /// <summary>
    /// function that computes and updates the progress bar with download statistics
    /// </summary>
    /// <param name="DataDownloaded">downloaded in bytes</param>
    /// <param name="totalBytes">total in bytes</param>
    public void getDownloadProgress(long DataDownloaded, long totalBytes)
    {
        // Integer division by 1000: 2,500,000 bytes becomes 2500; an unknown size of -1 becomes 0.
        currentDownloaded = DataDownloaded/1000;
        total = totalBytes/1000;
    }

    /// <summary>
    /// updates the progress bar with a given set of data
    /// </summary>
    /// <param name="DataDownloaded">downloaded in kbytes</param>
    /// <param name="totalBytes">total in kbytes</param>
    private void setDownloadProgress(long DataDownloaded, long totalBytes)
    {
        // Maximum is in kilobytes; 2500 kB shows as "2.5 MB".
        progressBar1.Maximum = (int)totalBytes;
        double downloaded_mb = Math.Round(DataDownloaded / 1000.0, 1);
        double totalBytes_mb = Math.Round(totalBytes / 1000.0, 1);
        descriptionBox.Text = "Downloaded (" + downloaded_mb + "/" + totalBytes_mb + ") MB";
        // Value must not exceed Maximum, so it is clamped to the total.
        if (DataDownloaded <= totalBytes)
        {
            progressBar1.Value = (int)DataDownloaded;
        }
        else
        {
            progressBar1.Value = (int)totalBytes;
        }
    }

    private void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InformationGUI));
        this.progressBar1 = new System.Windows.Forms.ProgressBar();
        this.descriptionBox = new System.Windows.Forms.TextBox();
        this.Latest_version_label = new System.Windows.Forms.Label();
        this.Current_version_label = new System.Windows.Forms.Label();
        this.SuspendLayout();
        // 
        // progressBar1
        // 
        this.progressBar1.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(112)))), ((int)(((byte)(192)))), ((int)(((byte)(63)))));
        this.progressBar1.Location = new System.Drawing.Point(29, 213);
        this.progressBar1.Margin = new System.Windows.Forms.Padding(5);
        this.progressBar1.Name = "progressBar1";
        this.progressBar1.Size = new System.Drawing.Size(535, 73);
        this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
        this.progressBar1.TabIndex = 6;
        // 
        // descriptionBox
        // 
        this.descriptionBox.Location = new System.Drawing.Point(28, 180);
        this.descriptionBox.Margin = new System.Windows.Forms.Padding(5);
        this.descriptionBox.Multiline = true;
        this.descriptionBox.Name = "descriptionBox";
        this.descriptionBox.Size = new System.Drawing.Size(534, 21);
        this.descriptionBox.TabIndex = 7;
        this.descriptionBox.Text = "Status: downloading...";
        // 
        // Latest_version_label
        // 
        this.Latest_version_label.AutoSize = true;
        this.Latest_version_label.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Underline))), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.Latest_version_label.Location = new System.Drawing.Point(22, 83);
        this.Latest_version_label.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
        this.Latest_version_label.Name = "Latest_version_label";
        this.Latest_version_label.RightToLeft = System.Windows.Forms.RightToLeft.No;
        this.Latest_version_label.Size = new System.Drawing.Size(201, 29);
        this.Latest_version_label.TabIndex = 4;
        this.Latest_version_label.Text = "Latest version:";
        this.Latest_version_label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // Current_version_label
        // 
        this.Current_version_label.AutoSize = true;
        this.Current_version_label.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Underline))), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.Current_version_label.Location = new System.Drawing.Point(22, 21);
        this.Current_version_label.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
        this.Current_version_label.Name = "Current_version_label";
        this.Current_version_label.RightToLeft = System.Windows.Forms.RightToLeft.No;
        this.Current_version_label.Size = new System.Drawing.Size(213, 29);
        this.Current_version_label.TabIndex = 5;
        this.Current_version_label.Text = "Current version:";
        this.Current_version_label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // InformationGUI
        // 
        this.AccessibleName = "High Tide Atlantic Brigade";
        this.AutoScaleDimensions = new System.Drawing.SizeF(10F, 25F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(26)))), ((int)(((byte)(26)))), ((int)(((byte)(26)))));
        this.ClientSize = new System.Drawing.Size(599, 311);
        this.Controls.Add(this.Current_version_label);
        this.Controls.Add(this.Latest_version_label);
        this.Controls.Add(this.descriptionBox);
        this.Controls.Add(this.progressBar1);
        this.ForeColor = System.Drawing.SystemColors.ControlText;
        this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
        this.Margin = new System.Windows.Forms.Padding(5);
        this.MaximizeBox = false;
        this.Name = "InformationGUI";
        this.Text = "LanveTia Game Launcher";
        this.ResumeLayout(false);
        this.PerformLayout();

    }
    /// <summary>
    /// Timer tick handler that pushes the latest stored counts to the controls.
    /// </summary>
    private void updateBar(Object myObject, EventArgs myEventArgs)
    {
        setDownloadProgress(currentDownloaded, total);
    }
}
