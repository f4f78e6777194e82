/*
 * Parses the FLV file header at the given stream position, moving offset forward. It reads three
 * signature bytes into a string, then a version byte, a flags byte cast to TypeFlags, and a 32-bit
 * data offset.
 */
using System;
using System.IO;

namespace MediaParsers.FlvParser
{
	public class FlvHeader
	{
		public FlvHeader(Stream stream, ref Int64 offset)
		{
			UInt32 uiSignatureByte0 = stream.ReadUInt8(ref offset);
			UInt32 uiSignatureByte1 = stream.ReadUInt8(ref offset);
			UInt32 uiSignatureByte2 = stream.ReadUInt8(ref offset);
            // Each byte becomes one char, so bytes 'F', 'L', 'V' give Signature "FLV".
            Signature = string.Format("{0}{1}{2}", ((char)uiSignatureByte0), ((char)uiSignatureByte1), ((char)uiSignatureByte2));
			Version = stream.ReadUInt8(ref offset);
			TypeFlags = (TypeFlags) stream.ReadUInt8(ref offset);
			DataOffset = stream.ReadUInt32(ref offset);
		}

		public string Signature { get; private set; }

		public UInt32 Version { get; private set; }

		/// <summary>
		/// Holds the value read from the header; the constructor does not seek to it.
		/// </summary>
		public UInt32 DataOffset { get; private set; }

		public TypeFlags TypeFlags { get; private set; }
	}
}
