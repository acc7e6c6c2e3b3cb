// Stand-in for XNA 4's Microsoft.Xna.Framework.Net packet classes, which MonoGame does not have:
// a PacketWriter/PacketReader pair over memory, so every game command can be written and read back.
using System.IO;

namespace Microsoft.Xna.Framework.Net
{
	public class PacketWriter : BinaryWriter
	{
		public PacketWriter() : base(new MemoryStream())
		{
		}

		public int Length { get { return (int)BaseStream.Length; } }

		public byte[] ToArray()
		{
			return ((MemoryStream)BaseStream).ToArray();
		}
	}

	public class PacketReader : BinaryReader
	{
		public PacketReader() : base(new MemoryStream())
		{
		}

		public int Length { get { return (int)BaseStream.Length; } }

		public int Position { get { return (int)BaseStream.Position; } set { BaseStream.Position = value; } }

		// Replaces the reader's content with a received packet and rewinds it.
		public void SetData(byte[] data)
		{
			MemoryStream ms = (MemoryStream)BaseStream;
			ms.SetLength(0);
			ms.Write(data, 0, data.Length);
			ms.Position = 0;
		}
	}
}
