/*
 * Drives the report page: it loads the page from xaml, shows the last crash and a tick list of
 * report files, and on Save or Send builds, and optionally uploads, the zip on a background
 * thread. Activate rebuilds the rows from Reports.Candidates and keeps the player's unticked
 * choices. Make copies the ticks into the ReportFile objects, copies the text fields into locals
 * and runs Reports.Build and Reports.Send off the UI thread. It then hands the outcome back
 * through launcher.OnUi. The busy flag keeps both buttons disabled until that outcome arrives.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace JalsaNex
{
	sealed class ReportsView
	{
		public readonly FrameworkElement Root;

		readonly Launcher launcher;
		readonly TextBox descriptionBox;
		readonly TextBox contactBox;
		readonly ListBox fileList;
		readonly Button saveButton;
		readonly Button sendButton;
		readonly List<ReportFileRow> rows = new List<ReportFileRow>();

		/// <summary>
		/// Once set, by Prepare or by Activate reading igi2.RPT, it is not read again on later
		/// activations.
		/// </summary>
		CrashInfo crash;
		/// <summary>
		/// True while a report is being made; UpdateButtons reads it to disable Save and Send.
		/// </summary>
		bool busy;

		public ReportsView(Launcher launcher)
		{
			this.launcher = launcher;
			Root = Xaml.Load<FrameworkElement>("ReportsView.xaml");

			descriptionBox = Xaml.Find<TextBox>(Root, "DescriptionBox");
			contactBox = Xaml.Find<TextBox>(Root, "ContactBox");
			fileList = Xaml.Find<ListBox>(Root, "FileList");
			saveButton = Xaml.Find<Button>(Root, "SaveButton");
			sendButton = Xaml.Find<Button>(Root, "SendButton");

			saveButton.Click += (s, e) => Make(false);
			sendButton.Click += (s, e) => Make(true);

			Xaml.Find<Button>(Root, "OpenButton").Click += (s, e) =>
			{
				// The folder is created first so that Explorer has something to open even before
				// any report exists.
				Directory.CreateDirectory(Reports.ReportFolder);
				Process.Start(Reports.ReportFolder);
			};

			contactBox.Text = launcher.Settings.Contact;
		}

		public void SaveSettings()
		{
			launcher.Settings.Contact = contactBox.Text.Trim();
		}

		/// <summary>
		/// Called with the crash that brought the player here, so that crash is shown rather than
		/// the one Activate would read from igi2.RPT.
		/// </summary>
		public void Prepare(CrashInfo crash)
		{
			this.crash = crash;
			Activate();
			descriptionBox.Focus();
		}

		public void Activate()
		{
			if (crash == null && launcher.HasGame)
			{
				var path = Path.Combine(launcher.GameFolder, "igi2.RPT");
				if (File.Exists(path)) crash = CrashInfo.FromReport(path);
			}

			Xaml.Find<TextBlock>(Root, "CrashTitle").Text = crash == null ? "No crash report" : "Last crash: " + crash.Summary;
			Xaml.Find<TextBlock>(Root, "CrashText").Text = crash == null
				? "The game wrote no crash report. You can still report other problems."
				: crash.Time.ToString("dddd d MMMM yyyy, HH:mm", CultureInfo.CurrentCulture);
			Xaml.Find<TextBlock>(Root, "CrashGlyph").Text = crash == null ? "\uE73E" : "\uE7BA";

			// Files the player left out stay left out when the list is rebuilt.
			var was = new HashSet<string>();
			// Choices are keyed by Name, the relative path. Only unticked names are remembered, so
			// a file that is new since the last visit starts ticked.
			foreach (var row in rows) if (!row.Include) was.Add(row.Name);
			rows.Clear();

			foreach (var file in Reports.Candidates(launcher.HasGame ? launcher.GameFolder : null))
			{
				rows.Add(new ReportFileRow { File = file, Name = file.Name, Note = file.Note, Size = FormatSize(file.Size), Include = !was.Contains(file.Name) });
			}

			// The same List instance is reassigned, which raises no change notice, so clearing
			// ItemsSource first makes the list show the new rows.
			fileList.ItemsSource = null;
			fileList.ItemsSource = rows;

			UpdateButtons();
		}

		static string FormatSize(long bytes)
		{
			// Kilobytes round down by the shift, so 1,536 bytes shows as "1 KB"; 3,670,016 bytes
			// shows as "3.5 MB" with the current culture's decimal separator.
			if (bytes < 1024) return bytes + " B";
			if (bytes < 1024 * 1024) return (bytes >> 10) + " KB";
			return ((double)bytes / (1024 * 1024)).ToString("0.0", CultureInfo.CurrentCulture) + " MB";
		}

		string Url
		{
			get { return launcher.Settings.ReportUrl.Trim(); }
		}

		void UpdateButtons()
		{
			saveButton.IsEnabled = !busy;
			// Send needs a report address in the settings; without one only Save is available.
			sendButton.IsEnabled = !busy && Url.Length > 0;
			sendButton.ToolTip = Url.Length > 0 ? null : "Sending is off in this build. Save the report and post the .zip on the Seltavo Discord.";
		}

		void Make(bool send)
		{
			var files = new List<ReportFile>();
			foreach (var row in rows)
			{
				// The ticks are copied even if the player then cancels the dialog below.
				row.File.Include = row.Include;
				files.Add(row.File);
			}

			// Only sending with an empty description asks first; saving never asks.
			if (send && descriptionBox.Text.Trim().Length == 0 && !Dialog.Ask(launcher.Owner, "Send without words?", "You have not written what happened. Send anyway?"))
				return;

			SaveSettings();
			launcher.Settings.Save();

			busy = true;
			UpdateButtons();
			launcher.Status(send ? "Sending the report..." : "Making the report...");

			// The text boxes and settings are read here on the UI thread, because the worker
			// thread must not touch WPF controls.
			var game = launcher.HasGame ? launcher.GameFolder : null;
			var description = descriptionBox.Text;
			var contact = contactBox.Text;
			var about = crash;
			var url = Url;

			new Thread(delegate()
			{
				string result;
				// Stays null when Build fails, which is how the message tells a failed build from
				// a failed upload of a saved zip.
				string zip = null;
				bool done = false;
				try
				{
					zip = Reports.Build(game, files, description, contact, about);
					if (send)
					{
						var answer = Reports.Send(zip, url);
						result = "Report sent" + (answer.Length > 0 ? ", number " + answer : "") + ". Thank you.";
					}
					else result = "Report saved: " + zip;
					done = true;
				}
				catch (Exception e)
				{
					Reports.LogLauncherError(e);
					result = zip == null
						? "Could not make the report: " + e.Message
						: "Could not send the report: " + e.Message + "\n\nIt is saved in the reports folder to post by hand.";
				}

				// UI work goes back through OnUi. The busy flag is cleared in every case, so the
				// buttons come back after a failure as well.
				launcher.OnUi(delegate()
				{
					busy = false;
					UpdateButtons();
					launcher.Status(result.Replace("\n\n", " "));

					if (!done) { launcher.Error("Report", result); return; }

					// After sending, the description is cleared for the next report. After saving,
					// Explorer opens with the new zip selected.
					if (send) descriptionBox.Clear();
					else Process.Start("explorer.exe", "/select,\"" + zip + "\"");
				});
			}) { IsBackground = true }.Start();
		}
	}
}
