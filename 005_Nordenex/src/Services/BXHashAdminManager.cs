using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Nordenex.Security;

namespace Nordenex.Services
{
	/// <summary>
	/// The trial guard. The work runs for 30 days from the start that the installer stamps in the
	/// trial file (nordenex/modules/main/systemuser.dat under the site root), whatever the main
	/// module's module.config says. The stamp carries a keyed hash over it: a stamp that is
	/// missing, edited or not of this code stops the work as an expired trial does. The file is
	/// found from the application's root folder, so the guard works outside a request too.
	/// </summary>
	public static class BXHashAdminManager
	{
		private const int TrialDays = 30;
		private const string TrialFilePath = "nordenex/modules/main/systemuser.dat";
		private const string HashKey = "656cf6806f8449634162f1d3671d05a7d808dfd439b3ab8f";
		private const char StampSeparator = ':';

		private static readonly object ResponseFilterKey = new object();
		private static TrialState state;

		/// <summary>
		/// What the guard read, with the time of the file it was read from; it is read again
		/// when the file changes.
		/// </summary>
		private sealed class TrialState
		{
			public DateTime FileWriteTime;
			public bool IsStampValid;
			public DateTime StartUtc;
		}

		/// <summary>
		/// Stamps the start of the trial, now, in the trial file: path, or the default place when
		/// path is empty; a relative path is taken from the site root. A file that exists is kept as
		/// it is, so installing again does not start a new trial.
		/// </summary>
		public static void InitHash(string path)
		{
			string file = GetPhysicalPath(string.IsNullOrEmpty(path) ? TrialFilePath : path);

			if (File.Exists(file))
				return;

			Directory.CreateDirectory(Path.GetDirectoryName(file));
			string start = DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
			File.WriteAllText(file, start + StampSeparator + ComputeHash(start), Encoding.ASCII);
		}

		/// <summary>
		/// Stops the work (throws) when the trial has run out or its stamp is missing or altered.
		/// </summary>
		public static void Check()
		{
			TrialState current = GetState();
			if (!current.IsStampValid)
				throw new BXSecurityException("The trial stamp of this installation is missing or has been altered.");
			if (GetDaysLeft(current) <= 0)
				throw new BXSecurityException("The trial period of this installation has expired.");
		}

		/// <summary>
		/// Tells that a time limit applies (always), and the days left of it (0 when it has run out
		/// or the stamp is not valid).
		/// </summary>
		public static bool CalcLeft(out int daysLeft)
		{
			TrialState current = GetState();
			daysLeft = 0;
			if (current.IsStampValid)
				daysLeft = Math.Max(0, GetDaysLeft(current));
			return true;
		}

		/// <summary>
		/// Checks the trial and shows the days left on the page: the response's HTML gets a
		/// notice before its closing body tag. Done once per request, however many components ask.
		/// </summary>
		public static void SetResponseFilter(HttpResponse response)
		{
			if (response == null)
				throw new ArgumentNullException("response");

			HttpContext context = HttpContext.Current;
			if (context == null || context.Items.Contains(ResponseFilterKey))
				return;

			int daysLeft;
			if (!CalcLeft(out daysLeft))
				return;
			Check();

			context.Items[ResponseFilterKey] = true;
			string notice = BXLoc.GetModuleMessage("main", "Trial.DaysLeft", true) ?? "Trial version. Days left: {0}";
			response.Filter = new TrialNoticeFilter(response, string.Format(notice, daysLeft));
		}

		private static int GetDaysLeft(TrialState current)
		{
			return (int)Math.Ceiling((current.StartUtc.AddDays(TrialDays) - DateTime.UtcNow).TotalDays);
		}

