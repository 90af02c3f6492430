/*
 * Manages an image upload field across postbacks. It has three states: no file, a pending upload
 * held in the "upload/.filecache" directory, and a stored BXFile. Validate first recovers a
 * pending file named in hidden fields. It then accepts a newly posted file, checks it as an image,
 * writes it to the cache and reads the "_attach" checkbox. Render writes a preview, the file
 * details and the hidden fields that carry a pending file on to the next request. Save turns a
 * pending file into a stored BXFile and deletes the cached copy, or drops the stored file when the
 * optional checkbox was cleared. The int interface maps to and from file IDs, with 0 meaning no
 * file.
 */
using System;
using System.Text;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;
using System.IO;

using Nordenex.IO;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Text;
using Nordenex.DataTypes;
using Nordenex.DataLayer;
using Nordenex.Main;

namespace Nordenex.UI
{
    public sealed class BXImageFieldEditor : IBXFieldEditor<BXFile>, IBXFieldEditor<int>
    {
        private enum Status
        { 
            NoFileUpload,
            UploadTempFile,
            UploadOriginFile
        }

        /// <summary>
        /// Starts as NoFileUpload, the enum's zero value, until Load or Validate sets it.
        /// </summary>
        private Status status;

        
        private int imageId;
        private BXFile image;
        
        /// <summary>
        /// tempFileName is the random cache name without the ".temp.cs" suffix, and it is what
        /// round-trips in the "_old" hidden field. tempFilePath is the full physical path including
        /// that suffix.
        /// </summary>
        private string tempFileName;
        private string tempFilePath;
        /// <summary>
        /// Set by Validate to true unless "_attach" was posted as "Y". It is only acted on for
        /// fields that aren't required.
        /// </summary>
        private bool deleteFile;

        /// <summary>
        /// These default to 0. A preview limit of 0 applies no scaling on that axis.
        /// </summary>
        private int maxWidth;
        private int maxHeight;
        private int maxPreviewWidth;
        private int maxPreviewHeight;

        private string moduleId;
        private string subFolder;
        
        private string contentType;
        private string originalFileName;
        /// <summary>
        /// Size in bytes of the pending file, shown by Render.
        /// </summary>
        private int fileSize;

        private bool required;
        private string fieldTitle;
        private int textBoxSize;
        /// <summary>
        /// Upload limit in bytes, converted from the kilobyte setting in Load.
        /// </summary>
        private int maxFileUpload;

        public BXImageFieldEditor(string moduleId, string subFolder)
        {
            this.moduleId = moduleId;
            this.subFolder = subFolder;
        }//BXImageFieldEditor

        void IBXFieldEditor<int>.Load(int value, BXParamsBag<object> settings)
        {
            // An ID of 0 loads no file.
            this.Load(value != 0 ? BXFile.GetById(value) : null, settings);
        }//Load

        public void Load(BXFile value, BXParamsBag<object> settings)
        {
            this.required = settings.GetBool("required", true);
            this.fieldTitle = settings.GetString("fieldTitle", string.Empty);
            this.textBoxSize = settings.GetInt("textBoxSize", 30);
            // The setting is in kilobytes. The default of 1024 gives 1,048,576 bytes.
            this.maxFileUpload = settings.GetInt("maxFileSizeUpload", 1024);
            this.maxFileUpload *= 1024;

            this.maxWidth = settings.GetInt("maxWidth", 0);
            this.maxHeight = settings.GetInt("maxHeight", 0);
            // Preview limits fall back to the upload dimension limits when not set.
            this.maxPreviewWidth = settings.GetInt("maxPreviewWidth", maxWidth);
            this.maxPreviewHeight = settings.GetInt("maxPreviewHeight", maxHeight);

            this.image = value;
            this.imageId = this.image != null ? this.image.Id : 0;

            // Only a loaded file sets UploadOriginFile; otherwise status keeps whatever value it
            // already had.
            if (this.imageId > 0 && this.image != null)
            {
                this.status = Status.UploadOriginFile;
            }
        }//Load

        public string Render(string formFieldName, string uniqueID)
        {
            using (StringWriter stringWriter = new StringWriter())
            {
                using (HtmlTextWriter htmlWriter = new HtmlTextWriter(stringWriter))
                {
                    this.Render(formFieldName, uniqueID, htmlWriter);
                    return stringWriter.ToString();
                }
            }
        }

