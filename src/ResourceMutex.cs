using System;
using System.IO;
using System.Text;

/// <summary>
/// Defines a mutex (multiple exclusion) for bartender files.
/// </summary>

namespace PowerMeasurement.Utilities
{
	#region ResourceOwner
	/// <summary>
	/// Describes the owner of a protected resource.
	/// </summary>
	public sealed class ResourceOwner
	{

		string mName;

		/// <summary>
		/// Gets the name of owner.
		/// </summary>
		public string Name
		{
			get{ return mName;}

		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ResourceOwner"/> class.
		/// </summary>
		/// <param name="name">
		/// Owner Name.</param>
		public ResourceOwner(string name)
		{
			mName = name;
		}

		/// <summary>
		/// Compares Names of two objects.
		/// </summary>
		/// <param name="other">
		/// Owner to compare this owner with.</param>
		/// <returns>
		/// True if both owners have the same name, false otherwise.</returns>
		public bool Equals(ResourceOwner other)
		{

			// other must not be null, because its Name is read without a check. Two null names
			// compare equal.
			return Name == other.Name;
		}

		/// <summary>
		/// Gets the owner name.
		/// </summary>
		/// <returns>
		/// Owner name string.</returns>
		public override string ToString()
		{

			// Name must not be null, or this call throws.
			return Name.ToString();
		}
	}
	#endregion

	#region ResourceAccessToken
	/// <summary>
	/// Token identifying a process granted ownership of resources.
	/// </summary>
	public sealed class ResourceAccessToken
	{

		ResourceOwner mOwner;
		bool mGranted;
		System.IO.FileStream mFileStreamToken;




		/// <summary>
		/// Gets the owner of the process for which the token was issued.
		/// </summary>
		public ResourceOwner Owner
		{
			get{ return mOwner;}

		}

		/// <summary>
		/// Gets a value indicating whether exclusive access was granted.
		/// </summary>
		public bool Granted
		{
			get{ return mGranted;}

		}


