/*
 * Writes a SQL Server reply as TDS 7.4 tokens into one memory buffer. Callers append results,
 * messages, environment changes and return values in the order the client reads them. ToArray then
 * clears the more-follows bit on the last DONE so the reply ends there, and a written error marks
 * the next DONE with the error bit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text;
using Nordenex.Stubs.SqlServer.Engine;

namespace Nordenex.Stubs.SqlServer.Tds
{
	/// <summary>
	/// Builds the token stream of one response (TDS 7.4): result sets, DONE tokens with counts, errors,
	/// environment changes, return status and output parameters.
	/// </summary>
	public sealed class TokenWriter
	{
		public const byte Done = 0xFD;
		public const byte DoneProc = 0xFE;
		public const byte DoneInProc = 0xFF;
		public const ushort DoneMore = 0x01;
		public const ushort DoneError = 0x02;
		public const ushort DoneInTransaction = 0x04;
		public const ushort DoneCount = 0x10;
		public const ushort DoneAttention = 0x20;
		public const ushort CmdSelect = 0xC1;
		public const ushort CmdInsert = 0xC3;
		public const ushort CmdDelete = 0xC4;
		public const ushort CmdUpdate = 0xC5;
		public const ushort CmdExecute = 0xE0;

		private readonly MemoryStream stream = new MemoryStream();
		private readonly BinaryWriter w;
		private long lastDone = -1;
		private bool errorPending;

		/// <summary>The 5 collation bytes announced at login and sent with every string column.</summary>
		public byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

		public TokenWriter()
		{
			w = new BinaryWriter(stream, Encoding.Unicode);
		}

		public bool IsEmpty
		{
			get { return stream.Length == 0; }
		}

		/// <summary>The response, its last DONE token marked final (a final DONE is added when none ends it).</summary>
		public byte[] ToArray()
		{
			if (lastDone < 0 || lastDone + 13 != stream.Length)
				WriteDone(Done, 0, 0, 0, false);
			byte[] data = stream.ToArray();
			ushort status = BitConverter.ToUInt16(data, (int)lastDone + 1);
			status &= unchecked((ushort)~DoneMore);
			BitConverter.GetBytes(status).CopyTo(data, (int)lastDone + 1);
			return data;
		}

		public void WriteDone(byte token, ushort status, ushort command, long count, bool withCount)
		{
			lastDone = stream.Position;
			if (withCount)
				status |= DoneCount;
			if (errorPending)
			{
				status |= DoneError;
				errorPending = false;
			}
			w.Write(token);
			w.Write((ushort)(status | DoneMore));
			w.Write(command);
			w.Write(count);
		}

		public void WriteError(SqlError error, bool info = false)
		{
			byte[] message = Encoding.Unicode.GetBytes(error.Message);
			byte[] server = Encoding.Unicode.GetBytes("NORDENEX");
			byte[] proc = Encoding.Unicode.GetBytes(error.Procedure ?? "");
			w.Write(info ? (byte)0xAB : (byte)0xAA);
			w.Write((ushort)(4 + 1 + 1 + 2 + message.Length + 1 + server.Length + 1 + proc.Length + 4));
			w.Write(error.Number);
			w.Write(error.State);
			w.Write(info ? (byte)0 : error.Class);
			w.Write((ushort)(message.Length / 2));
			w.Write(message);
			w.Write((byte)(server.Length / 2));
			w.Write(server);
			w.Write((byte)(proc.Length / 2));
			w.Write(proc);
			w.Write(Math.Max(1, error.Line));
			if (!info)
				errorPending = true;
		}

		public void WriteEnvChange(byte type, string newValue, string oldValue)
		{
			byte[] n = Encoding.Unicode.GetBytes(newValue ?? "");
			byte[] o = Encoding.Unicode.GetBytes(oldValue ?? "");
			w.Write((byte)0xE3);
			w.Write((ushort)(1 + 1 + n.Length + 1 + o.Length));
			w.Write(type);
			w.Write((byte)(n.Length / 2));
			w.Write(n);
			w.Write((byte)(o.Length / 2));
			w.Write(o);
		}

		public void WriteEnvChange(byte type, byte[] newValue, byte[] oldValue)
		{
			w.Write((byte)0xE3);
			w.Write((ushort)(1 + 1 + newValue.Length + 1 + oldValue.Length));
			w.Write(type);
			w.Write((byte)newValue.Length);
			w.Write(newValue);
			w.Write((byte)oldValue.Length);
			w.Write(oldValue);
		}

		public void WriteLoginAck()
		{
			byte[] name = Encoding.Unicode.GetBytes("Microsoft SQL Server");
			w.Write((byte)0xAD);
			w.Write((ushort)(1 + 4 + 1 + name.Length + 4));
			w.Write((byte)1);
			w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
			w.Write((byte)(name.Length / 2));
			w.Write(name);
			w.Write(new byte[] { 13, 0, 0x10, 0x04 });
		}

		public void WriteReturnStatus(int value)
		{
			w.Write((byte)0x79);
			w.Write(value);
		}

		public void WriteReturnValue(int ordinal, string name, SqlType type, object value)
		{
			byte[] n = Encoding.Unicode.GetBytes(name ?? "");
			w.Write((byte)0xAC);
			w.Write((ushort)ordinal);
			w.Write((byte)(n.Length / 2));
			w.Write(n);
			w.Write((byte)0x01);
			w.Write(0);
			w.Write((ushort)0x0001);
			WriteTypeInfo(type);
			WriteValue(type, value);
		}

		public void WriteResultSet(ResultSet result)
		{
			List<ResultColumn> columns = result.Columns;
			w.Write((byte)0x81);
			w.Write((ushort)columns.Count);
			foreach (ResultColumn column in columns)
			{
				w.Write(0);
				w.Write((ushort)0x0001);
				WriteTypeInfo(column.Type);
				byte[] name = Encoding.Unicode.GetBytes(column.Name);
				w.Write((byte)(name.Length / 2));
				w.Write(name);
			}
			foreach (object[] row in result.Rows)
			{
				w.Write((byte)0xD1);
				for (int i = 0; i < columns.Count; i++)
					WriteValue(columns[i].Type, row[i]);
			}
		}

		private void WriteTypeInfo(SqlType type)
		{
			switch (type.Kind)
			{
				case SqlKind.Bit: w.Write((byte)0x68); w.Write((byte)1); break;
				case SqlKind.TinyInt: w.Write((byte)0x26); w.Write((byte)1); break;
				case SqlKind.SmallInt: w.Write((byte)0x26); w.Write((byte)2); break;
				case SqlKind.Int: w.Write((byte)0x26); w.Write((byte)4); break;
				case SqlKind.BigInt: w.Write((byte)0x26); w.Write((byte)8); break;
				case SqlKind.Decimal: case SqlKind.Money:
					// Decimal and money columns are announced with precision 38, and money with
					// scale 4, so money travels as a decimal; SQL Server reports the declared
					// precision and sends money in its own money type.
					w.Write((byte)0x6A); w.Write((byte)17); w.Write((byte)38); w.Write(DecimalScale(type)); break;
				case SqlKind.Float: w.Write((byte)0x6D); w.Write((byte)8); break;
				case SqlKind.Real: w.Write((byte)0x6D); w.Write((byte)4); break;
				// Date shares the datetime encoding here, so its values carry a midnight time,
				// while SQL Server sends date in its own three-byte type.
				case SqlKind.DateTime: case SqlKind.Date: w.Write((byte)0x6F); w.Write((byte)8); break;
				case SqlKind.UniqueIdentifier: w.Write((byte)0x24); w.Write((byte)16); break;
				case SqlKind.Binary: case SqlKind.VarBinary: case SqlKind.Image:
					w.Write((byte)0xA5); w.Write((ushort)0xFFFF); break;
				default:
					// Every other kind is announced as Unicode text of unlimited length with the
					// single Collation, whatever its declared length; SQL Server reports each
					// column's own type, length and collation.
					w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); break;
			}
		}

		private static byte DecimalScale(SqlType type)
		{
			return type.Kind == SqlKind.Money ? (byte)4 : Math.Min(type.Scale, (byte)38);
		}

		private void WriteValue(SqlType type, object value)
		{
			if (value is DBNull)
				value = null;
			switch (type.Kind)
			{
				case SqlKind.Bit:
					if (value == null) { w.Write((byte)0); break; }
					w.Write((byte)1); w.Write(Values.ToBool(value) ? (byte)1 : (byte)0); break;
				case SqlKind.TinyInt:
					if (value == null) { w.Write((byte)0); break; }
					w.Write((byte)1); w.Write((byte)Values.ToLong(value)); break;
				case SqlKind.SmallInt:
					if (value == null) { w.Write((byte)0); break; }
					w.Write((byte)2); w.Write((short)Values.ToLong(value)); break;
				case SqlKind.Int:
					if (value == null) { w.Write((byte)0); break; }
					w.Write((byte)4); w.Write((int)Values.ToLong(value)); break;
				case SqlKind.BigInt:
					if (value == null) { w.Write((byte)0); break; }
					w.Write((byte)8); w.Write(Values.ToLong(value)); break;
				case SqlKind.Float:
					if (value == null) { w.Write((byte)0); break; }
					w.Write((byte)8); w.Write(Values.ToDouble(value)); break;
				case SqlKind.Real:
					if (value == null) { w.Write((byte)0); break; }
					w.Write((byte)4); w.Write((float)Values.ToDouble(value)); break;
				case SqlKind.Decimal: case SqlKind.Money:
					if (value == null) { w.Write((byte)0); break; }
					WriteDecimal(Values.ToDecimal(value), DecimalScale(type)); break;
				case SqlKind.DateTime: case SqlKind.Date:
					if (value == null) { w.Write((byte)0); break; }
					WriteDateTime(Values.ToDateTime(value)); break;
				case SqlKind.UniqueIdentifier:
					if (value == null) { w.Write((byte)0); break; }
					w.Write((byte)16); w.Write((value is Guid g ? g : Guid.Parse(Values.ToText(value))).ToByteArray()); break;
				case SqlKind.Binary: case SqlKind.VarBinary: case SqlKind.Image:
					WritePlp(value == null ? null : value as byte[] ?? Encoding.UTF8.GetBytes(Values.ToText(value))); break;
				default:
					WritePlp(value == null ? null : Encoding.Unicode.GetBytes(Values.ToText(value))); break;
			}
		}

		private void WritePlp(byte[] data)
		{
			if (data == null)
			{
				w.Write(ulong.MaxValue);
				return;
			}
			w.Write((ulong)data.Length);
			if (data.Length > 0)
			{
				w.Write(data.Length);
				w.Write(data);
			}
			w.Write(0);
		}

		private void WriteDecimal(decimal value, int scale)
		{
			int[] bits = decimal.GetBits(value);
			int valueScale = (bits[3] >> 16) & 0xFF;
			BigInteger mantissa = ((BigInteger)(uint)bits[2] << 64) | ((BigInteger)(uint)bits[1] << 32) | (uint)bits[0];
			if (scale >= valueScale)
				mantissa *= BigInteger.Pow(10, scale - valueScale);
			else
				mantissa = BigInteger.Divide(mantissa + BigInteger.Pow(10, valueScale - scale) / 2, BigInteger.Pow(10, valueScale - scale));
			byte[] magnitude = mantissa.ToByteArray();
			byte[] sixteen = new byte[16];
			Buffer.BlockCopy(magnitude, 0, sixteen, 0, Math.Min(16, magnitude.Length));
			w.Write((byte)17);
			w.Write(value < 0 ? (byte)0 : (byte)1);
			w.Write(sixteen);
		}

		private void WriteDateTime(DateTime value)
		{
			DateTime epoch = new DateTime(1900, 1, 1);
			int days = (int)Math.Floor((value.Date - epoch).TotalDays);
			long ticks = (long)Math.Round(value.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0));
			if (ticks >= 25920000)
			{
				days++;
				ticks -= 25920000;
			}
			w.Write((byte)8);
			w.Write(days);
			w.Write((uint)ticks);
		}
	}
}
