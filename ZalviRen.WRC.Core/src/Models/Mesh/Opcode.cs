/*
 * Models a mesh message opcode as a byte sequence of one to three bytes, held by the
 * ImmutableBinary base, whose allowed length is fixed by its first byte. A first byte of 0x80 or
 * 0x82 leads a two-byte code, a first byte with both top bits set leads a three-byte vendor code,
 * and any other first byte stands alone. The private byte-array constructor enforces those shape
 * rules after the base has stored the bytes, and four static helpers build each shape from one
 * varying byte. The named opcode fields are created through those helpers while the type
 * initializes, in declaration order. Any field whose bytes broke a rule would make the first use
 * of Opcode fail, and IsVendorOpcode re-reads the stored bytes on every access.
 */
using ZalviRen.Utils.Bits;
using ZalviRen.WRC.Core.Base;
using System;

namespace ZalviRen.WRC.Core.Models.Mesh
{
  /// <summary>
  /// Represents an opcode in the stream
  /// </summary>
  public class Opcode : ImmutableBinary
  {
    /// <summary>
    /// The Opcode protocol forbids certain combinations of bits.
    /// <see cref="IsVendorOpcode"/> opcodes being 192-255 which is the most significant 2 bits[11000000b].
    /// </summary>
    private const int OpcodeMinLength = 1;
    /// <summary>
    /// Upper bound of the length check in the byte-array constructor; three covers the longest
    /// accepted form, a vendor code made of one opcode byte followed by the two CompanyId bytes.
    /// </summary>
    private const int OpcodeMaxLength = 3;
    /// <summary>
    /// Exact length a code must have once its first byte has both top bits set; IsVendorOpcode also
    /// requires it, so a code led by 0xC0–0xFF with any other length is rejected in the constructor
    /// rather than classed as a regular opcode.
    /// </summary>
    private const int VendorOpcodeLength = 3;
    /// <summary>
    /// Serves as both mask and expected value for the top two bits of the first byte: masking with
    /// 0xC0 and comparing to 0xC0 is true for first bytes 0xC0 through 0xFF, e.g. 0xC5 &amp; 0xC0 =
    /// 0xC0 passes, while 0xB0 &amp; 0xC0 = 0x80 does not.
    /// </summary>
    private const byte VendorOpcodeStart = 0xC0;
    /// <summary>
    /// The constructor compares the whole first byte against the two leader values below, so
    /// neighbouring values such as 0x81 or 0x83 are not two-byte leaders and must form one-byte
    /// codes.
    /// </summary>
    private const int SpecialOpcode0x80Length = 2;
    private const int SpecialOpcode0x82Length = 2;
    /// <summary>
    /// The 0x80 and 0x82 helpers further down write these byte values as literals, so editing these
    /// constants changes what the constructor checks but not the bytes those helpers produce.
    /// </summary>
    private const byte SpecialOpcode0x80 = 0x80;
    private const byte SpecialOpcode0x82 = 0x82;

    /// <summary>
    /// Parses hex text into bytes and passes them to the base with -1 as the length argument; the
    /// body is empty, so none of the shape rules in the byte-array constructor are run for opcodes
    /// built from text.
    /// </summary>
    public Opcode(string code) : base(code.HexToBytes(), -1)
    {

    }

    /// <summary>
    /// Passing opcode.Length to the base makes the expected length equal to whatever was supplied,
    /// leaving the shape checking to the body. The base constructor runs before the body, which is
    /// what lets the vendor check below read the stored bytes through IsVendorOpcode and ToBytes.
    /// </summary>
    private Opcode( byte[] opcode ) : base(opcode, opcode.Length)
    {
      // Rejects lengths outside 1 to 3 before any rule reads opcode[0]; an empty array would
      // otherwise reach the first-byte checks and fail with an index error. This rule throws
      // ArgumentException, while every later shape rule throws ArgumentOutOfRangeException.
      if (opcode == null || opcode.Length < OpcodeMinLength || opcode.Length > OpcodeMaxLength)
      {
        throw new ArgumentException($"Mesh Opcode must be {OpcodeMinLength}-{OpcodeMaxLength} bytes");
      }

      // Applies only when the first byte has both top bits set. IsVendorOpcode is already true for
      // any such code of exactly three bytes, so the throw happens only for other lengths: {0xC0}
      // and {0xC4, 0x46} fail here, while {0xC4, 0x46, 0x03} passes.
      if( ((opcode[0] & VendorOpcodeStart) == VendorOpcodeStart) && (!IsVendorOpcode && opcode.Length != VendorOpcodeLength) )
      {
        throw new ArgumentOutOfRangeException($"Mesh Vendor Opcode must be {VendorOpcodeLength} bytes");
      }

      // A first byte of exactly 0x80 demands exactly two bytes: {0x80} and {0x80, 0x01, 0x02} fail
      // here, {0x80, 0x01} passes with any second byte.
      if (opcode[0] == SpecialOpcode0x80 && opcode.Length != SpecialOpcode0x80Length)
      {
        throw new ArgumentOutOfRangeException($"Special Opcode {SpecialOpcode0x80:X2} must be {SpecialOpcode0x80Length} bytes");
      }

      // Same rule for a first byte of 0x82; only the first byte is compared, so a second byte
      // equal to 0x82, as in LightHSLRangeSetUnacknowledged, has no effect on the check.
      if (opcode[0] == SpecialOpcode0x82 && opcode.Length != SpecialOpcode0x82Length)
      {
        throw new ArgumentOutOfRangeException($"Special Opcode {SpecialOpcode0x82:X2} must be {SpecialOpcode0x82Length} bytes");
      }

      // Every code not matched by the rules above must be a single byte. Since a wrongly sized
      // code led by 0xC0–0xFF has already thrown, this catches multi-byte codes led by any other
      // value, including three-byte arrays below 0xC0: {0x40, 0x01}, {0x81, 0x00} and {0x40, 0x46,
      // 0x03} throw, while {0x81} passes.
      if (!IsVendorOpcode && opcode[0] != SpecialOpcode0x80 && opcode[0] != SpecialOpcode0x82 && opcode.Length != OpcodeMinLength)
      {
        throw new ArgumentOutOfRangeException($"Regular Opcodes must be 1 byte");
      }
    }

