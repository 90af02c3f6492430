/*
 * Defines a stored custom field that belongs to an owning entity: the nested Scheme maps each
 * property key to a column of b_Custom_Field and links localization rows to the field's Id.
 * Properties read and write through the base entity's value store, and owner, name, type and
 * Multiple can be assigned only while the entity is new. Before a save, VerifyEntry normalizes a
 * new field's name with CorrectName, rejects reserved names, and rejects a name already used for
 * the same owner (CheckUnique queries the table). It then writes the lazily loaded Settings bag
 * back as a serialized string. Labels and messages are read from the localization collection,
 * trying the current locale first and then the default one. Creating the field also registers it
 * with BXCustomEntityManager, and deleting it unregisters it and deletes its enum items in the
 * same transaction.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Nordenex.DataLayer;
using System.Data;
using Nordenex.Services.Text;
using Nordenex.DataTypes;
using Nordenex.Services;
using Nordenex.Security;
using Nordenex.UI;

namespace Nordenex
{
    /// <summary>
    /// The type arguments tie the entity to its collection type and to the nested Scheme, whose
    /// keys ("Id", "Name", …) are the strings GetValue and SetValue use below.
    /// </summary>
    public class BXCustomField : BXEntity<BXCustomField, BXCustomFieldCollection, BXCustomField.Scheme>
    {
        #region Nested types

        public class Scheme : BXScheme<Scheme>
        {
            /// <summary>
            /// A static constructor runs once, before Scheme is first used, so the table and its
            /// field mapping are registered a single time.
            /// </summary>
            static Scheme()
            {
                SetTable("b_Custom_Field", "cf");
                // The first argument is the property key used throughout this class; the column
                // name can differ from it, as with OwnerEntityId stored in EntityID and Name
                // stored in FieldName.
                AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
                AddField("OwnerEntityId", new BXTableField("EntityID", SqlDbType.NVarChar, 50, false));
                AddField("Name", new BXTableField("FieldName", SqlDbType.NVarChar, byte.MaxValue, false));
                AddField("CustomTypeId", new BXTableField("CustomTypeID", SqlDbType.NVarChar, byte.MaxValue, false));
                AddField("XmlId", new BXTableField("XmlID", SqlDbType.NVarChar, byte.MaxValue, true));
                AddField("Sort", new BXTableField("Sort", SqlDbType.Int, false, 500));
                AddField("Multiple", new BXTableField("Multiple", SqlDbType.Bit, false, false));
                AddField("Mandatory", new BXTableField("Mandatory", SqlDbType.Bit, false, false));
                AddField("ShowInFilter", new BXTableField("ShowInFilter", SqlDbType.Int, false, 0));
                AddField("ShowInList", new BXTableField("ShowInList", SqlDbType.Bit, false, true));
                AddField("EditInList", new BXTableField("EditInList", SqlDbType.Bit, false, true));
                AddField("IsSearchable", new BXTableField("IsSearchable", SqlDbType.Bit, false, false));
                AddField("Settings", new BXTableField("Settings", SqlDbType.NVarChar, 0, true));
                // Localization is not a column of this table: it links BXCustomFieldLocalization
                // records by their FieldId against this scheme's Id field.
                AddField("Localization", new BXLinkedField<BXCustomFieldLocalization, BXCustomFieldLocalizationCollection, BXCustomFieldLocalization.Scheme>(
                    "Localization",
                    BXCustomFieldLocalization.Fields.FieldId,
                    SelectField("Id").Name,
                    new BXSchemeFieldBase.BXAssignField(SelectField("Id"), "FieldId", string.Empty, false)));
            }

            /// <summary>
            /// Each accessor returns the field registered under the same key in the static
            /// constructor.
            /// </summary>
            public BXSchemeFieldBase Id { get { return GetField("Id"); } }
            public BXSchemeFieldBase OwnerEntityId { get { return GetField("OwnerEntityId"); } }
            public BXSchemeFieldBase Name { get { return GetField("Name"); } }
            public BXSchemeFieldBase CustomTypeId { get { return GetField("CustomTypeId"); } }
            public BXSchemeFieldBase XmlId { get { return GetField("XmlId"); } }
            public BXSchemeFieldBase Sort { get { return GetField("Sort"); } }
            public BXSchemeFieldBase Multiple { get { return GetField("Multiple"); } }
            public BXSchemeFieldBase Mandatory { get { return GetField("Mandatory"); } }
            public BXSchemeFieldBase ShowInFilter { get { return GetField("ShowInFilter"); } }
            public BXSchemeFieldBase ShowInList { get { return GetField("ShowInList"); } }
            public BXSchemeFieldBase EditInList { get { return GetField("EditInList"); } }
            public BXSchemeFieldBase IsSearchable { get { return GetField("IsSearchable"); } }
            public BXSchemeFieldBase Settings { get { return GetField("Settings"); } }
            /// <summary>
            /// Casting the linked field's scheme lets callers reach the localization fields through
            /// this scheme.
            /// </summary>
            public BXCustomFieldLocalization.Scheme Localization { get { return (BXCustomFieldLocalization.Scheme)((BXLinkedField)GetField("Localization")).Scheme; } }
        }

        #endregion

        #region Overrides

        public override string ModuleId
        {
            get { return "Main"; }
        }

        public override string EntityId
        {
            get { return "CustomField"; }
        }

        #endregion

        /// <summary>
        /// CorrectName checks characters against this set only after upper-casing, so lowercase
        /// Latin letters survive and any other character becomes an underscore.
        /// </summary>
        private const string allowedSymbols = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789_";
        /// <summary>
        /// VerifyEntry compares these against the corrected, upper-cased name, so input such as "
        /// value " is rejected as well.
        /// </summary>
        private static readonly string[] illegalNames = new string[] { "VALUE", "VALUEID", "VALUEINT", "VALUEDOUBLE", "VALUEDATE" };
        /// <summary>
        /// Holds the deserialized Settings bag; null means the column has not been read yet.
        /// VerifyEntry serializes it back, so edits made to the bag are saved with the entity.
        /// </summary>
        private BXParamsBag<object> settings; 

        #region BDAdditionalDataProxy

        public int Id
        {
			get { return GetValue<int>("Id"); }
        }

        public string OwnerEntityId
        {
			get { return GetValue<string>("OwnerEntityId"); }
			set
			{
				// Assignment is allowed only before the first save; the four-argument constructor
				// sets this while the entity is still new.
				if (!IsNew)
					throw new InvalidOperationException(string.Format(BXLoc.GetModuleMessage("main", "CustomField.FormatException.ChangeIsAllowedForNewEntitiesOnly"), "EntityId"));

				SetValue("OwnerEntityId", value);
			}
        }

        public string Name
        {
			get { return GetValue<string>("Name"); }
			set
			{
				// The name is stored exactly as given; it is upper-cased and cleaned only in
				// VerifyEntry, when a new field is saved.
				if (!IsNew)
					throw new InvalidOperationException(string.Format(BXLoc.GetModuleMessage("main", "CustomField.FormatException.ChangeIsAllowedForNewEntitiesOnly"), "Name"));

				SetValue("Name", value);
			}
        }

        public string CustomTypeId
        {
			get { return GetValue<string>("CustomTypeId"); }
			set
			{
				if (!IsNew)
					throw new InvalidOperationException(string.Format(BXLoc.GetModuleMessage("main", "CustomField.FormatException.ChangeIsAllowedForNewEntitiesOnly"), "CustomTypeId"));

				SetValue("CustomTypeId", value);
			}
        }

        public string XmlId
        {
			get { return GetValue<string>("XmlId"); }
			set { SetValue("XmlId", value); }
        }

        public int Sort
        {
			get { return GetValue<int>("Sort"); }
			set { SetValue("Sort", value); }
        }

        public bool Multiple
        {
			get { return GetValue<bool>("Multiple"); }
			set
			{
				// Like owner, name and type, Multiple is fixed once the field exists.
				if (!IsNew)
					throw new InvalidOperationException(string.Format(BXLoc.GetModuleMessage("main", "CustomField.FormatException.ChangeIsAllowedForNewEntitiesOnly"), "Multiple"));

				SetValue("Multiple", value);
			}
        }

        public bool Mandatory
        {
			get { return GetValue<bool>("Mandatory"); }
			set { SetValue("Mandatory", value); }
        }

        public BXCustomFieldFilterVisibility ShowInFilter
        {
			// The column holds an int; a C# enum cast does not validate, so a stored number with
			// no named member still comes back as that value.
			get { return (BXCustomFieldFilterVisibility)GetValue<int>("ShowInFilter"); }
			set { SetValue("ShowInFilter", (int)value); }
        }

        public bool ShowInList
        {
			get { return GetValue<bool>("ShowInList"); }
			set { SetValue("ShowInList", value); }
        }

        public bool EditInList
        {
			get { return GetValue<bool>("EditInList"); }
			set { SetValue("EditInList", value); }
        }

        public bool IsSearchable
        {
			get { return GetValue<bool>("IsSearchable"); }
			set { SetValue("IsSearchable", value); }
        }


        public BXParamsBag<object> Settings
        {
			get
			{
				// The bag is deserialized on first access only, so later reads and edits share one
				// instance.
				if (settings == null)
				{
					settings = BXSerializer.Deserialize(GetValue<string>("Settings")) as BXParamsBag<object>;
					// If the stored string does not deserialize to a BXParamsBag<object>, an empty
					// bag is used, and VerifyEntry will save that empty bag.
					if (settings == null)
						settings = new BXParamsBag<object>();
				}
				return settings;
			}
		}

        public BXCustomFieldLocalizationCollection Localization
        {
			get
			{
				const string propName = "Localization";
				object obj;
				BXCustomFieldLocalizationCollection result = null;
				// A collection already kept in the value store under "Localization" is reused; a
				// missing or null entry triggers a load.
				if (values.TryGetValue(propName, out obj))
				{
					result = (BXCustomFieldLocalizationCollection)obj;
				}
				if (result != null)
					return result;

				// A join-state adapter with this entity as parent is tried first; when it does not
				// execute, the collection is loaded through GetLinkedValue.
				var adapter = Fields.CreateJoinStateAdapter(propName);
				adapter.Parent = this;
				if (adapter.Execute())
				{
					result = new BXCustomFieldLocalizationCollection();
					result.AddRange(adapter.GetResult<BXCustomFieldLocalization>());
				}
				else
				{
					result = GetLinkedValue<BXCustomFieldLocalizationCollection>(propName);
				}

				// Caching the result means the repeated GetMessage calls made by the label
				// properties do not reload localizations.
				values[propName] = result;
				return result;
			}
        }

        public string CorrectedName
        {
            // Calling CorrectName here throws ArgumentNullException when Name is null.
            get { return CorrectName(Name); }
        }

        public bool IsUnique
        {
            // Each read runs a database query against the owner and the corrected name.
            get { return CheckUnique(OwnerEntityId, Name); }
        }

        public string EditFormLabel
        {
            get
            {
                // When no localized text exists in either locale, the raw Name is shown instead,
                // then encoded with the entity's TextEncoder.
                string s = GetMessage("EditFormLabel");
                if (String.IsNullOrEmpty(s))
                    s = Name;
                return TextEncoder.Encode(s);
            }
        }

        public string ListColumnLabel
        {
            get
            {
                string s = GetMessage("ListColumnLabel");
                if (String.IsNullOrEmpty(s))
                    s = Name;
                return TextEncoder.Encode(s);
            }
        }

        ///<summary>
        /// Название строки фильтра в списке.
        /// </summary>
        public string ListFilterLabel
        {
            get
            {
                string s = GetMessage("ListFilterLabel");
                if (String.IsNullOrEmpty(s))
                    s = Name;
                return TextEncoder.Encode(s);
            }
        }

        /// <summary>
        /// Текст ошибки заполнения.
        /// </summary>
        public string ErrorMessage
        {
            // Unlike the labels, there is no fallback: with no localized text the encoded value is
            // built from an empty string.
            get { return (TextEncoder.Encode(GetMessage("ErrorMessage"))); }
        }

        /// <summary>
        /// Текст подсказки рядом с полем (справа).
        /// </summary>
        public string HelpMessage
        {
            get { return (TextEncoder.Encode(GetMessage("HelpMessage"))); }
        }

        #endregion


        #region Constructors

        public BXCustomField()
            : this((IBXTextEncoder)null)
        {
        }

        public BXCustomField(string entityId, string name, string customTypeId)
            : this(entityId, name, customTypeId, (IBXTextEncoder)null)
        {
        }

        public BXCustomField(IBXTextEncoder textEncoder)
            : base(textEncoder)
        {
        }

        /// <summary>
        /// Assigns through the guarded setters, which throw unless IsNew holds.
        /// </summary>
        public BXCustomField(string entityId, string name, string customTypeId, IBXTextEncoder textEncoder) : this(textEncoder)
        {
            OwnerEntityId = entityId;
            Name = name;
            CustomTypeId = customTypeId;
        }

        #endregion

        protected override BXModifyStatus VerifyEntry()
        {
            // An error from the base checks stops verification before any name handling.
            BXModifyStatus status = base.VerifyEntry();
            if (status.Result == BXModifyStatusResult.Error)
                return status;

            if (IsNew)
            {
                // Example: " my field!" becomes "MY_FIELD_", and that corrected form is what is
                // checked and stored.
                string correctedName = CorrectedName;
                if (BXSet.Contains(illegalNames, correctedName))
                {
                    status.AddException(BXModifyStatusResult.Error, new InvalidOperationException(string.Format(BXLoc.GetModuleMessage("main", "CustomField.FormatException.NameCantBeTakenFromList"), string.Join(", ", illegalNames))));
                    return status;
                }

                // Uniqueness is checked per owner, so the same name may exist under a different
                // OwnerEntityId.
                if (!IsUnique)
                {
                    status.AddException(BXModifyStatusResult.Error, new InvalidOperationException(string.Format(BXLoc.GetModuleMessage("main", "CustomField.FormatException.FieldWithNameFotEntityAlreadyExist"), CorrectedName, OwnerEntityId)));
                    return status;
                }
                // The stored name is replaced only after both checks pass, so a rejected save
                // leaves Name as the caller set it.
                SetValue("Name", correctedName);
            }

            // This runs for existing fields too, so every save writes the current Settings bag.
            SetValue("Settings", BXSerializer.Serialize(Settings));
            return status;
        }

        protected override void CreateAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
        {
            base.CreateAdditionalEntities(conn, trans);
            // Registration with BXCustomEntityManager uses the same transaction as the insert.
            BXCustomEntityManager.AddField(this, trans);
        }

        protected override void DeleteAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
        {
            base.DeleteAdditionalEntities(conn, trans);
            // The field is unregistered first; then each enum item with this field's Id is deleted
            // on the same connection and transaction.
            BXCustomEntityManager.RemoveField(this, trans);
            foreach (var item in BXCustomFieldEnum.GetList(Id))
                item.Delete(conn, trans);
        }

        /// <summary>
        /// Trims and upper-cases the name, then walks alternating runs of allowed and disallowed
        /// characters. Allowed runs are copied and each disallowed run becomes one underscore per
        /// character, so length is kept. Trace of "MY FIELD!": "MY" is copied at the space, one "_"
        /// is added at "F", "FIELD" is copied at "!", and the tail adds "_", giving "MY_FIELD_". An
        /// empty or all-space name returns "".
        /// </summary>
        public static string CorrectName(string name)
        {
            if (name == null)
                throw new ArgumentNullException("name");

            name = name.Trim().ToUpper();

            StringBuilder sb = new StringBuilder(name.Length);
            bool rightFragment = true;
            int cutIndex = 0;

            for (int i = 0; i < name.Length; i++)
            {
                bool isCorrect = allowedSymbols.IndexOf(name[i]) != -1;
                // A run ends when a character's validity differs from the run's; the finished run,
                // from cutIndex to i, is flushed.
                if (isCorrect != rightFragment)
                {
                    if (rightFragment)
                        sb.Append(name, cutIndex, i - cutIndex);
                    else
                        sb.Append('_', i - cutIndex);
                    cutIndex = i;
                    rightFragment = isCorrect;
                }
            }

            // The last run has no following boundary, so it is flushed here.
            if (cutIndex < name.Length)
            {
                if (rightFragment)
                    sb.Append(name, cutIndex, name.Length - cutIndex);
                else
                    sb.Append('_', name.Length - cutIndex);
            }

            return sb.ToString();
        }

        // Пытается получить значение на текущей культуре, а если нет - на дефолтной.
        private string GetMessage(string id)
        {
            // The current locale is tried first; only an empty result falls back to the default
            // locale.
            string s = GetMessage(id, BXLoc.CurrentLocale);
            if (!String.IsNullOrEmpty(s))
                return s;
            return GetMessage(id, BXLoc.DefaultLocale);
        }

        private string GetMessage(string name, string locale)
        {
            // A locale with no localization entry yields an empty string, as does a null value for
            // the message key.
            BXCustomFieldLocalization localization = Localization[locale];
            if (localization == null)
                return string.Empty;
            return localization.GetValue<string>(name) ?? string.Empty;
        }

        /// <summary>
        /// Returns true when no row matches the owner and the corrected name; correcting here makes
        /// the comparison match names as VerifyEntry stores them. Null fieldName throws before any
        /// query.
        /// </summary>
        public static bool CheckUnique(string ownerEntityId, string fieldName)
        {
            using (BXSqlCommand cmd = new BXSqlCommand("SELECT TOP(1) * FROM [b_Custom_Field] WHERE [FieldName] = @FieldName AND [EntityID] = @EntityID"))
            {
                cmd.PushParam("@FieldName", SqlDbType.NVarChar, CorrectName(fieldName));
                cmd.PushParam("@EntityID", SqlDbType.NVarChar, ownerEntityId);
                using (IDataReader rdr = cmd.ExecuteReader())
                {
                    return !rdr.Read();
                }
            }
        }

    }
}
