using System;
using System.IO;
using System.Collections.Generic;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Configuration;
using System.Web;
using Nordenex.Modules;
using System.Data;
using Nordenex.DataTypes;
using Nordenex.Components;
using System.Text;
using Nordenex.Components.Editor;

namespace Nordenex.IO
{
	/// <summary>
	/// Класс является оберткой вокруг всех операций файловой системы (за исключением доступа к дискам) и
	/// дополняет их системой безопасности. Для проверки может быть вызван метод Check<Операция> или Demand<Операция>.
	/// </summary>
	public static class BXSecureIO
	{
		/// <summary>
		/// Assumes a request is in progress and that its principal is a BXPrincipal. Outside a
		/// request, or with another principal type, every check throws before any rights are
		/// consulted.
		/// </summary>
		private static BXPrincipal User { get { return (BXPrincipal)HttpContext.Current.User; } }

		#region Helpers

		/// <summary>
		/// Returns the attributes the file had and resets it to Normal so that it can be written or
		/// deleted. Any failure, including a missing file, is swallowed and returns Normal. Callers
		/// must not take the result as proof that the file exists.
		/// </summary>
		private static FileAttributes TryFileClearAttributes(string fullPath)
		{
			FileAttributes attributes = FileAttributes.Normal;
			FileAttributes normalAttributes = FileAttributes.Normal;
			try
			{
				attributes = File.GetAttributes(fullPath);
				if (attributes != normalAttributes)
				{
					File.SetAttributes(fullPath, normalAttributes);
				}
			}
			catch
			{
			}
			return attributes;
		}

		/// <summary>
		/// Failures are swallowed, so restoring attributes never hides the outcome of the write
		/// that came before it.
		/// </summary>
		private static void TryFileSetAttributes(string fullPath, FileAttributes attr)
		{
			try
			{
				File.SetAttributes(fullPath, attr);
			}
			catch
			{
			}
		}

		#endregion

		#region Check / Demand

		private static void CheckFileOperation(string path, string operation)
		{
			if (User.IsCanOperateFile(path, operation))
				return;
			// The message is looked up under the key "SecurityMessage.FileActionType." followed by
			// the operation name, and it must contain a {0} slot for the path. Adding a new
			// operation name needs a matching message.
			throw new BXSecureIOException(string.Format(BXLoc.GetModuleMessage("Main", "SecurityMessage.FileActionType." + operation), path));
		}

		/// <summary>
		/// The check passes when the user has any one of the operations. An empty list passes
		/// without any check. On refusal, the message names the first operation.
		/// </summary>
		private static void CheckOneFileOperation(string path, params string[] operations)
		{
			if (operations.Length == 0)
				return;
			foreach (string operation in operations)
				if (User.IsCanOperateFile(path, operation))
					return;
			throw new BXSecureIOException(string.Format(BXLoc.GetModuleMessage("Main", "SecurityMessage.FileActionType." + operations[0]), path));
		}

		/// <summary>
		/// The check passes only when the user has every operation, and it throws on the first one
		/// refused. An empty list passes.
		/// </summary>
		private static void CheckAllFileOperations(string path, params string[] operations)
		{
			if (operations.Length == 0)
				return;
			foreach (string operation in operations)
				if (!User.IsCanOperateFile(path, operation))
					throw new BXSecureIOException(string.Format(BXLoc.GetModuleMessage("Main", "SecurityMessage.FileActionType." + operation), path));
		}

		/// <summary>
		/// Выбрасывает BXSecurityException если невозможно осуществить операцию Read. Операция Read над Executable файлом является
		/// такой же как Read над любым другим файлом.
		/// </summary>
		/// <param name="path"></param>
		public static void DemandRead(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			// The path is normalized before the file type is read. Executable and non-executable
			// files are governed by separate rights, so the type decides which right is checked.
			path = BXPath.ToVirtualRelativePath(path);
			BXFileType fileType = BXFileInfo.GetFileType(path);
			if ((fileType & BXFileType.Executable) == BXFileType.Executable)
				CheckFileOperation(path, "ReadExecutable");
			else
				CheckFileOperation(path, "ReadNonExecutable");
		}

		/// <summary>
		/// Выбрасывает BXSecurityException если невозможно осуществить операцию ReadExecutable.
		/// </summary>
		/// <param name="path"></param>
		public static void DemandReadExecutable(string path)
		{
			// Unlike DemandRead, this passes the path on as given, without a null check or
			// normalization.
			CheckFileOperation(path, "ReadExecutable");
		}
		
		/// <summary>
		/// Выбрасывает BXSecurityException если невозможно осуществить операцию ReadNonExecutable.
		/// </summary>
		/// <param name="path"></param>
		public static void DemandReadNonExecutable(string path)
		{
			CheckFileOperation(path, "ReadNonExecutable");
		}
		
		/// <summary>
		/// Выбрасывает BXSecurityException если невозможно осуществить операцию Write. Операция Write над Executable файлом является
		/// такой же как Write над любым другим файлом.
		/// </summary>
		/// <param name="path"></param>
		public static void DemandWrite(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			path = BXPath.ToVirtualRelativePath(path);
			BXFileType fileType = BXFileInfo.GetFileType(path);
			if ((fileType & BXFileType.Executable) == BXFileType.Executable)
				CheckFileOperation(path, "WriteExecutable");
			else
				CheckFileOperation(path, "WriteNonExecutable");
		}

