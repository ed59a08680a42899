/*
 * Keeps a list of install applications and named profiles in an ADO.NET DataSet that is read from
 * and saved to an XML file, with a third table that links each profile to application names in a
 * set order. A plain-text lock file beside the program records which user holds each configuration
 * file: Load releases the previous file's entry and claims the new one, and IsReadOnly reports
 * when another user holds the lock. The profile, application and selection methods all edit rows
 * in the shared DataSet, and Save writes it out. RunProcess starts one command at a time and
 * records its process ID so CancelProcess can kill it from another thread.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Data;
using System.Text;
using System.Diagnostics;

namespace InstallPartner
{
	public class InstallHelper
	{
		/// <summary>
		/// ID of the child process RunProcess is waiting on, or 0 when none is running;
		/// CancelProcess reads it.
		/// </summary>
		private int _processId = 0;

		#region Constants

		/// <summary>
		/// Load seeds this profile with ID 1 whenever it builds a new, empty configuration.
		/// </summary>
		public const string BaseProfileName = "Base Profile";
        /// <summary>
        /// These names are the DataSet, table and column names in the saved XML, so renaming one
        /// stops older files from loading into the expected tables.
        /// </summary>
        public const string DataSetName = "InstallPartner";
        public const string ProfileTable = "Profile";
        public const string ApplicationTable = "Application";
        public const string ProfileApplicationTable = "ProfileApplication";
        public const string IdColumn = "ID";
        public const string NameColumn = "Name";
        public const string EnumOrderColumn = "EnumOrder";
        public const string GroupColumn = "Group";
        public const string CommandColumn = "Command";
        public const string ArgumentsColumn = "Arguments";
        public const string ProfileIdColumn = "ProfileId";
        public const string ApplicationNameColumn = "ApplicationName";

		#endregion

		#region Constructors

		/// <summary>
		/// An empty name skips file locking and builds the empty schema, because File.Exists is
		/// false for an empty path.
		/// </summary>
		public InstallHelper() : this(string.Empty) {}

		public InstallHelper(string fileName)
		{
			Load(fileName);
		}

		#endregion

		#region Properties

		public static string DefaultConfigurationFileName
		{
			get
			{
				return Path.Combine(Application.StartupPath, "InstallPartner.xml");
			}
		}

		public static string DefaultLockFileName
		{
			get
			{
				return Path.Combine(Application.StartupPath, "InstallPartner.lock");
			}
		}

		public static bool IsReadOnly
		{
			get
			{
				// True only when the lock entry for the loaded file names a user other than the
				// current one; with no file name, LockOwner is null and this is false.
				return !string.IsNullOrEmpty(LockOwner) && !Environment.UserName.Equals(LockOwner);
			}
		}

		/// <summary>
		/// Static, so it is shared by every InstallHelper and reflects the most recent
		/// CreateFileLock call.
		/// </summary>
		public static string LockOwner { get; private set; }

		public string FileName { get; set; }

		public bool IsDirty
		{
			get
			{
				// Load and Save both call AcceptChanges, so this is true only after an edit made
				// since the last load or save.
				return Applications.HasChanges();
			}
		}

		public DataSet Applications { get; private set; }

		public string SelectedApplication { get; set; }

		public DataView SelectedItems { get; private set; }

		public DataView Profiles { get; private set; }

		public bool HasSelectedItems
		{
			get
			{
				return this.SelectedItems.Count > 0;
			}
		}

		#endregion

		#region Public Methods
        
		/// <summary>
		/// Lock file entries are "file|user" joined by '~', for example
		/// "C:\a.xml|userA~C:\b.xml|userB". Returns the user who holds the file, claiming it for
		/// the current user when no entry exists, or null for an empty name.
		/// </summary>
		public static string CreateFileLock(string fileName)
		{
			LockOwner = null;

			if (!string.IsNullOrEmpty(fileName))
			{
				if (File.Exists(DefaultLockFileName))
				{
					string lockFiles = File.ReadAllText(DefaultLockFileName);

					// A cheap substring test comes first; the loop then needs an exact name match,
					// so "C:\a.xml" does not match an entry for "C:\a.xml.bak".
					if (lockFiles.Contains(fileName))
					{
						string[] splitFiles = lockFiles.Split('~');

						foreach (string splitFile in splitFiles)
						{
							string[] splitLock = splitFile.Split('|');

							if (splitLock[0].Equals(fileName))
							{
								LockOwner = splitLock[1];
								break;
							}
						}
					}

					// No exact entry was found, so a new one is appended after the existing text.
					if (LockOwner == null)
					{
						LockOwner = Environment.UserName;
						File.WriteAllText(DefaultLockFileName, string.Format("{0}~{1}|{2}", lockFiles, fileName, LockOwner));
					}
				}
				else
				{
					LockOwner = Environment.UserName;
					File.WriteAllText(DefaultLockFileName, string.Format("{0}|{1}", fileName, LockOwner));
				}

				return LockOwner;
			}

			return null;
		}

		/// <summary>
		/// Keeps every entry except the one where both the file and the current user match, so
		/// another user's lock on the same file is never removed.
		/// </summary>
		public static void RemoveFileLock(string fileName)
		{
			string userName = Environment.UserName;
			StringBuilder lockFiles = new StringBuilder();
			    
			if (File.Exists(DefaultLockFileName))
            {
				string lockText = File.ReadAllText(DefaultLockFileName);
				string[] splitLocks = lockText.Split('~');

				foreach (string splitLock in splitLocks)
				{
					string[] fileLock = splitLock.Split('|');

					if (!fileLock[0].Equals(fileName) || !fileLock[1].Equals(userName))
					{
						// Each kept entry gets a trailing '~', and the last one is trimmed before
						// writing.
						lockFiles.AppendFormat("{0}~", splitLock);
					}
				}

				// When no entries are left, the lock file is deleted rather than left empty, so
				// CreateFileLock takes its no-file branch next time.
				if (lockFiles.Length == 0)
				{
					File.Delete(DefaultLockFileName);
				}
				else
				{
					File.WriteAllText(DefaultLockFileName, lockFiles.ToString().TrimEnd('~'));
				}
            }
		}

		public static void SaveLog(string text)
		{
			File.WriteAllText(@"C:\InstallPartner.log", text);
		}

		/// <summary>
		/// The old file's lock must be released before FileName changes, because RemoveFileLock
		/// needs the old name.
		/// </summary>
		public void Load(string fileName)
		{
			if (!string.IsNullOrEmpty(FileName))
			{
				RemoveFileLock(FileName);
			}

			this.FileName = fileName;
			CreateFileLock(FileName);

			if (this.Applications == null)
			{
				this.Applications = new DataSet(DataSetName);
			}
			else
			{
				// Clear empties rows but keeps tables and columns, so the branch below finds the
				// tables and only reseeds the base profile.
				this.Applications.Clear();
			}

			if (File.Exists(fileName))
			{
				// ReadXml brings in the schema written by Save, so the tables exist before the
				// views are built on them.
				this.Applications.ReadXml(fileName);
			    this.SelectedItems = new DataView(this.Applications.Tables[ProfileApplicationTable], string.Empty, string.Format("{0} ASC", EnumOrderColumn), DataViewRowState.CurrentRows);
			    this.Profiles = new DataView(this.Applications.Tables[ProfileTable], string.Empty, string.Format("{0} ASC", NameColumn), DataViewRowState.CurrentRows);
				// Marks the loaded or seeded rows as unchanged so IsDirty starts false.
				this.Applications.AcceptChanges();
            }
			else
			{
				DataTable profileTable;

				if (!Applications.Tables.Contains(ProfileTable))
				{
					profileTable = new DataTable(ProfileTable);
					profileTable.Columns.Add(IdColumn, typeof(int));
					profileTable.Columns.Add(NameColumn, typeof(string));
					this.Applications.Tables.Add(profileTable);
				}
				else
				{
					profileTable = Applications.Tables[ProfileTable];
				}

				// The seed row is added before AcceptChanges below, so a new configuration is not
				// reported as dirty.
				profileTable.Rows.Add(1, BaseProfileName);

				if (!this.Applications.Tables.Contains(InstallHelper.ApplicationTable))
				{
					DataTable applicationTable = new DataTable(ApplicationTable);
					applicationTable.Columns.Add(IdColumn, typeof(int));
					applicationTable.Columns.Add(GroupColumn, typeof(string));
					applicationTable.Columns.Add(NameColumn, typeof(string));
					applicationTable.Columns.Add(CommandColumn, typeof(string));
					applicationTable.Columns.Add(ArgumentsColumn, typeof(string));
					this.Applications.Tables.Add(applicationTable);
				}

				if (!this.Applications.Tables.Contains(ProfileApplicationTable))
				{
					DataTable profileApplicationTable = new DataTable(ProfileApplicationTable);
					profileApplicationTable.Columns.Add(ProfileIdColumn, typeof(int));
					profileApplicationTable.Columns.Add(ApplicationNameColumn, typeof(string));
					profileApplicationTable.Columns.Add(EnumOrderColumn, typeof(int));
					this.Applications.Tables.Add(profileApplicationTable);
				}
			    
				this.SelectedItems = new DataView(Applications.Tables[ProfileApplicationTable], string.Empty, string.Format("{0} ASC", EnumOrderColumn), DataViewRowState.CurrentRows);
				this.Profiles = new DataView(Applications.Tables[ProfileTable], string.Empty, string.Format("{0} ASC", NameColumn), DataViewRowState.CurrentRows);
				this.Applications.AcceptChanges();
			}
		}

		/// <summary>
		/// Throws InvalidOperationException when FileName is null or empty.
		/// </summary>
		public void Save()
		{
			if (string.IsNullOrEmpty(this.FileName))
			{
				throw new InvalidOperationException("You must specify a valid file name before saving.");
			}

			// AcceptChanges drops rows marked deleted and clears IsDirty; WriteSchema stores
			// column types so Load can read them back as int and string.
			this.Applications.AcceptChanges();
			this.Applications.WriteXml(this.FileName, XmlWriteMode.WriteSchema);
		}

		/// <summary>
		/// Filters the selection view to one profile; because it is sorted by EnumOrder, callers
		/// see that profile's applications in install order.
		/// </summary>
		public void SetProfile(int profileId)
		{
			if (this.SelectedItems == null)
				this.SelectedItems = new DataView(Applications.Tables[ProfileApplicationTable], string.Empty, string.Format("{0} ASC", InstallHelper.EnumOrderColumn), DataViewRowState.CurrentRows);

			SelectedItems.RowFilter = string.Format("{0} = {1}", ProfileIdColumn, profileId);
		}

		/// <summary>
		/// Profile names are not checked for duplicates; the new profile becomes the filtered one
		/// in SelectedItems.
		/// </summary>
		public int AddProfile(string profileName)
		{
			int profileId = GetNextId(ProfileTable);
			Applications.Tables[ProfileTable].Rows.Add(profileId, profileName);
			this.SetProfile(profileId);

			return profileId;
		}

		/// <summary>
		/// The copy keeps the source's application names, and AddSelection gives each one the next
		/// free order in the new profile, in the source's EnumOrder. An unknown source name gives
		/// ID 0 and usually copies nothing.
		/// </summary>
		public int CopyProfile(string sourceProfileName, string destinationProfileName)
		{
			int newProfileId = this.AddProfile(destinationProfileName);
			int sourceProfileId = this.GetProfileId(sourceProfileName);

			DataRow[] profileApplicationRows = Applications.Tables[ProfileApplicationTable].Select(string.Format("{0} = {1}", ProfileIdColumn, sourceProfileId), EnumOrderColumn + " ASC");

			if (profileApplicationRows != null)
			{
				foreach (DataRow profileApplicationRow in profileApplicationRows)
				{
					this.AddSelection(newProfileId, profileApplicationRow[ApplicationNameColumn].ToString());
				}
			}

			return newProfileId;
		}

        /// <summary>
        /// Removes the profile's link rows first, then the profile row. Delete only marks rows, and
        /// they stay in the DataSet until Save calls AcceptChanges.
        /// </summary>
        public void DeleteProfile(int profileId)
		{
			DataRow[] profileApplicationRows = Applications.Tables[ProfileApplicationTable].Select(string.Format("{0} = {1}", ProfileIdColumn, profileId));

			if (profileApplicationRows != null && profileApplicationRows.Length > 0)
			{
				foreach (DataRow profileApplicationRow in profileApplicationRows)
				{
					profileApplicationRow.Delete();
				}
			}

			DataRow[] profileRows = Applications.Tables[ProfileTable].Select(string.Format("{0} = {1}", IdColumn, profileId));

			if (profileRows != null && profileRows.Length > 0)
			{
				profileRows[0].Delete();
			}
		}

        /// <summary>
        /// Returns the ID of the first profile with this name, or 0 when none matches; GetNextId
        /// never hands out 0.
        /// </summary>
        public int GetProfileId(string profileName)
        {
            DataRow[] profileIdRows = Applications.Tables[ProfileTable].Select(string.Format("{0} = '{1}'", NameColumn, EscapeFilterValue(profileName)));

            if (profileIdRows != null && profileIdRows.Length > 0)
            {
                return (int)profileIdRows[0][IdColumn];
            }
            else
            {
                return 0;
            }
        }
        
		/// <summary>
		/// Application IDs come from GetNextId, so the first one is 1 and each later one is the
		/// current maximum plus 1.
		/// </summary>
		public int AddApplication(string group, string name, string command, string arguments)
		{
			int applicationId = GetNextId(ApplicationTable);
			Applications.Tables[ApplicationTable].Rows.Add(applicationId, group, name, command, arguments);

			return applicationId;
		}
        
		/// <summary>
		/// Does nothing when no row has this ID.
		/// </summary>
		public void ModifyApplication(int applicationId, string group, string name, string command, string arguments)
		{
			DataRow[] applicationRows = Applications.Tables[InstallHelper.ApplicationTable].Select(string.Format("{0} = {1}", IdColumn, applicationId));

			if (applicationRows != null && applicationRows.Length > 0)
			{
				applicationRows[0][GroupColumn] = group;
				applicationRows[0][NameColumn] = name;
				applicationRows[0][CommandColumn] = command;
				applicationRows[0][ArgumentsColumn] = arguments;
			}
		}

		/// <summary>
		/// Deletes every link row and every application row with this name, so duplicate names are
		/// all removed.
		/// </summary>
		public void DeleteApplication(string applicationName)
		{
			DataRow[] profileApplicationRows = Applications.Tables[ProfileApplicationTable].Select(string.Format("{0} = '{1}'", ApplicationNameColumn, EscapeFilterValue(applicationName)));

			if (profileApplicationRows != null && profileApplicationRows.Length > 0)
			{
				foreach (DataRow profileApplicationRow in profileApplicationRows)
				{
					profileApplicationRow.Delete();
				}
			}

			DataRow[] applicationRows = Applications.Tables[ApplicationTable].Select(string.Format("{0} = '{1}'", NameColumn, EscapeFilterValue(applicationName)));

			if (applicationRows != null && applicationRows.Length > 0)
			{
				foreach (DataRow applicationRow in applicationRows)
				{
					applicationRow.Delete();
				}
			}
		}

		/// <summary>
		/// Returns the first row with this name, or null when there is none.
		/// </summary>
		public DataRow GetApplicationRow(string applicationName)
		{
			DataRow[] applicationRows = Applications.Tables[ApplicationTable].Select(string.Format("{0} = '{1}'", NameColumn, EscapeFilterValue(applicationName)));

			if (applicationRows != null && applicationRows.Length > 0)
			{
				return applicationRows[0];
			}

			return null;
		}

		/// <summary>
		/// Appends the application after the profile's last selection; it does nothing when the
		/// pair is already linked, so duplicates never appear.
		/// </summary>
		public void AddSelection(int profileId, string applicationName)
		{
			DataRow[] profileApplicationRows = Applications.Tables[ProfileApplicationTable].Select(string.Format("{0} = {1} AND {2} = '{3}'", ProfileIdColumn, profileId, ApplicationNameColumn, EscapeFilterValue(applicationName)));

			if (profileApplicationRows == null || profileApplicationRows.Length == 0)
			{
                Applications.Tables[ProfileApplicationTable].Rows.Add(profileId, applicationName, GetNextEnumOrder(profileId));
			}
		}

		/// <summary>
		/// Leaves a gap in the profile's EnumOrder values; the move methods and GetNextEnumOrder
		/// still work with gaps.
		/// </summary>
		public void RemoveSelection(int profileId, string applicationName)
		{
			DataRow[] profileApplicationRows = Applications.Tables[ProfileApplicationTable].Select(string.Format("{0} = {1} AND {2} = '{3}'", ProfileIdColumn, profileId, ApplicationNameColumn, EscapeFilterValue(applicationName)));

			if (profileApplicationRows != null && profileApplicationRows.Length > 0)
			{
				profileApplicationRows[0].Delete();
			}
		}

		public bool IsApplicationSelected(int profileId, string applicationName)
		{
			return Applications.Tables[ProfileApplicationTable].Select(string.Format("{0} = {1} AND {2} = '{3}'", ProfileIdColumn, profileId, ApplicationNameColumn, EscapeFilterValue(applicationName))).Length > 0;
		}

		/// <summary>
		/// Swaps with the nearest row below the target position. For orders 0,1,2, moving the row
		/// at 2 gives enumOrder 1; the row at 1 becomes 2 and the moved row becomes 1.
		/// </summary>
		public void MoveSelectionUp(int profileId, string applicationName)
		{
            DataRow[] profileApplicationRows = Applications.Tables[ProfileApplicationTable].Select(string.Format("{0} = {1} AND {2} = '{3}'", ProfileIdColumn, profileId, ApplicationNameColumn, EscapeFilterValue(applicationName)));

            if (profileApplicationRows != null && profileApplicationRows.Length > 0)
			{
				int enumOrder = this.GetEnumOrder(profileId, applicationName) - 1;

                // A row already at order 0 has no row above it and stays where it is.
                if (enumOrder >= 0){
					DataRow[] movedRows = Applications.Tables[ProfileApplicationTable].Select(string.Format("{0} = {1} AND {2} <= {3}", ProfileIdColumn, profileId, InstallHelper.EnumOrderColumn, enumOrder), EnumOrderColumn + " DESC");

                    if (movedRows != null && movedRows.Length > 0)
                        movedRows[0][InstallHelper.EnumOrderColumn] = enumOrder + 1;

                    profileApplicationRows[0][InstallHelper.EnumOrderColumn] = enumOrder;
				}
			}
		}

		/// <summary>
		/// Swaps with the nearest row at or above the target position. For orders 0,1,2, moving the
		/// row at 0 gives enumOrder 1, which is below the next order 3; the row at 1 becomes 0 and
		/// the moved row becomes 1.
		/// </summary>
		public void MoveSelectionDown(int profileId, string applicationName)
		{
            DataRow[] profileApplicationRows = Applications.Tables[ProfileApplicationTable].Select(string.Format("{0} = {1} AND {2} = '{3}'", ProfileIdColumn, profileId, ApplicationNameColumn, EscapeFilterValue(applicationName)));

			if (profileApplicationRows != null && profileApplicationRows.Length > 0)
			{
                int enumOrder = this.GetEnumOrder(profileId, applicationName) + 1;

                // GetNextEnumOrder is the highest order plus 1, so the last row in the profile
                // does not move.
                if (enumOrder < this.GetNextEnumOrder(profileId))
				{
					DataRow[] movedRows = Applications.Tables[ProfileApplicationTable].Select(string.Format("{0} = {1} AND {2} >= {3}", ProfileIdColumn, profileId, InstallHelper.EnumOrderColumn, enumOrder), EnumOrderColumn + " ASC");

                    if (movedRows != null && movedRows.Length > 0)
                        movedRows[0][InstallHelper.EnumOrderColumn] = enumOrder - 1;

					profileApplicationRows[0][InstallHelper.EnumOrderColumn] = enumOrder;
				}
			}
		}

		/// <summary>
		/// Returns the trimmed standard output, a fixed message when Process.Start returns null, or
		/// the exception message when starting or reading fails.
		/// </summary>
		public string RunProcess(string fileName, string arguments)
		{
			string output = "The process was not successfully started!";

			try
			{
				ProcessStartInfo startInfo = new ProcessStartInfo(fileName);
				startInfo.Arguments = arguments;
				startInfo.UseShellExecute = false;
				startInfo.RedirectStandardOutput = true;
				startInfo.RedirectStandardInput = true;
				startInfo.RedirectStandardError = true;

				Process runProcess = Process.Start(startInfo);

				if (runProcess != null)
				{
					StreamReader outputReader = runProcess.StandardOutput;
					// Recorded before the blocking read so CancelProcess can kill the process
					// while this thread waits.
					_processId = runProcess.Id;
					// Input is closed and error output is drained in the background, and output is
					// read before waiting, so the process neither waits on input nor blocks on a full pipe.
					runProcess.StandardInput.Close();
					runProcess.BeginErrorReadLine();
					output = outputReader.ReadToEnd().Trim();
					// Waits for at most int.MaxValue - 1 milliseconds, about 24.8 days.
					runProcess.WaitForExit(int.MaxValue - 1);
					runProcess.Close();
					outputReader.Close();
				}

				return output;
			}
			catch (Exception ex)
			{
				return ex.Message;
			}
			finally
			{
				// Runs on every path, so CancelProcess finds no process to kill once this call has
				// returned.
				_processId = 0;
			}
		}

		/// <summary>
		/// Does nothing when no process is running, because _processId is 0 then, or when the
		/// process exits before RunProcess resets it.
		/// </summary>
		public void CancelProcess()
		{
			if (this._processId > 0)
			{
				try
				{
					// GetProcessById throws ArgumentException when the process is gone, and Kill
					// throws InvalidOperationException when it has already exited; both are
					// ignored.
					Process runProcess = Process.GetProcessById(this._processId);
					runProcess.Kill();
				}
				catch (ArgumentException)
				{
				}
				catch (InvalidOperationException)
				{
				}
			}
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Doubles single quotes for DataTable filter strings, so "it's" becomes "it''s" inside
		/// '...'. Null stays null, and string.Format writes it as an empty string.
		/// </summary>
		private static string EscapeFilterValue(string value)
		{
			return value == null ? null : value.Replace("'", "''");
		}

		/// <summary>
		/// Returns the largest ID plus 1, or 1 for an empty table; IDs 1 and 3 give 4, and gaps are
		/// never reused.
		/// </summary>
		private int GetNextId(string tableName)
		{
			int id = 0;
			DataRow[] maxRows = Applications.Tables[tableName].Select(string.Empty, string.Format("{0} DESC", IdColumn));

			if (maxRows != null && maxRows.Length > 0)
			{
				id = (int)maxRows[0][IdColumn] + 1;
			}
			else
			{
				id = 1;
			}

			return id;
		}

		/// <summary>
		/// Returns the profile's highest EnumOrder plus 1, or 0 when it has no selections; orders
		/// 0, 1 and 4 give 5.
		/// </summary>
		private int GetNextEnumOrder(int profileId)
		{
			int enumOrder = 0;
            DataRow[] maxRows = Applications.Tables[ProfileApplicationTable].Select(string.Format("{0} = {1}", ProfileIdColumn, profileId), string.Format("{0} DESC", EnumOrderColumn));

            if (maxRows != null && maxRows.Length > 0)
			{
                enumOrder = (int)maxRows[0][EnumOrderColumn] + 1;
			}

			return enumOrder;
		}

		/// <summary>
		/// Returns 0 when the pair is not linked, which is the same value as a row at the first
		/// position.
		/// </summary>
		private int GetEnumOrder(int profileId, string applicationName)
		{
            DataRow[] profileApplicationRows = Applications.Tables[ProfileApplicationTable].Select(string.Format("{0} = {1} AND {2} = '{3}'", ProfileIdColumn, profileId, ApplicationNameColumn, EscapeFilterValue(applicationName)));
			int enumOrder = 0;

            if (profileApplicationRows != null && profileApplicationRows.Length > 0)
            {
                enumOrder = (int)profileApplicationRows[0][InstallHelper.EnumOrderColumn];
            }

			return enumOrder;
		}

		#endregion
	}
}
