using System;
using System.Collections.Generic;
using PowerMeasurement.Utilities;

namespace PowerMeasurement.Example
{
	/// <summary>
	/// Plays the part of calling applications: each client named on the command line
	/// asks for the resources of one directory, as separate instances would.
	/// </summary>
	static class Program
	{
		/// <summary>
		/// Requests access for every client while the first holds it, then hands access
		/// from the first client to the second.
		/// </summary>
		/// <param name="args">
		/// The directory, then two or more client names.</param>
		/// <returns>
		/// 0 when done, 1 on wrong arguments.</returns>
		static int Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.WriteLine("Usage: Example.exe <directory> <client> <client> [client...]");
				return 1;
			}

			List<ResourceAccessToken> tokens = new List<ResourceAccessToken>();
			for (int i = 1; i < args.Length; i++)
			{
				tokens.Add(Request(args[i], args[0]));
			}

			ResourceMutex.EndAccess(tokens[0]);
			Console.WriteLine(args[1] + " ended access.");
			tokens[1] = Request(args[2], args[0]);

			for (int i = 1; i < tokens.Count; i++)
			{
				ResourceMutex.EndAccess(tokens[i]);
			}
			return 0;
		}

		/// <summary>
		/// Requests access for one client and prints the answer it would show its user.
		/// </summary>
		/// <param name="clientName">
		/// Name of the client application.</param>
		/// <param name="directory">
		/// Directory whose resources are requested.</param>
		/// <returns>
		/// The token that was issued.</returns>
		static ResourceAccessToken Request(string clientName, string directory)
		{
			ResourceAccessToken token = ResourceMutex.RequestAccess(clientName, directory);
			if (token.Granted)
			{
				Console.WriteLine(clientName + ": access granted.");
			}
			else
			{
				Console.WriteLine(clientName + ": " + ResourceMutex.MessageBoxCaption);
				Console.WriteLine(ResourceMutex.ExplainLocked(token.Owner));
			}
			return token;
		}
	}
}