		/// <summary>
		/// Выбрасывает BXSecurityException если невозможно осуществить операцию Write. Операция Write над Executable файлом является
		/// такой же как Write над любым другим файлом.
		/// </summary>
		/// <param name="path"></param>
		/// <param name="content"></param>
		public static void DemandWrite(string path, string content)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			path = BXPath.ToVirtualRelativePath(path);
			BXFileType fileType = BXFileInfo.GetFileType(path);
			if ((fileType & BXFileType.Executable) == BXFileType.Executable)
				CheckFileOperation(path, "WriteExecutable");
			else
				CheckFileOperation(path, "WriteNonExecutable");
		}
		
		/// <summary>
		/// Выбрасывает BXSecurityException если невозможно осуществить операцию WriteExecutable.
		/// </summary>
		/// <param name="path"></param>
		public static void DemandWriteExecutable(string path)
		{
			CheckFileOperation(path, "WriteExecutable");
		}

		/// <summary>
		/// Выбрасывает BXSecurityException если невозможно осуществить операцию WriteNonExecutable.
		/// </summary>
		/// <param name="path"></param>
		public static void DemandWriteNonExecutable(string path)
		{
			CheckFileOperation(path, "WriteNonExecutable");
		}
		
		/// <summary>
		/// Выбрасывает BXSecurityException если невозможно осуществить операцию Upload. Операция Upload над Executable файлом является
		/// такой же как Upload над любым другим файлом.
		/// </summary>
		/// <param name="path"></param>
		public static void DemandUpload(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			path = BXPath.ToVirtualRelativePath(path);
			BXFileType fileType = BXFileInfo.GetFileType(path);
			if ((fileType & BXFileType.Executable) == BXFileType.Executable)
				CheckFileOperation(path, "UploadExecutable");
			else
				CheckFileOperation(path, "UploadNonExecutable");
		}
		
		/// <summary>
		/// Выбрасывает BXSecurityException если невозможно осуществить операцию UploadExecutable.
		/// </summary>
		/// <param name="path"></param>
		public static void DemandUploadExecutable(string path)
		{
			CheckFileOperation(path, "UploadExecutable");
		}

		/// <summary>
		/// Выбрасывает BXSecurityException если невозможно осуществить операцию UploadNonExecutable.
		/// </summary>
		/// <param name="path"></param>
		public static void DemandUploadNonExecutable(string path)
		{
			CheckFileOperation(path, "UploadNonExecutable");
		}

		/// <summary>
		/// Выбрасывает BXSecurityException если невозможно осуществить операцию WriteDirectory.
		/// </summary>
		/// <param name="path"></param>
		public static void DemandWriteDirectory(string path)
		{
			CheckFileOperation(path, "WriteDirectory");
		}
		
		/// <summary>
		/// Выбрасывает BXSecurityException если невозможно осуществить операцию Security.
		/// </summary>
		/// <param name="path"></param>
		public static void DemandSecurity(string path)
		{
			CheckFileOperation(path, "Security");
		}

		/// <summary>
		/// Выбрасывает BXSecurityException если невозможно осуществить операцию View.
		/// </summary>
		/// <param name="path"></param>
		public static void DemandView(string path)
		{
			CheckFileOperation(path, "View");
		}
		/// <summary>
		/// Выбрасывает BXSecurityException если невозможно осуществить операцию List.
		/// </summary>
		/// <param name="path"></param>
		public static void DemandList(string path)
		{
			CheckFileOperation(path, "List");
		}
		
