/*
 * Exercises ResourceMutex as a caller would, each test against its own temporary directory. Tests
 * request and end access, then check the granted flag, the owner, the explanation text and the
 * lock file's contents. Dispose deletes the directory afterwards, and ReadMutexFile lets a test
 * inspect the lock file while it is still held.
 */
using System;
using System.IO;
using PowerMeasurement.Utilities;
using Xunit;

namespace PowerMeasurement.Utilities.Tests
{
	/// <summary>
	/// Tests of ResourceMutex as a calling application uses it; each test has its own directory.
	/// </summary>
	public sealed class ResourceMutexTests : IDisposable
	{
		/// <summary>
		/// xUnit creates a new instance for each test, so every test gets its own root and no two
		/// tests contend for the same lock.
		/// </summary>
		string mRoot = Path.Combine(Path.GetTempPath(), "ResourceMutexTests-" + Guid.NewGuid().ToString("N"));

		/// <summary>
		/// Removes the test's directory.
		/// </summary>
		public void Dispose()
		{
			if (Directory.Exists(mRoot))
			{
				Directory.Delete(mRoot, true);
			}
		}

		/// <summary>
		/// Reads the lock file while its holder keeps it open for writing.
		/// </summary>
		static string ReadMutexFile(string directory)
		{
			// Without ReadWrite sharing, this open would fail while a granted token still keeps
			// the file open for writing.
			using (FileStream stream = new FileStream(Path.Combine(directory, "access.mutex"),
				FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			using (StreamReader reader = new StreamReader(stream))
			{
				return reader.ReadToEnd();
			}
		}

		[Fact]
		public void GrantCreatesDirectoryAndFileHoldingTheClientName()
		{
			string dir = Path.Combine(mRoot, "data", "resources");

			ResourceAccessToken token = ResourceMutex.RequestAccess("Editor", dir);

			Assert.True(token.Granted);
			Assert.Equal("Editor", token.Owner.Name);
			Assert.True(Directory.Exists(dir));
			Assert.Equal("Editor", ReadMutexFile(dir));
			ResourceMutex.EndAccess(token);
		}

		[Fact]
		public void EndAccessLetsTheNextClientIn()
		{
			ResourceAccessToken editor = ResourceMutex.RequestAccess("Editor", mRoot);
			ResourceAccessToken refused = ResourceMutex.RequestAccess("Viewer", mRoot);
			Assert.False(refused.Granted);

			ResourceMutex.EndAccess(refused);
			ResourceMutex.EndAccess(editor);
			ResourceAccessToken viewer = ResourceMutex.RequestAccess("Viewer", mRoot);

			Assert.True(viewer.Granted);
			ResourceMutex.EndAccess(viewer);
		}

		[Fact]
		public void RefusalNamesTheHolderAndKeepsItsName()
		{
			ResourceAccessToken editor = ResourceMutex.RequestAccess("Editor", mRoot);

			ResourceAccessToken viewer = ResourceMutex.RequestAccess("Viewer", mRoot);

			Assert.False(viewer.Granted);
			Assert.True(viewer.Owner.Equals(editor.Owner));
			Assert.StartsWith("Cannot access configuration data.\r\nEditor currently owns access",
				ResourceMutex.ExplainLocked(viewer.Owner));
			Assert.Equal("Editor", ReadMutexFile(mRoot));
			ResourceMutex.EndAccess(editor);
		}

		[Fact]
		public void NewHolderReplacesALongerNameWhole()
		{
			// Leaves "Administrator" in the lock file first. If the file were overwritten in place
			// rather than truncated, the check below would read "Edministrator" instead of "Ed".
			ResourceMutex.EndAccess(ResourceMutex.RequestAccess("Administrator", mRoot));

			ResourceAccessToken token = ResourceMutex.RequestAccess("Ed", mRoot);

			Assert.Equal("Ed", ReadMutexFile(mRoot));
			ResourceMutex.EndAccess(token);
		}

		[Fact]
		public void ExplainLockedNamesTheOwnerOrAnotherApplication()
		{
			Assert.Contains("Editor currently owns access", ResourceMutex.ExplainLocked(new ResourceOwner("Editor")));
			Assert.Contains("Another application currently owns access", ResourceMutex.ExplainLocked(null));
		}

		[Fact]
		public void DirectoryThatCannotBeCreatedThrowsNamingTheLockFile()
		{
			// Creating a plain file and then asking for a directory beneath it makes directory
			// creation fail, because one component of the path is a file.
			Directory.CreateDirectory(mRoot);
			string plainFile = Path.Combine(mRoot, "plain");
			File.WriteAllText(plainFile, "");
			string dir = Path.Combine(plainFile, "data");

			ApplicationException error = Assert.Throws<ApplicationException>(
				() => ResourceMutex.RequestAccess("Editor", dir));

			Assert.Contains(Path.Combine(dir, "access.mutex"), error.Message);
		}
	}
}
