using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Collections;
using ZalviRen.Utils.Text;
using System;
using System.Collections.Generic;
using System.Text;

namespace ZalviRen.nLight.SensorNet.Scenes {
	/// <summary>
	/// Constructed as per WallPods.cpp
	/// </summary>
	public class GfxWallPodFile {
		public int FormatVersion { get; set; }
		public List<GfxWallPodLine> WallPods { get; set; }


		public GfxWallPodFile(int formatVersion, List<GfxWallPodLine> wallPods) {
			FormatVersion = formatVersion;
			// A null list becomes an empty list, so the file always has a list to append to and to
			// serialize.
			WallPods = wallPods ?? new List<GfxWallPodLine>();
		}

		/// <summary>
		/// The line takes the file's FormatVersion, so GetBytes will not reject it as a version
		/// mismatch.
		/// </summary>
		public void AddWallPod(bool isGFX, int wallPodIndex, GfxWallPodType type, string label, int globalChannelNumber = 0) {
			var line = GfxWallPodLine.FromValues(isGFX, FormatVersion, wallPodIndex, type, label, globalChannelNumber);
			WallPods.Add(line);
		}

		/// <summary>
		/// Returns the count of bytes required to serialize this object without round up
		/// </summary>
		public int BinaryLength {
			// A 2-byte version header plus each line's fixed length. Example: non-GFX version 1
			// with three lines is 2 + 3 × 24 = 74 bytes.
			get {
				return
						2 + // WPF_VERSION
						WallPods.FoldLeft(0, (s, wallPod) => s + wallPod.Length);
			}
		}

		public byte[] GetBytes() {
			var bytes = new byte[this.BinaryLength];
			int pos = 0;

			// copy over the header
			ZalviRen.Utils.Bits.BitHelper.BigEndian.CopyBytes((ushort)FormatVersion, bytes, pos);
			pos += 2;

			// for each line, copy it over
			foreach (var line in WallPods) {
				// Line length depends on the version, so a line of a different version would
				// misalign every line after it when parsed.
				if (line.FormatVersion != this.FormatVersion) throw new System.FormatException($"WallPod is v{line.FormatVersion}, expected v{this.FormatVersion}");

				// Copies the whole line; pos then advances by exactly its fixed length.
				line.CopyBytes(0, bytes, pos, -1);
				pos += line.Length;
			}

			return bytes;
		}

		public int GetCrc16() {
			// CRC-16 with polynomial 0x8005, taken over the same bytes GetBytes produces, header
			// included.
			return BitHelper.CalcCrc16(GetBytes(), 0x8005);
		}

		/// <summary>
		/// Parser: creates a GfxWallPodFile from a byte array
		/// </summary>
		/// <param name="bytes"></param>
		/// <returns></returns>
		public static GfxWallPodFile FromBytes(byte[] bytes, bool isGFX) {
			return FromBytes(new ArraySegment<byte>(bytes), isGFX);
		}

		/// <summary>
		/// Parser: creates a GfxWallPodFile from a byte array
		/// </summary>
		/// <param name="bytes"></param>
		/// <returns></returns>
		public static GfxWallPodFile FromBytes(ArraySegment<byte> bytes, bool isGFX) {
			var data = bytes.Array;
			int ptr = 0;

			// Extract header
			var version = BitHelper.BigEndian.ToUInt16(data, bytes.Offset);
			ptr += 2;

			var lines = new List<GfxWallPodLine>();

			// Extract each wallpod
			while (ptr < bytes.Count) {
				var line = new GfxWallPodLine(isGFX, version, data, bytes.Offset + ptr);
				ptr += line.Length;
				lines.Add(line);
			}
			return new GfxWallPodFile(version, lines);
		}
	}

	public class GfxWallPodLine : ImmutableBinaryChunk {
		public int FormatVersion { get; private set; }
		public GfxWallPodLine(bool isGFX, int formatVersion, byte[] bytes, int offset) : this(isGFX, formatVersion, new ArraySegment<byte>(bytes, offset, GetLineLength(formatVersion, isGFX))) { }

		public GfxWallPodLine(bool isGFX, int formatVersion, ArraySegment<byte> segment) : this(isGFX, formatVersion, ImmutableBinaryChunk.Freeze(segment, GetLineLength(formatVersion, isGFX)), 0) { }