		/// <summary>
		/// Выполняет проверку возможности осуществления операции Read. Операция Read над Executable файлом является
		/// такой же как Read над любым другим файлом.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool CheckRead(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			path = BXPath.ToVirtualRelativePath(path);
			BXFileType fileType = BXFileInfo.GetFileType(path);
			if ((fileType & BXFileType.Executable) != BXFileType.Executable)
				return User.IsCanOperateFile(path, "ReadNonExecutable");
			else
				return User.IsCanOperateFile(path, "ReadExecutable");
		}
		
		/// <summary>
		/// Выполняет проверку возможности осуществления операции ReadExecutable.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool CheckReadExecutable(string path)
		{
			return User.IsCanOperateFile(path, "ReadExecutable");
		}

		/// <summary>
		/// Выполняет проверку возможности осуществления операции ReadNonExecutable.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool CheckReadNonExecutable(string path)
		{
			return User.IsCanOperateFile(path, "ReadNonExecutable");
		}

		/// <summary>
		/// Выполняет проверку возможности осуществления операции Write. Операция Write над Executable файлом является
		/// такой же как Write над любым другим файлом.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool CheckWrite(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			path = BXPath.ToVirtualRelativePath(path);
			BXFileType fileType = BXFileInfo.GetFileType(path);
			if ((fileType & BXFileType.Executable) != BXFileType.Executable)
				return User.IsCanOperateFile(path, "WriteNonExecutable");
			else
				return User.IsCanOperateFile(path, "WriteExecutable");
		}

		/// <summary>
		/// Выполняет проверку возможности осуществления операции Write. Операция Write над Executable файлом является
		/// такой же как Write над любым другим файлом.
		/// </summary>
		/// <param name="path"></param>
		/// <param name="content"></param>
		/// <returns></returns>
		public static bool CheckWrite(string path, string content)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			path = BXPath.ToVirtualRelativePath(path);
			BXFileType fileType = BXFileInfo.GetFileType(path);
			if ((fileType & BXFileType.Executable) != BXFileType.Executable)
				return User.IsCanOperateFile(path, "WriteNonExecutable");
			else
				return User.IsCanOperateFile(path, "WriteExecutable");
		}

		/// <summary>
		/// Выполняет проверку возможности осуществления операции WriteExecutable.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool CheckWriteExecutable(string path)
		{
			return User.IsCanOperateFile(path, "WriteExecutable");
		}

		/// <summary>
		/// Выполняет проверку возможности осуществления операции WriteNonExecutable.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool CheckWriteNonExecutable(string path)
		{
			return User.IsCanOperateFile(path, "WriteNonExecutable");
		}

		/// <summary>
		/// Выполняет проверку возможности осуществления операции Upload. Операция Upload над Executable файлом является
		/// такой же как Upload над любым другим файлом.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool CheckUpload(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			path = BXPath.ToVirtualRelativePath(path);
			BXFileType fileType = BXFileInfo.GetFileType(path);
			if ((fileType & BXFileType.Executable) != BXFileType.Executable)
				return User.IsCanOperateFile(path, "UploadNonExecutable");
			else
				return User.IsCanOperateFile(path, "UploadExecutable");
		}

		/// <summary>
		/// Выполняет проверку возможности осуществления операции UploadExecutable.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool CheckUploadExecutable(string path)
		{
			return User.IsCanOperateFile(path, "UploadExecutable");
		}

		/// <summary>
		/// Выполняет проверку возможности осуществления операции UploadNonExecutable.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool CheckUploadNonExecutable(string path)
		{
			return User.IsCanOperateFile(path, "UploadNonExecutable");
		}

		/// <summary>
		/// Выполняет проверку возможности осуществления операции WriteDirectory.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool CheckWriteDirectory(string path)
		{
			return User.IsCanOperateFile(path, "WriteDirectory");
		}
		
		/// <summary>
		/// Выполняет проверку возможности осуществления операции Security.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool CheckSecurity(string path)
		{
			return User.IsCanOperateFile(path, "Security");
		}

		/// <summary>
		/// Выполняет проверку возможности осуществления операции View.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool CheckView(string path)
		{
			return User.IsCanOperateFile(path, "View");
		}
		/// <summary>
		/// Выполняет проверку возможности осуществления операции List.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool CheckList(string path)
		{
			return User.IsCanOperateFile(path, "List");
		}

		#endregion

		#region File

		public static FileAttributes FileClearAttributes(string path)
		{
			return TryFileClearAttributes(BXPath.ToPhysicalPath(path));
		}

		public static void FileSetAttributes(string path, FileAttributes attr)
		{
			TryFileSetAttributes(BXPath.ToPhysicalPath(path), attr);
		}

		/// <summary>
		/// Копирует из <paramref name="srcPath"/> в <paramref name="dstPath"/>. Выбрасывает BXSecurityException.
		/// Требует право на чтение файла из <paramref name="srcPath"/>, требует право на запись в <paramref name="dstPath"/>.
		/// </summary>
		/// <param name="srcPath"></param>
		/// <param name="dstPath"></param>
		public static void FileCopy(string srcPath, string dstPath)
		{
			FileCopy(srcPath, dstPath, false);
		}

		/// <summary>
		/// Копирует из <paramref name="srcPath"/> в <paramref name="dstPath"/>. Выбрасывает BXSecurityException.
		/// Требует право на чтение файла из <paramref name="srcPath"/>, требует право на запись в <paramref name="dstPath"/>.
		/// </summary>
		/// <param name="srcPath"></param>
		/// <param name="dstPath"></param>
		/// <param name="overwrite">Указывает, разрешена ли перезапись существующего файла. true, если разрешен перезапись; в противном случае - false.</param>
		public static void FileCopy(string srcPath, string dstPath, bool overwrite)
		{
			if (srcPath == null)
				throw new ArgumentNullException("srcPath");
			if (dstPath == null)
				throw new ArgumentNullException("dstPath");
			srcPath = BXPath.ToVirtualRelativePath(srcPath);
			dstPath = BXPath.ToVirtualRelativePath(dstPath);
			// Copying needs View on the source, not a Read right, and Write on the target. The
			// change event is sent only after File.Copy returns.
			DemandView(srcPath);
			DemandWrite(dstPath);
			File.Copy(BXPath.ToPhysicalPath(srcPath), BXPath.ToPhysicalPath(dstPath), overwrite);
			new BXCommand("Nordenex.Services.OnAfterFileCopy").AddP("sourcePath", srcPath).AddP("targetPath", dstPath).Send();
		}

		/// <summary>
		/// Перемещает из <paramref name='srcPath'/> в <paramref name='dstPath'/>. Выбрасывает BXSecurityException.
		/// Требует право на запись в <paramref name='srcPath'/>, требует право на запись в <paramref name='dstPath'/>.
		/// </summary>
		/// <param name="srcPath"></param>
		/// <param name="dstPath"></param>
		public static void FileMove(string srcPath, string dstPath)
		{
			if (srcPath == null)
				throw new ArgumentNullException("srcPath");
			if (dstPath == null)
				throw new ArgumentNullException("dstPath");
			srcPath = BXPath.ToVirtualRelativePath(srcPath);
			dstPath = BXPath.ToVirtualRelativePath(dstPath);
			// Moving needs Write on both ends, because the source file disappears.
			DemandWrite(srcPath);
			DemandWrite(dstPath);
			File.Move(BXPath.ToPhysicalPath(srcPath), BXPath.ToPhysicalPath(dstPath));
			new BXCommand("Nordenex.Services.OnAfterFileMove").AddP("sourcePath", srcPath).AddP("targetPath", dstPath).Send();
		}

		/// <summary>
		/// Удаляет положенный в <paramref name="srcPath"/> файл. Выбрасывает BXSecurityException.
		/// Требует право на запись в <paramref name='srcPath'/>.
		/// </summary>
		/// <param name="srcPath"></param>
		public static void FileDelete(string srcPath)
		{
			if (srcPath == null)
				throw new ArgumentNullException("srcPath");
			srcPath = BXPath.ToVirtualRelativePath(srcPath);
			DemandWrite(srcPath);
			string physPath = BXPath.ToPhysicalPath(srcPath);
			// The read-only and similar attributes are cleared first, because File.Delete refuses
			// read-only files.
			TryFileClearAttributes(physPath);
			File.Delete(physPath);
			new BXCommand("Nordenex.Services.OnAfterFileDelete").AddP("path", srcPath).Send();
		}

		/// <summary>
		/// Записывает поток байт в <paramref name="dstPath"/>. Выбрасывает BXSecurityException. Требует право на запись в <paramref name='dstPath'/>.
		/// </summary>
		/// <param name="dstPath"></param>
		/// <param name="bytes"></param>
		public static void FileWriteAllBytes(string dstPath, byte[] bytes)
		{
			FileWriteAllBytes(dstPath, bytes, false);
		}

		/// <summary>
		/// Записывает поток байт в <paramref name="dstPath"/>. Выбрасывает BXSecurityException. Требует право на запись в <paramref name='dstPath'/>.
		/// </summary>
		/// <param name="dstPath"></param>
		/// <param name="bytes"></param>
		/// <param name="saveNullLength"></param>
		public static void FileWriteAllBytes(string dstPath, byte[] bytes, bool saveNullLength)
		{
			FileWriteAllBytes(dstPath, bytes, saveNullLength, false);
		}
		
		/// <summary>
		/// Записывает поток байт в <paramref name="dstPath"/>. Выбрасывает BXSecurityException.
		/// Требует право на запись в <paramref name='dstPath'/>.
		/// </summary>
		/// <param name="dstPath">Путь куда нужно записывать файл</param>
		/// <param name="bytes">Массив байт который нужно записать</param>
		/// <param name="saveNullLength">Сохранить файл, даже если длина массива 0 байт</param>
		/// <param name="upload">Выполняем запись как upload или как обычный write?</param>
		public static void FileWriteAllBytes(string dstPath, byte[] bytes, bool saveNullLength, bool upload)
		{
			if (bytes == null)
				throw new ArgumentNullException("bytes");
			if (dstPath == null)
				throw new ArgumentNullException("dstPath");
			dstPath = BXPath.ToVirtualRelativePath(dstPath);
			string physPath = BXPath.ToPhysicalPath(dstPath);
			// An empty array is rejected unless saveNullLength is true. The check runs before the
			// permission demand, so an empty input throws InvalidOperationException even for a
			// user without rights.
			if (bytes.Length == 0 && !saveNullLength)
				throw new InvalidOperationException(BXLoc.GetModuleMessage("main", "SecureIO.Exception.IncomingArrayIsEmpty"));
			// The upload flag chooses between the Upload and Write rights. The two can be granted
			// separately for the same path.
			if (!upload)
				DemandWrite(physPath);
			else
				DemandUpload(physPath);
			// The previous attributes are read and cleared so that a read-only file can be
			// overwritten. After the write they are put back. For a new file, GetAttributes fails
			// inside the helper, so Normal is returned and then set.
			FileAttributes attr = TryFileClearAttributes(physPath);
			File.WriteAllBytes(physPath, bytes);
			TryFileSetAttributes(physPath, attr);
		}

		/// <summary>
		/// Записывает текст в файл который указан в <paramref name="dstPath"/>. Выбрасывает BXSecurityException.
		/// Требует право на запись в <paramref name='dstPath'/>.
		/// </summary>
		/// <param name="dstPath"></param>
		/// <param name="text"></param>
		public static void FileWriteAllText(string dstPath, string text)
		{
			FileWriteAllText(dstPath, text, BXConfigurationUtility.DefaultEncoding, false);
		}

		/// <summary>
		/// Записывает текст в файл который указан в <paramref name="dstPath"/>. Выбрасывает BXSecurityException.
		/// Требует право на запись в <paramref name='dstPath'/>.
		/// </summary>
		/// <param name="dstPath"></param>
		/// <param name="text"></param>
		/// <param name="encoding"></param>
		public static void FileWriteAllText(string dstPath, string text, Encoding encoding)
		{
			FileWriteAllText(dstPath, text, encoding, false);
		}

		/// <summary>
		/// Записывает текст в файл который указан в <paramref name="dstPath"/>. Выбрасывает BXSecurityException.
		/// Требует право на запись в <paramref name='dstPath'/>.
		/// </summary>
		/// <param name="dstPath"></param>
		/// <param name="text"></param>
		/// <param name="upload"></param>
		public static void FileWriteAllText(string dstPath, string text, bool upload)
		{
			FileWriteAllText(dstPath, text, BXConfigurationUtility.DefaultEncoding, upload);
		}

		/// <summary>
		/// Записывает текст в файл который указан в <paramref name="dstPath"/>. Выбрасывает BXSecurityException.
		/// Требует право на запись в <paramref name='dstPath'/>.
		/// </summary>
		/// <param name="dstPath"></param>
		/// <param name="text"></param>
		/// <param name="encoding"></param>
		/// <param name="upload"></param>
		public static void FileWriteAllText(string dstPath, string text, Encoding encoding, bool upload)
		{
			if (dstPath == null)
				throw new ArgumentNullException("dstPath");
			if (text == null)
				throw new ArgumentNullException("text");
			if (encoding == null)
				throw new ArgumentNullException("encoding");
			dstPath = BXPath.ToVirtualRelativePath(dstPath);
			if (!upload)
				DemandWrite(dstPath);
			else 
				DemandUpload(dstPath);
			string physPath = BXPath.ToPhysicalPath(dstPath);
			// Attributes are cleared and restored around the write, in the same way as for byte
			// writes. A write that throws leaves the file with Normal attributes.
			FileAttributes attr = TryFileClearAttributes(physPath);
			File.WriteAllText(physPath, text, encoding);
			TryFileSetAttributes(physPath, attr);
		}

		/// <summary>
		/// Сохраняет объект HttpPostedFile в файл <paramref name="dstPath"/>. Выбрасывает BXSecurityException.
		/// Требует право на запись (Upload!) в <paramref name='dstPath'/>.
		/// </summary>
		/// <param name="data"></param>
		/// <param name="dstPath"></param>
		public static void FileWritePostedFile(string dstPath, HttpPostedFile data, bool saveNullLength, bool upload)
		{
			if (data == null)
				throw new ArgumentNullException("data");
			if (dstPath == null)
				throw new ArgumentNullException("dstPath");
			dstPath = BXPath.ToVirtualRelativePath(dstPath);
			string physPath = BXPath.ToPhysicalPath(dstPath);
			// A zero ContentLength is rejected unless saveNullLength is true. Unlike the other
			// write methods, SaveAs keeps no file attributes, so a read-only target is not cleared
			// first.
			if (data.ContentLength == 0 && !saveNullLength)
				throw new InvalidOperationException(BXLoc.GetModuleMessage("main", "SecureIO.Exception.IncomingArrayIsEmpty"));
			if (!upload)
				DemandWrite(physPath);
			else
				DemandUpload(physPath);
			data.SaveAs(physPath);
		}

		/// <summary>
		/// Выполняет чтение <paramref name='srcPath'/> в виде текста типа string. Выбрасывает BXSecurityException.
		/// Требует право на чтение в <paramref name='srcPath'/>.
		/// </summary>
		/// <param name="srcPath"></param>
		/// <returns></returns>
		public static string FileReadAllText(string srcPath)
		{
			return FileReadAllText(srcPath, BXConfigurationUtility.DefaultEncoding);
		}

		/// <summary>
		/// Выполняет чтение <paramref name='srcPath'/> в виде текста типа string. Выбрасывает BXSecurityException.
		/// Требует право на чтение в <paramref name='srcPath'/>.
		/// </summary>
		/// <param name="srcPath"></param>
		/// <param name="encoding"></param>
		/// <returns></returns>
		public static string FileReadAllText(string srcPath, Encoding encoding)
		{
			if (srcPath == null)
				throw new ArgumentNullException("srcPath");
			if (encoding == null)
				throw new ArgumentNullException("encoding");
			srcPath = BXPath.ToVirtualRelativePath(srcPath);
			DemandView(srcPath);
			return File.ReadAllText(BXPath.ToPhysicalPath(srcPath), encoding);
		}

		/// <summary>
		/// Открывает файл на чтение. Выбрасывает BXSecurityException.
		/// Требует право на чтение в <paramref name='srcPath'/>.
		/// </summary>
		/// <param name="srcPath"></param>
		/// <returns></returns>
		public static TextReader FileReadToTextReader(string srcPath)
		{
			if (srcPath == null)
				throw new ArgumentNullException("srcPath");
			srcPath = BXPath.ToVirtualRelativePath(srcPath);
			DemandView(srcPath);
			// The reader detects a byte order mark and otherwise falls back to Encoding.Default,
			// not the configured default encoding. The caller owns and must dispose the returned
			// reader.
			return new StreamReader(BXPath.ToPhysicalPath(srcPath), Encoding.Default, true);
		}

		#endregion

		#region Exists

		/// <summary>
		/// Проверяет файл по пути <paramref name="srcPath"/> на существование.
		/// </summary>
		/// <param name="srcPath"></param>
		/// <returns></returns>
		public static bool FileExists(string srcPath)
		{
			if (srcPath == null)
				throw new ArgumentNullException("srcPath");
			// This is a plain existence check with no permission check and no normalization to a
			// virtual path.
			return File.Exists(BXPath.ToPhysicalPath(srcPath));
		}

		/// <summary>
		/// Проверяет существует ли файл или каталог.
		/// </summary>
		/// <returns></returns>
		public static bool FileOrDirectoryExists(string srcPath)
		{
			if (srcPath == null)
				throw new ArgumentNullException("srcPath");
			string path = BXPath.ToPhysicalPath(srcPath);
			return File.Exists(path) || Directory.Exists(path);
		}

		/// <summary>
		/// Проверяет наличие каталога
		/// </summary>
		/// <param name="srcPath"></param>
		/// <returns></returns>
		public static bool DirectoryExists(string srcPath)
		{
			if (srcPath == null)
				throw new ArgumentNullException("srcPath");
			string path = BXPath.ToPhysicalPath(srcPath);
			return Directory.Exists(path);
		}
		#endregion
		
		#region Directory
		
		/// <summary>
		/// Создает каталог, указанный в <paramref name='path'/>
		/// </summary>
		/// <param name="path"></param>
		public static void DirectoryCreate(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			path = BXPath.ToVirtualRelativePath(path);
			// Directory.CreateDirectory also creates any missing parents, but only the requested
			// path is checked for WriteDirectory.
			DemandWriteDirectory(path);
			Directory.CreateDirectory(BXPath.ToPhysicalPath(path));
		}

		/// <summary>
		/// Перемещает каталог из <paramref name="srcPath"/> в новый каталог <paramref name='dstPath'/>
		/// </summary>
		/// <param name="srcPath"></param>
		/// <param name="dstPath"></param>
		public static void DirectoryMove(string srcPath, string dstPath)
		{
			if (srcPath == null)
				throw new ArgumentNullException("srcPath");
			if (dstPath == null)
				throw new ArgumentNullException("dstPath");
			srcPath = BXPath.ToVirtualRelativePath(srcPath);
			dstPath = BXPath.ToVirtualRelativePath(dstPath);
			// The source and target are checked for existence and type before anything is created
			// or moved. A target that is a file is rejected rather than merged into.
			if (!DirectoryExists(srcPath))
				throw new IOException(string.Format("Source directory ({0}) doesn't exist!", srcPath));
			if (FileExists(dstPath))
				throw new IOException(string.Format("Target not directory but file ({0})!", dstPath));
			// An existing target folder is reused, and files are moved into it alongside its
			// current contents.
			if (!DirectoryExists(dstPath))
				DirectoryCreate(dstPath);
			// Files are moved one by one through FileMove rather than with a single directory
			// move. Each file therefore needs Write on both ends and raises its own
			// OnAfterFileMove event.
			System.IO.DirectoryInfo srcDir = new System.IO.DirectoryInfo(BXPath.ToPhysicalPath(srcPath));
			foreach (System.IO.FileInfo fi in srcDir.GetFiles())
			{
				string srcFile = BXPath.Combine(srcPath, fi.Name);
				string dstFile = BXPath.Combine(dstPath, fi.Name);
				FileMove(srcFile, dstFile);
			}
			// Subfolders are handled recursively after the files, so every level empties itself
			// before its own delete below.
			foreach (System.IO.DirectoryInfo di in srcDir.GetDirectories())
			{
				string srcDirectory = BXPath.Combine(srcPath, di.Name);
				DirectoryMove(srcDirectory, BXPath.Combine(dstPath, di.Name));
			}
			// The non-recursive delete succeeds only when the source is already empty. It needs
			// WriteDirectory on the source folder.
			DirectoryDelete(srcPath, false);
		}

		/// <summary>
		/// Копирует каталог из <paramref name="srcPath"/> в новый каталог <paramref name='dstPath'/>
		/// </summary>
		/// <param name="srcPath"></param>
		/// <param name="dstPath"></param>
		public static void DirectoryCopy(string srcPath, string dstPath)
		{
			if (srcPath == null)
				throw new ArgumentNullException("srcPath");
			if (dstPath == null)
				throw new ArgumentNullException("dstPath");
			srcPath = BXPath.ToVirtualRelativePath(srcPath);
			dstPath = BXPath.ToVirtualRelativePath(dstPath);
			if (!DirectoryExists(srcPath))
				throw new IOException(string.Format("Source directory ({0}) doesn't exist!", srcPath));
			if (FileExists(dstPath))
				throw new IOException(string.Format("Target is not directory but file ({0})!", dstPath));
			if (!DirectoryExists(dstPath))
				DirectoryCreate(dstPath);
			System.IO.DirectoryInfo srcDir = new System.IO.DirectoryInfo(BXPath.ToPhysicalPath(srcPath));
			// Each file goes through FileCopy, so the copy needs View on every source file and
			// Write on every target file. It uses overwrite=false, so a file already present in
			// the target makes the copy throw partway through.
			foreach (System.IO.FileInfo fi in srcDir.GetFiles())
			{
				string srcFile = BXPath.Combine(srcPath, fi.Name);
				string dstFile = BXPath.Combine(dstPath, fi.Name);
				FileCopy(srcFile, dstFile);
			}
			foreach (System.IO.DirectoryInfo di in srcDir.GetDirectories())
			{
				string srcDir2 = BXPath.Combine(srcPath, di.Name);
				DirectoryCopy(srcDir2, BXPath.Combine(dstPath, di.Name));
			}
		}
		
		/// <summary>
		/// Удаляет каталог, указанный в <paramref name='srcPath'/>
		/// </summary>
		/// <param name="srcPath"></param>
		/// <param name="recursive">Указывает удалять ли все подкаталоги и все содержимое каталога.</param>
		public static void DirectoryDelete(string srcPath, bool recursive)
		{
			if (srcPath == null)
				throw new ArgumentNullException("srcPath");
			srcPath = BXPath.ToVirtualRelativePath(srcPath);
			string physDirPath = BXPath.ToPhysicalPath(srcPath);
			// With recursive=true, files are removed through FileDelete and subfolders through
			// recursion before the folder itself. Each file needs Write, and each folder needs
			// WriteDirectory.
			if (recursive)
			{
				System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(physDirPath);
				foreach (System.IO.FileInfo fi in di.GetFiles())
				{
					string path = BXPath.Combine(srcPath, fi.Name);
					FileDelete(path);
				}
				foreach (System.IO.DirectoryInfo di2 in di.GetDirectories())
				{
					string subDirectoryPath = BXPath.Combine(srcPath, di2.Name);
					DirectoryDelete(subDirectoryPath, true);
				}
			}
			// The final Directory.Delete is always non-recursive. Without recursive=true, a folder
			// that is not empty throws IOException.
			DemandWriteDirectory(srcPath);
			Directory.Delete(physDirPath, false);
		}

		/// <summary>
		/// Возвращает список каталогов по указанному в <paramref name='path'/> пути
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static IEnumerable<string> DirectoryGetDirectories(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			path = BXPath.ToVirtualRelativePath(path);
			DirectoryInfo dir = new DirectoryInfo(BXPath.ToPhysicalPath(path));
			// This is a lazy iterator, so the null check, the path normalization and the
			// enumeration run only when the result is first enumerated. Names are returned only
			// for subfolders the user may List.
			foreach (DirectoryInfo di in dir.GetDirectories())
			{
				if (CheckList(BXPath.Combine(path, di.Name)))
				{
					yield return di.Name;
				}
			}
		}

		/// <summary>
		/// Создает список каталогов и файлов по указанному в <paramref name='path'/> пути
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static DataView DirectoryList(string path, bool listFiles)
		{
		    return DirectoryList(path, listFiles, null, null);
		}

        public static DataView DirectoryList(string path, bool listFiles, string allowedExtensions)
        {
            return DirectoryList(path, listFiles, allowedExtensions, null);
        }

        public static DataView DirectoryList(string path, bool listFiles, string allowedExtensions, string[] fields)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			path = BXPath.ToVirtualRelativePath(path);
            bool sizeRequested = true;
            bool createdRequested = true;
            bool editedRequested = true;
            bool accessedRequested = true;
            // Field names are matched exactly as given, for example "size" and "created". Any
            // other name in the array is ignored.
            if (fields != null)
            {
                sizeRequested = BXSet.Contains<string>(fields, "size");
                createdRequested = BXSet.Contains<string>(fields, "created");
                editedRequested = BXSet.Contains<string>(fields, "edited");
                accessedRequested = BXSet.Contains<string>(fields, "accessed");
            }
			DataTable dt = new DataTable();
			dt.Columns.Add("name", typeof(string));
			dt.Columns.Add("path", typeof(string));
			dt.Columns.Add("type", typeof(string));
			dt.Columns.Add("file", typeof(bool));
			// Optional columns are added only when requested. A null fields array means every
			// optional column is added. When "size" is requested, it defaults to 0.
			if (sizeRequested)
			    dt.Columns.Add("size", typeof(long)).DefaultValue = 0;
			dt.Columns.Add("ext", typeof(string));
			if (createdRequested)
			    dt.Columns.Add("created", typeof(DateTime));
			if (editedRequested)
			    dt.Columns.Add("edited", typeof(DateTime));
			if (accessedRequested)
			    dt.Columns.Add("accessed", typeof(DateTime));
			// A folder that does not exist yields an empty view with the full column set, not an
			// exception. Callers can bind the result without checking first.
			if (!DirectoryExists(path))
				return new DataView(dt);
			// Folders are added before files, so folders come first in the unsorted view. An entry
			// is listed only when the user has the List right on its own path.
			foreach (string dir in Directory.GetDirectories(BXPath.ToPhysicalPath(path)))
			{
				DirectoryInfo di = new DirectoryInfo(dir);
				string virtFilePath = BXPath.ToVirtualRelativePath(BXPath.Combine(path, di.Name));
				if (CheckList(virtFilePath))
				{
					DataRow row = dt.NewRow();
					row["name"] = di.Name;
					row["path"] = virtFilePath;
					row["type"] = "d";
					row["file"] = false;
					if (sizeRequested)
					    row["size"] = 0;
					row["ext"] = string.Empty;
					if (createdRequested)
					    row["created"] = di.CreationTime;
					if (editedRequested)
					    row["edited"] = di.LastWriteTime;
					if (accessedRequested)
					    row["accessed"] = di.LastAccessTime;
					dt.Rows.Add(row);
				}
			}

			if (listFiles)
			{
			    string[] allowedExtensionsList;
			    if (String.IsNullOrEmpty(allowedExtensions))
			        allowedExtensionsList = new string[0];
			    else
			    {
			        // Extensions may be separated by comma, pipe or space and are lower-cased. For
			        // example, "JPG, .png|gif" becomes ".jpg", ".png" and ".gif". Iterating
			        // backwards lets RemoveAt drop entries without skipping the next one.
			        List<string> list = new List<string>(allowedExtensions.Trim().ToLowerInvariant().Split(new char[] { ',', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries));
			        for (int i = list.Count - 1; i >= 0; i--)
			        {
			            list[i] = list[i].Trim();
			            if (String.IsNullOrEmpty(list[i]))
			                list.RemoveAt(i);
			            else if (!list[i].StartsWith("."))
			                list[i] = "." + list[i];
			        }
			        allowedExtensionsList = list.ToArray();
			    }
				foreach (string file in Directory.GetFiles(BXPath.ToPhysicalPath(path)))
				{
					FileInfo fi = new FileInfo(file);
					string virtFilePath = BXPath.ToVirtualRelativePath(BXPath.Combine(path, fi.Name));
					if (CheckList(virtFilePath))
					{
					    // An empty filter list lets every file through. Otherwise the file's
					    // lower-cased extension, with its dot, must be in the list. A file with no
					    // extension never matches a non-empty filter.
					    if (allowedExtensionsList.Length <= 0 || BXSet.Contains<string>(allowedExtensionsList, fi.Extension.ToLowerInvariant()))
					    {
    						DataRow row = dt.NewRow();
    						row["name"] = fi.Name;
    						row["path"] = virtFilePath;
    						row["type"] = "f";
    						row["file"] = true;
						    if (sizeRequested)
								row["size"] = fi.Length;
    						// The "ext" column holds the extension without its dot and in lower
    						// case. For example, "Photo.JPG" gives "jpg".
    						row["ext"] = fi.Extension.StartsWith(".") ? fi.Extension.Substring(1).ToLowerInvariant() : fi.Extension.ToLowerInvariant();
						    if (createdRequested)
								row["created"] = fi.CreationTime;
						    if (editedRequested)
								row["edited"] = fi.LastWriteTime;
						    if (accessedRequested)
								row["accessed"] = fi.LastAccessTime;
    						dt.Rows.Add(row);
        				}
					}
				}
			}
			return new DataView(dt);
		}

		/// <summary>
		/// Убеждается в том, что папка существует, создает отсутствующие папки по пути <paramref name="path"/>
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static void DirectoryEnsureExists(string path)
		{
			string desiredPath = BXPath.ToPhysicalPath(path);
			Stack<DirectoryInfo> disabledPath = new Stack<DirectoryInfo>();
			// Walks upward from the requested folder and stops at the first one that exists. Every
			// missing level is pushed, so the stack holds them nearest-to-root on top.
			for (DirectoryInfo dir = new DirectoryInfo(desiredPath); dir != null; dir = dir.Parent)
			{
				if (dir.Exists)
					break;
				disabledPath.Push(dir);
			}
			// Popping creates parents before children. For a missing "a/b/c" under an existing
			// "a", "a/b" is created first, then "a/b/c". Each level goes through DirectoryCreate
			// and needs WriteDirectory, so a denied level stops creation partway and leaves the
			// levels above it created.
			while (disabledPath.Count > 0)
				DirectoryCreate(BXPath.ToVirtualRelativePath(disabledPath.Pop().FullName));
		}
		#endregion

		#region Security with pages

		/// <summary>
		/// Безопасно сохраняет ASPX компонент по указанному пути с указанным контентом
		/// </summary>
		/// <param name="path"></param>
		/// <param name="content"></param>
		public static void SaveAspx(string path, string content, BXSite site)
		{
			SaveAspx(path, content, site, BXConfigurationUtility.DefaultEncoding);
		}

		/// <summary>
		/// Безопасно сохраняет ASPX компонент по указанному пути с указанным контентом
		/// </summary>
		/// <param name="path"></param>
		/// <param name="content"></param>
		/// <param name="site"></param>
		/// <param name="encoding"></param>
		public static void SaveAspx(string path, string content, BXSite site, Encoding encoding)
		{
			// The text is parsed into a page object first so that the OnSavePage and
			// OnAfterSavePage handlers get a page, not raw text. The empty first argument is
			// passed to the parser as it stands.
			BXPageProxy page = BXParser.ParseContent(String.Empty, content, ComponentUnserializationMode.Default);
			SaveAspx(path, page, site, encoding);
		}

		/// <summary>
		/// Безопасно сохраняет абстрактную страницу. Используется, как правило, MVC UI классами
		/// </summary>
		/// <param name="path"></param>
		/// <param name="page"></param>
		/// <param name="site"></param>
		public static void SaveAspx(string path, BXPageProxy page, BXSite site)
		{
			SaveAspx(path, page, site, BXConfigurationUtility.DefaultEncoding);
		}

		/// <summary>
		/// Безопасно сохраняет абстрактную страницу. Используется, как правило, MVC UI классами
		/// </summary>
		/// <param name="path"></param>
		/// <param name="page"></param>
		/// <param name="site"></param>
		/// <param name="encoding"></param>
		public static void SaveAspx(string path, BXPageProxy page, BXSite site, Encoding encoding)
		{
			path = BXPath.ToVirtualRelativePath(path);
			// A null site is resolved from the normalized path and the host of the current
			// request, so this overload needs an active HttpContext whenever no site is passed.
			BXSite mySite = site ?? BXSite.GetCurrentSite(BXPath.ToVirtualRelativePath(path), HttpContext.Current.Request.Url.Host);
			// OnSavePage is sent before the file is written, so handlers see the page and can
			// change it before its InnerHtml is saved. If writing throws, OnAfterSavePage is never
			// sent.
			BXCommand cmd = new BXCommand("Nordenex.Main.OnSavePage");
			cmd.Parameters.Add("path", path);
			cmd.Parameters.Add("site", mySite);
			cmd.Parameters.Add("page", page);
			cmd.Send();
			// This goes through FileWriteAllText, so saving a page needs the same Write right as
			// any other file. The right is WriteExecutable or WriteNonExecutable, depending on the
			// file type of the path.
			FileWriteAllText(path, page.InnerHtml, encoding);
			cmd = new BXCommand("Nordenex.Main.OnAfterSavePage");
			cmd.Parameters.Add("path", path);
			cmd.Parameters.Add("site", mySite);
			cmd.Parameters.Add("page", page);
			cmd.Send();
		}

		#endregion
	}

	/// <summary>
	/// Исключение, возникающее при невозможности выполнения операции
	/// </summary>
	public class BXSecureIOException : BXSecurityException
	{
		/// <summary>
		/// Derives from BXSecurityException, so handlers for the base type also catch refusals
		/// raised here.
		/// </summary>
		public BXSecureIOException(string message, Exception innerException) : base(message, innerException) { }

		public BXSecureIOException(string message) : base(message) { }
	}
}