    /// <summary>
    /// Vendor opcodes have a unique opcode consisting of following:
    /// Octet0 [Bits 6..7] Always 0b11.
    /// Octet0 [Bits 0..5] The vendor-assigned opcode.
    /// Octet1..2 The Company Identifier (CID).
    /// </summary>
    public bool IsVendorOpcode
    {
      // Computed from the stored bytes on every access rather than cached, so it can be used
      // inside the constructor once the base has stored them. Both conditions must hold: {0xC3,
      // 0x46, 0x03} gives 0xC3 & 0xC0 = 0xC0 and returns true, while {0x80, 0x01} returns false on
      // length alone.
      get
      {
        byte[] bytes = ToBytes();
        // The length test comes first and && short-circuits, so bytes[0] is read only when the
        // array has three bytes, and an empty array simply yields false.
        return bytes.Length == VendorOpcodeLength && (bytes[0] & VendorOpcodeStart) == VendorOpcodeStart;
      }
    }

    /// <summary>
    /// Static fields initialize in textual order, so this array must stay declared above the vendor
    /// opcode fields that read it through VendorOpcodeFromValue; declared below them it would still
    /// be null when those fields are built, and type initialization would fail. Its two elements
    /// are the 0x0346 named in the vendor region title, low byte first.
    /// </summary>
    public static readonly byte[] CompanyId = { 0x46, 0x03 };
    
    #region "All opcodes below are Little Endian Order, which means their byte arrays are already in MSO"
    #region "Opcodes that are 1 byte"
    /// <summary>
    /// Wraps one byte as a regular opcode. Values 0x00–0x7F, 0x81 and 0x83–0xBF pass; 0x80 or 0x82
    /// fail the two-byte rule and 0xC0–0xFF fail the vendor rule, each with
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static Opcode SingleOpcodeFromValue(byte opcode)
    {
        return new Opcode(new byte[1] { opcode });
    }