        public void Render(string formFieldName, string uniqueID, HtmlTextWriter writer)
        {
            // A stored file is shown as a preview with its name, type and size, followed by a file
            // input to replace it.
            if (this.status == Status.UploadOriginFile)
            {
                // A required field offers no way to remove the file, only to replace it.
                if (this.required)
                {
                    WriteImagePreviewHtml(image, writer);
                    writer.Write("{0} ({1}) {2}<br /><input type=\"file\" name=\"{3}\" id=\"{4}\" size=\"{5}\" />"
                        , HttpUtility.HtmlEncode(image.FileNameOriginal)
                        , HttpUtility.HtmlEncode(image.ContentType)
                        , HttpUtility.HtmlEncode(BXStringUtility.BytesToString(image.FileSize))
                        , HttpUtility.HtmlEncode(formFieldName)
                        , HttpUtility.HtmlEncode(uniqueID)
                        , this.textBoxSize
                    );
                }
                else if (this.required == false)
                {
                    // An optional field adds a checked "_attach" checkbox. Posting it unchecked
                    // sets deleteFile, and Save then drops the file.
                    WriteImagePreviewHtml(image, writer);
                    writer.Write("<input type=\"checkbox\" id=\"{4}_attach\" name=\"{0}_attach\" value=\"Y\" checked=\"Y\" />\r\n<label for=\"{4}_attach\">{1} ({2}) {3}</label><br /><input type=\"file\" name=\"{0}\" id=\"{4}\" size=\"{5}\" />"
                        , HttpUtility.HtmlEncode(formFieldName)
                        , HttpUtility.HtmlEncode(image.FileNameOriginal)
                        , HttpUtility.HtmlEncode(image.ContentType)
                        , HttpUtility.HtmlEncode(BXStringUtility.BytesToString(image.FileSize))
                        , HttpUtility.HtmlEncode(uniqueID)
                        , this.textBoxSize
                    );
                }
            }
            else if (this.status == Status.UploadTempFile)
            {
                // A pending file exists only in the cache, so no preview is written. The "_name",
                // "_old" and "_type" hidden fields let RaiseFileFromHiddenFields recover it on the
                // next postback.
                if (this.required)
                {
                    writer.Write("{0} ({1}) {2}</label><br />\r\n" +
							"\t\t\t\t\t\t\t<input type=\"file\" name=\"{3}\" id=\"{4}\" size=\"{5}\" /><input type=\"hidden\" name=\"{3}_name\" value=\"{6}\" />\r\n" +
							"\t\t\t\t\t\t\t<input type=\"hidden\" name=\"{3}_old\" value=\"{7}\" /><input type=\"hidden\" name=\"{3}_type\" value=\"{8}\" />"
                        , HttpUtility.HtmlEncode(this.originalFileName)
                        , HttpUtility.HtmlEncode(this.contentType)
                        , HttpUtility.HtmlEncode(BXStringUtility.BytesToString(this.fileSize))
                        , HttpUtility.HtmlEncode(formFieldName)
                        , HttpUtility.HtmlEncode(uniqueID)
                        , this.textBoxSize
                        , HttpUtility.HtmlEncode(this.originalFileName)
                        , HttpUtility.HtmlEncode(this.tempFileName)
                        , HttpUtility.HtmlEncode(this.contentType)
                    );
                }
                else if (this.required == false)
                {
                    writer.Write("<input type=\"checkbox\" id=\"{4}_attach\" name=\"{0}_attach\" value=\"Y\" checked=\"Y\" /><label for=\"{4}_attach\">{1} ({2}) {3}</label><br />\r\n" +
							"\t\t\t\t\t\t\t<input type=\"file\" name=\"{0}\" id=\"{4}\" size=\"{5}\" /><input type=\"hidden\" name=\"{0}_name\" value=\"{6}\" />\r\n" +
							"\t\t\t\t\t\t\t<input type=\"hidden\" name=\"{0}_old\" value=\"{7}\" /><input type=\"hidden\" name=\"{0}_type\" value=\"{8}\" />"
                        , HttpUtility.HtmlEncode(formFieldName)
                        , HttpUtility.HtmlEncode(this.originalFileName)
                        , HttpUtility.HtmlEncode(this.contentType)
                        , HttpUtility.HtmlEncode(BXStringUtility.BytesToString(this.fileSize))
                        , HttpUtility.HtmlEncode(uniqueID)
                        , this.textBoxSize
                        , HttpUtility.HtmlEncode(this.originalFileName)
                        , HttpUtility.HtmlEncode(this.tempFileName)
                        , HttpUtility.HtmlEncode(this.contentType)
                    );
                }
            }
            else
            {
                // With no file, only a bare file input is written.
                writer.Write
                    ("<input type=\"file\" name=\"{0}\" id=\"{1}\" size=\"{2}\" />",
                    HttpUtility.HtmlEncode(formFieldName), HttpUtility.HtmlEncode(uniqueID), this.textBoxSize);
            }//end if
        }//Render

