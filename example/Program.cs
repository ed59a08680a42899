using System;
using System.Data;
using System.Text;

namespace InstallPartner.Example
{
	public static class Program
	{
		#region Public Methods

		/// <summary>
		/// Usage: CONFIG [GROUP NAME COMMAND [ARGUMENTS]]. Adds the application to the base profile
		/// when one is given, then runs the base profile's applications in their order. A file
		/// locked by another user is left unchanged and gives exit code 1.
		/// </summary>
		public static int Main(string[] args)
		{
			string fileName = args.Length > 0 ? args[0] : InstallHelper.DefaultConfigurationFileName;
			InstallHelper installHelper = new InstallHelper(fileName);

			if (InstallHelper.IsReadOnly)
			{
				Console.WriteLine("{0} is locked by {1}.", fileName, InstallHelper.LockOwner);
				return 1;
			}

			int profileId = installHelper.GetProfileId(InstallHelper.BaseProfileName);

			if (args.Length > 3)
			{
				installHelper.AddApplication(args[1], args[2], args[3], args.Length > 4 ? args[4] : string.Empty);
				installHelper.AddSelection(profileId, args[2]);
				installHelper.Save();
			}

			StringBuilder log = new StringBuilder();
			installHelper.SetProfile(profileId);

			foreach (DataRowView selectedItem in installHelper.SelectedItems)
			{
				string applicationName = selectedItem[InstallHelper.ApplicationNameColumn].ToString();
				DataRow applicationRow = installHelper.GetApplicationRow(applicationName);
				string line = string.Format("{0}: {1}", applicationName, installHelper.RunProcess(applicationRow[InstallHelper.CommandColumn].ToString(), applicationRow[InstallHelper.ArgumentsColumn].ToString()));

				Console.WriteLine(line);
				log.AppendLine(line);
			}

			InstallHelper.SaveLog(log.ToString());
			InstallHelper.RemoveFileLock(fileName);

			return 0;
		}

		#endregion
	}
}
