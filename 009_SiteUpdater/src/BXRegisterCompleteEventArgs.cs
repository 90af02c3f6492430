using System;
using System.Web;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Data.OleDb;

namespace SiteUpdater
{
	/// <summary>
	/// The three properties are set independently; nothing checks one against another.
	/// </summary>
	public class BXRegisterCompleteEventArgs : EventArgs
	{
		/// <summary>
		/// Defaults to false, so a fresh instance reads as failed until something sets it true.
		/// </summary>
		private bool updateSucceeded = false;
		// This property will be true if the update was successful, false in case of an error.
		public bool UpdateSucceeded { get {return updateSucceeded;} set {updateSucceeded = value;} }
		private Exception failureException = null;
		// This property will contain the exception in case of error.
		public Exception FailureException { get {return failureException;} set {failureException = value;} }
		private string errorMessage = null;
		// This property will contain the error message when UpdateSucceeded is false.
		public string ErrorMessage { get {return errorMessage;} set {errorMessage = value;} }
	}
}
