/*
 * Wraps a SqlDataReader behind the program's reader base type and passes most calls straight
 * through. Text read through GetString, GetSqlString and Value is HTML-encoded by
 * BXStringUtility.HtmlEncodeEx, while the Raw variants and the indexers return stored text
 * unchanged. GetValue, GetValues, Value and ValueRaw turn database nulls into null or the type's
 * default. The GetNullable methods turn them into fixed fallback values instead. Each instance
 * takes a number from a counter that all instances share.
 */
using System;
using System.Data.SqlClient;

using System.Data;
using System.Data.SqlTypes;
using Nordenex.Services.Text;
namespace Nordenex.DataLayer {
	public class BXSqlDataReader : BXDataReader, IDataReader, IDisposable {
		protected SqlDataReader _reader;
		/// <summary>
		/// Shared by all instances and changed only through Interlocked.Increment, so constructors
		/// running at the same time still get distinct numbers.
		/// </summary>
		private static int _objectTypeCount;

		internal readonly int ObjectID;

		public BXSqlDataReader(SqlDataReader reader) {
			// The number is taken before the null check so the exception message can include it;
			// the first instance gets 1.
			ObjectID = System.Threading.Interlocked.Increment(ref _objectTypeCount);
			_reader = reader;

			if (_reader == null) {
				throw new InvalidOperationException("Reader is null in SqlDataReader, ObjectID = " + ObjectID);
			}
		}

		public override void Close() {
			_reader.Close();
		}

		public override bool GetBoolean(int i) {
			return _reader.GetBoolean(i);
		}

		public override byte GetByte(int i) {
			return _reader.GetByte(i);
		}

		public override long GetBytes(int i, long dataIndex, byte[] buffer, int bufferIndex, int length) {
			return _reader.GetBytes(i, dataIndex, buffer, bufferIndex, length);
		}

		public override char GetChar(int i) {
			throw new InvalidOperationException();
		}

		public override long GetChars(int i, long dataIndex, char[] buffer, int bufferIndex, int length) {
			return _reader.GetChars(i, dataIndex, buffer, bufferIndex, length);
		}

		public override string GetDataTypeName(int i) {
			return _reader.GetDataTypeName(i);
		}

		public override DateTime GetDateTime(int i) {
			return _reader.GetDateTime(i);
		}

		public override decimal GetDecimal(int i) {
			return _reader.GetDecimal(i);
		}

		public override double GetDouble(int i) {
			return _reader.GetDouble(i);
		}

		public override System.Collections.IEnumerator GetEnumerator() {
			return _reader.GetEnumerator();
		}

		public override Type GetFieldType(int i) {
			return _reader.GetFieldType(i);
		}

		public override float GetFloat(int i) {
			return _reader.GetFloat(i);
		}

		public override Guid GetGuid(int i) {
			return _reader.GetGuid(i);
		}

		public override short GetInt16(int i) {
			return _reader.GetInt16(i);
		}

		public override int GetInt32(int i) {
			return _reader.GetInt32(i);
		}

		public override long GetInt64(int i) {
			return _reader.GetInt64(i);
		}

		/// <summary>
		/// A database null gives null; a non-null string is returned as stored, without HTML
		/// encoding.
		/// </summary>
		public virtual string GetNullableString(int i) {
			if (!_reader.IsDBNull(i)) {
				return _reader.GetString(i);
			}
			return null;
		}

		/// <summary>
		/// A database null gives DateTime.MinValue, which a caller cannot tell apart from a stored
		/// MinValue.
		/// </summary>
		public virtual DateTime GetNullableDateTime(int i) {
			if (!_reader.IsDBNull(i)) {
				return _reader.GetDateTime(i);
			}
			return DateTime.MinValue;
		}

		/// <summary>
		/// A database null gives 0, the same as a stored zero.
		/// </summary>
		public virtual int GetNullableInt(int i) {
			if (!_reader.IsDBNull(i)) {
				return _reader.GetInt32(i);
			}
			return 0;
		}

		public override string GetName(int i) {
			return _reader.GetName(i);
		}

		public override int GetOrdinal(string name) {
			return _reader.GetOrdinal(name);
		}

		public override Type GetProviderSpecificFieldType(int i) {
			return _reader.GetProviderSpecificFieldType(i);
		}

		public override object GetProviderSpecificValue(int i) {
			return _reader.GetProviderSpecificValue(i);
		}

		public override int GetProviderSpecificValues(object[] values) {
			return _reader.GetProviderSpecificValues(values);
		}

		public override DataTable GetSchemaTable() {
			return _reader.GetSchemaTable();
		}

		public virtual SqlBinary GetSqlBinary(int i) {
			return _reader.GetSqlBinary(i);
		}

		public virtual SqlBoolean GetSqlBoolean(int i) {
			return _reader.GetSqlBoolean(i);
		}

		public virtual SqlByte GetSqlByte(int i) {
			return _reader.GetSqlByte(i);
		}

		public virtual SqlBytes GetSqlBytes(int i) {
			return _reader.GetSqlBytes(i);
		}

		public virtual SqlChars GetSqlChars(int i) {
			return _reader.GetSqlChars(i);
		}

