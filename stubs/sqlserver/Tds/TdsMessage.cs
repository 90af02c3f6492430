using System;
using System.IO;

namespace Nordenex.Stubs.SqlServer.Tds
{
	/// <summary>
	/// One client request: the payloads of its TDS packets joined, with the type and status of the first packet.
	/// </summary>
	public sealed class TdsMessage
	{
		public const byte SqlBatch = 0x01;
		public const byte Rpc = 0x03;
		public const byte Attention = 0x06;
		public const byte TransactionManager = 0x0E;
		public const byte Login7 = 0x10;
		public const byte PreLogin = 0x12;

		public byte Type;
		public byte Status;
		public byte[] Data;

		/// <summary>The client asks for the session to be reset before this request (a pooled connection taken again).</summary>
		public bool ResetConnection
		{
			get { return (Status & 0x18) != 0; }
		}
	}

	/// <summary>
	/// Joins TDS packets into messages. Packets may arrive whole or in pieces (SMP payloads, socket reads).
	/// </summary>
	public sealed class TdsMessageAssembler
	{
		private readonly MemoryStream pending = new MemoryStream();
		private MemoryStream body;
		private byte type;
		private byte status;

		/// <summary>Adds bytes; calls onMessage for every message completed by them.</summary>
		public void Feed(byte[] buffer, int offset, int count, Action<TdsMessage> onMessage)
		{
			pending.Write(buffer, offset, count);
			while (true)
			{
				byte[] data = pending.GetBuffer();
				int length = (int)pending.Length;
				if (length < 8)
					return;
				int packetLength = (data[2] << 8) | data[3];
				if (packetLength < 8)
					throw new IOException("Bad TDS packet length.");
				if (length < packetLength)
					return;
				if (body == null)
				{
					body = new MemoryStream();
					type = data[0];
					status = data[1];
				}
				body.Write(data, 8, packetLength - 8);
				bool last = (data[1] & 0x01) != 0;
				byte[] rest = new byte[length - packetLength];
				Buffer.BlockCopy(data, packetLength, rest, 0, rest.Length);
				pending.SetLength(0);
				pending.Write(rest, 0, rest.Length);
				if (last)
				{
					TdsMessage message = new TdsMessage { Type = type, Status = status, Data = body.ToArray() };
					body = null;
					onMessage(message);
				}
			}
		}
	}
}