		public GfxWallPodLine(bool isGFX, int formatVersion, ImmutableBinaryChunk chunk, int offset = 0) : base(chunk, offset, GetLineLength(formatVersion, isGFX), false) {
			FormatVersion = formatVersion;
		}

		protected GfxWallPodLine(int formatVersion, byte[] lineBytes, bool untrustedInputSource) : base(lineBytes, untrustedInputSource) { FormatVersion = formatVersion; }

		/// <summary>
		/// Line lengths: non-GFX version 0 is 23 and any later version is 24. GFX version 2 is 28,
		/// version 3 is 29, and any other version is 24.
		/// </summary>
		private static int GetLineLength(int formatVersion, bool isGFX) {
			int lineLength = 0;

			if (isGFX == false) {
				lineLength = (formatVersion == 0) ? 23 : 24;
			} else {
				if (formatVersion == 2) {
					lineLength = 28;
				} else if (formatVersion == 3) {
					lineLength = 29;
				} else {
					lineLength = 24;
				}
			}

			return lineLength;
		}

		/// <summary>
		/// Byte 0 holds the pod index and byte 1 holds the type.
		/// </summary>
		public int WallPodIndex { get { return this[0]; } }
		public GfxWallPodType WallPodType { get { return (GfxWallPodType)this[1]; } }

		public int ChannelNumber {
			get {
				if (IsGlobalWallPod == false) {
					// Local pods derive their channel from their zero-based index. Example: index
					// 0 is channel 1.
					return WallPodIndex + 1;
				} else {
					// Global pods store the channel zero-based in byte 2. FromValues writes
					// globalChannelNumber - 1 there, so 5 is stored as 4.
					return this[2] + 1;
				}
			}
		}

		public bool IsGlobalWallPod {
			get {
				// Version 0 has no global flag byte; byte 3 is where its label starts.
				return (FormatVersion > 0) && (this[3] > 0);
			}
		}

		public string GetUserLabel() {
			int stringStart;

			if (FormatVersion == 0) {
				// The label follows the three header bytes in version 0 and the four header bytes
				// in later versions.
				stringStart = 3;
			} else {
				stringStart = 4;
			}

			return GetString(stringStart, -1, null, null);
		}

		public string DefaultLabel {
			get {
				// The channel number itself. Example: index 0 gives channel 1, so the default
				// label is "1".
				return ChannelNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
			}
		}

		public string GetLabel() {
			var userLabel = GetUserLabel();
			// A null or empty stored label falls back to the default label.
			if (string.IsNullOrEmpty(userLabel)) return DefaultLabel;
			else return userLabel;
		}

		public static GfxWallPodLine FromValues(bool isGFX, int formatVersion, int wallPodIndex, GfxWallPodType type, string label, int globalChannelNumber = 0) {

			var buf = new byte[GetLineLength(formatVersion, isGFX)];
			buf[0] = (byte)wallPodIndex;
			buf[1] = (byte)type;

			// Special case: for GFX-W, the channel byte for the 'master' only has a cryptic designation that 'should' be 70
			if (formatVersion == 0) {
				// Version 0 always stores 70 in byte 2, whatever globalChannelNumber is passed.
				buf[2] = 70;
			} else {
				// A globalChannelNumber of 0 or less leaves bytes 2 and 3 zero, so the pod reads
				// back as local.
				if (globalChannelNumber > 0) {
					buf[2] = (byte)(globalChannelNumber - 1);
					buf[3] = 1;
				}
			}

			var labelBytePos = formatVersion == 0 ? 3 : 4;

			// The label is cut to the whole characters whose UTF-8 bytes fit in the rest of the
			// line, and the bytes after it stay NUL. Version 0 fills bytes 3 to 22 of a 23-byte
			// line, and later versions fill bytes 4 to 23 of 24.
			System.Text.Encoding.UTF8.GetBytes(label, 0, label.GetUtf8CharCount(buf.Length - labelBytePos), buf, labelBytePos);

			// Built from a fresh buffer owned by the new line, with untrustedInputSource set to
			// false.
			return new GfxWallPodLine(formatVersion, buf, false);
		}
	}
}