        private void WriteImagePreviewHtml(BXFile image, HtmlTextWriter writer)
        {
            if (image == null)
            {
                return;
            }//end if

            // Scales to fit width first, then height, keeping the aspect ratio with integer
            // division. For example, 800×600 with limits 400×200 becomes 400×300, then 266×200.
            int previewWidth = image.Width;
            int previewHeight = image.Height;

            if (maxPreviewWidth > 0 && previewWidth > maxPreviewWidth)
            {
                previewHeight = previewHeight * maxPreviewWidth / previewWidth;
                previewWidth = maxPreviewWidth;
            }//end if

            if (maxPreviewHeight > 0 && previewHeight > maxPreviewHeight)
            {
                previewWidth = previewWidth * maxPreviewHeight / previewHeight;
                previewHeight = maxPreviewHeight;
            }//end if

            writer.Write(
                "<img src=\"{0}\" alt=\"\" style=\"width:{1}px;height:{2}px\" /><br/>",
                HttpUtility.HtmlEncode(VirtualPathUtility.ToAbsolute(image.FileVirtualPath)), previewWidth, previewHeight);
        }//WriteImagePreviewHtml

        /// <summary>
        /// A null file maps to ID 0.
        /// </summary>
        int IBXFieldEditor<int>.Save(string formFieldName)
        {
            BXFile file = this.Save(formFieldName);
            if (file == null)
            {
                return 0;
            }

            return file.Id;
        }//Save

        public BXFile Save(string formFieldName)
        {
            // The cached bytes are copied into a new BXFile stored under subFolder for moduleId.
            if (this.status == Status.UploadTempFile)
            {
                BXFile file;
                using (FileStream fileStream = new FileStream(this.tempFilePath, System.IO.FileMode.Open))
                {
                    file = new BXFile(fileStream, this.originalFileName, this.subFolder, this.moduleId, string.Empty, this.contentType);
                    file.Save();

                    this.imageId = file.Id;
                    this.image = file;

                    this.status = Status.UploadOriginFile;
                }

                // The temp file is deleted after the using block, so the stream reading it is
                // already closed.
                if (this.status == Status.UploadOriginFile)
                {
                    this.DeleteOldFile();
                }
            }
            else if (this.status == Status.UploadOriginFile && !required && this.deleteFile)
            {
                this.imageId = 0;
                this.image = null;
                this.status = Status.NoFileUpload;
            }

            return this.image;

        }//Save

        public bool Validate(string formFieldName, ICollection<string> errors)
        {
            // Hidden fields are read first so that a newly posted file overrides them.
            // SaveUploadFile then deletes the recovered temp file through DeleteOldFile, because
            // tempFilePath still points at it.
            bool hiddenFieldsFile = this.RaiseFileFromHiddenFields(formFieldName);
            if (hiddenFieldsFile)
            {
                this.status = Status.UploadTempFile;
            }

            bool saveUpload = false;

            HttpPostedFile postFile = HttpContext.Current.Request.Files[formFieldName];
            if (postFile != null && postFile.ContentLength > 0)
            {
                saveUpload = this.SaveUploadFile(postFile, errors);
                if (saveUpload)
                {
                    this.status = Status.UploadTempFile;
                }
                else
                {
                    // A rejected upload stops validation at once, leaving deleteFile and the
                    // required checks unevaluated.
                    return false;
                }
            }

            string delete = HttpContext.Current.Request.Form[formFieldName + "_attach"];
            // A missing value, whether unchecked or never rendered, counts as a request to remove
            // the file.
            this.deleteFile = !(delete != null && delete == "Y");

            if (this.required)
            {
                // Fails when there is no stored file, no recovered pending file and no accepted
                // new upload.
                if (this.status == Status.NoFileUpload)
                {
                    errors.Add(string.Format(BXMain.GetModuleMessage("UI", "EmptyFieldError", true), HttpUtility.HtmlEncode(this.fieldTitle)));
                    return false;
                }//end if
            }
            else if (this.required == false)
            {
                // A recovered pending file with the box cleared and no new upload is discarded at
                // once. A stored file in the same case is handled later by Save.
                if (hiddenFieldsFile && !saveUpload && this.deleteFile)
                {
                    DeleteOldFile();
                    this.imageId = 0;
                    this.image = null;
                    this.status = Status.NoFileUpload;
                }//end if
            }//end if

            return true;
        }//Validate