		public virtual SqlDateTime GetSqlDateTime(int i) {
			return _reader.GetSqlDateTime(i);
		}

		public virtual SqlDecimal GetSqlDecimal(int i) {
			return _reader.GetSqlDecimal(i);
		}

		public virtual SqlDouble GetSqlDouble(int i) {
			return _reader.GetSqlDouble(i);
		}

		public virtual SqlGuid GetSqlGuid(int i) {
			return _reader.GetSqlGuid(i);
		}

		public virtual SqlInt16 GetSqlInt16(int i) {
			return _reader.GetSqlInt16(i);
		}

		public virtual SqlInt32 GetSqlInt32(int i) {
			return _reader.GetSqlInt32(i);
		}

		public virtual SqlInt64 GetSqlInt64(int i) {
			return _reader.GetSqlInt64(i);
		}

		public virtual SqlMoney GetSqlMoney(int i) {
			return _reader.GetSqlMoney(i);
		}

		public virtual SqlSingle GetSqlSingle(int i) {
			return _reader.GetSqlSingle(i);
		}

		public virtual SqlString GetSqlString(int i) {
			// A null SqlString is returned as is. Otherwise the text is encoded and rebuilt with
			// the original LCID and compare options, so comparisons on the result behave as they
			// would on the stored value.
			SqlString value = _reader.GetSqlString(i);
			if (value.IsNull) {
				return value;
			}
			return new SqlString(BXStringUtility.HtmlEncodeEx(value.Value), value.LCID, value.SqlCompareOptions);
		}

		public virtual SqlString GetSqlStringRaw(int i) {
			return _reader.GetSqlString(i);
		}

		public virtual object GetSqlValue(int i) {
			return _reader.GetSqlValue(i);
		}

		public virtual int GetSqlValues(object[] values) {
			return _reader.GetSqlValues(values);
		}

		public virtual SqlXml GetSqlXml(int i) {
			return _reader.GetSqlXml(i);
		}

		public override string GetString(int i) {
			// Encoded, unlike GetStringRaw. On a database null the underlying GetString throws
			// instead of returning null.
			return BXStringUtility.HtmlEncodeEx(_reader.GetString(i)); 
		}

		public override string GetStringRaw(int i) {
			return _reader.GetString(i);
		}

		public override object GetValue(int i) {
			// Replaces DBNull.Value with null, so callers test for null rather than DBNull.
			if (IsDBNull(i)) {
				return null;
			}

			return _reader.GetValue(i);
		}

		public override int GetValues(object[] values) {
			// The underlying reader fills null columns with DBNull.Value, and the loop below swaps
			// those for null. num is the count the reader copied and is returned unchanged.
			int num = _reader.GetValues(values);
			if (values != null) {
				for (int i = 0; i < _reader.FieldCount; i++) {
					if (IsDBNull(i)) {
						values[i] = null;
					}
				}
			}
			return num;
		}

		public override bool IsDBNull(int i) {
			return _reader.IsDBNull(i);
		}

		public override bool NextResult() {
			return _reader.NextResult();
		}

		public override bool Read() {
			return _reader.Read();
		}

		public T Value<T>(int i) {
			T result;

			if (IsDBNull(i)) {
				result = default(T);
			}
			else {
				// This unboxes the value directly, so T must match the stored CLR type exactly: an
				// int column read as long throws InvalidCastException.
				result = (T)GetValue(i);
			}

			// The test is on the runtime value, so T = object is also encoded when the column
			// holds text. For example, a stored a<b comes back passed through HtmlEncodeEx.
			string str = result as string;
			if (str != null) {
				result = (T)(object)BXStringUtility.HtmlEncodeEx(str);
			}

			return result;
		}

		/// <summary>
		/// Same null handling and cast as Value&lt;T&gt;, but strings are returned as stored.
		/// </summary>
		public T ValueRaw<T>(int i) {
			T result;
			if (IsDBNull(i)) {
				result = default(T);
			}
			else {
				result = (T)GetValue(i);
			}

			return result;
		}

		/// <summary>
		/// The column is resolved through GetOrdinal on every call, which throws
		/// IndexOutOfRangeException when no column has that name.
		/// </summary>
		public T Value<T>(string name) {
			return Value<T>(GetOrdinal(name));
		}

		public T ValueRaw<T>(string name) {
			return ValueRaw<T>(GetOrdinal(name));
		}

		public override int Depth {
			get { return _reader.Depth; }
		}

		public override int FieldCount {
			get { return _reader.FieldCount; }
		}

		public override bool HasRows {
			get { return _reader.HasRows; }
		}

		public override bool IsClosed {
			get { return _reader.IsClosed; }
		}

		/// <summary>
		/// Both indexers pass values through untouched: nulls come back as DBNull.Value and text is
		/// not encoded.
		/// </summary>
		public override object this[int i] {
			get { return _reader[i]; }
		}

		public override object this[string name] {
			get { return _reader[name]; }
		}

		public override int RecordsAffected {
			get { return _reader.RecordsAffected; }
		}

		public override int VisibleFieldCount {
			get { return _reader.VisibleFieldCount; }
		}
	}
}
