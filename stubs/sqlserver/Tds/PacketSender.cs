using System;
using System.IO;

namespace Nordenex.Stubs.SqlServer.Tds
{
	/// <summary>Where whole TDS packets go: the socket itself, or a MARS session.</summary>
	public interface IPacketSink
	{
		void SendPacket(byte[] packet, int count);
	}

	/// <summary>Writes packets straight to the socket (no MARS).</summary>
	public sealed class StreamPacketSink : IPacketSink
	{
		private readonly Stream stream;
		private readonly object writeLock;

		public StreamPacketSink(Stream stream, object writeLock)
		{
			this.stream = stream;
			this.writeLock = writeLock;
		}

		public void SendPacket(byte[] packet, int count)
		{
			lock (writeLock)
				stream.Write(packet, 0, count);
		}
	}

	/// <summary>Cuts a server message (type 4, tabular result) into packets of the negotiated size.</summary>
	public static class PacketSender
	{
		public static void Send(IPacketSink sink, byte[] data, int packetSize)
		{
			int chunk = packetSize - 8;
			int offset = 0;
			byte packetId = 1;
			do
			{
				int count = Math.Min(chunk, data.Length - offset);
				bool last = offset + count >= data.Length;
				byte[] packet = new byte[count + 8];
				packet[0] = 0x04;
				packet[1] = (byte)(last ? 0x01 : 0x00);
				packet[2] = (byte)((count + 8) >> 8);
				packet[3] = (byte)(count + 8);
				packet[4] = 0;
				packet[5] = 51;
				packet[6] = packetId++;
				Buffer.BlockCopy(data, offset, packet, 8, count);
				sink.SendPacket(packet, packet.Length);
				offset += count;
			}
			while (offset < data.Length);
		}
	}
}