        private bool SaveUploadFile(HttpPostedFile postFile, ICollection<string> errors)
        {
            // This BXFile is built only to validate the upload and read its name, type and size;
            // it isn't saved.
            BXFile image = new BXFile(postFile, this.subFolder, this.moduleId, string.Empty);

            if (!ValidateImage(image, errors))
            {
                return false;
            }//end ifValidateImage

            // The cache directory is created on first use.
            if (!BXSecureIO.DirectoryExists("upload/.filecache"))
            {
                BXSecureIO.DirectoryCreate("upload/.filecache");
            }

            bool saveFile = false;
            string newPath = null;
            

            // The name is 16 random characters plus the original extension, so "pic.png" gives
            // "<16 chars>.png". On disk it is stored as "<16 chars>.png.temp.cs".
            newPath = BXStringUtility.GenerateUniqueString(16) + System.IO.Path.GetExtension(image.FileName);
            string tempFilePath = BXPath.ToPhysicalPath(BXPath.Combine("upload/.filecache", newPath));
            string tempFileNew = tempFilePath + ".temp.cs";

            try
            {
                if (BXSecureIO.CheckUpload(tempFilePath))
                {
                    postFile.SaveAs(tempFileNew);
                    saveFile = true;
                }
                else
                {
                    errors.Add(string.Format(BXMain.GetModuleMessage("UI", "TempDirectoryPermissionError", true), HttpUtility.HtmlEncode("upload/.filecache")));
                }
            }
            catch { }
            if (saveFile)
            {
                // Runs before tempFilePath is overwritten, so the previous pending file is removed
                // rather than the new one.
                this.DeleteOldFile();

                this.tempFileName = newPath;
                this.tempFilePath = tempFileNew;

                this.originalFileName = image.FileNameOriginal;
                this.contentType = image.ContentType;
                this.fileSize = image.FileSize;
            }

            return saveFile;
        }//SaveUploadFile

        private bool RaiseFileFromHiddenFields(string formFieldName)
        {
            string tempFileName = HttpContext.Current.Request.Form[formFieldName + "_old"];
            // Path separators are among the invalid file name characters, so the posted name can't
            // refer to a subdirectory.
            if (string.IsNullOrEmpty(tempFileName) || tempFileName.IndexOfAny(Path.GetInvalidFileNameChars()) > -1)
            { return false; }


            bool hiddenFieldsFile = false;
            // Rebuilds the path with the same ".temp.cs" suffix that SaveUploadFile used.
            this.tempFilePath = BXPath.ToPhysicalPath(BXPath.Combine("upload/.filecache", tempFileName) + ".temp.cs");
            if (BXSecureIO.FileExists(this.tempFilePath))
            {
                // The extension comes from the cached file, which was checked when it was uploaded.
                string postedName = HttpContext.Current.Request.Form[formFieldName + "_name"] ?? string.Empty;
                int extensionStart = postedName.LastIndexOf('.');
                // Keeps the posted base name but swaps its extension. For example, "_name" of
                // "pic.jpeg" with a cached "<16 chars>.png" gives "pic.png", and a name without a
                // dot keeps the whole name.
                this.originalFileName = (extensionStart >= 0 ? postedName.Substring(0, extensionStart) : postedName) + Path.GetExtension(tempFileName);
                this.contentType = HttpContext.Current.Request.Form[formFieldName + "_type"];
                // A missing content type, or one not starting with "image", is replaced by
                // "image".
                if (this.contentType == null || !this.contentType.StartsWith("image"))
                {
                    this.contentType = "image";
                }

                this.tempFileName = tempFileName;
                FileInfo fileInfo = new FileInfo(this.tempFilePath);
                this.fileSize = (int)fileInfo.Length;

                hiddenFieldsFile = true;
            }
            else
            {
                // Clearing the path keeps DeleteOldFile from acting on a stale value.
                this.tempFileName = null;
                this.tempFilePath = null;
            }//end if

            return hiddenFieldsFile;
        }//end RaiseFileFromHiddenFields

