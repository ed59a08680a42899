/*
 * These tests drive InstallHelper through each stage of its use: locking a configuration file,
 * loading and saving it, keeping profiles and the application catalogue, choosing and ordering a
 * profile's selections, running commands and writing the log. The lock state is static and held in
 * one shared lock file, so tests clear or rewrite that file first, and parallel runs are disabled
 * for the assembly. Each configuration test uses its own temp file name. Orders turns a profile's
 * selections into a short string that asserts can compare.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InstallPartner.Tests
{
	public class InstallHelperTests
	{
		#region Helpers

		/// <summary>
		/// Only builds a unique name and creates no file, so the constructor finds no file and
		/// starts fresh, as the Load test relies on.
		/// </summary>
		private static string NewFileName()
		{
			return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
		}

		/// <summary>
		/// The profile's selections in view order as "name@order", e.g. "F@2 C@3".
		/// </summary>
		private static string Orders(InstallHelper helper, int profileId)
		{
			// SelectedItems follows the profile last passed to SetProfile, so this call also
			// changes the helper's current profile; later HasSelectedItems checks rely on that.
			helper.SetProfile(profileId);

			// Selections A@0, B@1 become "A@0 B@1", in the view's order rather than insertion
			// order.
			return string.Join(" ", helper.SelectedItems.Cast<DataRowView>().Select(row => string.Format("{0}@{1}", row[InstallHelper.ApplicationNameColumn], row[InstallHelper.EnumOrderColumn])));
		}

		#endregion

		#region 1. Lock a configuration file

		[Fact]
		public void CreateFileLock_TakesAFreeFileAndRemoveFileLockDeletesTheEmptyLockFile()
		{
			// Removes any lock file left by another test; File.Delete does not throw when the file
			// is absent.
			File.Delete(InstallHelper.DefaultLockFileName);

			Assert.Equal(Environment.UserName, InstallHelper.CreateFileLock("a.xml"));
			Assert.Equal(Environment.UserName, InstallHelper.LockOwner);
			Assert.False(InstallHelper.IsReadOnly);

			InstallHelper.RemoveFileLock("a.xml");
			Assert.False(File.Exists(InstallHelper.DefaultLockFileName));
		}

		[Fact]
		public void FileLock_OtherUsersEntryMakesReadOnlyMatchesWholeNamesAndSurvivesRemoval()
		{
			// The lock file holds entries joined by '~', each written as "file|user".
			File.WriteAllText(InstallHelper.DefaultLockFileName, "data.xml|someone-else~b.xml|bob");

			// CreateFileLock returns the owner; for a file another user holds, it returns that
			// user and makes the helper read-only.
			Assert.Equal("someone-else", InstallHelper.CreateFileLock("data.xml"));
			Assert.True(InstallHelper.IsReadOnly);
			// "a.xml" is a suffix of "data.xml" but must not match that entry, since names are
			// compared whole.
			Assert.Equal(Environment.UserName, InstallHelper.CreateFileLock("a.xml"));
			Assert.False(InstallHelper.IsReadOnly);

			InstallHelper.RemoveFileLock("a.xml");
			InstallHelper.RemoveFileLock("data.xml");
			// Removing our own "a.xml" entry and asking to remove another user's entry together
			// leave the text exactly as it was written.
			Assert.Equal("data.xml|someone-else~b.xml|bob", File.ReadAllText(InstallHelper.DefaultLockFileName));
			File.Delete(InstallHelper.DefaultLockFileName);
		}

		#endregion

		#region 2. Open a configuration

		[Fact]
		public void Load_MissingFileStartsWithBaseProfileAndLoadingAnotherReleasesTheLock()
		{
			File.Delete(InstallHelper.DefaultLockFileName);
			string fileName = NewFileName();
			string otherFileName = NewFileName();

			// A missing file gives a configuration with only the base profile, at id 1, and
			// nothing to save.
			InstallHelper helper = new InstallHelper(fileName);
			Assert.Equal(1, helper.GetProfileId(InstallHelper.BaseProfileName));
			Assert.Single(helper.Profiles);
			Assert.False(helper.IsDirty);

			helper.Load(otherFileName);
			// Loading the second file releases the first file's lock, so only one "file|user"
			// entry remains.
			Assert.Equal(string.Format("{0}|{1}", otherFileName, Environment.UserName), File.ReadAllText(InstallHelper.DefaultLockFileName));
			InstallHelper.RemoveFileLock(otherFileName);
		}

		#endregion

		#region 3. Save it

		[Fact]
		public void Save_KeepsRowsAndTypesSoNewIdsFollowOnAfterReload()
		{
			string fileName = NewFileName();
			InstallHelper helper = new InstallHelper(fileName);
			helper.AddApplication("Tools", "Git", "git", "--version");
			Assert.True(helper.IsDirty);

			helper.Save();
			Assert.False(helper.IsDirty);

			// Reloading must keep the column types: Git is id 1, so Echo gets 2, and the base
			// profile is 1, so Second gets 2.
			InstallHelper reloaded = new InstallHelper(fileName);
			Assert.False(reloaded.IsDirty);
			Assert.Equal("git", reloaded.GetApplicationRow("Git")[InstallHelper.CommandColumn]);
			Assert.Equal(2, reloaded.AddApplication("Tools", "Echo", "echo", "hi"));
			Assert.Equal(2, reloaded.AddProfile("Second"));
			InstallHelper.RemoveFileLock(fileName);
			File.Delete(fileName);
		}

		[Fact]
		public void Save_WithoutFileNameThrows()
		{
			// The parameterless constructor sets no file name, so Save has nowhere to write.
			Assert.Throws<InvalidOperationException>(() => new InstallHelper().Save());
		}

		#endregion

		#region 4. Keep profiles

		[Fact]
		public void Profiles_AreSortedFoundByQuotedNameAndDeletedWithTheirSelections()
		{
			InstallHelper helper = new InstallHelper(NewFileName());
			// The apostrophe checks that lookup by name still works when the name contains a
			// quote.
			int profileId = helper.AddProfile("O'Neil");
			helper.AddProfile("Alpha");
			// A selection is added by application name even though no "Git" application exists.
			helper.AddSelection(profileId, "Git");

			Assert.Equal(profileId, helper.GetProfileId("O'Neil"));
			Assert.Equal(0, helper.GetProfileId("Nobody"));
			Assert.Equal(new[] { "Alpha", InstallHelper.BaseProfileName, "O'Neil" }, helper.Profiles.Cast<DataRowView>().Select(row => row[InstallHelper.NameColumn].ToString()));

			// Deleting a profile also drops its selections.
			helper.DeleteProfile(profileId);
			Assert.Equal(0, helper.GetProfileId("O'Neil"));
			Assert.False(helper.IsApplicationSelected(profileId, "Git"));
		}

		[Fact]
		public void CopyProfile_KeepsTheSourcesOrder()
		{
			InstallHelper helper = new InstallHelper(NewFileName());
			helper.AddSelection(1, "Git");
			helper.AddSelection(1, "Echo");
			helper.AddSelection(1, "X");
			// Base orders Git@0 Echo@1 X@2; moving X up swaps it with Echo, and the copy must keep
			// those orders.
			helper.MoveSelectionUp(1, "X");

			int copyId = helper.CopyProfile(InstallHelper.BaseProfileName, "Copy");

			Assert.Equal("Git@0 X@1 Echo@2", Orders(helper, copyId));
		}

		#endregion

		#region 5. Keep the application catalogue

		[Fact]
		public void Applications_AreModifiedAndDeletedFromEveryProfile()
		{
			InstallHelper helper = new InstallHelper(NewFileName());
			int applicationId = helper.AddApplication("Tools", "Git", "git", "--version");
			int profileId = helper.AddProfile("Second");
			helper.AddSelection(1, "Git");
			helper.AddSelection(profileId, "Git");

			helper.ModifyApplication(applicationId, "Tools", "Git", "/usr/bin/git", "--help");
			Assert.Equal("/usr/bin/git", helper.GetApplicationRow("Git")[InstallHelper.CommandColumn]);

			// Deleting an application removes its selections in every profile, not just the
			// current one.
			helper.DeleteApplication("Git");
			Assert.Null(helper.GetApplicationRow("Git"));
			Assert.False(helper.IsApplicationSelected(1, "Git"));
			Assert.False(helper.IsApplicationSelected(profileId, "Git"));
		}

		#endregion

		#region 6. Choose a profile's applications

		[Fact]
		public void Selections_IgnoreDuplicatesAndCountOrdersPerProfile()
		{
			InstallHelper helper = new InstallHelper(NewFileName());
			int profileId = helper.AddProfile("Second");
			helper.AddSelection(1, "Git");
			// The repeated Git is ignored, so Echo gets order 1, while in the second profile Echo
			// starts again at 0.
			helper.AddSelection(1, "Git");
			helper.AddSelection(1, "Echo");
			helper.AddSelection(profileId, "Echo");

			Assert.Equal("Git@0 Echo@1", Orders(helper, 1));
			Assert.True(helper.HasSelectedItems);
			Assert.Equal("Echo@0", Orders(helper, profileId));

			helper.RemoveSelection(profileId, "Echo");
			Assert.False(helper.IsApplicationSelected(profileId, "Echo"));
			// HasSelectedItems reflects the second profile, which Orders made current; the base
			// profile keeps Echo.
			Assert.False(helper.HasSelectedItems);
			Assert.True(helper.IsApplicationSelected(1, "Echo"));
		}

		#endregion

		#region 7. Order a profile's installs

		[Fact]
		public void MoveSelection_SwapsNeighboursButNotPastTheEnds()
		{
			InstallHelper helper = new InstallHelper(NewFileName());
			helper.AddSelection(1, "A");
			helper.AddSelection(1, "B");
			helper.AddSelection(1, "C");

			// From A@0 B@1 C@2, moving B up gives B@0 A@1, and moving A down gives B@0 C@1 A@2.
			helper.MoveSelectionUp(1, "B");
			helper.MoveSelectionDown(1, "A");
			Assert.Equal("B@0 C@1 A@2", Orders(helper, 1));

			// B is first and A is last, so both moves change nothing.
			helper.MoveSelectionUp(1, "B");
			helper.MoveSelectionDown(1, "A");
			Assert.Equal("B@0 C@1 A@2", Orders(helper, 1));
		}

		[Fact]
		public void MoveSelectionDown_IsBoundedByTheProfilesOwnOrders()
		{
			string fileName = NewFileName();
			InstallHelper helper = new InstallHelper(fileName);

			foreach (string name in new[] { "A", "B", "C", "D", "E", "F" })
			{
				helper.AddSelection(1, name);
			}

			foreach (string name in new[] { "A", "B", "D", "E" })
			{
				helper.RemoveSelection(1, name);
			}

			helper.Save();
			helper.MoveSelectionDown(1, "C");
			// After the removals only C and F remain, and moving C down puts F at order 2 and C at
			// order 3.
			Assert.Equal("F@2 C@3", Orders(helper, 1));

			int profileId = helper.AddProfile("Other");
			helper.AddSelection(profileId, "X");
			helper.AddSelection(profileId, "Y");
			helper.AddSelection(profileId, "Z");
			// X, Y and Z of the other profile are not C's neighbours, so C, last in its own
			// profile, stays put.
			helper.MoveSelectionDown(1, "C");
			Assert.Equal("F@2 C@3", Orders(helper, 1));
			InstallHelper.RemoveFileLock(fileName);
			File.Delete(fileName);
		}

		#endregion

		#region 8. Run an install command

		[Fact]
		public void RunProcess_ReturnsTrimmedOutputOrTheErrorMessage()
		{
			InstallHelper helper = new InstallHelper();

			// The trailing newline from echo is trimmed.
			Assert.Equal("hello", helper.RunProcess("echo", "hello"));

			// A command that cannot start returns an error message instead of throwing.
			string message = helper.RunProcess("no-such-command-here", string.Empty);
			Assert.False(string.IsNullOrEmpty(message));
			Assert.NotEqual("The process was not successfully started!", message);
		}

		[Fact(Timeout = 20000)]
		public async Task RunProcess_NeitherBlocksOnAFullPipeNorWaitsOnInput()
		{
			// This much output is more than a pipe buffer holds, so a run that read output only
			// after exit would hang until the timeout.
			string output = await Task.Run(() => new InstallHelper().RunProcess("seq", "1 200000"), TestContext.Current.CancellationToken);
			// A flood on standard error must not stall the run, and only standard output, "done",
			// comes back.
			string afterErrorOutput = await Task.Run(() => new InstallHelper().RunProcess("sh", "-c \"seq 1 200000 >&2; echo done\""), TestContext.Current.CancellationToken);
			// cat with no arguments reads its input, so the run finishing with empty output shows
			// it gets nothing to wait on.
			string inputRead = await Task.Run(() => new InstallHelper().RunProcess("cat", string.Empty), TestContext.Current.CancellationToken);

			Assert.StartsWith("1\n2\n", output);
			Assert.EndsWith("\n200000", output);
			Assert.Equal("done", afterErrorOutput);
			Assert.Equal(string.Empty, inputRead);
		}

		[Fact]
		public async Task CancelProcess_EndsTheRunningCommand()
		{
			InstallHelper helper = new InstallHelper();
			DateTime start = DateTime.Now;
			Task<string> run = Task.Run(() => helper.RunProcess("sleep", "20"), TestContext.Current.CancellationToken);

			await Task.Delay(1000, TestContext.Current.CancellationToken);
			// Called from another thread while RunProcess is still waiting, it ends the 20-second
			// sleep well inside the 10-second bound.
			helper.CancelProcess();
			await run;

			Assert.True(DateTime.Now - start < TimeSpan.FromSeconds(10));
		}

		#endregion

		#region 9. Write the log

		[Fact]
		public void SaveLog_WritesTheText()
		{
			InstallHelper.SaveLog("Git: git version 2");

			// The log is written to this fixed path with exactly the given text.
			Assert.Equal("Git: git version 2", File.ReadAllText(@"C:\InstallPartner.log"));
			File.Delete(@"C:\InstallPartner.log");
		}

		#endregion
	}
}
