/*
 * Appends diagnostic text to "_test.tmp" at the web application root. The first overload writes a
 * SQL string followed by its parameters, one "name=value (type)" line each. The second writes any
 * object's text after a timestamp line. Any exception during the write is swallowed.
 */
namespace Nordenex.Diagnostics
{
	using System;
	using System.Web.Hosting;
	using System.Text;
	using System.IO;
	using System.Data.SqlClient;

	public static class BXDump
	{		
		public static void ToFile(string sql, SqlParameter[] par)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine(sql);
			if (par != null)
			{
				foreach (SqlParameter str in par)
				{
					// A parameter named @id holding 5 of type Int gives "@id=5 (Int)".
					sb.AppendLine(string.Format("{0}={1} ({2})", str.ParameterName, str.Value, str.SqlDbType));
				}
			}
			BXDump.ToFile(sb.ToString());
		}

		/// <summary>
		/// Write the object's ToString to a file
		/// </summary>
		public static void ToFile(object data)
		{
			try
			{
				string fileName = HostingEnvironment.MapPath("~\\_test.tmp");
				FileStream file = null;
				FileInfo fileInfo = new FileInfo(fileName);
				// Creates the file when missing; otherwise opens it in append mode, so earlier
				// dumps are kept.
				if (!fileInfo.Exists)
				{
					file = File.Open(fileName, FileMode.CreateNew, FileAccess.Write);
				}
				else
				{
					file = File.Open(fileName, FileMode.Append, FileAccess.Write);
				}
				StreamWriter sw = new StreamWriter(file);
				// Null data writes only an empty line, with no timestamp.
				if (data == null)
				{
					sw.WriteLine("");
				}
				else
				{
					sw.WriteLine(String.Format("{0}:", DateTime.Now));
					sw.WriteLine(String.Format("{0}", data));
				}
				// Closing the writer flushes its buffer before the file stream is closed.
				sw.Close();
				file.Close();
			}
			catch
			{
			}
		}
	}
}