        private void DeleteOldFile()
        {
            // Failures while deleting are ignored.
            if (this.tempFilePath != null)
            {
                try
                {
                    BXSecureIO.FileDelete(this.tempFilePath);
                }
                catch
                { }
            }
        }//end DeleteOldFile

        private bool ValidateImage(BXFile image, ICollection<string> errors)
        {
            // The result is a set of flags. Each flag that is set appends its own reason, and the
            // reasons are joined with ", ".
            BXFileValidationResult result = image.ValidateAsImage(this.maxFileUpload, this.maxWidth, this.maxHeight);
            if (result != BXFileValidationResult.Valid)
            {
                StringBuilder stringBuilder = new StringBuilder();

                if ((result & BXFileValidationResult.InvalidContentType) == BXFileValidationResult.InvalidContentType)
                {
                    stringBuilder.Append(BXMain.GetModuleMessage("UI", "UploadImage.IncorrectType", true));
                }

                if ((result & BXFileValidationResult.InvalidExtension) == BXFileValidationResult.InvalidExtension)
                {
                    if (stringBuilder.Length > 0)
                    {
                        stringBuilder.Append(", ");
                    }
                    stringBuilder.Append(BXMain.GetModuleMessage("UI", "UploadImage.IncorrectExtension", true));
                }

                if ((result & BXFileValidationResult.InvalidImage) == BXFileValidationResult.InvalidImage)
                {
                    if (stringBuilder.Length > 0)
                    {
                        stringBuilder.Append(", ");
                    }
                    stringBuilder.Append(BXMain.GetModuleMessage("UI", "UploadImage.Incorrect", true));
                }//end if

                if ((result & BXFileValidationResult.InvalidSize) == BXFileValidationResult.InvalidSize)
                {
                    if (stringBuilder.Length > 0)
                    {
                        stringBuilder.Append(", ");
                    }
                    stringBuilder.AppendFormat(BXMain.GetModuleMessage("UI", "UploadImage.IncorrectSize", true), HttpUtility.HtmlEncode(BXStringUtility.BytesToString(this.maxFileUpload)));
                }//end if

                // When both limits are set, width and height problems share one dimensions
                // message; otherwise each gets its own message.
                if (this.maxWidth > 0 && this.maxHeight > 0)
                {
                    if ((result & (BXFileValidationResult.InvalidHeight | BXFileValidationResult.InvalidWidth)) != 0)
                    {
                        if (stringBuilder.Length > 0)
                        {
                            stringBuilder.Append(", ");
                        }
                        stringBuilder.AppendFormat(BXMain.GetModuleMessage("UI", "UploadImage.IncorrectDimensions", true), this.maxWidth, this.maxHeight);
                    }
                }
                else
                {

                    if ((result & BXFileValidationResult.InvalidWidth) != 0)
                    {
                        if (stringBuilder.Length > 0)
                        {
                            stringBuilder.Append(", ");
                        }
                        stringBuilder.AppendFormat(BXMain.GetModuleMessage("UI", "UploadImage.IncorrectWidth", true), this.maxWidth);
                    }

                    if ((result & BXFileValidationResult.InvalidHeight) != 0)
                    {
                        if (stringBuilder.Length > 0)
                        {
                            stringBuilder.Append(", ");
                        }
                        stringBuilder.AppendFormat(BXMain.GetModuleMessage("UI", "UploadImage.IncorrectHeight", true), this.maxHeight);
                    }
                }


                // All reasons are wrapped in a single message that names the uploaded file.
                errors.Add(string.Format(BXMain.GetModuleMessage("UI", "FileCantBeUploaded", true), HttpUtility.HtmlEncode(image.FileNameOriginal), stringBuilder.ToString()));
                return false;
            }//end if

            // Even a valid image is rejected when uploads aren't permitted at the file's virtual
            // path.
            if (!BXSecureIO.CheckUpload(image.FileVirtualPath))
            {
                errors.Add(BXMain.GetModuleMessage("UI", "FileUploadPermissionError", true));
                return false;
            }//end if

            return true;
        }//ValidateImage
    }
}//namespace
