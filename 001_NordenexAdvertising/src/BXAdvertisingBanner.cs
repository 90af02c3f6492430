/*
 * Maps one advertising banner row to an entity object: the nested Scheme binds the table's
 * columns, the joins to users, space and files, the linked site, role, schedule and URL-template
 * tables, and two fields computed in SQL for filtering and sorting. Instance properties read and
 * write the inherited values store. The ContentFileId and FlashAltImageFileId setters queue the
 * file id they replace, and those queued files are deleted after a successful create, update or
 * delete. VerifyEntry checks text lengths against column lengths and creates any new attached
 * files before base validation, so the row stores real file ids. Static methods pass display and
 * click counting to stored procedures, and GetRotationStopReason repeats in memory the same
 * rotation rules that BuildSqlForIsInRotation writes as SQL.
 */
using System;
using System.IO;
using System.Web;
using System.Text;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Nordenex;
using Nordenex.Configuration;
using Nordenex.IO;
using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.Services.Js;
										
namespace Nordenex.Advertising
{
	/// <summary>
	///  Доступ к данным и бизнес-логика таблицы "Рекламный баннер".
	///  справочник ----------------------------------------------
	///  noncached
	/// </summary>
	public class BXAdvertisingBanner : BXEntity<BXAdvertisingBanner, BXAdvertisingBannerCollection, BXAdvertisingBanner.Scheme>
	{
		#region Fields

		/// <summary>
		/// Ids of files detached by the ContentFileId or FlashAltImageFileId setters. The list is
		/// created on first use, holds no duplicates, and is emptied by DeleteReplacedFiles after a
		/// successful save or delete. Null and empty both mean there is nothing to delete.
		/// </summary>
		private List<int> _replacedFileIdList = null;

		#endregion

		#region Properties

		public override string ModuleId { get { return BXAdvertisingModuleConfiguration.Id; } }
		public override string EntityId { get { return "BXAdvertisingBanner"; } }

		#endregion Properties

		#region Overriden Methods

		/// <summary>
		/// Collects every length error for Name, ToolTip and Description into one status object,
		/// which is created only when the first error appears. If any error is present it returns
		/// that status before any file is created. Otherwise it saves new attached files and then
		/// defers to the base check.
		/// </summary>
		protected override BXModifyStatus VerifyEntry()
		{
			BXModifyStatus result = null;
			BXTableField field;

			#region Validation
			// The cast gives access to the column length declared in the Scheme: 256 for Name, 512
			// for ToolTip and 2048 for Description. Name and Description are read through getters
			// that pass the stored text through TextEncoder.Encode, so the encoded string is what
			// gets measured. Example: a 300-character name against 256 adds an error whose message
			// is formatted with "256".
			field = (BXTableField)Fields.Name;
			if (Name.Length > field.Length)
				(result ?? (result = new BXModifyStatus())).AddException(BXModifyStatusResult.Error, new Exception(String.Format(BXAdvertisingModule.GetMessageRaw("Banner.VerificationError.NameFildLengthLimit"), field.Length.ToString())));

			field = (BXTableField)Fields.ToolTip;
			if (ToolTip.Length > field.Length)
				(result ?? (result = new BXModifyStatus())).AddException(BXModifyStatusResult.Error, new Exception(String.Format(BXAdvertisingModule.GetMessageRaw("Banner.VerificationError.ToolTipFildLengthLimit"), field.Length.ToString())));

			field = (BXTableField)Fields.Description;
			if (Description.Length > field.Length)
				(result ?? (result = new BXModifyStatus())).AddException(BXModifyStatusResult.Error, new Exception(String.Format(BXAdvertisingModule.GetMessageRaw("Banner.VerificationError.DescriptionFildLengthLimit"), field.Length.ToString())));

			// A null result means no length error was found, so control goes on to the file
			// handling below.
			if (result != null && result.Result == BXModifyStatusResult.Error)
				return result;
			#endregion Validation

			// ensure that image file exists
			BXFile f = this.ContentFile;
			// A file that has not been saved has no usable Id yet. It is created here so that the
			// id written into the row points at a stored file. Assigning through the ContentFileId
			// setter also removes the cached "ContentFile" entry, so a later read of ContentFile
			// loads the file by its new id.
			if (f != null && f.IsNew)
			{
				f.Create();
				this.ContentFileId = f.Id;
			}
			
			f = this.FlashAltImageFile;
			if (f != null && f.IsNew)
			{
				f.Create();
				// The id is written with SetValue rather than through the FlashAltImageFileId
				// setter. The cached "FlashAltImageFile" entry therefore stays in values, and
				// nothing is added to the replaced-file list.
				this.SetValue(Fields.FlashAltImageFileId.PropertyName, f.Id);
			}

			// Base verification runs only after both attached files exist and their ids are set.
			return base.VerifyEntry();
		}

		/// <summary>
		/// Create and update finish the same way: files replaced during editing are deleted only
		/// once the row change has succeeded, so a failed save leaves them on disk.
		/// </summary>
		protected override void CreateAfterSuccess()
		{
			HandleSaved();
		}
		protected override void UpdateAfterSuccess()
		{
			HandleSaved();
		}
		
		/// <summary>
		/// Runs after the row is gone and removes both queued and current files. See
		/// HandleDeletion.
		/// </summary>
		protected override void DeleteAfterSuccess()
		{
			HandleDeletion();
		}

		#endregion Overriden Methods

		#region Private Methods
		/// <summary>
		/// FindIndex scans the list linearly, so each id is queued at most once. Example: changing
		/// ContentFileId from 5 to 8 and then to 9 queues 5 and 8. Moving from 0 to a new id queues
		/// nothing, because the setters never pass 0 to this method.
		/// </summary>
		private void AddReplacedFileId(int id)
		{
			if (_replacedFileIdList == null)
				_replacedFileIdList = new List<int>();

			if(_replacedFileIdList.FindIndex(obj => id == obj) < 0)
				_replacedFileIdList.Add(id);
		}

		/// <summary>
		/// Looks up each queued id and deletes every file that still exists; an id whose file
		/// lookup returns null is skipped. An exception ends the loop and is swallowed. The list is
		/// cleared either way, so ids after the failing one are dropped rather than kept for
		/// another attempt.
		/// </summary>
		private void DeleteReplacedFiles()
		{
			if (_replacedFileIdList == null || _replacedFileIdList.Count == 0)
				return;

			try
			{
				for(int i = 0; i < _replacedFileIdList.Count; i++)
				{
					BXFile file = BXFile.GetById(_replacedFileIdList[i]);
					if (file != null)
						file.Delete();
				}
			}
			catch(Exception)
			{

			}

			_replacedFileIdList.Clear();
		}

		private void HandleSaved()
		{
			DeleteReplacedFiles();
		}
		/// <summary>
		/// Deletes the queued files first, then the files the banner still refers to. A file id of
		/// 0 or less means no file is attached. Exceptions from the last two deletions are not
		/// caught here, unlike those inside DeleteReplacedFiles.
		/// </summary>
		private void HandleDeletion()
		{
			DeleteReplacedFiles();

			if (ContentFileId > 0)
			{
				BXFile file = BXFile.GetById(ContentFileId);
				if (file != null)
					file.Delete();
			}

			if (FlashAltImageFileId > 0)
			{
				BXFile file = BXFile.GetById(FlashAltImageFileId);
				if (file != null)
					file.Delete();
			}
		}
		#endregion Private Methods

		#region Constructor
		/// <summary>
		/// Both timestamps get the same local time, so a new banner starts with equal created and
		/// last-modified values.
		/// </summary>
		public BXAdvertisingBanner()
		{
			DateTime now = DateTime.Now;
			SetValue(Fields.DateCreated.PropertyName, now);
			SetValue(Fields.DateLastModified.PropertyName, now);
		}
		#endregion Constructor

		#region Scheme