    /// <summary>
    /// Each field in this group is built while the type initializes, and all values used here lie
    /// in 0x00–0x06 or 0x40–0x64, below 0x80, so each passes as a one-byte code. A value that broke
    /// a rule would surface as a TypeInitializationException on first use of Opcode.
    /// </summary>
    public static readonly Opcode ConfigAppKeyAdd = SingleOpcodeFromValue(0x00);
    public static readonly Opcode ConfigAppKeyUpdate = SingleOpcodeFromValue(0x01);
    public static readonly Opcode ConfigCompositionDataStatus = SingleOpcodeFromValue(0x02);
    public static readonly Opcode ConfigConfigModelPublicationSet = SingleOpcodeFromValue(0x03);
    public static readonly Opcode HealthCurrentStatus = SingleOpcodeFromValue(0x04);
    public static readonly Opcode HealthFaultStatus = SingleOpcodeFromValue(0x05);
    public static readonly Opcode ConfigHeartbeatPublicationStatus = SingleOpcodeFromValue(0x06);
    /// <summary>
    /// Values jump from 0x06 to 0x40 here, so the one-byte group is not contiguous; nothing checks
    /// that two fields hold different values, so a repeated byte would give two equal opcodes under
    /// different names.
    /// </summary>
    public static readonly Opcode GenericLocationGlobalStatus = SingleOpcodeFromValue(0x40);
    public static readonly Opcode GenericLocationGlobalSet = SingleOpcodeFromValue(0x41);
    public static readonly Opcode GenericLocationGlobalSetUnacknowledged = SingleOpcodeFromValue(0x42);
    public static readonly Opcode GenericManufacturerPropertiesStatus = SingleOpcodeFromValue(0x43);
    public static readonly Opcode GenericManufacturerPropertySet = SingleOpcodeFromValue(0x44);
    public static readonly Opcode GenericManufacturerPropertySetUnacknowledged = SingleOpcodeFromValue(0x45);
    public static readonly Opcode GenericManufacturerPropertyStatus = SingleOpcodeFromValue(0x46);
    public static readonly Opcode GenericAdminPropertiesStatus = SingleOpcodeFromValue(0x47);
    public static readonly Opcode GenericAdminPropertySet = SingleOpcodeFromValue(0x48);
    public static readonly Opcode GenericAdminPropertySetUnacknowledged = SingleOpcodeFromValue(0x49);
    public static readonly Opcode GenericAdminPropertyStatus = SingleOpcodeFromValue(0x4A);
    public static readonly Opcode GenericUserPropertiesStatus = SingleOpcodeFromValue(0x4B);
    public static readonly Opcode GenericUserPropertySet = SingleOpcodeFromValue(0x4C);
    public static readonly Opcode GenericUserPropertySetUnacknowledged = SingleOpcodeFromValue(0x4D);
    public static readonly Opcode GenericUserPropertyStatus = SingleOpcodeFromValue(0x4E);
    public static readonly Opcode GenericClientPropertiesGet = SingleOpcodeFromValue(0x4F);
    public static readonly Opcode GenericClientPropertiesStatus = SingleOpcodeFromValue(0x50);
    public static readonly Opcode SensorDescriptorStatus = SingleOpcodeFromValue(0x51);
    public static readonly Opcode SensorStatus = SingleOpcodeFromValue(0x52);
    public static readonly Opcode SensorColumnStatus = SingleOpcodeFromValue(0x53);
    public static readonly Opcode SensorSeriesStatus = SingleOpcodeFromValue(0x54);
    public static readonly Opcode SensorCadenceSet = SingleOpcodeFromValue(0x55);
    public static readonly Opcode SensorCadenceSetUnacknowledged = SingleOpcodeFromValue(0x56);
    public static readonly Opcode SensorCadenceStatus = SingleOpcodeFromValue(0x57);
    public static readonly Opcode SensorSettingsStatus = SingleOpcodeFromValue(0x58);
    public static readonly Opcode SensorSettingSet = SingleOpcodeFromValue(0x59);
    public static readonly Opcode SensorSettingSetUnacknowledged = SingleOpcodeFromValue(0x5A);
    public static readonly Opcode SensorSettingStatus = SingleOpcodeFromValue(0x5B);
    public static readonly Opcode TimeSet = SingleOpcodeFromValue(0x5C);
    public static readonly Opcode TimeStatus = SingleOpcodeFromValue(0x5D);
    public static readonly Opcode SceneStatus = SingleOpcodeFromValue(0x5E);
    public static readonly Opcode SchedulerActionStatus = SingleOpcodeFromValue(0x5F);
    public static readonly Opcode SchedulerActionSet = SingleOpcodeFromValue(0x60);
    public static readonly Opcode SchedulerActionSetUnacknowledged = SingleOpcodeFromValue(0x61);
    public static readonly Opcode LightLCPropertySet = SingleOpcodeFromValue(0x62);
    public static readonly Opcode LightLCPropertySetUnacknowledged = SingleOpcodeFromValue(0x63);
    /// <summary>
    /// LightLCPropertyGet lives in the 0x82 group with second byte 0x9D, while the Set,
    /// SetUnacknowledged and Status variants here are one-byte codes, so related operations can sit
    /// in different shape groups.
    /// </summary>
    public static readonly Opcode LightLCPropertyStatus = SingleOpcodeFromValue(0x64);
    #endregion

    #region "Opcodes that are 3 bytes due to containing the Company Identifier (0x0346)"
    /// <summary>
    /// Builds the three-byte vendor form: the given byte followed by both CompanyId bytes. The
    /// given byte must be 0xC0–0xFF; e.g. 0x40 yields {0x40, 0x46, 0x03}, which is not a vendor
    /// code and fails the single-byte rule, and 0x80 yields a three-byte array that fails the 0x80
    /// rule.
    /// </summary>
    public static Opcode VendorOpcodeFromValue(byte opcode)
    {
        return new Opcode(new byte[] { opcode, CompanyId[0], CompanyId[1] });
    }

    /// <summary>
    /// These fields use first bytes 0xC0 through 0xC5, each with both top bits set and a length of
    /// three, so all pass the vendor rule and IsVendorOpcode returns true for them. They differ
    /// only in the first byte, since the company bytes are shared.
    /// </summary>
    public static readonly Opcode JalrotraNode = VendorOpcodeFromValue(0xC0);
    public static readonly Opcode JalrotraConfigurator = VendorOpcodeFromValue(0xC1);
    public static readonly Opcode JalrotraRemoteProvisioner = VendorOpcodeFromValue(0xC2);
    public static readonly Opcode JalrotraLC = VendorOpcodeFromValue(0xC3);
    public static readonly Opcode JalrotraOccupancy = VendorOpcodeFromValue(0xC4);
    public static readonly Opcode JalrotraMicrophone = VendorOpcodeFromValue(0xC5);
    #endregion

    #region "Opcodes that begin with 0x80"
    /// <summary>
    /// Builds {0x80, subOpcode}; any second byte is accepted, because the constructor inspects only
    /// the first byte and the length.
    /// </summary>
    public static Opcode Special0x80OpcodeFromValue(byte subOpcode)
    {
      return new Opcode(new byte[2] { 0x80, subOpcode});
    }

