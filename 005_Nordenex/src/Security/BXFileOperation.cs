/*
 * Defines the file operation names as string constants and lists all ten of them in one array.
 */
using System.Collections.Generic;

namespace Nordenex.Security
{
	public static class BXFileOperation
	{
		public const string View = "View";
		public const string List = "List";
		public const string Security = "Security";
		public const string WriteDirectory = "WriteDirectory";
		public const string WriteExecutable = "WriteExecutable";
		public const string WriteNonExecutable = "WriteNonExecutable";
		public const string UploadExecutable = "UploadExecutable";
		public const string UploadNonExecutable = "UploadNonExecutable";
		public const string ReadExecutable = "ReadExecutable";
		public const string ReadNonExecutable = "ReadNonExecutable";
		/// <summary>
		/// A new array is built on every get, so a caller may change its copy without affecting
		/// other callers.
		/// </summary>
		public static string[] Operations
		{
			get
			{
				return new string[]
				{
					BXFileOperation.View,
					BXFileOperation.List,
					BXFileOperation.Security,
					BXFileOperation.WriteDirectory,
					BXFileOperation.WriteExecutable,
					BXFileOperation.WriteNonExecutable,
					BXFileOperation.UploadExecutable,
					BXFileOperation.UploadNonExecutable,
					BXFileOperation.ReadExecutable,
					BXFileOperation.ReadNonExecutable
				};
			}
		}
	}
}
