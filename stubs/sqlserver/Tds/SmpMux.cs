using System;
using System.Collections.Generic;
using System.IO;

namespace Nordenex.Stubs.SqlServer.Tds
{
	/// <summary>
	/// The Session Multiplex Protocol (MARS): splits the socket into sessions, each a TDS stream of its own.
	/// Every frame has a 16-byte header: 0x53, flags, session id, length, sequence number, window. The server grants
	/// the client's window with ACKs; it does not wait on the client's own window, since the managed client queues
	/// every packet that arrives.
	/// </summary>
	public sealed class SmpMux
	{
		private const byte Syn = 0x01;
		private const byte Ack = 0x02;
		private const byte Fin = 0x04;
		private const byte Data = 0x08;
		private const uint WindowStep = 16;

		private readonly Stream stream;
		private readonly object writeLock;
		private readonly Dictionary<ushort, SmpSession> sessions = new Dictionary<ushort, SmpSession>();

		public SmpMux(Stream stream, object writeLock)
		{
			this.stream = stream;
			this.writeLock = writeLock;
		}

		/// <summary>
		/// Reads frames until the socket closes; calls onMessage with each complete TDS message and the session it came on.
		/// The first frame's header may already have been read (firstHeader).
		/// </summary>
		public void Run(byte[] firstHeader, Action<SmpSession, TdsMessage> onMessage)
		{
			byte[] header = firstHeader;
			while (true)
			{
				if (header == null)
				{
					header = new byte[16];
					if (!TdsConnection.ReadExactly(stream, header, 0, 16))
						return;
				}
				if (header[0] != 0x53)
					throw new IOException("Expected an SMP header.");
				byte flags = header[1];
				ushort id = BitConverter.ToUInt16(header, 2);
				int length = (int)BitConverter.ToUInt32(header, 4);
				uint sequence = BitConverter.ToUInt32(header, 8);
				header = null;
				byte[] payload = new byte[Math.Max(0, length - 16)];
				if (payload.Length > 0 && !TdsConnection.ReadExactly(stream, payload, 0, payload.Length))
					return;

				SmpSession session;
				sessions.TryGetValue(id, out session);
				if ((flags & Syn) != 0)
				{
					session = new SmpSession(this, id);
					sessions[id] = session;
					continue;
				}
				if (session == null)
					continue;
				if ((flags & Fin) != 0)
				{
					sessions.Remove(id);
					session.SendControl(Fin);
					continue;
				}
				if ((flags & Data) != 0)
				{
					if (sequence + 3 >= session.GrantedWindow)
					{
						session.GrantedWindow = sequence + WindowStep;
						session.SendControl(Ack);
					}
					session.Assembler.Feed(payload, 0, payload.Length, message => onMessage(session, message));
				}
			}
		}

		/// <summary>Writes one frame with the session's numbers.</summary>
		internal void WriteFrame(SmpSession session, byte flags, byte[] payload, int count)
		{
			byte[] frame = new byte[16 + count];
			frame[0] = 0x53;
			frame[1] = flags;
			BitConverter.GetBytes(session.Id).CopyTo(frame, 2);
			BitConverter.GetBytes((uint)frame.Length).CopyTo(frame, 4);
			lock (writeLock)
			{
				uint sequence = flags == Data ? ++session.SendSequence : session.SendSequence;
				BitConverter.GetBytes(sequence).CopyTo(frame, 8);
				BitConverter.GetBytes(session.GrantedWindow).CopyTo(frame, 12);
				if (count > 0)
					Buffer.BlockCopy(payload, 0, frame, 16, count);
				stream.Write(frame, 0, frame.Length);
			}
		}

		/// <summary>Sends one TDS packet as a DATA frame.</summary>
		internal void WriteData(SmpSession session, byte[] packet, int count)
		{
			WriteFrame(session, Data, packet, count);
		}
	}

	/// <summary>One MARS session: its own TDS stream, sequence numbers and windows.</summary>
	public sealed class SmpSession : IPacketSink
	{
		private readonly SmpMux mux;

		public readonly ushort Id;
		public readonly TdsMessageAssembler Assembler = new TdsMessageAssembler();
		public uint SendSequence;
		/// <summary>The client may send DATA frames with sequence numbers below this.</summary>
		public uint GrantedWindow = 4;

		public SmpSession(SmpMux mux, ushort id)
		{
			this.mux = mux;
			Id = id;
		}

		public void SendPacket(byte[] packet, int count)
		{
			mux.WriteData(this, packet, count);
		}

		internal void SendControl(byte flags)
		{
			mux.WriteFrame(this, flags, null, 0);
		}
	}
}
