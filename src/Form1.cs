/*
 * Downloads a replacement executable to dl.exe beside the running updator.exe and shows its
 * progress. It then waits until no process with the target name is running, swaps the download in
 * for the application executable and starts it. Program sets the static URL and names before the
 * form runs. Form1_Load starts the async download, and the progress and completion handlers update
 * the UI. The button caption doubles as state: "cancel" during the download, and "close" after
 * success, failure or cancellation.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.VisualBasic;
namespace updator
{
	public class Form1 : Form
	{
		public static string processName;
		public static string applicationName;
		public static string workDir;
		private WebClient downloadClient;
		private IContainer components = null;
		private ProgressBar progressBar1 = null;
		private Button button1 = null;
		private Label label1 = null;

		/// <summary>
		/// fileURL keeps this placeholder unless Program gets at least three arguments, and Load
		/// treats an unchanged value as no URL.
		/// </summary>
		public static string defaultFileURL = "http://blank.com";
		public static string fileURL = defaultFileURL;

		public Form1()
		{
			InitializeComponent();
		}

		private void Form1_Load(object sender, EventArgs e)
		{
			try
			{
				progressBar1.Minimum = 0;
				progressBar1.Maximum = 100;
				progressBar1.Value = 0;
				string downloadPath = Strings.Replace(Assembly.GetEntryAssembly().Location, "updator.exe", "dl.exe");
				Uri uri = new Uri(fileURL);
				if (fileURL != defaultFileURL)
				{
					try
					{
						uri = new Uri(fileURL);
						// The null check means the handlers are attached and the download is
						// started only once.
						if (downloadClient == null)
						{
							downloadClient = new WebClient();
							downloadClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(downloadClient_DownloadProgressChanged);
							downloadClient.DownloadFileCompleted += new AsyncCompletedEventHandler(downloadClient_DownloadFileCompleted);
							downloadClient.DownloadFileAsync(uri, downloadPath);
						}
					}
					catch
					{
						label1.Text = "No file URL.";
						button1.Text = "close";
					}
				}
				else
				{
					label1.Text = "No file URL.";
					button1.Text = "close";
				}
			}
			catch
			{
				label1.Text = "No file URL.";
				button1.Text = "close";
			}
		}

		private void downloadClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
		{
			// ProgressPercentage runs from 0 to 100, which matches the bar's Minimum and Maximum.
			progressBar1.Value = e.ProgressPercentage;
		}

		private void downloadClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			// A cancelled download matches neither branch, so the text set by button1_Click stays.
			if (!e.Cancelled && e.Error == null)
			{
				label1.Text = "Completed.";
				string updatorPath = Assembly.GetEntryAssembly().Location;
				string applicationPath = Strings.Replace(updatorPath, "updator.exe", processName + ".exe");
				string downloadPath = Strings.Replace(updatorPath, "updator.exe", "dl.exe");
				Process[] processesByName = Process.GetProcessesByName(processName);
				string answer = "OK";
				// Each OK re-reads the process list, so the loop ends once the application is
				// closed. Cancel sets answer to "Cancel" and stops the swap.
				while (processesByName.Length != 0 && answer == "OK")
				{
					if (processesByName.Length == 1)
					{
						answer = MessageBox.Show("One " + applicationName + " process is still running.\r\nClose " + applicationName + ".", "Close " + applicationName, MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation).ToString();
					}
					else
					{
						answer = MessageBox.Show(processesByName.Length + Strings.Space(1) + applicationName + " processes are still running.\r\nClose " + applicationName + ".", "Close " + applicationName, MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation).ToString();
					}
					processesByName = Process.GetProcessesByName(processName);
				}
				if (answer == "OK")
				{
					try
					{
						// The old executable is deleted first because File.Move throws when the
						// target exists. Any exception here shows "Update failed."
						File.Delete(applicationPath);
						File.Move(downloadPath, applicationPath);
						Process.Start(applicationPath);
						Close();
						Application.Exit();
					}
					catch
					{
						label1.Text = "Update failed.";
						button1.Text = "close";
					}
				}
				else
				{
					label1.Text = "Update was cancelled.";
					button1.Text = "close";
				}
			}
			else if (e.Error != null)
			{
				label1.Text = "Update failed.";
				button1.Text = "close";
			}
		}

		private void button1_Click(object sender, EventArgs e)
		{
			if (button1.Text == "cancel")
			{
				downloadClient.CancelAsync();
				// Detaching the handlers keeps the completion event raised by the cancellation
				// from changing the labels.
				downloadClient.DownloadProgressChanged -= new DownloadProgressChangedEventHandler(downloadClient_DownloadProgressChanged);
				downloadClient.DownloadFileCompleted -= new AsyncCompletedEventHandler(downloadClient_DownloadFileCompleted);
				label1.Text = "Update was cancelled.";
				button1.Text = "close";
			}
			else
			{
				Close();
				Application.Exit();
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		[DebuggerStepThrough]
		private void InitializeComponent()
		{
			progressBar1 = new ProgressBar();
			button1 = new Button();
			label1 = new Label();
			SuspendLayout();
			progressBar1.Location = new Point(37, 44);
			progressBar1.Name = "progressBar1";
			progressBar1.Size = new Size(179, 25);
			progressBar1.Style = ProgressBarStyle.Continuous;
			progressBar1.TabIndex = 142;
			button1.Location = new Point(83, 92);
			button1.Name = "button1";
			button1.Size = new Size(90, 25);
			button1.TabIndex = 143;
			button1.Text = "cancel";
			button1.UseVisualStyleBackColor = true;
			button1.Click += new EventHandler(button1_Click);
			label1.AutoSize = true;
			label1.Location = new Point(35, 20);
			label1.Name = "label1";
			label1.Size = new Size(71, 12);
			label1.TabIndex = 144;
			label1.Text = "Downloading.";
			AutoScaleDimensions = new SizeF(6f, 12f);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(250, 141);
			ControlBox = false;
			Controls.Add(label1);
			Controls.Add(button1);
			Controls.Add(progressBar1);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			Name = "Form1";
			StartPosition = FormStartPosition.CenterParent;
			Text = "Updating";
			Load += new EventHandler(Form1_Load);
			ResumeLayout(false);
			PerformLayout();
		}

	}
}