		/// <summary>
		/// This is a file stream locked for exclusive access of Owner process.
		/// Access mutual exclusion depend on the stream locked.
		/// LIFE CYCLE: this stream is assigned when access is granted
		/// and released by EndAccess operation. 
		/// </summary>
		/// <value>
		/// Resource File Stream token.
		/// </value>
		internal System.IO.FileStream FileStreamToken
		{
			get{ return mFileStreamToken;}
            set { mFileStreamToken = value; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ResourceAccessToken"/> class using
		/// owner information and the grant state of the resource.
		/// </summary>
		/// <param name="owner">
		/// Client owner's information.</param>
		/// <param name="granted">
		/// Indicated if resource was granted to the owner forthe exlusive access.</param>
		public ResourceAccessToken (ResourceOwner owner,  bool granted)
		{
			mOwner = owner;
			mGranted = granted;
		}
	}
	#endregion

	#region ResourceMutex
	/// <summary>
	/// Implements a mutex for bartender file access. 
	/// </summary>
	public sealed class ResourceMutex
	{
		#region Ownership Management
		/// <summary>
		/// Gets the caption of message box shown when Mutex management detects
		/// that Resources are locked by other application(a different instance
		/// of the same application).
		/// </summary>
		/// <value>
		/// Text displayed in MsgBox CAPTION as ussed by resource Mutex.</value>
		public static String MessageBoxCaption 
		{
			get {return "Resources are Locked";}
		}
		/// <summary>
		/// Gets the string descrinbing the reson of the resource mutex deniel of access.
		/// </summary>
		/// <param name="currentOwner">
		/// The oowner name.</param>
		/// <returns>
		/// Text explaining locking reason.</returns>
		public static String ExplainLocked(ResourceOwner currentOwner)
		{
			// A null owner gives the generic wording, so the message is always complete.
			String message = "Cannot access configuration data.\r\n" +
				((currentOwner == null) ? "Another application" : currentOwner.Name)+ 
				" currently owns access to the configuration data.\r\n" +
				"Please close the other program and try again.";

			return message;
		}
		/// <summary>
		/// Filename of the holding for bartender file access resource.
		/// </summary>
		static String cTokenFilename = "access.mutex";
		 static object sSyncLock = new Object();

		/// <summary>
		/// Gets access to the bartender resource for exclusive access.
		/// This method must succeed in order for the client to access and modify bartender files.
		/// </summary>
		/// <param name="clientName">
		/// Name of the client application requesting access to resource.</param>
		/// <param name="directory">
		/// Location of the resource that needs to be protected from concurrent access.</param>
		/// <returns>
		/// Access token; its Granted property tells whether exclusive access was obtained.</returns>
		public static ResourceAccessToken RequestAccess(string clientName, string directory)
		{
			// The client name is later written to the lock file, so other instances will show it
			// when they are refused.
			ResourceOwner client = new ResourceOwner(clientName);

			// Try to open(create) resource management file file.
			// If the file is held open (a sharing violation) that means that resource has been
			// granted to other client.
			ResourceAccessToken token = GetOwnerFromMutexFile (client,  directory);
			// A token is returned whether or not access was granted, so callers must check
			// Granted. Only failure to create the lock file, or a denied open of it, throws.
			return token;
		}
		/// <summary>
		/// Releases ownership of bartender resource held by the client with the indicated token.
		/// </summary>
		/// <param name="token">
		/// Token indectifing client holding resource ownership.</param>
		public static void EndAccess(ResourceAccessToken token)
		{		
			// Revoke resource ownership -----------------
			if (token.FileStreamToken != null)
			{
				try
				{
					// Errors on close are ignored, so releasing always completes. A refused token
					// has no stream, and passing one here does nothing. The token itself must not
					// be null.
					token.FileStreamToken.Close();
				}
				catch 
				{
				}
			}
			
		}
		/// <summary>
		/// Creace resource management  file ifnot yet exists.
		/// </summary>
		/// <param name="directory">
		/// Directory where the file protecting the resource exists.</param>
		/// <param name="filename">
		/// Full path of toke resource file (directory + name)</param>
		/// <exception cref="ApplicationException">
		///  Failed to allocate file used for resource Mutex managements.
		///  Usually the igha level reason is  is lack of proper
		///  priveledges to access the directory such as user folder
		///  within the system folder on some versions of the Windows Operating Systeme.</exception>
		static void CreateFileIfNecessary(String directory, String filename)
		{
			
			// If place for access the file do not exist then create a new one.
			try
			{
				// If bartender file token does not exist then create one.
				if (! File.Exists(filename))		// Check if bartender access token file exist
				{
					// Resource access locking file does not exist so create the one.
					lock (sSyncLock)		// Only one process is allowed to run this section of the code
					{			// only if the file does not exist only
				
						// Check if file does no exist 		(done again for safety)
						//    end create directory and file for resource access mutual exlusion
						//    It has to be created only once when the file and
						//	  directory do not exist i.e. first instance.
						if (! File.Exists(filename))		// Check if bartender access token file exist
						{
							// Token does not exist so create new one.
							if (! Directory.Exists(directory))		// Check if token directory exists
							{
								Directory.CreateDirectory(directory);
							}

							// The lock only keeps threads of this process apart. If another
							// process creates the file at the same moment, the exception is
							// swallowed and the existence check below decides.
							FileStream file = File.Create(filename);
							file.Close();
						}
					}
				}
			}
			catch
			{
			}

			// Creation errors are ignored; only whether the file exists afterwards matters. When
			// it does not, an ApplicationException carries the reason.
			bool fileWorks = false;
			String descr = "Failed to create file " + filename;
			
			// Verify that file exist...
			try
			{
				fileWorks = File.Exists(filename);
			}
			catch(Exception ex)
			{
				// A failing existence check replaces the default text with the exception message.
				descr = ex.Message;
			}
			
			if (! fileWorks)
			{
				throw new ApplicationException("Resource access synchronization component does not have have "+
				 " accees to the system user folder. Detailes: " + (descr ??	
				"Failed to create file " + filename));
			}
		}

		/// <summary>
		/// Creates token file if necessary and
		/// Reads ownership information currenty stored in the resource mutable file.
		/// </summary>
		/// <param name="requestingClient">
		/// Information describing the client making access request.</param>
		/// <param name="directory">
		/// Directory where the file protecting the resource exists.</param>
		/// <returns>
		/// A ResourceAccessToken containing token identifying resource ownership.
		/// </returns>
		static ResourceAccessToken GetOwnerFromMutexFile (ResourceOwner requestingClient, String directory)
		{
			// By default assume that not requesting client owns resource.
			
			ResourceAccessToken token = null;
			
			
			char dirSeparator = Path.DirectorySeparatorChar;
			// The separator is always appended, so a directory that already ends with one gives a
			// doubled separator in the path.
			String filename = directory+ dirSeparator + cTokenFilename ;

			// If file doesn not exist then create the one...
			CreateFileIfNecessary(directory, filename);

			FileStream stream = null;
			// Attempt to exclusively open resouce mutex file to verify who exsclisively owns it.
			bool streamOpened = false;

			try {

				// If successfull then requesting process owns the resource and can be fanted ownership.
				stream = new FileStream(filename, FileMode.Open, FileAccess.Write, FileShare.Read);
				streamOpened = true;
				// Truncated only after the open succeeded, so a refused request leaves the holder's name.
				stream.SetLength(0);
				
				// A sharing violation (IOException) means another holder. A denied open, such as a
				// read-only file, is not caught and reaches the caller.
			} catch (IOException) {}



			try
			{
				// Opening the file for writing succeeded, so the requesting client becomes the
				// holder.
				if (streamOpened )			// If no file access is not denied current client may 
				{							// be granted ownership of the resource. Check if
											// currently someother owner owns the resource for exclusive use.
					// Granted ownership to the reuesting client.

					// Store the name of the requesting client to the resource mutex file.
					string name = requestingClient.Name;
					
					// ASCII writes exactly one byte per character, so this fixed-size array holds
					// the whole name. For example, "Editor" becomes 6 bytes. Characters outside
					// ASCII are written as '?'.
					byte[] bytes = new byte[name.Length];
					MemoryStream ms = new MemoryStream(bytes);
					// Create a stream writer with an ascii encoding to write name as readable text into mutex file.
					StreamWriter writer = new StreamWriter(ms, Encoding.ASCII);
					writer.Write(name);
					writer.Close();
					ms.Close();

					// Save name as string into resource manager file
					stream.Write(bytes, 0, bytes.Length);
					
					stream.Flush();
					token = new ResourceAccessToken(requestingClient, true);
					// The stream is deliberately kept open, since the lock lasts only as long as
					// this handle. It ends when EndAccess closes it or when the process exits and
					// the handle is released.
					token.FileStreamToken = stream;
				}
				else					// Resorce Mutex file access failed so aonther client grnted 
				{						// has ownership trhough the mutex file.
					
					// FileShare.ReadWrite is required here because the current holder still has
					// the file open for writing. A narrower share mode would be refused.
					FileStream tokenFileStream = new FileStream(filename, 
						FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

					// Verify who currently owns resource...
					ResourceOwner owner = GetAcceesOwner(tokenFileStream);
					
					tokenFileStream.Close();

					// No current client granted ownership of the resource file.
					token = new ResourceAccessToken(owner, false);	// No current owner can be granted access..
				}
			}
			catch (Exception ex)
			{
				string msg = ex.Message;		// Probably for debuging only....
				if (stream != null)
				{
					try { stream.Close(); } catch {}
				}
				// Any failure in either branch yields a refused token with no owner. ExplainLocked
				// then reports "Another application" instead of a name.
				token = new ResourceAccessToken(null, false);	// No current owner can be granted access..
			}
			return token;
		}
		/// <summary>
		/// Reads Owner information of the client ho currently owns access to resource.
		/// </summary>
		/// <param name="stream">
		/// Reousrce access mutex stream from where the owner name string is read.</param>
		/// <returns>
		/// an instance of the ResourceOwner with the name of the client currently the owner.</returns>
		static ResourceOwner GetAcceesOwner (FileStream stream)
		{
			ResourceOwner owner = null;


				// Read stored name first...-------------------
				try
				{
					// Create a stream reader with an ascii encoding to read the name stored as readable text in mutex file.
					StreamReader reader = new StreamReader(stream, Encoding.ASCII);

					// Read name of the owning process as a single string..
					string name = reader.ReadToEnd();

					// Create owner ifnfo with the name read..
					owner = new ResourceOwner( name );
				}
				catch(Exception ex)
				{
					string msg = ex.ToString();		// Probably for debuging only....
					// Ignore exceptions on catch...
				}

			// This is null when reading failed, and the caller then builds a refused token with a
			// null owner.
			return owner;
		}
		#endregion
	}
	#endregion
}