    /// <summary>
    /// Second bytes in this group run consecutively from 0x00 to 0x4E in declaration order, with no
    /// gaps.
    /// </summary>
    public static readonly Opcode ConfigAppKeyDelete = Special0x80OpcodeFromValue(0x00);
    public static readonly Opcode ConfigAppKeyGet = Special0x80OpcodeFromValue(0x01);
    public static readonly Opcode ConfigAppKeyList = Special0x80OpcodeFromValue(0x02);
    public static readonly Opcode ConfigAppKeyStatus = Special0x80OpcodeFromValue(0x03);
    public static readonly Opcode HealthAttentionGet = Special0x80OpcodeFromValue(0x04);
    public static readonly Opcode HealthAttentionSet = Special0x80OpcodeFromValue(0x05);
    public static readonly Opcode HealthAttentionSetUnacknowledged = Special0x80OpcodeFromValue(0x06);
    public static readonly Opcode HealthAttentionStatus = Special0x80OpcodeFromValue(0x07);
    public static readonly Opcode ConfigCompositionDataGet = Special0x80OpcodeFromValue(0x08);
    public static readonly Opcode ConfigBeaconGet = Special0x80OpcodeFromValue(0x09);
    public static readonly Opcode ConfigBeaconSet = Special0x80OpcodeFromValue(0x0A);
    public static readonly Opcode ConfigBeaconStatus = Special0x80OpcodeFromValue(0x0B);
    public static readonly Opcode ConfigDefaultTTLGet = Special0x80OpcodeFromValue(0x0C);
    public static readonly Opcode ConfigDefaultTTLSet = Special0x80OpcodeFromValue(0x0D);
    public static readonly Opcode ConfigDefaultTTLStatus = Special0x80OpcodeFromValue(0x0E);
    public static readonly Opcode ConfigFriendGet = Special0x80OpcodeFromValue(0x0F);
    public static readonly Opcode ConfigFriendSet = Special0x80OpcodeFromValue(0x10);
    public static readonly Opcode ConfigFriendStatus = Special0x80OpcodeFromValue(0x11);
    public static readonly Opcode ConfigGATTProxyGet = Special0x80OpcodeFromValue(0x12);
    public static readonly Opcode ConfigGATTProxySet = Special0x80OpcodeFromValue(0x13);
    public static readonly Opcode ConfigGATTProxyStatus = Special0x80OpcodeFromValue(0x14);
    public static readonly Opcode ConfigKeyRefreshPhaseGet = Special0x80OpcodeFromValue(0x15);
    public static readonly Opcode ConfigKeyRefreshPhaseSet = Special0x80OpcodeFromValue(0x16);
    public static readonly Opcode ConfigKeyRefreshPhaseStatus = Special0x80OpcodeFromValue(0x17);
    public static readonly Opcode ConfigModelPublicationGet = Special0x80OpcodeFromValue(0x18);
    public static readonly Opcode ConfigModelPublicationStatus = Special0x80OpcodeFromValue(0x19);
    public static readonly Opcode ConfigModelPublicationVirtualAddressSet = Special0x80OpcodeFromValue(0x1A);
    public static readonly Opcode ConfigModelSubscriptionAdd = Special0x80OpcodeFromValue(0x1B);
    public static readonly Opcode ConfigModelSubscriptionDelete = Special0x80OpcodeFromValue(0x1C);
    public static readonly Opcode ConfigModelSubscriptionDeleteAll = Special0x80OpcodeFromValue(0x1D);
    public static readonly Opcode ConfigModelSubscriptionOverwrite = Special0x80OpcodeFromValue(0x1E);
    public static readonly Opcode ConfigModelSubscriptionStatus = Special0x80OpcodeFromValue(0x1F);
    public static readonly Opcode ConfigModelSubscriptionVirtualAddressAdd = Special0x80OpcodeFromValue(0x20);
    public static readonly Opcode ConfigModelSubscriptionVirtualAddressDelete = Special0x80OpcodeFromValue(0x21);
    public static readonly Opcode ConfigModelSubscriptionVirtualAddressOverwrite = Special0x80OpcodeFromValue(0x22);
    public static readonly Opcode ConfigNetworkTransmitGet = Special0x80OpcodeFromValue(0x23);
    public static readonly Opcode ConfigNetworkTransmitSet = Special0x80OpcodeFromValue(0x24);
    public static readonly Opcode ConfigNetworkTransmitStatus = Special0x80OpcodeFromValue(0x25);
    public static readonly Opcode ConfigRelayGet = Special0x80OpcodeFromValue(0x26);
    public static readonly Opcode ConfigRelaySet = Special0x80OpcodeFromValue(0x27);
    public static readonly Opcode ConfigRelayStatus = Special0x80OpcodeFromValue(0x28);
    public static readonly Opcode ConfigSIGModelSubscriptionGet = Special0x80OpcodeFromValue(0x29);
    public static readonly Opcode ConfigSIGModelSubscriptionList = Special0x80OpcodeFromValue(0x2A);
    public static readonly Opcode ConfigVendorModelSubscriptionGet = Special0x80OpcodeFromValue(0x2B);
    public static readonly Opcode ConfigVendorModelSubscriptionList = Special0x80OpcodeFromValue(0x2C);
    public static readonly Opcode ConfigLowPowerNodePollTimeoutGet = Special0x80OpcodeFromValue(0x2D);
    public static readonly Opcode ConfigLowPowerNodePollTimeoutStatus = Special0x80OpcodeFromValue(0x2E);
    public static readonly Opcode HealthFaultClear = Special0x80OpcodeFromValue(0x2F);
    public static readonly Opcode HealthFaultClearUnacknowledged = Special0x80OpcodeFromValue(0x30);
    public static readonly Opcode HealthFaultGet = Special0x80OpcodeFromValue(0x31);
    public static readonly Opcode HealthFaultTest = Special0x80OpcodeFromValue(0x32);
    public static readonly Opcode HealthFaultTestUnacknowledged = Special0x80OpcodeFromValue(0x33);
    public static readonly Opcode HealthPeriodGet = Special0x80OpcodeFromValue(0x34);
    public static readonly Opcode HealthPeriodSet = Special0x80OpcodeFromValue(0x35);
    public static readonly Opcode HealthPeriodSetUnacknowledged = Special0x80OpcodeFromValue(0x36);
    public static readonly Opcode HealthPeriodStatus = Special0x80OpcodeFromValue(0x37);
    public static readonly Opcode ConfigHeartbeatPublicationGet = Special0x80OpcodeFromValue(0x38);
    public static readonly Opcode ConfigHeartbeatPublicationSet = Special0x80OpcodeFromValue(0x39);
    public static readonly Opcode ConfigHeartbeatSubscriptionGet = Special0x80OpcodeFromValue(0x3A);
    public static readonly Opcode ConfigHeartbeatSubscriptionSet = Special0x80OpcodeFromValue(0x3B);
    public static readonly Opcode ConfigHeartbeatSubscriptionStatus = Special0x80OpcodeFromValue(0x3C);
    public static readonly Opcode ConfigModelAppBind = Special0x80OpcodeFromValue(0x3D);
    public static readonly Opcode ConfigModelAppStatus = Special0x80OpcodeFromValue(0x3E);
    public static readonly Opcode ConfigModelAppUnbind = Special0x80OpcodeFromValue(0x3F);
    public static readonly Opcode ConfigNetKeyAdd = Special0x80OpcodeFromValue(0x40);
    public static readonly Opcode ConfigNetKeyDelete = Special0x80OpcodeFromValue(0x41);
    public static readonly Opcode ConfigNetKeyGet = Special0x80OpcodeFromValue(0x42);
    public static readonly Opcode ConfigNetKeyList = Special0x80OpcodeFromValue(0x43);
    public static readonly Opcode ConfigNetKeyStatus = Special0x80OpcodeFromValue(0x44);
    public static readonly Opcode ConfigNetKeyUpdate = Special0x80OpcodeFromValue(0x45);
    public static readonly Opcode ConfigNodeIdentityGet = Special0x80OpcodeFromValue(0x46);
    public static readonly Opcode ConfigNodeIdentitySet = Special0x80OpcodeFromValue(0x47);
    public static readonly Opcode ConfigNodeIdentityStatus = Special0x80OpcodeFromValue(0x48);
    public static readonly Opcode ConfigNodeReset = Special0x80OpcodeFromValue(0x49);
    public static readonly Opcode ConfigNodeResetStatus = Special0x80OpcodeFromValue(0x4A);
    public static readonly Opcode ConfigSIGModelAppGet = Special0x80OpcodeFromValue(0x4B);
    public static readonly Opcode ConfigSIGModelAppList = Special0x80OpcodeFromValue(0x4C);
    public static readonly Opcode ConfigVendorModelAppGet = Special0x80OpcodeFromValue(0x4D);
    public static readonly Opcode ConfigVendorModelAppList = Special0x80OpcodeFromValue(0x4E);
    #endregion