		/// <summary>
		///  Описание таблицы "Рекламный баннер".
		/// </summary>
		public class Scheme : BXScheme<BXAdvertisingBanner.Scheme>
		{
			#region Static Constructor
			/// <summary>
			/// A static constructor runs once, before Scheme is first used, so the field table is
			/// built a single time for all banners. Order matters: each SelectField call looks up a
			/// field that must already be registered. For example, AuthorId must be added before
			/// Author, and Id before the linked collections.
			/// </summary>
			static Scheme()
			{
				// TABLE BINDING
				SetTable("b_AdvBanner", "AdvBanner");

				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 256, false));
				AddField("Description", new BXTableField("Description", SqlDbType.NVarChar, 2048, true));
				AddField("Code", new BXTableField("Code", SqlDbType.NVarChar, 256, false, String.Empty));
				AddField("Active", new BXTableField("Active", SqlDbType.Bit, false, true));
				// When no value is given, these DateTime columns get their value from the shared
				// DateTimeDefaultValueGenerator.
				AddField("DateCreated", new BXTableField("DateCreated", SqlDbType.DateTime, false, BXScheme<Scheme>.DateTimeDefaultValueGenerator));
				AddField("DateLastModified", new BXTableField("DateLastModified", SqlDbType.DateTime, false, BXScheme<Scheme>.DateTimeDefaultValueGenerator));
				AddField("AuthorId", new BXTableField("AuthorId", SqlDbType.Int, false));
				AddField("Author", new BXSchemeField("Author", typeof(BXUser), new BXSchemeFieldBase.BXAssignField(SelectField("AuthorId"), "ID", "BAth", false)));
				AddField("LastModificationAuthorId", new BXTableField("LastModificationAuthorId", SqlDbType.Int, false));
				AddField("LastModificationAuthor", new BXSchemeField("LastModificationAuthor", typeof(BXUser), new BXSchemeFieldBase.BXAssignField(SelectField("LastModificationAuthorId"), "ID", "BLCAth", false)));
				AddField("DateOfRotationStart", new BXTableField("DateOfRotationStart", SqlDbType.DateTime, true, BXScheme<Scheme>.DateTimeDefaultValueGenerator));
				AddField("DateOfRotationFinish", new BXTableField("DateOfRotationFinish", SqlDbType.DateTime, true, BXScheme<Scheme>.DateTimeDefaultValueGenerator));
				AddField("SpaceId", new BXTableField("SpaceId", SqlDbType.Int, false));
				// Space, ContentFile and FlashAltImageFile use BXSchemeJoinType.Left. With a left
				// join, a banner row is still returned when its id is null or matches no row,
				// which matters for the nullable file id columns.
				AddField("Space", new BXSchemeField("Space", typeof(BXAdvertisingSpace), new BXSchemeFieldBase.BXAssignField(SelectField("SpaceId"), "ID", "BSpc", false, BXSchemeJoinType.Left)));
				AddField("Weight", new BXTableField("Weight", SqlDbType.Int, false));
				AddField("ContentType", new BXTableField("ContentType", SqlDbType.TinyInt, false));
				AddField("ContentFileId", new BXTableField("ContentFileId", SqlDbType.Int, true));
				AddField("ContentFile", new BXSchemeField("ContentFile", typeof(BXFile), new BXSchemeFieldBase.BXAssignField(SelectField("ContentFileId"), "ID", "BCF", false, BXSchemeJoinType.Left)));
				AddField("LinkUrl", new BXTableField("LinkUrl", SqlDbType.NVarChar, 2048, true));
				AddField("LinkTarget", new BXTableField("LinkTarget", SqlDbType.NVarChar, 64, true));
				AddField("ToolTip", new BXTableField("ToolTip", SqlDbType.NVarChar, 512, true));
				AddField("FlashWMode", new BXTableField("FlashWMode", SqlDbType.NVarChar, 128, true));
				AddField("FlashDynamicCreation", new BXTableField("FlashDynamicCreation", SqlDbType.Bit, true));
				AddField("FlashVersion", new BXTableField("FlashVersion", SqlDbType.NVarChar, 128, true));
				AddField("FlashAltImageFileId", new BXTableField("FlashAltImageFileId", SqlDbType.Int, true));
				AddField("FlashAltImageFile", new BXSchemeField("FlashAltImageFile", typeof(BXFile), new BXSchemeFieldBase.BXAssignField(SelectField("FlashAltImageFileId"), "ID", "BFshAIF", false, BXSchemeJoinType.Left)));
				AddField("FlashUseCustomUrl", new BXTableField("FlashUseCustomUrl", SqlDbType.Bit, true));
				AddField("TextContentType", new BXTableField("TextContentType", SqlDbType.TinyInt, true));
				AddField("TextContent", new BXTableField("TextContent", SqlDbType.NVarChar, 4000, true));
				// Status defaults to the Read member of the enum, stored as a byte because the
				// column is TinyInt. The Status getter uses the same default.
				AddField("Status", new BXTableField("Status", SqlDbType.TinyInt, false, (byte)BXAdvertisingBannerStatus.Read));
				AddField("NotifyStatusChange", new BXTableField("NotifyStatusChange", SqlDbType.Bit, false, false));
				AddField("EnableFixedRotation", new BXTableField("EnableFixedRotation", SqlDbType.Bit, false, false));
				AddField("EnableUniformRotationVelocity", new BXTableField("EnableUniformRotationVelocity", SqlDbType.Bit, false, false));
				// The limit columns default to 0. Both BuildSqlForIsInRotation and
				// GetRotationStopReason treat 0 as "no limit".
				AddField("MaxVisitorCount", new BXTableField("MaxVisitorCount", SqlDbType.Int, false, 0));
				AddField("MaxDisplayCount", new BXTableField("MaxDisplayCount", SqlDbType.Int, false, 0));
				AddField("MaxDisplayCountPerVisitor", new BXTableField("MaxDisplayCountPerVisitor", SqlDbType.Int, false, 0));
				AddField("EnableRedirectionCount", new BXTableField("EnableRedirectionCount", SqlDbType.Bit, false, false));
				AddField("MaxRedirectionCount", new BXTableField("MaxRedirectionCount", SqlDbType.Int, false, 0));
				// Each linked collection joins a child table's BannerId to this table's Id.
				// SetSiteIds and SetVisitorRoleIds rebuild the link objects held for the first
				// two.
				AddField("Sites", new BXLinkedField<BXAdvertisingBanner2Site, BXAdvertisingBanner2SiteCollection, BXAdvertisingBanner2Site.Scheme>("Sites", BXAdvertisingBanner2Site.Fields.BannerId, "ID", new BXSchemeFieldBase.BXAssignField(SelectField("Id"), "BannerId", "BS", false)));
				AddField("RotationUrlTemplates", new BXLinkedField<BXAdvertisingBannerUrlTemplate, BXAdvertisingBannerUrlTemplateCollection, BXAdvertisingBannerUrlTemplate.Scheme>("RotationUrlTemplates", BXAdvertisingBannerUrlTemplate.Fields.BannerId, "ID", new BXSchemeFieldBase.BXAssignField(SelectField("Id"), "BannerId", "BUT", false)));
				AddField("EnableRotationForVisitorRoles", new BXTableField("EnableRotationForVisitorRoles", SqlDbType.Bit, false, false));
				AddField("VisitorRoles", new BXLinkedField<BXAdvertisingBanner2Role, BXAdvertisingBanner2RoleCollection, BXAdvertisingBanner2Role.Scheme>("VisitorRoles", BXAdvertisingBanner2Role.Fields.BannerId, "ID", new BXSchemeFieldBase.BXAssignField(SelectField("Id"), "BannerId", "BVR", false)));
				AddField("RotationHourSpans", new BXLinkedField<BXAdvertisingBannerWeekScheduleHourSpan, BXAdvertisingBannerWeekScheduleHourSpanCollection, BXAdvertisingBannerWeekScheduleHourSpan.Scheme>("RotationHourSpans", BXAdvertisingBannerWeekScheduleHourSpan.Fields.BannerId, "ID", new BXSchemeFieldBase.BXAssignField(SelectField("Id"), "BannerId", "BHS", false)));
				AddField("DisplayCount", new BXTableField("DisplayCount", SqlDbType.Int, false, 0));
				AddField("VisitorCount", new BXTableField("VisitorCount", SqlDbType.Int, false, 0));
				AddField("RedirectionCount", new BXTableField("RedirectionCount", SqlDbType.Int, false, 0));
				AddField("DateOfFirstDisplay", new BXTableField("DateOfFirstDisplay", SqlDbType.DateTime, true));
				AddField("DateOfLastDisplay", new BXTableField("DateOfLastDisplay", SqlDbType.DateTime, true));
				AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 256, true));
				// The filter delegate wraps the CASE expression from BuildSqlForIsInRotation in a
				// condition built by BXFilterItem.BuildCustomString. The compared value goes into
				// the parameter list, not into the SQL text. The expression is rebuilt on every
				// call, so the date inside it is the current day when the query is built.
				AddField("IsInRotation", new BXCalculatedField(
					"IsInRotation",
					SqlDbType.Bit,
					// get_custom filter
					(BXSqlFilterOperators operation, object value) =>
					{
						List<SqlParameter> parameters = new List<SqlParameter>();
						string sqlCondition = BXFilterItem.BuildCustomString(
							BuildSqlForIsInRotation(),
							SqlDbType.Bit,
							operation,
							value,
							BXAdvertisingBanner.Fields.IsInRotation.ParameterName,
							parameters);

						return new KeyValuePair<string, SqlParameter[]>(sqlCondition, parameters.ToArray());
					},
					// get_custom order by
					(BXOrderByDirection direction)=>
						{
							// The CASE text has no parameters, because today's date is written
							// into it as a literal, so the sort clause returns null for its
							// parameter array.
							string strSql = String.Format("({0}) {1}", 
								BuildSqlForIsInRotation(), 
								direction == BXOrderByDirection.Asc ? "ASC" : "DESC");
							return new KeyValuePair<string, SqlParameter[]>(strSql, null);
						},
					null
				));

				#region Click Ratio
				// The filter delegate passes SqlDbType.Decimal, so filters compare against the
				// percentage produced by BuildSqlForClickThroughRation. Sorting uses the same
				// expression.
				AddField("ClickThroughRation", new BXCalculatedField(
					"ClickThroughRation",
					SqlDbType.Bit,
					// get_custom filter
					(BXSqlFilterOperators operation, object value) =>
					{
						List<SqlParameter> parameters = new List<SqlParameter>();
						string sqlCondition = BXFilterItem.BuildCustomString(
							BuildSqlForClickThroughRation(),
							SqlDbType.Decimal,
							operation,
							value,
							BXAdvertisingBanner.Fields.ClickThroughRation.ParameterName,
							parameters);

						return new KeyValuePair<string, SqlParameter[]>(sqlCondition, parameters.ToArray());
					},
					// get_custom order by
					(BXOrderByDirection direction)=>
						{
							string strSql = String.Format("({0}) {1}", 
								BuildSqlForClickThroughRation(), 
								direction == BXOrderByDirection.Asc ? "ASC" : "DESC");
							return new KeyValuePair<string, SqlParameter[]>(strSql, null);
						},
					null
				));
				#endregion Click Ratio
			}
			#endregion Static Constructor

			#region Private Methods
			/// <summary>
			/// Produces a CASE expression that gives 1 when all of these hold. Active is 1. The
			/// start date is null or on or before today, and the finish date is null or after
			/// today, where today is written as yyyyMMdd and read back with CONVERT style 112. The
			/// redirection limit is off, not positive, or not yet reached. Fixed rotation is off,
			/// or neither the display limit nor the visitor limit has been reached. Example:
			/// EnableRedirectionCount 1, MaxRedirectionCount 100 and RedirectionCount 100 give 100
			/// &gt; 100, which is false, so the result is 0.
			/// </summary>
			private static string BuildSqlForIsInRotation()
			{
				string strSql;
				#region Formation
				DateTime dtNow = DateTime.Now;
				DateTime date = dtNow.Date;
				strSql = String.Format(
						"CASE WHEN {0} = 1 " +
						"AND ({2} IS NULL OR {2} <= CONVERT(datetime, N'{1}', 112)) " +
						"AND ({3} IS NULL OR {3} > CONVERT(datetime, N'{1}', 112)) " +
						"AND {4} " +
						"AND {5} " +
						"THEN 1 " +
						"ELSE 0 END",
						Fields.Active.QueryName,
						date.ToString("yyyyMMdd"),
						Fields.DateOfRotationStart.QueryName,
						Fields.DateOfRotationFinish.QueryName,
						// REDIRECTION LIMIT
						String.Format(
							"({0} = 0 OR {1} <= 0 OR {1} > {2})",
							Fields.EnableRedirectionCount.QueryName,
							Fields.MaxRedirectionCount.QueryName,
							Fields.RedirectionCount.QueryName
							),
						// DISPLAY | VISTOR LIMIT
						String.Format(
							"({0} = 0 OR (({1} <= 0 OR {1} > {2}) AND ({3} <= 0 OR {3} > {4})))",
							Fields.EnableFixedRotation.QueryName,
							Fields.MaxDisplayCount.QueryName,
							Fields.DisplayCount.QueryName,
							Fields.MaxVisitorCount.QueryName,
							Fields.VisitorCount.QueryName
							)
						);
				#endregion
				return strSql;
			}
			/// <summary>
			/// Gives the percentage 100 × RedirectionCount / DisplayCount, computed in decimal(10).
			/// Example: 3 redirections over 200 displays gives 1.5. If either count is 0 or less
			/// the result is 0.0, which also avoids dividing by zero.
			/// </summary>
			private static string BuildSqlForClickThroughRation()
			{
				string strSql;

				#region Formation
				strSql = String.Format(
					"CASE WHEN {0} > 0 AND {1} > 0 THEN 100 * CONVERT(decimal(10), {0})/CONVERT(decimal(10), {1}) ELSE 0.0 END",
						Fields.RedirectionCount.QueryName,
						Fields.DisplayCount.QueryName);
				#endregion

				return strSql;
			}
			#endregion

			#region fim
			#region Id
			/// <summary>
			/// Banner table field accessor ID.
			/// </summary>
			public BXSchemeFieldBase Id { get { return GetField("Id"); } }
			#endregion

			#region Name
			/// <summary>
			/// Banner table field accessor Name.
			/// </summary>
			public BXSchemeFieldBase Name { get { return GetField("Name"); } }
			#endregion

			#region Description
			/// <summary>
			/// Banner table field accessor Description.
			/// </summary>
			public BXSchemeFieldBase Description { get { return GetField("Description"); } }
			#endregion

			#region Code
			/// <summary>
			/// Banner table field accessor Code.
			/// </summary>
			public BXSchemeFieldBase Code { get { return GetField("Code"); } }
			#endregion

			#region Active
			/// <summary>
			/// Banner table field accessor Active.
			/// </summary>
			public BXSchemeFieldBase Active { get { return GetField("Active"); } }
			#endregion

			#region DateCreated
			/// <summary>
			/// Banner table field accessor DateCreated.
			/// </summary>
			public BXSchemeFieldBase DateCreated { get { return GetField("DateCreated"); } }
			#endregion

			#region DateLastModified
			/// <summary>
			/// Banner table field accessor DateLastModified.
			/// </summary>
			public BXSchemeFieldBase DateLastModified { get { return GetField("DateLastModified"); } }
			#endregion

			#region AuthorId
			/// <summary>
			/// Banner table field accessor AuthorId.
			/// </summary>
			internal BXSchemeFieldBase AuthorId { get { return GetField("AuthorId"); } }
			#endregion

			#region Author
			/// <summary>
			/// Banner table field accessor Author.
			/// </summary>
			public BXUser.Scheme Author { get { return (BXUser.Scheme)((BXSchemeField)(GetField("Author"))).Scheme; } }
			#endregion

			#region LastModificationAuthorId
			/// <summary>
			/// Banner table field accessor LastModificationAuthorId.
			/// </summary>
			internal BXSchemeFieldBase LastModificationAuthorId { get { return GetField("LastModificationAuthorId"); } }
			#endregion

			#region LastModificationAuthor
			/// <summary>
			/// Banner table field accessor LastModificationAuthor.
			/// </summary>
			public BXUser.Scheme LastModificationAuthor { get { return (BXUser.Scheme)((BXSchemeField)(GetField("LastModificationAuthor"))).Scheme; } }
			#endregion

			#region DateOfRotationStart
			/// <summary>
			/// Banner table field accessor DateOfRotationStart.
			/// </summary>
			public BXSchemeFieldBase DateOfRotationStart { get { return GetField("DateOfRotationStart"); } }
			#endregion

			#region DateOfRotationFinish
			/// <summary>
			/// Banner table field accessor DateOfRotationFinish.
			/// </summary>
			public BXSchemeFieldBase DateOfRotationFinish { get { return GetField("DateOfRotationFinish"); } }
			#endregion

			#region SpaceId
			/// <summary>
			/// Banner table field accessor SpaceId.
			/// </summary>
			internal BXSchemeFieldBase SpaceId { get { return GetField("SpaceId"); } }
			#endregion

			#region Space
			/// <summary>
			/// Banner table field accessor Space.
			/// </summary>
			public BXAdvertisingSpace.Scheme Space { get { return (BXAdvertisingSpace.Scheme)((BXSchemeField)(GetField("Space"))).Scheme; } }
			#endregion

			#region Weight
			/// <summary>
			/// Banner table field accessor Weight.
			/// </summary>
			public BXSchemeFieldBase Weight { get { return GetField("Weight"); } }
			#endregion

			#region TextContentType
			/// <summary>
			/// Banner table field accessor TextContentType.
			/// </summary>
			public BXSchemeFieldBase TextContentType { get { return GetField("TextContentType"); } }
			#endregion

			#region ContentType
			/// <summary>
			/// Banner table field accessor ContentType.
			/// </summary>
			public BXSchemeFieldBase ContentType { get { return GetField("ContentType"); } }
			#endregion

			#region ContentFileId
			/// <summary>
			/// Banner table field accessor ContentFileId.
			/// </summary>
			internal BXSchemeFieldBase ContentFileId { get { return GetField("ContentFileId"); } }
			#endregion

			#region ContentFile
			/// <summary>
			/// Banner table field accessor ContentFile.
			/// </summary>
			public BXFile.Scheme ContentFile { get { return (BXFile.Scheme)((BXSchemeField)(GetField("ContentFile"))).Scheme; } }
			#endregion

			#region LinkUrl
			/// <summary>
			/// Banner table field accessor LinkUrl.
			/// </summary>
			public BXSchemeFieldBase LinkUrl { get { return GetField("LinkUrl"); } }
			#endregion

			#region LinkTarget
			/// <summary>
			/// Banner table field accessor LinkTarget.
			/// </summary>
			public BXSchemeFieldBase LinkTarget { get { return GetField("LinkTarget"); } }
			#endregion

			#region ToolTip
			/// <summary>
			/// Banner table field accessor ToolTip.
			/// </summary>
			public BXSchemeFieldBase ToolTip { get { return GetField("ToolTip"); } }
			#endregion

			#region FlashWMode
			/// <summary>
			/// Banner table field accessor FlashWMode.
			/// </summary>
			public BXSchemeFieldBase FlashWMode { get { return GetField("FlashWMode"); } }
			#endregion

			#region FlashDynamicCreation
			/// <summary>
			/// Banner table field accessor FlashDynamicCreation.
			/// </summary>
			public BXSchemeFieldBase FlashDynamicCreation { get { return GetField("FlashDynamicCreation"); } }
			#endregion

			#region FlashVersion
			/// <summary>
			/// Banner table field accessor FlashVersion.
			/// </summary>
			public BXSchemeFieldBase FlashVersion { get { return GetField("FlashVersion"); } }
			#endregion

			#region FlashAltImageFileId
			/// <summary>
			/// Banner table field accessor FlashAltImageFileId.
			/// </summary>
			internal BXSchemeFieldBase FlashAltImageFileId { get { return GetField("FlashAltImageFileId"); } }
			#endregion

			#region FlashAltImageFile
			/// <summary>
			/// Banner table field accessor FlashAltImageFile.
			/// </summary>
			public BXFile.Scheme FlashAltImageFile { get { return (BXFile.Scheme)((BXSchemeField)(GetField("FlashAltImageFile"))).Scheme; } }
			#endregion

			#region FlashUseCustomUrl
			/// <summary>
			/// Banner table field accessor FlashUseCustomUrl.
			/// </summary>
			public BXSchemeFieldBase FlashUseCustomUrl { get { return GetField("FlashUseCustomUrl"); } }
			#endregion

			#region TextContent
			/// <summary>
			/// Banner table field accessor TextContent.
			/// </summary>
			public BXSchemeFieldBase TextContent { get { return GetField("TextContent"); } }
			#endregion

			#region Status
			/// <summary>
			/// Banner table field accessor Status.
			/// </summary>
			public BXSchemeFieldBase Status { get { return GetField("Status"); } }
			#endregion

			#region NotifyStatusChange
			/// <summary>
			/// Banner table field accessor NotifyStatusChange.
			/// </summary>
			public BXSchemeFieldBase NotifyStatusChange { get { return GetField("NotifyStatusChange"); } }
			#endregion

			#region EnableFixedRotation
			/// <summary>
			/// Banner table field accessor EnableFixedRotation.
			/// </summary>
			public BXSchemeFieldBase EnableFixedRotation { get { return GetField("EnableFixedRotation"); } }
			#endregion

			#region EnableUniformRotationVelocity
			/// <summary>
			/// Banner table field accessor EnableUniformRotationVelocity.
			/// </summary>
			public BXSchemeFieldBase EnableUniformRotationVelocity { get { return GetField("EnableUniformRotationVelocity"); } }
			#endregion

			#region MaxVisitorCount
			/// <summary>
			/// Banner table field accessor MaxVisitorCount.
			/// </summary>
			public BXSchemeFieldBase MaxVisitorCount { get { return GetField("MaxVisitorCount"); } }
			#endregion

			#region MaxDisplayCount
			/// <summary>
			/// Banner table field accessor MaxDisplayCount.
			/// </summary>
			public BXSchemeFieldBase MaxDisplayCount { get { return GetField("MaxDisplayCount"); } }
			#endregion

			#region MaxDisplayCountPerVisitor
			/// <summary>
			/// Banner table field accessor MaxDisplayCountPerVisitor.
			/// </summary>
			public BXSchemeFieldBase MaxDisplayCountPerVisitor { get { return GetField("MaxDisplayCountPerVisitor"); } }
			#endregion

			#region EnableRedirectionCount
			/// <summary>
			/// Banner table field accessor EnableRedirectionCount.
			/// </summary>
			public BXSchemeFieldBase EnableRedirectionCount { get { return GetField("EnableRedirectionCount"); } }
			#endregion

			#region MaxRedirectionCount
			/// <summary>
			/// Banner table field accessor MaxRedirectionCount.
			/// </summary>
			public BXSchemeFieldBase MaxRedirectionCount { get { return GetField("MaxRedirectionCount"); } }
			#endregion

			#region Sites
			/// <summary>
			/// Banner table field accessor Sites.
			/// </summary>
			public BXAdvertisingBanner2Site.Scheme Sites { get { return (BXAdvertisingBanner2Site.Scheme)((BXLinkedField)(GetField("Sites"))).Scheme; } }
			#endregion

			#region EnableRotationForVisitorRoles
			/// <summary>
			/// Banner table field accessor EnableRotationForVisitorRoles.
			/// </summary>
			public BXSchemeFieldBase EnableRotationForVisitorRoles { get { return GetField("EnableRotationForVisitorRoles"); } }
			#endregion

			#region VisitorRoles
			/// <summary>
			/// Banner table field accessor VisitorRoles.
			/// </summary>
			public BXAdvertisingBanner2Role.Scheme VisitorRoles { get { return (BXAdvertisingBanner2Role.Scheme)((BXLinkedField)(GetField("VisitorRoles"))).Scheme; } }
			#endregion

			#region RotationHourSpans
			/// <summary>
			/// Banner table field accessor RotationHourSpans.
			/// </summary>
			public BXAdvertisingBannerWeekScheduleHourSpan.Scheme RotationHourSpans { get { return (BXAdvertisingBannerWeekScheduleHourSpan.Scheme)((BXLinkedField)(GetField("RotationHourSpans"))).Scheme; } }
			#endregion

			#region RotationUrlTemplates
			/// <summary>
			/// Banner table field accessor RotationUrlTemplates.
			/// </summary>
			public BXAdvertisingBannerUrlTemplate.Scheme RotationUrlTemplates { get { return (BXAdvertisingBannerUrlTemplate.Scheme)((BXLinkedField)(GetField("RotationUrlTemplates"))).Scheme; } }
			#endregion

			#region DisplayCount
			/// <summary>
			/// Banner table field accessor DisplayCount.
			/// </summary>
			public BXSchemeFieldBase DisplayCount { get { return GetField("DisplayCount"); } }
			#endregion

			#region VisitorCount
			/// <summary>
			/// Banner table field accessor VisitorCount.
			/// </summary>
			public BXSchemeFieldBase VisitorCount { get { return GetField("VisitorCount"); } }
			#endregion

			#region RedirectionCount
			/// <summary>
			/// Banner table field accessor RedirectionCount.
			/// </summary>
			public BXSchemeFieldBase RedirectionCount { get { return GetField("RedirectionCount"); } }
			#endregion

			#region DateOfFirstDisplay
			/// <summary>
			/// Banner table field accessor DateOfFirstDisplay.
			/// </summary>
			public BXSchemeFieldBase DateOfFirstDisplay { get { return GetField("DateOfFirstDisplay"); } }
			#endregion

			#region DateOfLastDisplay
			/// <summary>
			/// Banner table field accessor DateOfLastDisplay.
			/// </summary>
			public BXSchemeFieldBase DateOfLastDisplay { get { return GetField("DateOfLastDisplay"); } }
			#endregion

			#region XmlId
			/// <summary>
			/// Banner table field accessor XmlId.
			/// </summary>
			public BXSchemeFieldBase XmlId { get { return GetField("XmlId"); } }
			#endregion

			#region IsInRotation
			/// <summary>
			/// Banner calculated field accessor IsInRotation.
			/// </summary>
			public BXSchemeFieldBase IsInRotation { get { return GetField("IsInRotation"); } }
			#endregion IsInRotation

			#region ClickThroughRation
			/// <summary>
			/// Banner calculated field accessor ClickThroughRation.
			/// </summary>
			public BXSchemeFieldBase ClickThroughRation { get { return GetField("ClickThroughRation"); } }
			#endregion ClickThroughRation
			#endregion
		}
		#endregion

		#region Public Methods
		#region ProcessClientRedirection
		/// <summary>
		/// This method processes client redirection (increments banner redirection count).
		/// If redirection counting limit is exceeded, StopRotation reason appended.
		/// Method returns processed banner url.
		/// </summary>
		/// <param name="bannerId"></param>
		/// <returns></returns>
		public static string ProcessClientRedirection(int bannerId)
		{
			// Ids of 0 or less are rejected before any database work. The stored procedure does
			// the counting, and the URL it returns as a scalar is passed back as a string.
			if (bannerId <= 0)
			{
				throw new ArgumentOutOfRangeException("bannerId", "Banner ID must be greater than zero!");
			}

			using(BXSqlCommand command = new BXSqlCommand())
			{
				command.CommandText = "Adv_ProcessClientRedirection";
				command.CommandType = CommandType.StoredProcedure;

				command.AddParameter("@BannerId", SqlDbType.Int, bannerId);
				
				// Convert.ToString turns a null or DBNull scalar into an empty string, so callers
				// get "" instead of null when no URL comes back.
				string result = Convert.ToString(command.ExecuteScalar());
				return result;
			}
		}
		#endregion

		#region ProcessDisplay
		/// <summary>
		/// Records one display through the same stored procedure as the batch overload. It sends a
		/// single item with incrementedTotalCount 1, so the XML shape must stay the same as in the
		/// batch overload. Example: bannerId 42 with addVisitor true sends &lt;item id="42"
		/// incrementedTotalCount="1" isNew="1"/&gt;.
		/// </summary>
		public static void ProcessDisplay(int bannerId, bool addVisitor)
		{
			if (bannerId <= 0)
			{
				throw new ArgumentOutOfRangeException("bannerId", "Banner ID must be greater than zero!");
			}

			using(BXSqlCommand command = new BXSqlCommand())
			{
				command.CommandText = "Adv_ProcessDisplay";
				command.CommandType = CommandType.StoredProcedure;

				#region Parameter itemsXml
				// Only integers and the fixed strings "1" or "0" go into the attributes, so none
				// of the inserted values contains characters that need XML escaping.
				string displayedItemsXmlString = String.Format(
					"<item id=\"{0}\" incrementedTotalCount=\"1\" isNew=\"{1}\"/>",
					bannerId.ToString(),
					addVisitor ? "1" : "0");

				command.AddParameter("@DisplayedItemsXml", SqlDbType.Xml, displayedItemsXmlString);
				#endregion

				#region Parameter dateTime
				// The local server time is sent as @Datetime, matching how the rest of this class
				// uses DateTime.Now.
				DateTime dtNow = DateTime.Now;
				command.AddParameter("@Datetime", SqlDbType.DateTime, dtNow);
				#endregion

				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// A null or empty collection returns without any database call. Otherwise every entry
		/// becomes one item element, all written one after another with no enclosing root element.
		/// Example: entries (5, 3, new) and (9, 1, not new) give &lt;item id="5"
		/// incrementedTotalCount="3" isNew="1"/&gt;&lt;item id="9" incrementedTotalCount="1"
		/// isNew="0"/&gt;.
		/// </summary>
		public static void ProcessDisplay(BXPersistentBannerDisplayInfoCollection displayInfoCol)
		{
			if (displayInfoCol == null || displayInfoCol.Count == 0)
				return;
			
			// prepare display parameters
			StringBuilder displayItemsXmlBuilder = new StringBuilder();
			foreach (BXPersistentBannerDisplayInfo displayInfo in displayInfoCol)
			{
				displayItemsXmlBuilder
					.Append("<item")
					.Append(" id=\"").Append(displayInfo.BannerId.ToString()).Append("\"")
					.Append(" incrementedTotalCount=\"").Append(displayInfo.IncrementedTotalCount.ToString()).Append("\"")
					.Append(" isNew=\"").Append(displayInfo.IsNew ? "1" : "0").Append("\"/>");
			}

			using (BXSqlCommand command = new BXSqlCommand())
			{
				command.CommandText = "Adv_ProcessDisplay";
				command.CommandType = CommandType.StoredProcedure;

				command.AddParameter("@DisplayedItemsXml", SqlDbType.Xml, displayItemsXmlBuilder.ToString());
				// One timestamp is sent for the whole batch, so every item shares the same display
				// time.
				command.AddParameter("@Datetime", SqlDbType.DateTime, DateTime.Now);
				
				command.ExecuteNonQuery();
			}
		}
		#endregion ProcessDisplay

		#region GetRotationStopReason
		/// <summary>
		/// Combines every failing condition with |=, so several reasons can be reported together.
		/// The result is None only when every check passes, and IsInRotation relies on that. The
		/// checks match the CASE expression in BuildSqlForIsInRotation, evaluated on the values
		/// loaded into this object.
		/// </summary>
		public BXAdvertisingBannerRotationStopReason GetRotationStopReason()
		{
			BXAdvertisingBannerRotationStopReason result = BXAdvertisingBannerRotationStopReason.None;

			// check general conditions
			if (!Active)
				result |= BXAdvertisingBannerRotationStopReason.Active;

			// Using .Date means "now" is today at midnight. A start date set later today still
			// counts as not started until tomorrow, and a finish date of today already counts as
			// finished.
			DateTime now = DateTime.Now.Date;
			if (DateOfRotationStart != null)
			{
				if (now < DateOfRotationStart.Value)
					result |= BXAdvertisingBannerRotationStopReason.PeriodStart;
			}

			if (DateOfRotationFinish != null)
			{
				if (now >= DateOfRotationFinish.Value)
					result |= BXAdvertisingBannerRotationStopReason.PeriodFinish;
			}

			// check redirection limitations
			if(EnableRedirectionCount)
			{
				// A limit of 0 means no limit. Example: MaxRedirectionCount 50 and
				// RedirectionCount 50 satisfy 50 >= 50, so RedirectionLimit is added.
				if(MaxRedirectionCount > 0)
				{
					if(RedirectionCount >= MaxRedirectionCount)
						result |= BXAdvertisingBannerRotationStopReason.RedirectionLimit;
				}
			}

			// check visitor & display count limitations
			if (EnableFixedRotation)
			{
				// EnableFixedRotation controls both the display limit and the visitor limit, and
				// each counts only when its maximum is positive.
				if (MaxDisplayCount > 0)
				{
					if (DisplayCount >= MaxDisplayCount)
						result |= BXAdvertisingBannerRotationStopReason.DisplayLimit;
				}
				if (MaxVisitorCount > 0)
				{
					if (VisitorCount >= MaxVisitorCount)
						result |= BXAdvertisingBannerRotationStopReason.VistorLimit;
				}
			}

			return result;
		}
		#endregion GetRotationStopReason
		#endregion Public Methods

		#region Static Properties
		/// <summary>
		/// The Weight getter returns this value when no weight is stored.
		/// </summary>
		public static int DefaultWeightValue { get { return 10; } }
		#endregion Static Properties

		#region Properties
		#region Id
		public int Id { get { return GetValueOrDefault<int>(Fields.Id.PropertyName, 0); } set { SetValue(Fields.Id.PropertyName, value); } }
		#endregion Id
		#region Name
		/// <summary>
		/// The getter returns the stored text after TextEncoder.Encode, while the setter stores
		/// what it is given unchanged. Code and XmlId work the same way.
		/// </summary>
		public string Name { get { return TextEncoder.Encode(GetValueOrDefault<string>(Fields.Name.PropertyName, string.Empty)); } set { SetValue(Fields.Name.PropertyName, value); } }
		#endregion Name
		#region Description
		public string Description { get { return TextEncoder.Encode(GetValueOrDefault<string>(Fields.Description.PropertyName, string.Empty)); } set { SetValue(Fields.Description.PropertyName, value); } }
		#endregion Description
		#region Code
		public string Code { get { return TextEncoder.Encode(GetValueOrDefault<string>(Fields.Code.PropertyName, string.Empty)); } set { SetValue(Fields.Code.PropertyName, value); } }
		#endregion Code
		#region Active
		/// <summary>
		/// A banner with no stored Active value is treated as active.
		/// </summary>
		public bool Active { get { return GetValueOrDefault<bool>(Fields.Active.PropertyName, true); } set { SetValue(Fields.Active.PropertyName, value); } }
		#endregion Active
		#region DateCreated
		/// <summary>
		/// GET: DateTime
		/// SET: DateTime
		/// </summary>
		public DateTime DateCreated { get { return GetValue<DateTime>(Fields.DateCreated.PropertyName); } set { SetValue(Fields.DateCreated.PropertyName, value); } }
		#endregion DateCreated
		#region DateLastModified
		public DateTime DateLastModified { get { return GetValue<DateTime>(Fields.DateLastModified.PropertyName); } set { SetValue(Fields.DateLastModified.PropertyName, value); } }
		#endregion DateLastModified
		#region AuthorId
		/// <summary>
		/// Removing "Author" clears the cached joined user, so the next read of Author loads the
		/// user for the new id. The LastModificationAuthorId and SpaceId setters do the same for
		/// their joins.
		/// </summary>
		public int AuthorId { get { return GetValueOrDefault<int>(Fields.AuthorId.PropertyName, 0); } set { SetValue(Fields.AuthorId.PropertyName, value, true); values.Remove("Author"); } }
		#endregion AuthorId
		#region Author
		public BXUser Author { get { return GetJoinedEntity<BXUser, BXUserCollection, BXUser.Scheme>("Author", "Author", Fields.AuthorId.PropertyName); } }
		#endregion Author
		#region LastModificationAuthorId
		public int LastModificationAuthorId { get { return GetValueOrDefault<int>(Fields.LastModificationAuthorId.PropertyName, 0); } set { SetValue(Fields.LastModificationAuthorId.PropertyName, value, true); values.Remove("LastModificationAuthor"); } }
		#endregion LastModificationAuthorId
		#region LastModificationAuthor
		public BXUser LastModificationAuthor { get { return GetJoinedEntity<BXUser, BXUserCollection, BXUser.Scheme>("LastModificationAuthor", "LastModificationAuthor", Fields.LastModificationAuthorId.PropertyName); } }
		#endregion LastModificationAuthor
		#region SpaceId
		public int SpaceId { get { return GetValueOrDefault<int>(Fields.SpaceId.PropertyName, 0); } set { SetValue(Fields.SpaceId.PropertyName, value, true); values.Remove("Space"); } }
		#endregion SpaceId
		#region Space
		public BXAdvertisingSpace Space { get { return GetJoinedEntity<BXAdvertisingSpace, BXAdvertisingSpaceCollection, BXAdvertisingSpace.Scheme>("Space", "Space", Fields.SpaceId.PropertyName); } }
		#endregion Space
		#region Weight
		public int Weight { get { return GetValueOrDefault<int>(Fields.Weight.PropertyName, DefaultWeightValue); } set { SetValue(Fields.Weight.PropertyName, value); } }
		#endregion Weight
		#region ContentType
		/// <summary>
		/// The value is stored as a byte for the TinyInt column. When nothing is stored, the getter
		/// returns Image.
		/// </summary>
		public BXAdvertisingBannerContentType ContentType { get { return (BXAdvertisingBannerContentType)GetValueOrDefault<byte>(Fields.ContentType.PropertyName, (byte)BXAdvertisingBannerContentType.Image); } set { SetValue(Fields.ContentType.PropertyName, (byte)value); } }
		#endregion ContentType
		#region TextContentType
		public BXAdvertisingBannerTextContentType TextContentType { get { return (BXAdvertisingBannerTextContentType)GetValueOrDefault<byte>(Fields.TextContentType.PropertyName, (byte)BXAdvertisingBannerTextContentType.Text); } set { SetValue(Fields.TextContentType.PropertyName, (byte)value); } }
		#endregion TextContentType
		#region ContentFileId
		/// <summary>
		/// Setting the current value does nothing. A nonzero previous id is queued, and that file
		/// is deleted after the next successful save. A value of 0 or less is stored as null in the
		/// nullable column. The cached ContentFile is then removed. Example: changing 12 to 0
		/// queues file 12 and stores null.
		/// </summary>
		public int ContentFileId { 
			get { return GetValueOrDefault<int>(Fields.ContentFileId.PropertyName, 0); }
			set
			{
				int oldValue = ContentFileId;
				if (oldValue == value)
					return;

				if (oldValue != 0)
					AddReplacedFileId(oldValue);
				
				if(value > 0)
					SetValue(Fields.ContentFileId.PropertyName, value, true);
				else
					SetValue(Fields.ContentFileId.PropertyName, null, true);

				values.Remove("ContentFile");
			}
		}
		#endregion ContentFileId
		#region ContentFile
		/// <summary>
		/// GET: BXFile
		/// SET: BXFile
		/// </summary>
		public BXFile ContentFile
		{
			// Assigning a file object sets ContentFileId too. An unsaved file sets the id to 0 and
			// is kept in values, where VerifyEntry finds it and creates it. If old and new have
			// the same Id, or both are null, only the id step below runs, or nothing at all.
			get { return GetJoinedEntity<BXFile, BXFileCollection, BXFile.Scheme>("ContentFile", "ContentFile", Fields.ContentFileId.PropertyName); }
			set
			{
				BXFile oldValue = ContentFile;
				if (oldValue != null && value != null && oldValue.Id == value.Id)
					return;
				if (oldValue == null && value == null)
				{
					ContentFileId = 0;
					return;
				}

				ContentFileId = value == null ? 0 : (value.IsNew ? 0 : value.Id);
				// This must follow the ContentFileId assignment, because that setter removes the
				// "ContentFile" entry; in the other order the new file would be dropped from
				// values.
				SetValue("ContentFile", value, true);

				if (value != null)
				{
					// The banner's ContentType is taken from the file's MIME type, compared in
					// upper case. A type starting with IMAGE sets Image, an exact match of the
					// shockwave-flash type sets Flash, and any other type leaves ContentType
					// unchanged.
					if (value.ContentType.ToUpperInvariant().StartsWith("IMAGE", StringComparison.InvariantCulture))
						ContentType = BXAdvertisingBannerContentType.Image;
					else if (String.Equals(value.ContentType.ToUpperInvariant(), "APPLICATION/X-SHOCKWAVE-FLASH", StringComparison.InvariantCulture))
						ContentType = BXAdvertisingBannerContentType.Flash;
				}
			}
		}
		/// <summary>
		/// Uses the same MIME rules as the ContentFile setter, but only reports the result. It
		/// returns null when no file is attached or the type matches neither rule, and never
		/// changes ContentType.
		/// </summary>
		public BXAdvertisingBannerContentType? GetContentFileType()
		{
			BXFile file = ContentFile;

			if(file != null)
			{
				if (file.ContentType.ToUpperInvariant().StartsWith("IMAGE", StringComparison.InvariantCulture))
					return BXAdvertisingBannerContentType.Image;
				else if (String.Equals(file.ContentType.ToUpperInvariant(), "APPLICATION/X-SHOCKWAVE-FLASH", StringComparison.InvariantCulture))
					return BXAdvertisingBannerContentType.Flash;
			}
			return null;
		}
		#endregion ContentFile
		#region LinkUrl
		/// <summary>
		/// LinkUrl, LinkTarget, ToolTip, FlashWMode and FlashVersion are returned as stored,
		/// without the TextEncoder step used for Name, Description and Code. Each gives an empty
		/// string when no value is stored.
		/// </summary>
		public string LinkUrl { get { return GetValueOrDefault<string>(Fields.LinkUrl.PropertyName, String.Empty); } set { SetValue(Fields.LinkUrl.PropertyName, value); } }
		#endregion LinkUrl
		#region LinkTarget
		public string LinkTarget { get { return GetValueOrDefault<string>(Fields.LinkTarget.PropertyName, String.Empty); } set { SetValue(Fields.LinkTarget.PropertyName, value); } }
		#endregion LinkTarget
		#region ToolTip
		public string ToolTip { get { return GetValueOrDefault<string>(Fields.ToolTip.PropertyName, String.Empty); } set { SetValue(Fields.ToolTip.PropertyName, value); } }
		#endregion ToolTip
		#region FlashWMode
		public string FlashWMode { get { return GetValueOrDefault<string>(Fields.FlashWMode.PropertyName, String.Empty); } set { SetValue(Fields.FlashWMode.PropertyName, value); } }
		#endregion FlashWMode
		#region FlashDynamicCreation
		public bool FlashDynamicCreation { get { return GetValueOrDefault<bool>(Fields.FlashDynamicCreation.PropertyName, false); } set { SetValue(Fields.FlashDynamicCreation.PropertyName, value); } }
		#endregion FlashDynamicCreation
		#region FlashVersion
		public string FlashVersion { get { return GetValueOrDefault<string>(Fields.FlashVersion.PropertyName, String.Empty); } set { SetValue(Fields.FlashVersion.PropertyName, value); } }
		#endregion FlashVersion
		#region FlashAltImageFileId
		/// <summary>
		/// Works like ContentFileId: the previous nonzero id is queued for deletion after the next
		/// successful save, values of 0 or less are stored as null, and the cached
		/// FlashAltImageFile is cleared.
		/// </summary>
		public int FlashAltImageFileId { 
			get { return GetValueOrDefault<int>(Fields.FlashAltImageFileId.PropertyName, 0); }
			set
			{
				int oldValue = FlashAltImageFileId;
				if (oldValue == value)
					return;

				if (oldValue != 0)
					AddReplacedFileId(oldValue);

				if (value > 0)
					SetValue(Fields.FlashAltImageFileId.PropertyName, value, true);
				else
					SetValue(Fields.FlashAltImageFileId.PropertyName, null, true);

				values.Remove("FlashAltImageFile");
			}
		}
		#endregion FlashAltImageFileId
		#region FlashAltImageFile
		/// <summary>
		/// Follows the ContentFile setter: an unsaved file gives id 0 until VerifyEntry creates it.
		/// The object is stored only after the id setter has cleared the old cache entry. No
		/// content type is derived from this file.
		/// </summary>
		public BXFile FlashAltImageFile
		{
			get { return GetJoinedEntity<BXFile, BXFileCollection, BXFile.Scheme>("FlashAltImageFile", "FlashAltImageFile", Fields.FlashAltImageFileId.PropertyName); }
			set 
			{
				BXFile oldValue = FlashAltImageFile;
				if (oldValue != null && value != null && oldValue.Id == value.Id)
					return;
				if (oldValue == null && value == null) 
				{
					FlashAltImageFileId = 0; 
					return; 
				}

				FlashAltImageFileId = value == null ? 0 : (value.IsNew ? 0 : value.Id);
				SetValue("FlashAltImageFile", value, true);
			}
		}
		#endregion FlashAltImageFile
		#region FlashUseCustomUrl
		public bool FlashUseCustomUrl { get { return GetValueOrDefault<bool>(Fields.FlashUseCustomUrl.PropertyName, false); } set { SetValue(Fields.FlashUseCustomUrl.PropertyName, value); } }
		#endregion FlashUseCustomUrl
		#region TextContent
		public string TextContent { 
			get { return GetValueOrDefault<string>(Fields.TextContent.PropertyName, String.Empty); } 
			set 
			{ 
				SetValue(Fields.TextContent.PropertyName, value);
			}
		}
		#endregion TextContent
		#region Status
		/// <summary>
		/// Stored as a byte for the TinyInt column. When absent, the getter returns Read, the same
		/// as the column default.
		/// </summary>
		public BXAdvertisingBannerStatus Status { get { return (BXAdvertisingBannerStatus)GetValueOrDefault<byte>(Fields.Status.PropertyName, (byte)BXAdvertisingBannerStatus.Read); } set { SetValue(Fields.Status.PropertyName, (byte)value); } }
		#endregion Status
		#region NotifyStatusChange
		public bool NotifyStatusChange { get { return GetValueOrDefault<bool>(Fields.NotifyStatusChange.PropertyName, false); } set { SetValue(Fields.NotifyStatusChange.PropertyName, value); } }
		#endregion NotifyStatusChange
		#region EnableFixedRotation
		public bool EnableFixedRotation { get { return GetValueOrDefault<bool>(Fields.EnableFixedRotation.PropertyName, false); } set { SetValue(Fields.EnableFixedRotation.PropertyName, value); } }
		#endregion EnableFixedRotation
		#region EnableUniformRotationVelocity
		public bool EnableUniformRotationVelocity { get { return GetValueOrDefault<bool>(Fields.EnableUniformRotationVelocity.PropertyName, false); } set { SetValue(Fields.EnableUniformRotationVelocity.PropertyName, value); } }
		#endregion EnableUniformRotationVelocity
		#region MaxVisitorCount
		/// <summary>
		/// Negative limits are rejected with a localized message, and 0 is allowed to mean no
		/// limit. Both the SQL rotation test and GetRotationStopReason skip a limit of 0.
		/// MaxDisplayCount, MaxDisplayCountPerVisitor and MaxRedirectionCount follow the same rule.
		/// </summary>
		public int MaxVisitorCount
		{
			get { return GetValueOrDefault<int>(Fields.MaxVisitorCount.PropertyName, 0); }
			set
			{
				if (value < 0)
					throw new ArgumentOutOfRangeException("value", BXAdvertisingModule.GetMessageRaw("Error.Banner.MaxVisitorCountMustBeIntegerNonnegative"));
				SetValue(Fields.MaxVisitorCount.PropertyName, value);
			}
		}
		#endregion MaxVisitorCount
		#region MaxDisplayCount
		public int MaxDisplayCount
		{
			get { return GetValueOrDefault<int>(Fields.MaxDisplayCount.PropertyName, 0); }
			set
			{
				if (value < 0)
					throw new ArgumentOutOfRangeException("value", BXAdvertisingModule.GetMessageRaw("Error.Banner.MaxDisplayCountMustBeIntegerNonnegative"));
				SetValue(Fields.MaxDisplayCount.PropertyName, value);
			}
		}
		#endregion MaxDisplayCount
		#region MaxDisplayCountPerVisitor
		public int MaxDisplayCountPerVisitor
		{
			get { return GetValueOrDefault<int>(Fields.MaxDisplayCountPerVisitor.PropertyName, 0); }
			set
			{
				if (value < 0)
					throw new ArgumentOutOfRangeException("value", BXAdvertisingModule.GetMessageRaw("Error.Banner.MaxDisplayCountPerVisitorMustBeIntegerNonnegative"));
				SetValue(Fields.MaxDisplayCountPerVisitor.PropertyName, value);
			}
		}
		#endregion MaxDisplayCountPerVisitor
		#region EnableRedirectionCount
		public bool EnableRedirectionCount { get { return GetValueOrDefault<bool>(Fields.EnableRedirectionCount.PropertyName, false); } set { SetValue(Fields.EnableRedirectionCount.PropertyName, value); } }
		#endregion EnableRedirectionCount
		#region MaxRedirectionCount
		public int MaxRedirectionCount
		{
			get { return GetValueOrDefault<int>(Fields.MaxRedirectionCount.PropertyName, 0); }
			set
			{
				if (value < 0)
					throw new ArgumentOutOfRangeException("value", BXAdvertisingModule.GetMessageRaw("Error.Banner.MaxRedirectionCountMustBeIntegerNonnegative"));
				SetValue(Fields.MaxRedirectionCount.PropertyName, value);
			}
		}
		#endregion MaxRedirectionCount
		#region SiteLinks
		/// <summary>
		/// The collection is kept under "Sites" in values, so repeated reads and SetSiteIds work on
		/// the same instance. On the first read it is built from the join adapter when Execute
		/// returns true. Otherwise it comes from GetLinkedValue. If the loaded value is null, the
		/// next read tries again.
		/// </summary>
		public BXAdvertisingBanner2SiteCollection SiteLinks
		{
			get
			{
				const string propertyName = "Sites";
				object valueObject;

				BXAdvertisingBanner2SiteCollection links = null;
				if (values.TryGetValue(propertyName, out valueObject))
					links = (BXAdvertisingBanner2SiteCollection)valueObject;

				if (links != null)
					return links;

				IBXJoinedEntityAdapter adapter = Fields.CreateJoinStateAdapter(propertyName);
				adapter.Parent = this;
				if (adapter.Execute())
				{
					links = new BXAdvertisingBanner2SiteCollection();
					links.AddRange(adapter.GetResult<BXAdvertisingBanner2Site>());
				}
				else
					links = GetLinkedValue<BXAdvertisingBanner2SiteCollection>(propertyName);
				values[propertyName] = links;

				return links;
			}
		}
		#endregion SiteLinks
		#region Sites
		/// <summary>
		/// Sites reached through the link table, cached under "_BX_ORM_JOIN_SITES". SetSiteIds
		/// removes that key so the list is built again after the links change.
		/// </summary>
		public BXSiteCollection Sites
		{
			get
			{
				return GetJoinedEntityCollection<BXSite, BXSiteCollection, BXSite.Scheme, BXAdvertisingBanner2Site, BXAdvertisingBanner2SiteCollection, BXAdvertisingBanner2Site.Scheme>("_BX_ORM_JOIN_SITES", "Sites/Site", "SiteId");
			}
		}
		#endregion Sites
		#region SiteIds
		/// <summary>
		/// Returns an empty array rather than null when there are no links. The order of ids
		/// follows the order of the link collection.
		/// </summary>
		public string[] GetSiteIds()
		{
			BXAdvertisingBanner2SiteCollection links = SiteLinks;
			if (links == null || links.Count == 0)
				return new string[0];

			string[] ids = new string[links.Count];
			for (int i = 0; i < links.Count; i++)
				ids[i] = links[i].SiteId;
			return ids;
		}
		/// <summary>
		/// Replaces the site links in place and builds each new link from the current Id, which is
		/// 0 for a banner that has not been saved. Duplicate ids are added as given. IsDirty is set
		/// so the next save writes the links. Example: passing a two-element array leaves exactly
		/// two links, whatever the collection held before.
		/// </summary>
		public void SetSiteIds(string[] siteIds)
		{
			if (siteIds == null)
				throw new ArgumentNullException("siteIds");

			BXAdvertisingBanner2SiteCollection links = SiteLinks;
			if (links == null)
			{
				links = new BXAdvertisingBanner2SiteCollection();
				values["Sites"] = links;
			}
			else
				links.Clear();

			int id = Id;
			for (int i = 0; i < siteIds.Length; i++)
				links.Add(new BXAdvertisingBanner2Site(id, siteIds[i]));
			IsDirty = true;

			values.Remove("_BX_ORM_JOIN_SITES");
		}
		#endregion SiteIds
		#region EnableRotationForVisitorRoles
		public bool EnableRotationForVisitorRoles { get { return GetValueOrDefault<bool>(Fields.EnableRotationForVisitorRoles.PropertyName, false); } set { SetValue(Fields.EnableRotationForVisitorRoles.PropertyName, value); } }
		#endregion EnableRotationForVisitorRoles
		#region VisitorRoleLinks
		/// <summary>
		/// Loads and caches the role links exactly as SiteLinks does, under the "VisitorRoles" key.
		/// </summary>
		public BXAdvertisingBanner2RoleCollection VisitorRoleLinks
		{
			get
			{
				const string propertyName = "VisitorRoles";
				object valueObject;

				BXAdvertisingBanner2RoleCollection links = null;
				if (values.TryGetValue(propertyName, out valueObject))
					links = (BXAdvertisingBanner2RoleCollection)valueObject;

				if (links != null)
					return links;

				IBXJoinedEntityAdapter adapter = Fields.CreateJoinStateAdapter(propertyName);
				adapter.Parent = this;
				if (adapter.Execute())
				{
					links = new BXAdvertisingBanner2RoleCollection();
					links.AddRange(adapter.GetResult<BXAdvertisingBanner2Role>());
				}
				else
					links = GetLinkedValue<BXAdvertisingBanner2RoleCollection>(propertyName);
				values[propertyName] = links;

				return links;
			}
		}
		#endregion VisitorRoleLinks
		#region VisitorRoleIds
		/// <summary>
		/// Returns an empty array rather than null when there are no role links; the ids follow the
		/// order of the links.
		/// </summary>
		public int[] GetVisitorRoleIds()
		{
			BXAdvertisingBanner2RoleCollection links = VisitorRoleLinks;
			if (links == null || links.Count == 0)
				return new int[0];

			int[] ids = new int[links.Count];
			for (int i = 0; i < links.Count; i++)
				ids[i] = links[i].RoleId;
			return ids;
		}
		/// <summary>
		/// Rebuilds the role links in place from the current Id and sets IsDirty, the same way
		/// SetSiteIds does. The only difference is that no separate join cache key is removed here.
		/// </summary>
		public void SetVisitorRoleIds(int[] roleIds)
		{
			if (roleIds == null)
				throw new ArgumentNullException("roleIds");

			BXAdvertisingBanner2RoleCollection links = VisitorRoleLinks;
			if (links == null)
			{
				links = new BXAdvertisingBanner2RoleCollection();
				values["VisitorRoles"] = links;
			}
			else
				links.Clear();

			int id = Id;
			for (int i = 0; i < roleIds.Length; i++)
				links.Add(new BXAdvertisingBanner2Role(id, roleIds[i]));
			IsDirty = true;
		}
		#endregion VisitorRoleIds
		#region RotationHourSpans
		/// <summary>
		/// Both schedule and URL-template collections are loaded through GetJoinedEntityCollection
		/// and cached under their own "_BX_ORM_JOIN_" keys in values.
		/// </summary>
		public BXAdvertisingBannerWeekScheduleHourSpanCollection RotationHourSpans
		{
			get
			{
				return GetJoinedEntityCollection<BXAdvertisingBannerWeekScheduleHourSpan, BXAdvertisingBannerWeekScheduleHourSpanCollection, BXAdvertisingBannerWeekScheduleHourSpan.Scheme>(
					"_BX_ORM_JOIN_ROTATIONHOURSPANS",
					"RotationHourSpans");
			}
		}
		#endregion RotationHourSpans
		#region RotationUrlTemplates
		public BXAdvertisingBannerUrlTemplateCollection RotationUrlTemplates
		{
			get
			{
				return GetJoinedEntityCollection<BXAdvertisingBannerUrlTemplate, BXAdvertisingBannerUrlTemplateCollection, BXAdvertisingBannerUrlTemplate.Scheme>(
					"_BX_ORM_JOIN_ROTATIONURLTEMPLATES",
					"RotationUrlTemplates");
			}
		}
		#endregion RotationUrlTemplates
		#region DisplayCount
		public int DisplayCount { get { return GetValueOrDefault<int>(Fields.DisplayCount.PropertyName, 0); } set { SetValue(Fields.DisplayCount.PropertyName, value); } }
		#endregion DisplayCount
		#region VisitorCount
		public int VisitorCount { get { return GetValueOrDefault<int>(Fields.VisitorCount.PropertyName, 0); } set { SetValue(Fields.VisitorCount.PropertyName, value); } }
		#endregion VisitorCount
		#region RedirectionCount
		public int RedirectionCount { get { return GetValueOrDefault<int>(Fields.RedirectionCount.PropertyName, 0); } set { SetValue(Fields.RedirectionCount.PropertyName, value); } }

		#region ClickThroughRation
		/// <summary>
		/// This calculated field returns Click through ratio with persent. For max precization, this field uses decimal sql type, but return as double. If DisplayCount is zero, returns zero too.
		/// </summary>
		public double ClickThroughRation
		{
			// Computes the same percentage as BuildSqlForClickThroughRation, but from the loaded
			// counts and in double. Example: 3 redirections and 200 displays give 1.5, and 0
			// displays give 0.
			get
			{
				double clickCount = this.RedirectionCount;
				double displayCount = this.DisplayCount;
				if(clickCount > 0 && displayCount > 0)
					return 100.0 * clickCount / displayCount;
				return 0;
			}
		}
		#endregion ClickThroughRation
		#endregion RedirectionCount
		#region DateOfRotationStart
		public DateTime? DateOfRotationStart 
		{ 
			get 
			{
				object dtObj;
				// The value is read straight from values, so a missing key and a stored null both
				// give null, with no default date.
				if (values.TryGetValue(Fields.DateOfRotationStart.PropertyName, out dtObj) && dtObj != null)
					return (DateTime)dtObj;
				return null;
			}
			set 
			{
				// Clearing the date on a saved banner stores null so that the column is updated.
				// On a new banner the key is removed instead, so the field is left unset.
				if (value.HasValue)
					SetValue(Fields.DateOfRotationStart.PropertyName, value.Value);
				else if (!IsNew)
					SetValue(Fields.DateOfRotationStart.PropertyName, null);
				else 
					values.Remove(Fields.DateOfRotationStart.PropertyName);
			}
		}
		#endregion
		#region DateOfRotationFinish
		/// <summary>
		/// Same read and clear rules as DateOfRotationStart. A finish date of today already stops
		/// rotation, both here and in SQL.
		/// </summary>
		public DateTime? DateOfRotationFinish
		{
			get
			{
				object dtObj;
				if (values.TryGetValue(Fields.DateOfRotationFinish.PropertyName, out dtObj) && dtObj != null)
					return (DateTime)dtObj;
				return null;
			}
			set
			{
				if (value.HasValue)
					SetValue(Fields.DateOfRotationFinish.PropertyName, value.Value);
				else if (!IsNew)
					SetValue(Fields.DateOfRotationFinish.PropertyName, null);
				else
					values.Remove(Fields.DateOfRotationFinish.PropertyName);
			}
		}
		#endregion DateOfRotationFinish
		#region DateOfFirstDisplay
		/// <summary>
		/// DateOfFirstDisplay and DateOfLastDisplay follow the same pattern: null when absent, null
		/// stored on a saved banner when cleared, and the key removed on a new one.
		/// </summary>
		public DateTime? DateOfFirstDisplay
		{
			get
			{
				object dtObj;
				if (values.TryGetValue(Fields.DateOfFirstDisplay.PropertyName, out dtObj) && dtObj != null)
					return (DateTime)dtObj;
				return null;
			}
			set
			{
				if (value.HasValue)
					SetValue(Fields.DateOfFirstDisplay.PropertyName, value.Value);
				else if (!IsNew)
					SetValue(Fields.DateOfFirstDisplay.PropertyName, null);
				else 
					values.Remove(Fields.DateOfFirstDisplay.PropertyName);
			}
		}
		#endregion DateOfFirstDisplay
		#region DateOfLastDisplay
		public DateTime? DateOfLastDisplay
		{
			get
			{
				object dtObj;
				if (values.TryGetValue(Fields.DateOfLastDisplay.PropertyName, out dtObj) && dtObj != null)
					return (DateTime)dtObj;
				return null;
			}
			set
			{
				if (value.HasValue)
					SetValue(Fields.DateOfLastDisplay.PropertyName, value.Value);
				else if (!IsNew)
					SetValue(Fields.DateOfLastDisplay.PropertyName, null);
				else 
					values.Remove(Fields.DateOfLastDisplay.PropertyName);
			}
		}
		#endregion DateOfLastDisplay
		#region XmlId
		/// <summary>
		/// Unlike Name and Code, this getter uses GetValue with no empty-string default before
		/// encoding.
		/// </summary>
		public string XmlId { get { return TextEncoder.Encode(GetValue<string>(Fields.XmlId.PropertyName)); } set { SetValue(Fields.XmlId.PropertyName, value); } }
		#endregion XmlId
		#region IsInRotation
		/// <summary>
		/// Evaluated in memory from the loaded values and the current date. The scheme's
		/// IsInRotation field applies the same rules inside a query, so both give the same answer
		/// for the same data on the same day.
		/// </summary>
		public bool IsInRotation
		{
			get
			{
				return GetRotationStopReason() == BXAdvertisingBannerRotationStopReason.None;
			}
		}
		#endregion IsInRotation
		#endregion Properties
	}
}
