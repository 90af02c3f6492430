/*
 * Describes a real table column: its SQL type, length, nullability, primary-key and identity
 * flags, and a default value that is either fixed or produced by a generator. IsTableField is
 * true, so under the base IsDefault rule the column is selected by default unless told otherwise.
 * The constructors chain from the two-argument one, each adding its own settings. Clone copies all
 * column settings plus Key and the table names.
 */
using System.Collections.Generic;

namespace Nordenex.DataLayer
{
    public class BXTableField : BXSchemeFieldBase
    {
        bool allowNull = true;
        /// <summary>
        /// Stays 0 unless a constructor or the setter gives a length.
        /// </summary>
        int length = 0;
        bool isPrimaryKey = false;
        bool isIdentity = false;
        object defaultValue = null;
	    BXTableFieldDefaultValueGenerator _defaultValueGenerator = null;

        public override bool IsTableField
        {
            get { return true; }
        }

        public BXTableField(string fieldName, System.Data.SqlDbType? fieldType)
        {
            Name = fieldName;
            Type = fieldType;
        }

        public BXTableField(string fieldName, System.Data.SqlDbType? fieldType, bool fieldAllowNull)
            : this(fieldName, fieldType)
        {
            this.allowNull = fieldAllowNull;
        }

        public BXTableField(string fieldName, System.Data.SqlDbType? fieldType, int fieldLength, bool fieldAllowNull)
            : this(fieldName, fieldType, fieldAllowNull)
        {
            this.length = fieldLength;
        }

        public BXTableField(string fieldName, System.Data.SqlDbType? fieldType, bool fieldAllowNull, object defaultValue)
            : this(fieldName, fieldType, fieldAllowNull)
        {
            this.defaultValue = defaultValue;
        }

		/// <summary>
		/// With a generator, the stored default stays null and DefaultValue is produced on each
		/// read.
		/// </summary>
		public BXTableField(string fieldName, System.Data.SqlDbType? fieldType, bool fieldAllowNull, BXTableFieldDefaultValueGenerator defaultValueGenerator)
			: this(fieldName, fieldType, fieldAllowNull)
		{
			this._defaultValueGenerator = defaultValueGenerator;
		}

        public BXTableField(string fieldName, System.Data.SqlDbType? fieldType, int fieldLength, bool fieldAllowNull, object defaultValue)
            : this(fieldName, fieldType, fieldLength, fieldAllowNull)
        {
            this.defaultValue = defaultValue;
        }

        /// <summary>
        /// Sets the key flags; defaultValue and the generator stay null, so DefaultValue reads
        /// null.
        /// </summary>
        public BXTableField(string fieldName, System.Data.SqlDbType? fieldType, int fieldLength, bool fieldAllowNull, bool fieldIsPrimaryKey, bool fieldIsIdentity)
            : this(fieldName, fieldType, fieldLength, fieldAllowNull)
        {
            this.isPrimaryKey = fieldIsPrimaryKey;
            this.isIdentity = fieldIsIdentity;
        }

        public int Length
        {
            get { return length; }
            set { length = value; }
        }

        public object DefaultValue
        {
            // A stored default wins. Otherwise the generator is called with this field on every
            // read, with nothing cached. With neither, the result is null.
            get { return defaultValue == null ? ((_defaultValueGenerator == null) ? null : _defaultValueGenerator.Invoke(this)) : defaultValue; }
            set { defaultValue = value; }
        }

		public BXTableFieldDefaultValueGenerator DefaultValueGenerator
		{
			get { return this._defaultValueGenerator; }
			set { this._defaultValueGenerator = value; }
		}
	
        public bool AllowNull
        {
            get { return allowNull; }
            set { allowNull = value; }
        }

        public bool IsPrimaryKey
        {
            get { return isPrimaryKey; }
            set { isPrimaryKey = value; }
        }

        public bool IsIdentity
        {
            get { return isIdentity; }
            set { isIdentity = value; }
        }

        #region ICloneObject Members
        internal override BXSchemeFieldBase Clone(BXSchemeFieldBase.BXAssignField[] assignTo)
        {
            // The clone keeps the same generator delegate and default value object; the source's
            // AssignTo list is not copied, and only the incoming assignments are added.
            BXTableField cField = new BXTableField(Name, Type);

            cField.length = length;
            cField.allowNull = allowNull;
            cField.isPrimaryKey = isPrimaryKey;
            cField.isIdentity = isIdentity;
            cField.defaultValue = defaultValue;
            cField._defaultValueGenerator = _defaultValueGenerator;

            cField.Key = this.Key;
            cField.Table = this.Table;
            cField.TableAlias = this.TableAlias;

            if (assignTo != null)
            {
                cField.AssignTo.AddRange(assignTo);
            }

            return cField;
        }
        #endregion
    }
}