    #region "Opcodes that begin with 0x82"
    /// <summary>
    /// Builds {0x82, subOpcode}; as with the 0x80 helper, any second byte is accepted.
    /// </summary>
    public static Opcode Special0x82OpcodeFromValue(byte subOpcode)
    {
        return new Opcode(new byte[2] { 0x82, subOpcode });
    }

    /// <summary>
    /// The 0x82 group starts its second byte at 0x01, so no field here uses {0x82, 0x00}.
    /// </summary>
    public static readonly Opcode GenericOnOffGet = Special0x82OpcodeFromValue(0x01);
    public static readonly Opcode GenericOnOffSet = Special0x82OpcodeFromValue(0x02);
    public static readonly Opcode GenericOnOffSetUnacknowledged = Special0x82OpcodeFromValue(0x03);
    public static readonly Opcode GenericOnOffStatus = Special0x82OpcodeFromValue(0x04);
    public static readonly Opcode GenericLevelGet = Special0x82OpcodeFromValue(0x05);
    public static readonly Opcode GenericLevelSet = Special0x82OpcodeFromValue(0x06);
    public static readonly Opcode GenericLevelSetUnacknowledged = Special0x82OpcodeFromValue(0x07);
    public static readonly Opcode GenericLevelStatus = Special0x82OpcodeFromValue(0x08);
    public static readonly Opcode GenericDeltaSet = Special0x82OpcodeFromValue(0x09);
    public static readonly Opcode GenericDeltaSetUnacknowledged = Special0x82OpcodeFromValue(0x0A);
    public static readonly Opcode GenericMoveSet = Special0x82OpcodeFromValue(0x0B);
    public static readonly Opcode GenericMoveSetUnacknowledged = Special0x82OpcodeFromValue(0x0C);
    public static readonly Opcode GenericDefaultTransitionTimeGet = Special0x82OpcodeFromValue(0x0D);
    public static readonly Opcode GenericDefaultTransitionTimeSet = Special0x82OpcodeFromValue(0x0E);
    public static readonly Opcode GenericDefaultTransitionTimeSetUnacknowledged = Special0x82OpcodeFromValue(0x0F);
    public static readonly Opcode GenericDefaultTransitionTimeStatus = Special0x82OpcodeFromValue(0x10);
    public static readonly Opcode GenericOnPowerUpGet = Special0x82OpcodeFromValue(0x11);
    public static readonly Opcode GenericOnPowerUpStatus = Special0x82OpcodeFromValue(0x12);
    public static readonly Opcode GenericOnPowerUpSet = Special0x82OpcodeFromValue(0x13);
    public static readonly Opcode GenericOnPowerUpSetUnacknowledged = Special0x82OpcodeFromValue(0x14);
    public static readonly Opcode GenericPowerLevelGet = Special0x82OpcodeFromValue(0x15);
    public static readonly Opcode GenericPowerLevelSet = Special0x82OpcodeFromValue(0x16);
    public static readonly Opcode GenericPowerLevelSetUnacknowledged = Special0x82OpcodeFromValue(0x17);
    public static readonly Opcode GenericPowerLevelStatus = Special0x82OpcodeFromValue(0x18);
    public static readonly Opcode GenericPowerLastGet = Special0x82OpcodeFromValue(0x19);
    public static readonly Opcode GenericPowerLastStatus = Special0x82OpcodeFromValue(0x1A);
    public static readonly Opcode GenericPowerDefaultGet = Special0x82OpcodeFromValue(0x1B);
    public static readonly Opcode GenericPowerDefaultStatus = Special0x82OpcodeFromValue(0x1C);
    public static readonly Opcode GenericPowerRangeGet = Special0x82OpcodeFromValue(0x1D);
    public static readonly Opcode GenericPowerRangeStatus = Special0x82OpcodeFromValue(0x1E);
    public static readonly Opcode GenericPowerDefaultSet = Special0x82OpcodeFromValue(0x1F);
    public static readonly Opcode GenericPowerDefaultSetUnacknowledged = Special0x82OpcodeFromValue(0x20);
    public static readonly Opcode GenericPowerRangeSet = Special0x82OpcodeFromValue(0x21);
    public static readonly Opcode GenericPowerRangeSetUnacknowledged = Special0x82OpcodeFromValue(0x22);
    public static readonly Opcode GenericBatteryGet = Special0x82OpcodeFromValue(0x23);
    public static readonly Opcode GenericBatteryStatus = Special0x82OpcodeFromValue(0x24);
    public static readonly Opcode GenericLocationGlobalGet = Special0x82OpcodeFromValue(0x25);
    public static readonly Opcode GenericLocationLocalGet = Special0x82OpcodeFromValue(0x26);
    public static readonly Opcode GenericLocationLocalStatus = Special0x82OpcodeFromValue(0x27);
    public static readonly Opcode GenericLocationLocalSet = Special0x82OpcodeFromValue(0x28);
    public static readonly Opcode GenericLocationLocalSetUnacknowledged = Special0x82OpcodeFromValue(0x29);
    public static readonly Opcode GenericManufacturerPropertiesGet = Special0x82OpcodeFromValue(0x2A);
    public static readonly Opcode GenericManufacturerPropertyGet = Special0x82OpcodeFromValue(0x2B);
    public static readonly Opcode GenericAdminPropertiesGet = Special0x82OpcodeFromValue(0x2C);
    public static readonly Opcode GenericAdminPropertyGet = Special0x82OpcodeFromValue(0x2D);
    public static readonly Opcode GenericUserPropertiesGet = Special0x82OpcodeFromValue(0x2E);
    public static readonly Opcode GenericUserPropertyGet = Special0x82OpcodeFromValue(0x2F);
    public static readonly Opcode SensorDescriptorGet = Special0x82OpcodeFromValue(0x30);
    public static readonly Opcode SensorGet = Special0x82OpcodeFromValue(0x31);
    public static readonly Opcode SensorColumnGet = Special0x82OpcodeFromValue(0x32);
    public static readonly Opcode SensorSeriesGet = Special0x82OpcodeFromValue(0x33);
    public static readonly Opcode SensorCadenceGet = Special0x82OpcodeFromValue(0x34);
    public static readonly Opcode SensorSettingsGet = Special0x82OpcodeFromValue(0x35);
    public static readonly Opcode SensorSettingGet = Special0x82OpcodeFromValue(0x36);
    public static readonly Opcode TimeGet = Special0x82OpcodeFromValue(0x37);
    public static readonly Opcode TimeRoleGet = Special0x82OpcodeFromValue(0x38);
    public static readonly Opcode TimeRoleSet = Special0x82OpcodeFromValue(0x39);
    public static readonly Opcode TimeRoleStatus = Special0x82OpcodeFromValue(0x3A);
    public static readonly Opcode TimeZoneGet = Special0x82OpcodeFromValue(0x3B);
    public static readonly Opcode TimeZoneSet = Special0x82OpcodeFromValue(0x3C);
    public static readonly Opcode TimeZoneStatus = Special0x82OpcodeFromValue(0x3D);
    public static readonly Opcode TAI_UTCDeltaGet = Special0x82OpcodeFromValue(0x3E);
    public static readonly Opcode TAI_UTCDeltaSet = Special0x82OpcodeFromValue(0x3F);
    public static readonly Opcode TAI_UTCDeltaStatus = Special0x82OpcodeFromValue(0x40);
    public static readonly Opcode SceneGet = Special0x82OpcodeFromValue(0x41);
    public static readonly Opcode SceneRecall = Special0x82OpcodeFromValue(0x42);
    public static readonly Opcode SceneRecallUnacknowledged = Special0x82OpcodeFromValue(0x43);
    public static readonly Opcode SceneRegisterGet = Special0x82OpcodeFromValue(0x44);
    public static readonly Opcode SceneRegisterStatus = Special0x82OpcodeFromValue(0x45);
    public static readonly Opcode SceneStore = Special0x82OpcodeFromValue(0x46);
    public static readonly Opcode SceneStoreUnacknowledged = Special0x82OpcodeFromValue(0x47);
    /// <summary>
    /// SceneDelete and its unacknowledged form use 0x9E and 0x9F, out of declaration order;
    /// numerically they follow LightLCPropertyGet at 0x9D, making 0x9F the highest second byte in
    /// this group.
    /// </summary>
    public static readonly Opcode SceneDelete = Special0x82OpcodeFromValue(0x9E);
    public static readonly Opcode SceneDeleteUnacknowledged = Special0x82OpcodeFromValue(0x9F);
    public static readonly Opcode SchedulerActionGet = Special0x82OpcodeFromValue(0x48);
    public static readonly Opcode SchedulerGet = Special0x82OpcodeFromValue(0x49);
    public static readonly Opcode SchedulerStatus = Special0x82OpcodeFromValue(0x4A);
    public static readonly Opcode LightLightnessGet = Special0x82OpcodeFromValue(0x4B);
    public static readonly Opcode LightLightnessSet = Special0x82OpcodeFromValue(0x4C);
    public static readonly Opcode LightLightnessSetUnacknowledged = Special0x82OpcodeFromValue(0x4D);
    public static readonly Opcode LightLightnessStatus = Special0x82OpcodeFromValue(0x4E);
    public static readonly Opcode LightLightnessLinearGet = Special0x82OpcodeFromValue(0x4F);
    public static readonly Opcode LightLightnessLinearSet = Special0x82OpcodeFromValue(0x50);
    public static readonly Opcode LightLightnessLinearSetUnacknowledged = Special0x82OpcodeFromValue(0x51);
    public static readonly Opcode LightLightnessLinearStatus = Special0x82OpcodeFromValue(0x52);
    public static readonly Opcode LightLightnessLastGet = Special0x82OpcodeFromValue(0x53);
    public static readonly Opcode LightLightnessLastStatus = Special0x82OpcodeFromValue(0x54);
    public static readonly Opcode LightLightnessDefaultGet = Special0x82OpcodeFromValue(0x55);
    public static readonly Opcode LightLightnessDefaultStatus = Special0x82OpcodeFromValue(0x56);
    public static readonly Opcode LightLightnessRangeGet = Special0x82OpcodeFromValue(0x57);
    public static readonly Opcode LightLightnessRangeStatus = Special0x82OpcodeFromValue(0x58);
    public static readonly Opcode LightLightnessDefaultSet = Special0x82OpcodeFromValue(0x59);
    public static readonly Opcode LightLightnessDefaultSetUnacknowledged = Special0x82OpcodeFromValue(0x5A);
    public static readonly Opcode LightLightnessRangeSet = Special0x82OpcodeFromValue(0x5B);
    public static readonly Opcode LightLightnessRangeSetUnacknowledged = Special0x82OpcodeFromValue(0x5C);
    public static readonly Opcode LightCTLGet = Special0x82OpcodeFromValue(0x5D);
    public static readonly Opcode LightCTLSet = Special0x82OpcodeFromValue(0x5E);
    public static readonly Opcode LightCTLSetUnacknowledged = Special0x82OpcodeFromValue(0x5F);
    public static readonly Opcode LightCTLStatus = Special0x82OpcodeFromValue(0x60);
    public static readonly Opcode LightCTLTemperatureGet = Special0x82OpcodeFromValue(0x61);
    public static readonly Opcode LightCTLTemperatureRangeGet = Special0x82OpcodeFromValue(0x62);
    public static readonly Opcode LightCTLTemperatureRangeStatus = Special0x82OpcodeFromValue(0x63);
    public static readonly Opcode LightCTLTemperatureSet = Special0x82OpcodeFromValue(0x64);
    public static readonly Opcode LightCTLTemperatureSetUnacknowledged = Special0x82OpcodeFromValue(0x65);
    public static readonly Opcode LightCTLTemperatureStatus = Special0x82OpcodeFromValue(0x66);
    public static readonly Opcode LightCTLDefaultGet = Special0x82OpcodeFromValue(0x67);
    public static readonly Opcode LightCTLDefaultStatus = Special0x82OpcodeFromValue(0x68);
    public static readonly Opcode LightCTLDefaultSet = Special0x82OpcodeFromValue(0x69);
    public static readonly Opcode LightCTLDefaultSetUnacknowledged = Special0x82OpcodeFromValue(0x6A);
    public static readonly Opcode LightCTLTemperatureRangeSet = Special0x82OpcodeFromValue(0x6B);
    public static readonly Opcode LightCTLTemperatureRangeSetUnacknowledged = Special0x82OpcodeFromValue(0x6C);
    public static readonly Opcode LightHSLGet = Special0x82OpcodeFromValue(0x6D);
    public static readonly Opcode LightHSLHueGet = Special0x82OpcodeFromValue(0x6E);
    public static readonly Opcode LightHSLHueSet = Special0x82OpcodeFromValue(0x6F);
    public static readonly Opcode LightHSLHueSetUnacknowledged = Special0x82OpcodeFromValue(0x70);
    public static readonly Opcode LightHSLHueStatus = Special0x82OpcodeFromValue(0x71);
    public static readonly Opcode LightHSLSaturationGet = Special0x82OpcodeFromValue(0x72);
    public static readonly Opcode LightHSLSaturationSet = Special0x82OpcodeFromValue(0x73);
    public static readonly Opcode LightHSLSaturationSetUnacknowledged = Special0x82OpcodeFromValue(0x74);
    public static readonly Opcode LightHSLSaturationStatus = Special0x82OpcodeFromValue(0x75);
    public static readonly Opcode LightHSLSet = Special0x82OpcodeFromValue(0x76);
    public static readonly Opcode LightHSLSetUnacknowledged = Special0x82OpcodeFromValue(0x77);
    public static readonly Opcode LightHSLStatus = Special0x82OpcodeFromValue(0x78);
    public static readonly Opcode LightHSLTargetGet = Special0x82OpcodeFromValue(0x79);
    public static readonly Opcode LightHSLTargetStatus = Special0x82OpcodeFromValue(0x7A);
    public static readonly Opcode LightHSLDefaultGet = Special0x82OpcodeFromValue(0x7B);
    public static readonly Opcode LightHSLDefaultStatus = Special0x82OpcodeFromValue(0x7C);
    public static readonly Opcode LightHSLRangeGet = Special0x82OpcodeFromValue(0x7D);
    public static readonly Opcode LightHSLRangeStatus = Special0x82OpcodeFromValue(0x7E);
    public static readonly Opcode LightHSLDefaultSet = Special0x82OpcodeFromValue(0x7F);
    public static readonly Opcode LightHSLDefaultSetUnacknowledged = Special0x82OpcodeFromValue(0x80);
    public static readonly Opcode LightHSLRangeSet = Special0x82OpcodeFromValue(0x81);
    public static readonly Opcode LightHSLRangeSetUnacknowledged = Special0x82OpcodeFromValue(0x82);
    public static readonly Opcode LightxyLGet = Special0x82OpcodeFromValue(0x83);
    public static readonly Opcode LightxyLSet = Special0x82OpcodeFromValue(0x84);
    public static readonly Opcode LightxyLSetUnacknowledged = Special0x82OpcodeFromValue(0x85);
    public static readonly Opcode LightxyLStatus = Special0x82OpcodeFromValue(0x86);
    public static readonly Opcode LightxyLTargetGet = Special0x82OpcodeFromValue(0x87);
    public static readonly Opcode LightxyLTargetStatus = Special0x82OpcodeFromValue(0x88);
    public static readonly Opcode LightxyLDefaultGet = Special0x82OpcodeFromValue(0x89);
    public static readonly Opcode LightxyLDefaultStatus = Special0x82OpcodeFromValue(0x8A);
    public static readonly Opcode LightxyLRangeGet = Special0x82OpcodeFromValue(0x8B);
    public static readonly Opcode LightxyLRangeStatus = Special0x82OpcodeFromValue(0x8C);
    public static readonly Opcode LightxyLDefaultSet = Special0x82OpcodeFromValue(0x8D);
    public static readonly Opcode LightxyLDefaultSetUnacknowledged = Special0x82OpcodeFromValue(0x8E);
    public static readonly Opcode LightxyLRangeSet = Special0x82OpcodeFromValue(0x8F);
    public static readonly Opcode LightxyLRangeSetUnacknowledged = Special0x82OpcodeFromValue(0x90);
    public static readonly Opcode LightLCModeGet = Special0x82OpcodeFromValue(0x91);
    public static readonly Opcode LightLCModeSet = Special0x82OpcodeFromValue(0x92);
    public static readonly Opcode LightLCModeGetUnacknowledged = Special0x82OpcodeFromValue(0x93);
    public static readonly Opcode LightLCModeStatus = Special0x82OpcodeFromValue(0x94);
    public static readonly Opcode LightLCOMGet = Special0x82OpcodeFromValue(0x95);
    public static readonly Opcode LightLCOMSet = Special0x82OpcodeFromValue(0x96);
    public static readonly Opcode LightLCOMSetUnacknowledged = Special0x82OpcodeFromValue(0x97);
    public static readonly Opcode LightLCOMStatus = Special0x82OpcodeFromValue(0x98);
    public static readonly Opcode LightLCLightOnOffGet = Special0x82OpcodeFromValue(0x99);
    public static readonly Opcode LightLCLightOnOffSet = Special0x82OpcodeFromValue(0x9A);
    public static readonly Opcode LightLCLightOnOffSetUnacknowledged = Special0x82OpcodeFromValue(0x9B);
    public static readonly Opcode LightLCLightOnOffStatus = Special0x82OpcodeFromValue(0x9C);
    /// <summary>
    /// Static methods can be called from field initializers wherever they are declared, so only
    /// field-to-field order, such as CompanyId before the vendor fields, limits where new opcodes
    /// may be added.
    /// </summary>
    public static readonly Opcode LightLCPropertyGet = Special0x82OpcodeFromValue(0x9D);
    #endregion
    #endregion
  }
}