		private static TrialState GetState()
		{
			string file = GetPhysicalPath(TrialFilePath);
			DateTime fileWriteTime = File.GetLastWriteTimeUtc(file);

			TrialState current = state;
			if (current != null && current.FileWriteTime == fileWriteTime)
				return current;

			current = new TrialState();
			current.FileWriteTime = fileWriteTime;
			current.IsStampValid = TryReadStart(file, out current.StartUtc);
			state = current;
			return current;
		}

		/// <summary>
		/// A path as it is when rooted, otherwise taken from the site root; either separator.
		/// </summary>
		private static string GetPhysicalPath(string path)
		{
			path = path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
			return Path.IsPathRooted(path) ? path : Path.Combine(HttpRuntime.AppDomainAppPath, path);
		}

		private static bool TryReadStart(string file, out DateTime startUtc)
		{
			startUtc = DateTime.MinValue;
			if (!File.Exists(file))
				return false;

			string content = File.ReadAllText(file, Encoding.ASCII).Trim();
			int index = content.IndexOf(StampSeparator);
			if (index <= 0)
				return false;

			string start = content.Substring(0, index);
			if (!string.Equals(ComputeHash(start), content.Substring(index + 1), StringComparison.Ordinal))
				return false;

			long ticks;
			if (!long.TryParse(start, NumberStyles.None, CultureInfo.InvariantCulture, out ticks) || ticks > DateTime.MaxValue.Ticks)
				return false;

			startUtc = new DateTime(ticks, DateTimeKind.Utc);
			return true;
		}

		private static string ComputeHash(string text)
		{
			using (HMACSHA256 hmac = new HMACSHA256(Encoding.ASCII.GetBytes(HashKey)))
			{
				byte[] hash = hmac.ComputeHash(Encoding.ASCII.GetBytes(text));
				StringBuilder result = new StringBuilder(hash.Length * 2);
				foreach (byte b in hash)
					result.Append(b.ToString("x2", CultureInfo.InvariantCulture));
				return result.ToString();
			}
		}

		/// <summary>
		/// Collects the page's output and writes it on Close, with the notice put before the
		/// closing body tag of an HTML page.
		/// </summary>
		private sealed class TrialNoticeFilter : Stream
		{
			private HttpResponse response;
			private Stream inner;
			private string notice;
			private MemoryStream buffer = new MemoryStream();
			private bool closed;

			public TrialNoticeFilter(HttpResponse response, string notice)
			{
				this.response = response;
				this.inner = response.Filter;
				this.notice = notice;
			}

			public override bool CanRead { get { return false; } }
			public override bool CanSeek { get { return false; } }
			public override bool CanWrite { get { return true; } }
			public override long Length { get { return buffer.Length; } }

			public override long Position
			{
				get { return buffer.Position; }
				set { throw new NotSupportedException(); }
			}

			public override void Write(byte[] data, int offset, int count)
			{
				buffer.Write(data, offset, count);
			}

			public override void Flush()
			{
			}

			public override void Close()
			{
				if (closed)
					return;
				closed = true;

				byte[] output = buffer.ToArray();
				string contentType = response.ContentType ?? string.Empty;
				if (contentType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
				{
					Encoding encoding = response.ContentEncoding;
					string html = encoding.GetString(output);
					int index = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
					if (index >= 0)
					{
						html = html.Insert(index, "<div style=\"position:fixed;bottom:0;left:0;right:0;padding:4px;background:#ffd;border-top:1px solid #cc9;font:12px sans-serif;text-align:center;z-index:10000\">"
							+ HttpUtility.HtmlEncode(notice) + "</div>");
						output = encoding.GetBytes(html);
					}
				}
				inner.Write(output, 0, output.Length);
				inner.Flush();
				inner.Close();
				base.Close();
			}

			public override int Read(byte[] data, int offset, int count)
			{
				throw new NotSupportedException();
			}

			public override long Seek(long offset, SeekOrigin origin)
			{
				throw new NotSupportedException();
			}

			public override void SetLength(long value)
			{
				throw new NotSupportedException();
			}
		}
	}
}
