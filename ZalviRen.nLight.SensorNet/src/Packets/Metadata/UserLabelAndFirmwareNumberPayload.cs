/*
 * Reads and builds a payload holding a 20-byte user label followed by 13 bytes of firmware
 * metadata. The label is read through a UserLabelPayload view over bytes 0–19. Firmware and
 * bootloader numbers are rebuilt from ASCII fields and version bytes in the metadata region, then
 * formatted by ToFirmwareNumber.
 */
using System;
using System.Collections.Generic;
using ZalviRen.Utils.Collections;

namespace ZalviRen.nLight.SensorNet.Packets.Metadata {
	[CLSCompliant(false)]
	public class UserLabelAndFirmwareNumberPayload : ImmutableBinaryChunk {
		public UserLabelAndFirmwareNumberPayload(byte[] payloadBytes) : 
			base(payloadBytes, true) {
		}

		public UserLabelAndFirmwareNumberPayload(ArraySegment<byte> payloadSegment) : 
			base(payloadSegment, true) {
		}

		public UserLabelAndFirmwareNumberPayload(ImmutableBinaryChunk chunk, 
			int offset = 0, int count = -1) : base(chunk, offset, count, false) {
		}

		protected UserLabelAndFirmwareNumberPayload(byte[] payloadBytes, 
			bool untrustedInputSource) : base(payloadBytes, untrustedInputSource) {
		}

		public DeviceFirmwareMetadata GetFirmwareMetadata() {
			return DeviceFirmwareMetadata.FromBytes(GetBytes(20, 13));
		}

		public string GetUserLabel() {
			var payload = new UserLabelPayload(this, 0, 20);
			return payload.GetUserLabel();
		}

		public FirmwareProductNumber GetFirmwareNumber() {
			var branch = GetString(20, 8);
			byte version = this[28];
			
			return new FirmwareProductNumber(ToFirmwareNumber(branch, version));
		}

		/// <summary>
		/// The bootloader text is "B" plus a 4-character branch at offset 21 and a 3-character mode
		/// at offset 29, with its version taken from the byte at offset 32.
		/// </summary>
		public FirmwareProductNumber GetBootloaderNumber() {
			var branch = GetString(21, 4);
			var mode = GetString(29, 3);
			byte version = this[32];

			return new FirmwareProductNumber(ToFirmwareNumber("B" + branch + mode, version));
		}

		public static UserLabelAndFirmwareNumberPayload FromValues(string userLabel, 
			FirmwareProductNumber firmware, FirmwareProductNumber bootloader) {
			var firmwareMetadata = new DeviceFirmwareMetadata(
				FirmwareNumber.Parse(firmware.ToString(), FirmwareMode.None),
				FirmwareNumber.Parse(bootloader.ToString(), FirmwareMode.None),
				FirmwareBranch.ParseMode(firmware.Mode));
			return FromValues(userLabel, firmwareMetadata);
		}

		/// <summary>
		/// The label part from UserLabelPayload.FromValue is 20 bytes long, so the metadata starts
		/// at offset 20, which is where the accessors read it.
		/// </summary>
		public static UserLabelAndFirmwareNumberPayload FromValues(string userLabel, 
			DeviceFirmwareMetadata firmwareMetadata) {
			if(userLabel == null) {
				throw new ArgumentNullException("userLabel");
			}
			if(firmwareMetadata == null) {
				throw new ArgumentNullException("metadata");
			}
			var userLabelBytes = UserLabelPayload.FromValue(userLabel);
			return new UserLabelAndFirmwareNumberPayload(new IList<byte>[] {
				userLabelBytes, firmwareMetadata.ToBytes()
			}.FlattenList(), false);
		}

		public static string ToFirmwareNumber(string branch, byte version) {
			const int versionRepresentingA = 0x41;
			const int versionRepresentingZ = 0x5a;
			const int versionRepresentingZero = 0x30;

			// Versions 'A' through 'Y' are appended as a single character, and so is '0' when the
			// branch ends in "000".
			if((versionRepresentingA <= version && version < versionRepresentingZ) ||
			    (branch.EndsWith("000") && version == versionRepresentingZero)) {
				return branch + ((char) version);
			}
			// Other bytes count up from 'Z': 0x5a gives (90+256-90+1)%256 = 1, so branch "X"
			// becomes "XZ-001". Adding 256 keeps bytes below 0x59 from producing a negative
			// number.
			return string.Format("{0}Z-{1:000}", branch, ((version + 256 - versionRepresentingZ + 1) % 256));
		}
	}
}
