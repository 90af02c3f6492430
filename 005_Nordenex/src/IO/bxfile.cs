/*
 * Stores uploaded files on disk under ~/upload and records them in table b_File, with column
 * mapping declared by the nested Scheme. A new BXFile takes a posted file or stream through
 * SetFile, which records its size and, for images or SWF content, its width and height. The target
 * folder and file name are computed lazily into shared calc* fields; the calculated flag guards
 * them, and setting FileNameOriginal clears it. Create copies the stream to that path and then
 * inserts the row. Delete removes the row through a stored procedure. Two scheduler agents
 * registered at application start purge old cache files and work through the b_FileAction queue.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Web;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using Nordenex;
using Nordenex.Configuration;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Modules;
using Nordenex.Services;
using Nordenex.Services.Text;

using System.Drawing;

namespace Nordenex.IO
{
	/// <summary>
	/// Properties read and write values by scheme key through GetValue/SetValue, but for a new
	/// entity Folder, FileName and FileVirtualPath return computed values until Create stores them.
	/// </summary>
	[BXMessageReceiverAttribute]
	public class BXFile : BXEntity<BXFile, BXFileCollection, BXFile.Scheme>
	{
		public class Scheme : BXScheme<BXFile.Scheme>
		{
			static Scheme()
			{
				// Each AddField key is the name used by GetValue/SetValue and the scheme
				// properties below, while the first BXTableField argument is the column name.
				SetTable("b_File", "f");

				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("UpdateDate", new BXTableField("UpdateDate", SqlDbType.DateTime, false));
				// The property OwnerModuleId is stored in column ModuleId, not in a column of the
				// same name.
				AddField("OwnerModuleId", new BXTableField("ModuleId", SqlDbType.VarChar, 128, false));
				AddField("Width", new BXTableField("Width", SqlDbType.Int, true));
				AddField("Height", new BXTableField("Height", SqlDbType.Int, true));
				AddField("FileSize", new BXTableField("FileSize", SqlDbType.Int, false));
				AddField("ContentType", new BXTableField("ContentType", SqlDbType.VarChar, 255, false, "image"));
				AddField("Folder", new BXTableField("Folder", SqlDbType.VarChar, 255, true));
				AddField("FileName", new BXTableField("FileName", SqlDbType.NVarChar, 255, false));
				AddField("FileNameOriginal", new BXTableField("FileNameOriginal", SqlDbType.NVarChar, 255, false));
				AddField("Description", new BXTableField("Description", SqlDbType.VarChar, 255, true));
			}

			/// <summary>
			/// Each lookup uses the key registered in the static constructor, so renaming a key
			/// there means changing it here as well.
			/// </summary>
			public BXSchemeFieldBase Id { get { return GetField("Id"); } }
			public BXSchemeFieldBase UpdateDate { get { return GetField("UpdateDate"); } }
			public BXSchemeFieldBase OwnerModuleId { get { return GetField("OwnerModuleId"); } }
			public BXSchemeFieldBase Width { get { return GetField("Width"); } }
			public BXSchemeFieldBase Height { get { return GetField("Height"); } }
			public BXSchemeFieldBase FileSize { get { return GetField("FileSize"); } }
			public BXSchemeFieldBase ContentType { get { return GetField("ContentType"); } }
			public BXSchemeFieldBase Folder { get { return GetField("Folder"); } }
			public BXSchemeFieldBase FileName { get { return GetField("FileName"); } }
			public BXSchemeFieldBase FileNameOriginal { get { return GetField("FileNameOriginal"); } }
			public BXSchemeFieldBase Description { get { return GetField("Description"); } }
		}

		#region Agents
		public class CacheCleanerAgent : IBXAgentExecutor
		{
			public bool Execute(BXSchedulerAgent agent, BXParamsBag<object> parameters)
			{
				// With a run at 12:00, a file created at 11:00 the previous day is older than
				// border and is deleted, while one created at 13:00 the previous day is kept.
				DateTime border = DateTime.Now.AddDays(-1);
				string folder = BXPath.ToPhysicalPath("upload/.filecache");
				if (Directory.Exists(folder))
				{
					foreach (string file in Directory.GetFiles(folder, "*.temp.cs"))
					{
						// Failures on a single file, such as a locked file, are swallowed so the
						// remaining files are still processed.
						try
						{
							FileInfo info = new FileInfo(file);
							if (info.CreationTime < border)
								info.Delete();
						}
						catch
						{
						}
					}
				}
				return true;
			}
		}

		public class FileActionAgent : IBXAgentExecutor
		{
			public bool Execute(BXSchedulerAgent agent, BXParamsBag<object> parameters)
			{
				BXFile.FileAction();
				return true;
			}
		}

		/// <summary>
		/// Path.GetExtension returns the extension with its dot, and Validate compares these
		/// entries case-insensitively, so ".JPG" matches too.
		/// </summary>
		internal static readonly string[] imageExtensions = new string[] { ".jpg", ".jpeg", ".gif", ".png", ".bmp" };
		#endregion

		public const string UploadFolder = "~/upload";
		/// <summary>
		/// A single instance is shared by all callers, which is why MakeUniqueFileName locks on it
		/// while hashing.
		/// </summary>
		private static readonly MD5 hasher = MD5.Create();
		/// <summary>
		/// The string forms the body of a regex character class, so a '-' between two characters is
		/// a range; any character outside the class, for example a Cyrillic letter in "ф.txt",
		/// becomes '_' to give "_.txt".
		/// </summary>
		private const string validFileChars = " -!+-.0-9A-Z_a-z{|~";

		/// <summary>
		/// The source stream is held until Create copies it and then sets it to null; ClearFile
		/// also drops it.
		/// </summary>
		private Stream file;
		/// <summary>
		/// This holds the subfolder passed to SetFile, and CalculatePathVariables replaces it with
		/// its normalized form.
		/// </summary>
		private string path;
		/// <summary>
		/// Set by CalculatePathVariables and cleared by the FileNameOriginal setter; while false,
		/// the calc* fields below are stale.
		/// </summary>
		private bool calculated;
		/// <summary>
		/// These values stand in for the stored Folder, FileName and FileNameOriginal until Create
		/// writes them through SetValue.
		/// </summary>
		private string calcFolder;
		private string calcFileName;
		private string calcFileNameOriginal;
		private string calcFullPath;
		private string calcFilePath;


		#region Properties
		public override string ModuleId
		{
			get
			{
				return "Main";
			}
		}

		public override string EntityId
		{
			get
			{
				return "File";
			}
		}

		public int Id
		{
			get
			{
				return GetValue<int>("Id");
			}
		}

		public DateTime UpdateDate
		{
			get
			{
				return GetValue<DateTime>("UpdateDate");
			}
		}

		public string OwnerModuleId
		{
			get
			{
				return GetValue<string>("OwnerModuleId");
			}
			set
			{
				SetValue("OwnerModuleId", value);
			}
		}

		public int Width
		{
			get
			{
				return GetValue<int>("Width");
			}
			set
			{
				SetValue("Width", value);
			}
		}

		public int Height
		{
			get
			{
				return GetValue<int>("Height");
			}
			set
			{
				SetValue("Height", value);
			}
		}

		public int FileSize
		{
			get
			{
				return GetValue<int>("FileSize");
			}
		}

		public string ContentType
		{
			get
			{
				string ctype = GetValue<string>("ContentType");
				// A missing value is returned as an empty string, so callers can call string
				// methods on it without a null check.
				return ctype == null ? string.Empty : ctype;
			}
			// The setter measures an image only when a stream is already held;
			// SetFile(HttpPostedFile) sets ContentType before the stream, so in that path the
			// measurement happens in SetFile(Stream) instead.
			set
			{
				// Try to detect image size by yourself if it's flagged as missing
				if (IsNew && file != null && Height == 0 && Width == 0)
					if (value != null && value.StartsWith("image", StringComparison.OrdinalIgnoreCase))
						SetImage(file);

				SetValue("ContentType", value);
			}
		}

		public string Folder
		{
			get
			{
				// Each first read after the flag is cleared runs a new calculation, which draws a
				// new random hash, so the name can change between reads.
				if (IsNew)
				{
					if (!calculated)
						// This call is required to initialize calcFolder variable.
						CalculatePathVariables();

					return calcFolder;
				}

				return GetValue<string>("Folder");
			}
		}

		public string FileName
		{
			get
			{
				if (IsNew)
				{
					if (!calculated)
						// This call is required to initialize calcFileName variable
						CalculatePathVariables();

					return calcFileName;
				}

				return GetValue<string>("FileName");
			}
		}

		public string FileNameOriginal
		{
			get
			{
				return GetValue<string>("FileNameOriginal");
			}
			set
			{
				// Clearing the flag makes the next Folder or FileName read recompute both names
				// from the new original name.
				SetValue("FileNameOriginal", value);

				// Force FileName recalculation on next access.
				calculated = false;
			}
		}

		public string Description
		{
			get
			{
				// The getter returns the stored text passed through TextEncoder, while the setter
				// stores the value unencoded.
				return TextEncoder.Encode(GetValue<string>("Description"));
			}
			set
			{
				SetValue("Description", value);
			}
		}

		public string FilePath
		{
			get
			{
				// VirtualPathUtility.ToAbsolute resolves the "~" root, so with an application at
				// "/app" the path "~/upload/3f2/x.png" becomes "/app/upload/3f2/x.png".
				return TextEncoder.Encode(VirtualPathUtility.ToAbsolute(FileVirtualPath));
			}
		}

		/// <summary>
		/// For a saved file with Folder "news/3f2" and FileName "3f2a.png", the result is
		/// "~/upload/news/3f2/3f2a.png"; with an empty Folder it is "~/upload/3f2a.png".
		/// </summary>
		public string FileVirtualPath
		{
			get
			{
				// при создании - путь ещё не сохранён, используется вычисленный
				if (IsNew)
				{
					if (!calculated)
						// This call is required to initialize calcFileName variable
						CalculatePathVariables();

					return calcFilePath;
				}
					// для сохранённого файла путь строится из папки и имени файла
				return string.IsNullOrEmpty(Folder) ? string.Format("{0}/{1}", UploadFolder, FileName) : string.Format("{0}/{1}/{2}", UploadFolder, Folder, FileName);
			}
		}
		#endregion

		#region Construction
		/// <summary>
		/// The overloads without an encoder pass null here, so the encoder passed to the base
		/// constructor may be absent.
		/// </summary>
		public BXFile(IBXTextEncoder encoder)
			: base(encoder)
		{
		}

		public BXFile(IBXTextEncoder encoder, HttpPostedFile file, string path)
			: this(encoder)
		{
			SetFile(file, path);
		}

		public BXFile(IBXTextEncoder encoder, HttpPostedFile file, string path, string moduleId, string description)
			: this(encoder, file, path)
		{
			OwnerModuleId = moduleId;
			Description = description;
		}

		public BXFile(IBXTextEncoder encoder, Stream file, string filename, string path)
			: this(encoder)
		{
			// The name is set before the stream because CalculatePathVariables later reads
			// FileNameOriginal to build the stored names.
			FileNameOriginal = filename;
			SetFile(file, path);
		}

		public BXFile(IBXTextEncoder encoder, Stream file, string filename, string path, string moduleId, string description)
			: this(encoder, file, filename, path)
		{
			OwnerModuleId = moduleId;
			Description = description;
		}

		public BXFile(IBXTextEncoder encoder, Stream file, string filename, string path, string moduleId, string description, string contentType)
			: this(encoder, file, filename, path, moduleId, description)
		{
			// The chained constructor has already stored the stream through SetFile, so the
			// setter's own check on the held stream can pass here.
			ContentType = contentType;
			// Reads the image dimensions from the stream's current position when the setter has not set them.
			if (Width == 0 && Height == 0 && (ContentType == null ? string.Empty : ContentType).StartsWith("image", StringComparison.OrdinalIgnoreCase))
				SetImage(file);
		}

		public BXFile()
			: this((IBXTextEncoder)null)
		{
		}

		public BXFile(HttpPostedFile file, string path)
			: this((IBXTextEncoder)null, file, path)
		{
		}

		public BXFile(HttpPostedFile file, string path, string moduleId, string description)
			: this((IBXTextEncoder)null, file, path, moduleId, description)
		{
		}

		public BXFile(Stream file, string filename, string path)
			: this((IBXTextEncoder)null, file, filename, path)
		{
		}

		public BXFile(Stream file, string filename, string path, string moduleId, string description)
			: this((IBXTextEncoder)null, file, filename, path, moduleId, description)
		{
		}

		public BXFile(Stream file, string filename, string path, string moduleId, string description, string contentType)
			: this((IBXTextEncoder)null, file, filename, path, moduleId, description, contentType)
		{
		}
		#endregion


		[BXEventListener("Nordenex.Modules.BXSystemEvents.ApplicationStart")]
		public static void OnApplicationStart(BXCommand command)
		{
			// Agents are looked up by name first, so restarting the application does not register
			// a second copy.
			if (BXSchedulerAgent.GetByName("clear_file_upload_cache") == null)
			{
				BXSchedulerAgent agent = new BXSchedulerAgent("clear_file_upload_cache");
				agent.Active = true;
				agent.Periodic = false;
				// The cache cleaner is given a one-day period and the file_action agent below a
				// ten-minute period, both starting now.
				agent.Period = TimeSpan.FromDays(1);
				agent.StartTime = DateTime.Now;
				agent.SetClassNameAndAssembly(typeof(CacheCleanerAgent));
				agent.Save();
			}
			if (BXSchedulerAgent.GetByName("file_action") == null)
			{
				BXSchedulerAgent agent = new BXSchedulerAgent("file_action");
				agent.Active = true;
				agent.Periodic = false;
				agent.Period = TimeSpan.FromMinutes(10);
				agent.StartTime = DateTime.Now;
				agent.SetClassNameAndAssembly(typeof(FileActionAgent));
				agent.Save();
			}
		}

		public static void FileAction()
		{
			try
			{
				using (BXSqlTransaction transaction = new BXSqlTransaction())
				{
					try
					{
						// With a lock timeout of zero, the TABLOCKX select fails at once instead
						// of waiting when another run holds the table, and the outer catch ends
						// this run quietly.
						new BXSqlCommand("SET LOCK_TIMEOUT 0").InTransaction(transaction).ExecuteNonQuery();
					}
					catch
					{
					}
					// Each row names a file relative to ~/upload and an action code; only code
					// "D", in any case, is acted on, so rows with other codes stay in the table.
					using (BXSqlCommand cmd = new BXSqlCommand("SELECT ID, FileName, Folder, Action FROM b_FileAction WITH (TABLOCKX)").InTransaction(transaction))
					using (BXSqlDataReader reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{
							int id = reader.GetInt32(0);
							string fileName = reader.GetString(1);
							string folder = reader.IsDBNull(2) ? null : reader.GetString(2);
							string action = reader.GetString(3);

							bool happen = false;
							// For folder "news/3f2" and file "a.png", the path becomes
							// "~/upload/news/3f2/a.png", and with no folder it becomes
							// "~/upload/a.png".
							if (action.Equals("D", StringComparison.InvariantCultureIgnoreCase))
							{
								string folderName;
								if (!string.IsNullOrEmpty(folder))
									folderName = string.Format("{0}/{1}", UploadFolder, folder);
								else
									folderName = string.Format("{0}", UploadFolder);
								string fullPhysicalPath = string.Format("{0}/{1}", folderName, fileName);
								if (System.IO.File.Exists(BXPath.MapPath(fullPhysicalPath)))
								{
									try
									{
										System.IO.File.Delete(BXPath.MapPath(fullPhysicalPath));
										// Удаляем папку, если в ней нет файлов
										System.IO.Directory.Delete(BXPath.MapPath(folderName));
										// Directory.Delete removes only an empty folder and
										// otherwise throws, which leaves happen false and keeps
										// the row; on the next run the file no longer exists, so
										// the row is then removed.
										happen = true;
									}
									catch
									{
									}
								}
								else
									happen = true;
							}
							// Rows whose file still exists after a failed deletion are kept and
							// retried on a later run.
							if (happen)
								using (BXSqlCommand textCmd = new BXSqlCommand("DELETE FROM b_FileAction WHERE ID = @FileActionId").InTransaction(transaction))
								{
									textCmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@FileActionId", SqlDbType.Int, id));
									textCmd.ExecuteNonQuery();
								}
						}
					}
					try
					{
						// The default wait is restored before commit; any exception before this
						// point skips the commit and is swallowed by the outer catch.
						new BXSqlCommand("SET LOCK_TIMEOUT -1").InTransaction(transaction).ExecuteNonQuery();
					}
					catch
					{
					}
					transaction.Commit();
				}
			}
			catch
			{
			}
		}

		#region Methods
		public void SetFile(HttpPostedFile file, string path)
		{
			if (!IsNew)
				throw new InvalidOperationException("SetFile is only allowed on new entities.");

			// The content type is set before the stream so that SetFile(Stream) can decide whether
			// to read image or SWF dimensions.
			ContentType = file.ContentType;
			FileNameOriginal = file.FileName;
			SetFile(file.InputStream, path);
			// The posted length replaces whatever size the stream's own Length gave.
			SetValue("FileSize", file.ContentLength);
		}

		public void SetFile(Stream file, string path)
		{
			if (!IsNew)
				throw new InvalidOperationException("SetFile is only allowed on new entities.");

			this.file = file;
			this.path = path;
			try
			{
				// A stream that cannot report its length throws NotSupportedException, and
				// FileSize then waits for Create to count the copied bytes.
				SetValue("FileSize", (int)file.Length);
			}
			catch (NotSupportedException)
			{
			}

			if (!string.IsNullOrEmpty(ContentType))
			{
				// Both checks are case-insensitive: the image check matches any "image" prefix,
				// while the SWF check needs the exact flash type.
				if (ContentType.ToUpperInvariant().StartsWith("IMAGE", StringComparison.InvariantCulture))
					SetImage(file);
				else if (string.Equals(ContentType.ToUpperInvariant(), "APPLICATION/X-SHOCKWAVE-FLASH", StringComparison.InvariantCulture))
					SetSwf(file);
			}
		}

		public void ClearFile()
		{
			// Create reads from this stream, so a new entity needs SetFile again before it is
			// saved.
			this.file = null;
		}

		private void CalculatePathVariables()
		{
			// Only the file-name part is kept, and calcFileNameOriginal later becomes the stored
			// FileNameOriginal.
			calcFileNameOriginal = Path.GetFileName(FileNameOriginal);
			path = PreparePath(path, true);
			// With SaveOriginalFileName set to "Y", the original name is kept inside a random
			// folder; otherwise the file gets a random name.
			if ("Y".Equals(BXOptionManager.GetOptionString("main", "SaveOriginalFileName", "N"), StringComparison.InvariantCultureIgnoreCase))
			{
				if ("Y".Equals(BXOptionManager.GetOptionString("main", "ConvertOriginalFileName", "Y"), StringComparison.InvariantCultureIgnoreCase))
				{
					// ConvertOriginalFileName defaults to "Y", so the name is sanitized unless
					// that option is set to something else.
					Regex notExpr = new Regex(string.Format("([^{0}])", validFileChars));
					calcFileNameOriginal = notExpr.Replace(calcFileNameOriginal, "_");
				}

				calcFolder = string.Empty;
				// The first 25 attempts use a three-hex-character folder, and each later attempt
				// uses the full 32-character hash; the loop ends when no file with that name
				// exists in the candidate folder.
				int iter = 0;
				do
				{
					calcFolder = MakeUniqueFileName();
					if (iter++ < 25)
						calcFolder = calcFolder.Substring(0, 3);
				}
				while (BXSecureIO.FileExists(BXPath.Combine(UploadFolder, path, calcFolder, calcFileNameOriginal)));

				calcFileName = calcFileNameOriginal;
				calcFolder = !string.IsNullOrEmpty(path) ? string.Format("{0}/{1}", path, calcFolder) : calcFolder;
			}
			else
			{
				// With hash "3f2a…", original "photo.JPG" and path "news", the name becomes
				// "3f2a….JPG" and the folder becomes "news/3f2"; the extension keeps its case.
				calcFileName = MakeUniqueFileName() + Path.GetExtension(calcFileNameOriginal);
				calcFolder = !string.IsNullOrEmpty(path) ? string.Format("{0}/{1}", path, calcFileName.Substring(0, 3)) : calcFileName.Substring(0, 3);
			}
			// calcFullPath is the directory that Create makes sure exists, and calcFilePath is the
			// file it writes.
			calcFullPath = BXPath.Combine(UploadFolder, calcFolder);
			calcFilePath = BXPath.Combine(calcFullPath, calcFileName);
			calculated = true;
		}

		private void SetImage(Stream image)
		{
			try
			{
				using (System.Drawing.Image img = System.Drawing.Image.FromStream(image))
				{
					Width = img.Width;
					Height = img.Height;
				}
			}
			catch (ArgumentException)
			{
				Width = 0;
				Height = 0;
			}
		}

		private void SetSwf(Stream s)
		{
			if (s == null)
				return;

			BXSwfFileInfo info = new BXSwfFileInfo(s);
			if (info.Error == BXSwfFileInfoError.Success)
			{
				Width = info.Width;
				Height = info.Height;
			}
			else
			{
				Width = 0;
				Height = 0;
			}

		}

		private static string MakeUniqueFileName()
		{
			byte[] hash;
			// MD5 of a new GUID gives 16 bytes, which are written as 32 lowercase hex characters.
			lock (hasher)
				hash = hasher.ComputeHash(Guid.NewGuid().ToByteArray());
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < hash.Length; i++)
				sb.Append(hash[i].ToString("x2"));
			return sb.ToString();
		}

		private static string PreparePath(string path, bool trimStart)
		{
			// A null path throws here, so SetFile must supply a path before the names are
			// calculated.
			path = path.Replace("\\", "/");
			// Everything from the first platform path-list separator onward is dropped.
			if (path.IndexOf(Path.PathSeparator) != -1)
				path = path.Substring(0, path.IndexOf(Path.PathSeparator));
			if (trimStart)
			{
				string relativePrefix = "~/";
				// With trimStart, "~/news\\img/" becomes "news/img"; without it, "~/" is kept so
				// that MapPath can resolve the path.
				if (path.StartsWith(relativePrefix))
					path = path.Substring(relativePrefix.Length);
				path = path.TrimStart('/');
			}
			return path.TrimEnd('/');
		}

		private static void CheckDirPath(string path)
		{
			List<string> folders = new List<string>();
			path = PreparePath(path, false);
			// The loop walks upward, removing the last segment each time, until it reaches an
			// existing directory or no '/' is left.
			for (int sepPos = path.LastIndexOf("/"); sepPos != -1; sepPos = path.LastIndexOf("/"))
			{
				if (Directory.Exists(BXPath.MapPath(path)))
					break;
				folders.Add(path.Substring(sepPos + 1));
				path = path.Substring(0, sepPos);
			}
			// Missing folders are created from the top down; for "~/upload/news/3f2" with only
			// "~/upload" existing, it creates "news" and then "3f2".
			for (int i = folders.Count - 1; i >= 0; i--)
			{
				path = path + "/" + folders[i];
				Directory.CreateDirectory(BXPath.MapPath(path));
			}
		}

		protected override BXModifyStatus VerifyEntry()
		{
			// The update date is stamped before base verification, so every save that verifies
			// gets the current time.
			SetValue("UpdateDate", DateTime.Now);
			return base.VerifyEntry();
		}

		public override void Create(BXSqlConnection conn, BXSqlTransaction trans)
		{
			if (!calculated)
				// This call is required to initialize calcFolder and calcFileName variables
				CalculatePathVariables();

			// The directory must exist before the FileStream below is opened, or opening the file
			// fails.
			CheckDirPath(calcFullPath);

			try
			{
				// A stream that cannot seek throws here, and copying then starts from its current
				// position.
				file.Position = 0;
			}
			catch
			{
			}
			long totalRead = 0;
			// FileMode.Create overwrites any existing file at the computed path.
			using (FileStream fileStream = new FileStream(BXPath.MapPath(calcFilePath), FileMode.Create))
			using (BinaryWriter writer = new BinaryWriter(fileStream))
			{
				byte[] buffer = new byte[8192];
				while (true)
				{
					int nread = file.Read(buffer, 0, buffer.Length);

					// End of file
					if (nread == 0)
						break;

					writer.Write(buffer, 0, nread);
					totalRead += nread;
				}
			}
			file = null;

			// An empty copy keeps whatever size SetFile recorded instead of storing zero.
			if (totalRead > 0)
				SetValue("FileSize", (int)totalRead);

			// SetValue is used instead of the FileNameOriginal setter, so the calculated flag is
			// not cleared, and the sanitized original name is the one stored.
			SetValue("Folder", calcFolder);
			SetValue("FileName", calcFileName);
			SetValue("FileNameOriginal", calcFileNameOriginal);

			base.Create(conn, trans);
		}

		public BXFileValidationResult ValidateAsImage(int maxFileSize, int maxWidth, int maxHeight)
		{
			return ValidateAsImage(FileNameOriginal, ContentType, file, maxFileSize, maxWidth, maxHeight);
		}

		public static BXFileValidationResult ValidateAsImage(string name, string contentType, Stream stream, int maxFileSize, int maxWidth, int maxHeight)
		{
			if (stream == null)
				throw new ArgumentNullException("stream");

			// stream.Length throws for a stream that cannot report its length; only an "image"
			// content-type prefix and imageExtensions count as valid.
			BXFileValidationResult result = Validate(name, (int)stream.Length, contentType, imageExtensions, maxFileSize, new string[] { "image" });

			bool validImage = false;
			bool validWidth = false;
			bool validHeight = false;

			// Decoding starts at the stream's current position and moves it without rewinding; a
			// limit of zero or less means no limit.
			if (!string.IsNullOrEmpty(contentType) && contentType.StartsWith("image", StringComparison.InvariantCultureIgnoreCase))
			{
				try
				{
					using (Image image = System.Drawing.Image.FromStream(stream))
					{
						validImage = true;
						validHeight = maxHeight<=0 || image.Height<=maxHeight;
						validWidth = maxWidth<=0 || image.Width<=maxWidth;
					}
				}
				catch
				{
					validImage = false;
				}
			}

			// The width and height flags are added only for a decoded image; an 800x600 image with
			// maxWidth 640 and maxHeight 0 gets InvalidWidth alone.
			if (!validImage)
				result |= BXFileValidationResult.InvalidImage;
			else
			{
				if (!validHeight)
					result |= BXFileValidationResult.InvalidHeight;
				if (!validWidth)
					result |= BXFileValidationResult.InvalidWidth;
			}
			return result;
		}

		/// <summary>
		/// Проверяет, является ли текущий файл файлом необходимого типа, доступного для загрузки размера и типа контента.
		/// </summary>
		/// <remarks>
		/// Для того, чтобы файл считался валидным, необходимо одновременное соответствие расширения, размера и типа контента.
		/// </remarks>
		/// <param name="allowedExtensions">Список расширений, файлы с которыми признаются валидными</param>
		/// <param name="maxFileSize">Максимально допустимый размер файла</param>
		/// <param name="allowedContentTypes">Список допустимых типов контента</param>
		/// <returns>
		/// <para>Если текущий файл является валидным файлом разрешенного типа и не превышает разрешенного размера, 
		///  метод возвращает значение <see cref="BXFileValidationResult.Valid"/>.
		/// </para>
		/// <para>Если файл не удовлетворяет сразу нескольким условиям, 
		///  метод может возвратить результат, включающий сразу несколько флагов, как то: 
		///  <see cref="BXFileValidationResult.InvalidExtension"/> | <see cref="BXFileValidationResult.InvalidSize"/>.
		/// </para>
		/// 
		/// </returns>
		public BXFileValidationResult Validate(string[] allowedExtensions, int maxFileSize, string[] allowedContentTypes)
		{
			return Validate(FileNameOriginal, FileSize, ContentType, allowedExtensions, maxFileSize, allowedContentTypes);
		}

		public static BXFileValidationResult Validate(string name, int size, string contentType, string[] allowedExtensions, int maxSize, string[] allowedContentTypes)
		{
			bool validExtension = false;
			// A null or empty name always fails the extension check.
			if (!string.IsNullOrEmpty(name))
			{
				validExtension = true;
				// A null list accepts any non-empty name; "archive.tar.gz" is checked as ".gz".
				if (allowedExtensions != null)
				{
					validExtension = false;
					string ext = Path.GetExtension(name);
					for (int i = 0; i < allowedExtensions.Length; i++)
						if (string.Equals(ext, allowedExtensions[i], StringComparison.InvariantCultureIgnoreCase))
						{
							validExtension = true;
							break;
						}
				}
			}
			// A size equal to maxSize passes, and a maxSize of zero or less disables the size
			// check.
			bool validSize = (maxSize <= 0 || size <= maxSize);
			bool validContentType = false;
			if (!string.IsNullOrEmpty(contentType))
			{
				validContentType = true;
				if (allowedContentTypes != null)
				{
					validContentType = false;
					for (int i = 0; i < allowedContentTypes.Length; i++)
						if (contentType.StartsWith(allowedContentTypes[i], StringComparison.InvariantCultureIgnoreCase))
						{
							validContentType = true;
							break;
						}
				}
			}

			// The flags are OR'd together, so "a.PNG" with size 2000, maxSize 1000 and type
			// "image/png" returns InvalidSize alone.
			BXFileValidationResult result = BXFileValidationResult.Valid;
			if (!validExtension)
				result |= BXFileValidationResult.InvalidExtension;
			if (!validSize)
				result |= BXFileValidationResult.InvalidSize;
			if (!validContentType)
				result |= BXFileValidationResult.InvalidContentType;

			return result;
		}

		/// <summary>
		/// Deletes the file record through the File_Delete stored procedure.
		/// </summary>
		public override void Delete(BXSqlConnection conn, BXSqlTransaction trans)
		{
			// A connection and a transaction must be supplied together or not at all.
			if (conn == null && trans != null || conn != null && trans == null)
				throw new ArgumentException(BXLoc.GetModuleMessage("main", "Entity.Exception.DbConnectionAndTransactionShouldBeSuppliedBothOrNotSuppliedBoth"));

			// Marking the entity as not new makes Id read the stored key.
			isNew = false;

			if (this.Id <= 0)
				throw new NotSupportedException(BXLoc.GetModuleMessage("main", "File.PrimaryKeyIsNotDefined"));

			Dictionary<string, object> parameters = new Dictionary<string, object>();
			parameters.Add("Id", Id);
			// The before and action events fire before any database work, so they fire even if the
			// deletion then fails.
			SendOnBeforeActionCommand("Delete", parameters);
			SendOnActionCommand("Delete", parameters);

			bool ownTransaction = false;
			try
			{
				// Without a supplied transaction, one is created and owned here, then committed,
				// rolled back and disposed by this method.
				if (trans == null)
				{
					ownTransaction = true;
					trans = new BXSqlTransaction();
				}
				// Call deletion on linked entities
				DeleteAdditionalEntities(trans.Connection, trans);

				// Internal file deletion
				using (BXSqlCommand cmd = new BXSqlCommand().InTransaction(trans))
				{
					// The stored procedure receives the old id and a null new id.
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.CommandText = "File_Delete";
					cmd.PushParam("@oldFileId", SqlDbType.Int, Id);
					cmd.PushParam("@newFileId", SqlDbType.Int, null);
					cmd.ExecuteNonQuery();
				}
				if (ownTransaction)
					trans.Commit();
			}
			catch
			{
				try
				{
					if (ownTransaction)
						trans.Rollback();
				}
				catch
				{
				}
				// Rollback failures are ignored so that the original exception is the one
				// rethrown.
				throw;
			}
			finally
			{
				if (ownTransaction && trans != null)
				{
					trans.Dispose();
					trans = null;
				}
			}
			// The after-event and DeleteAfterSuccess run only when the deletion completed without
			// an exception.
			SendOnAfterActionCommand("Delete", parameters);

			DeleteAfterSuccess();
		}


		/// <summary>
		/// Получает значение последней даты обновления файла.
		/// </summary>
		/// <param name="filePath">Путь к файлу</param>
		/// <returns>Время последней модификации файла.</returns>
		public static long GetFileTimestamp(string filePath)
		{
			return BXFileInfo.GetFileTimestamp(filePath);
		}
		#endregion
	}
}
