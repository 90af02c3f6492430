/*
 * Parses the request payloads a connection hands over. ALL_HEADERS is skipped first and batch text
 * is read as UTF-16. Each RPC call is read as a procedure name or id, then option flags, then
 * typed parameters until a separator byte (0xFF, 0x80 or 0xFE) or the end of the data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;
using Nordenex.Stubs.SqlServer.Engine;

namespace Nordenex.Stubs.SqlServer.Tds
{
	/// <summary>A parameter of an RPC request: its name, the type its TYPE_INFO gives, its value and direction.</summary>
	public sealed class RpcParameter
	{
		public string Name;
		public SqlType Type;
		public object Value;
		public bool IsOutput;
	}

	/// <summary>One call of an RPC request: a procedure by name or by well-known id (10 = sp_executesql).</summary>
	public sealed class RpcCall
	{
		public string ProcedureName;
		public int ProcedureId;
		public readonly List<RpcParameter> Parameters = new List<RpcParameter>();
	}

	/// <summary>
	/// Reads the bodies of client requests: ALL_HEADERS, SQL batch text, RPC calls with typed parameter values
	/// (PLP for max types) and transaction-manager requests.
	/// </summary>
	public sealed class RequestReader
	{
		private readonly BinaryReader r;
		private readonly byte[] data;

		public RequestReader(byte[] data)
		{
			this.data = data;
			r = new BinaryReader(new MemoryStream(data), Encoding.Unicode);
		}

		private bool AtEnd
		{
			get { return r.BaseStream.Position >= data.Length; }
		}

		/// <summary>Skips ALL_HEADERS (TDS 7.2+: present on batches, RPCs and transaction-manager requests).</summary>
		public void SkipAllHeaders()
		{
			if (data.Length < 4)
				return;
			uint total = BitConverter.ToUInt32(data, 0);
			if (total >= 4 && total <= data.Length && total < 4096)
				r.BaseStream.Position = total;
		}

		public string ReadBatchText()
		{
			SkipAllHeaders();
			int offset = (int)r.BaseStream.Position;
			return Encoding.Unicode.GetString(data, offset, data.Length - offset);
		}

		public List<RpcCall> ReadRpc()
		{
			SkipAllHeaders();
			List<RpcCall> calls = new List<RpcCall>();
			while (!AtEnd)
			{
				RpcCall call = new RpcCall();
				ushort nameLength = r.ReadUInt16();
				if (nameLength == 0xFFFF)
					call.ProcedureId = r.ReadUInt16();
				else
					call.ProcedureName = ReadChars(nameLength);
				r.ReadUInt16();
				while (!AtEnd)
				{
					byte next = data[r.BaseStream.Position];
					if (next == 0xFF || next == 0x80 || next == 0xFE)
					{
						r.ReadByte();
						break;
					}
					call.Parameters.Add(ReadParameter());
				}
				calls.Add(call);
			}
			return calls;
		}

		/// <summary>Reads a transaction-manager request: its type (5 begin, 7 commit, 8 rollback, 9 save).</summary>
		public int ReadTransactionRequest()
		{
			SkipAllHeaders();
			return r.ReadUInt16();
		}

		private string ReadChars(int count)
		{
			return Encoding.Unicode.GetString(r.ReadBytes(count * 2));
		}

		private RpcParameter ReadParameter()
		{
			RpcParameter p = new RpcParameter();
			p.Name = ReadChars(r.ReadByte());
			byte status = r.ReadByte();
			p.IsOutput = (status & 0x01) != 0;
			byte type = r.ReadByte();
			switch (type)
			{
				case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
					ReadByteLenValue(p, type, r.ReadByte());
					break;
				case 0x30: case 0x32: case 0x34: case 0x38: case 0x7F: case 0x3A: case 0x3B: case 0x3C: case 0x3D: case 0x3E: case 0x7A:
					ReadFixedValue(p, type);
					break;
				case 0x6A: case 0x6C:
				{
					r.ReadByte();
					byte precision = r.ReadByte();
					byte scale = r.ReadByte();
					p.Type = new SqlType(SqlKind.Decimal, 0, precision, scale);
					int length = r.ReadByte();
					if (length > 0)
						p.Value = ReadDecimal(length, scale);
					break;
				}
				case 0x28:
				{
					p.Type = new SqlType(SqlKind.Date);
					int length = r.ReadByte();
					if (length > 0)
						p.Value = new DateTime(1, 1, 1).AddDays(ReadUInt(3));
					break;
				}
				case 0x29: case 0x2A: case 0x2B:
				{
					byte scale = r.ReadByte();
					// A time parameter becomes nvarchar(16) text, and datetime2 and datetimeoffset
					// become datetime here, unlike SQL Server, which keeps time, datetime2 and
					// datetimeoffset as their own types.
					p.Type = type == 0x29 ? new SqlType(SqlKind.NVarChar, 16) : SqlType.DateTime;
					int length = r.ReadByte();
					if (length > 0)
						p.Value = ReadTimeValue(type, scale, length);
					break;
				}
				case 0xA5: case 0xA7: case 0xAD: case 0xAF: case 0xE7: case 0xEF:
				{
					ushort max = r.ReadUInt16();
					Encoding encoding = Encoding.Unicode;
					if (type == 0xA7 || type == 0xAF || type == 0xE7 || type == 0xEF)
						encoding = EncodingOf(r.ReadBytes(5), type);
					bool unicode = type == 0xE7 || type == 0xEF;
					SqlKind kind = type == 0xA5 ? SqlKind.VarBinary : type == 0xAD ? SqlKind.Binary : type == 0xA7 ? SqlKind.VarChar : type == 0xAF ? SqlKind.Char : type == 0xE7 ? SqlKind.NVarChar : SqlKind.NChar;
					p.Type = new SqlType(kind, max == 0xFFFF ? -1 : unicode ? max / 2 : max);
					byte[] bytes = max == 0xFFFF ? ReadPlp() : ReadUShortLen();
					p.Value = bytes == null ? null : kind == SqlKind.VarBinary || kind == SqlKind.Binary ? (object)bytes : encoding.GetString(bytes);
					break;
				}
				case 0x22: case 0x23: case 0x63:
				{
					r.ReadInt32();
					Encoding encoding = type == 0x22 ? null : EncodingOf(r.ReadBytes(5), type);
					p.Type = new SqlType(type == 0x22 ? SqlKind.Image : type == 0x23 ? SqlKind.Text : SqlKind.NText, -1);
					int length = r.ReadInt32();
					if (length >= 0)
					{
						byte[] bytes = r.ReadBytes(length);
						p.Value = encoding == null ? (object)bytes : encoding.GetString(bytes);
					}
					break;
				}
				case 0xF1:
				{
					if (r.ReadByte() != 0)
					{
						ReadChars(r.ReadByte());
						ReadChars(r.ReadByte());
						ReadChars(r.ReadUInt16());
					}
					p.Type = SqlType.Xml;
					byte[] bytes = ReadPlp();
					p.Value = bytes == null ? null : DecodeXml(bytes);
					break;
				}
				case 0x1F:
					p.Type = SqlType.Unknown;
					break;
				default:
					// Parameter types without a case here, such as sql_variant or table-valued
					// parameters, give error 8016, though SQL Server accepts them.
					throw new SqlError(8016, "The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Type 0x" + type.ToString("X2") + " is not supported.");
			}
			return p;
		}

		private void ReadByteLenValue(RpcParameter p, byte type, int max)
		{
			switch (type)
			{
				case 0x26: p.Type = max == 1 ? SqlType.TinyInt : max == 2 ? SqlType.SmallInt : max == 8 ? SqlType.BigInt : SqlType.Int; break;
				case 0x68: p.Type = SqlType.Bit; break;
				case 0x6D: p.Type = max == 4 ? new SqlType(SqlKind.Real) : SqlType.Float; break;
				case 0x6E: p.Type = new SqlType(SqlKind.Money, 0, 19, 4); break;
				case 0x6F: p.Type = SqlType.DateTime; break;
				default: p.Type = SqlType.Guid; break;
			}
			int length = r.ReadByte();
			if (length == 0)
				return;
			switch (type)
			{
				case 0x26:
					p.Value = length == 1 ? (object)r.ReadByte() : length == 2 ? (object)r.ReadInt16() : length == 4 ? (object)r.ReadInt32() : r.ReadInt64();
					break;
				case 0x68: p.Value = r.ReadByte() != 0; break;
				case 0x6D: p.Value = length == 4 ? (double)r.ReadSingle() : r.ReadDouble(); break;
				case 0x6E: p.Value = ReadMoney(length); break;
				case 0x6F: p.Value = ReadDateTime(length); break;
				default: p.Value = new Guid(r.ReadBytes(16)); break;
			}
		}

		private void ReadFixedValue(RpcParameter p, byte type)
		{
			switch (type)
			{
				case 0x30: p.Type = SqlType.TinyInt; p.Value = r.ReadByte(); break;
				case 0x32: p.Type = SqlType.Bit; p.Value = r.ReadByte() != 0; break;
				case 0x34: p.Type = SqlType.SmallInt; p.Value = r.ReadInt16(); break;
				case 0x38: p.Type = SqlType.Int; p.Value = r.ReadInt32(); break;
				case 0x7F: p.Type = SqlType.BigInt; p.Value = r.ReadInt64(); break;
				case 0x3A: p.Type = SqlType.DateTime; p.Value = ReadDateTime(4); break;
				case 0x3D: p.Type = SqlType.DateTime; p.Value = ReadDateTime(8); break;
				case 0x3B: p.Type = new SqlType(SqlKind.Real); p.Value = (double)r.ReadSingle(); break;
				case 0x3E: p.Type = SqlType.Float; p.Value = r.ReadDouble(); break;
				case 0x3C: p.Type = new SqlType(SqlKind.Money, 0, 19, 4); p.Value = ReadMoney(8); break;
				default: p.Type = new SqlType(SqlKind.Money, 0, 19, 4); p.Value = ReadMoney(4); break;
			}
		}

		private decimal ReadMoney(int length)
		{
			if (length == 4)
				return r.ReadInt32() / 10000m;
			long high = r.ReadInt32();
			long low = r.ReadUInt32();
			return ((high << 32) | low) / 10000m;
		}

		private DateTime ReadDateTime(int length)
		{
			DateTime epoch = new DateTime(1900, 1, 1);
			if (length == 4)
			{
				int days4 = r.ReadUInt16();
				int minutes = r.ReadUInt16();
				return epoch.AddDays(days4).AddMinutes(minutes);
			}
			int days = r.ReadInt32();
			uint ticks = r.ReadUInt32();
			return epoch.AddDays(days).AddTicks((long)Math.Round(ticks * (TimeSpan.TicksPerSecond / 300.0)));
		}

		private long ReadUInt(int bytes)
		{
			long value = 0;
			for (int i = 0; i < bytes; i++)
				value |= (long)r.ReadByte() << (8 * i);
			return value;
		}

		private object ReadTimeValue(byte type, byte scale, int length)
		{
			int timeBytes = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
			long units = ReadUInt(timeBytes);
			long ticks = units * (long)Math.Pow(10, 7 - scale);
			if (type == 0x29)
				return new TimeSpan(ticks).ToString();
			DateTime date = new DateTime(1, 1, 1).AddDays(ReadUInt(3)).AddTicks(ticks);
			// A datetimeoffset becomes a plain local DateTime with its offset dropped, unlike SQL
			// Server, which keeps the offset with the value.
			if (type == 0x2B)
				date = date.AddMinutes(r.ReadInt16());
			return date;
		}

		private decimal ReadDecimal(int length, byte scale)
		{
			bool positive = r.ReadByte() == 1;
			byte[] magnitude = r.ReadBytes(length - 1);
			byte[] unsigned = new byte[magnitude.Length + 1];
			Buffer.BlockCopy(magnitude, 0, unsigned, 0, magnitude.Length);
			BigInteger value = new BigInteger(unsigned);
			decimal result = (decimal)value / (decimal)Math.Pow(10, scale);
			return positive ? result : -result;
		}

		private byte[] ReadUShortLen()
		{
			ushort length = r.ReadUInt16();
			return length == 0xFFFF ? null : r.ReadBytes(length);
		}

		private byte[] ReadPlp()
		{
			ulong total = r.ReadUInt64();
			if (total == ulong.MaxValue)
				return null;
			MemoryStream result = new MemoryStream();
			while (true)
			{
				int chunk = r.ReadInt32();
				if (chunk == 0)
					break;
				result.Write(r.ReadBytes(chunk), 0, chunk);
			}
			return result.ToArray();
		}

		private static string DecodeXml(byte[] bytes)
		{
			if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
				return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
			return Encoding.Unicode.GetString(bytes);
		}

		/// <summary>The code page a collation stands for: by SQL sort id, else by the LCID's ANSI code page.</summary>
		public static Encoding EncodingOf(byte[] collation, byte type)
		{
			if (type == 0xE7 || type == 0xEF || type == 0x63)
				return Encoding.Unicode;
			int lcid = collation[0] | (collation[1] << 8) | ((collation[2] & 0x0F) << 16);
			int sortId = collation[4];
			int codePage = 1252;
			// Only these sort ids are mapped to a code page here. Any other sort id falls through
			// to the LCID's ANSI code page, whereas SQL Server maps each SQL sort id to its own
			// code page.
			if (sortId == 52 || sortId == 51 || sortId == 54)
				codePage = 1252;
			else if (sortId >= 104 && sortId <= 108)
				codePage = 1251;
			else
			{
				try
				{
					codePage = new CultureInfo(lcid).TextInfo.ANSICodePage;
				}
				catch (CultureNotFoundException)
				{
				}
			}
			try
			{
				return Encoding.GetEncoding(codePage);
			}
			catch (ArgumentException)
			{
				return Encoding.Latin1;
			}
		}
	}
}
