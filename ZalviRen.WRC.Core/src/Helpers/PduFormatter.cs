/*
 * Turns raw PDU bytes into a readable log line. FormatPdu picks the opcode prefix length from the
 * first hex digit and looks the prefix up in a name table built by reflection over Opcode's public
 * static fields. For three-byte opcodes it also names the fourth byte, using per-opcode tables
 * built from the vendor command enums. Both tables are built on first access and reused
 * afterwards. A PDU whose prefix has no name comes back as plain uppercase hex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ZalviRen.WRC.Core.Models.Mesh;
using ZalviRen.Utils.Bits;

namespace ZalviRen.WRC.Core.Helpers
{
    public static class PduFormatter
    {
        private static Dictionary<Opcode, string> _opcodeNames;
        public static Dictionary<Opcode, string> OpcodeNames
        {
            get
            {
                if (_opcodeNames == null)
                {
                    // Each public static Opcode field must hold a distinct value, since
                    // ToDictionary throws on a duplicate key.
                    _opcodeNames = typeof(Opcode).GetFields(BindingFlags.Static | BindingFlags.Public)
                        .Where(field => field.FieldType == typeof(Opcode)).ToDictionary(field => (Opcode) field.GetValue(null),
                            field => field.Name);
                }
                return _opcodeNames;
            }
        }

        /// <summary>
        /// Maps each numeric enum value to its name; indexer assignment rather than Add means
        /// aliased values overwrite instead of throwing.
        /// </summary>
        private static Dictionary<int, string> ParseEnum(Type enumType)
        {
            var retVal = new Dictionary<int, string>();
            foreach (int enumValue in Enum.GetValues(enumType))
            {
                retVal[enumValue] = Enum.GetName(enumType, enumValue);
            }
            return retVal;
        }

        private static Dictionary<Opcode, Dictionary<int, string>> _commandNamesByVendorOpcode;
        public static Dictionary<Opcode, Dictionary<int, string>> CommandNamesByVendorOpcode
        {
            get
            {
                if (_commandNamesByVendorOpcode == null)
                {
                    // Only these six vendor opcodes get command names; other three-byte opcodes
                    // show the command byte as raw hex.
                    _commandNamesByVendorOpcode = new Dictionary<Opcode, Dictionary<int, string>>();
                    _commandNamesByVendorOpcode[Opcode.JalrotraNode] =
                        ParseEnum(typeof(VendorModelCommandEnums.JalrotraNode));
                    _commandNamesByVendorOpcode[Opcode.JalrotraConfigurator] =
                        ParseEnum(typeof(VendorModelCommandEnums.JalrotraConfigurator));
                    _commandNamesByVendorOpcode[Opcode.JalrotraRemoteProvisioner] =
                        ParseEnum(typeof(VendorModelCommandEnums.JalrotraRemoteProvisioner));
                    _commandNamesByVendorOpcode[Opcode.JalrotraLC] =
                        ParseEnum(typeof(VendorModelCommandEnums.JalrotraLC));
                    _commandNamesByVendorOpcode[Opcode.JalrotraOccupancy] =
                        ParseEnum(typeof(VendorModelCommandEnums.JalrotraOccupancy));
                    _commandNamesByVendorOpcode[Opcode.JalrotraMicrophone] =
                        ParseEnum(typeof(VendorModelCommandEnums.JalrotraMicrophone));
                }

                return _commandNamesByVendorOpcode;
            }
        }

        public static String FormatPdu(Byte[] rawData)
        {
            var stringPdu = BitHelper.BytesToHex(rawData).ToUpper();
            var pduLength = stringPdu.Length;

            var prefix = String.Empty;

            // A leading C digit takes a three-byte prefix and a leading 8 takes two bytes;
            // anything else, or a PDU too short for those, takes one byte. A PDU too short for any
            // prefix is returned as its hex alone.
            if (stringPdu.StartsWith("C") && pduLength >= 6)
                prefix = stringPdu.Substring(0, 6);
            else if (stringPdu.StartsWith("8") && pduLength >= 4)
                prefix = stringPdu.Substring(0, 4);
            else if (pduLength >= 2)
                prefix = stringPdu.Substring(0, 2);

            if (!String.IsNullOrEmpty(prefix))
            {
                var prefixLength = prefix.Length;
                var opcode = new Opcode(prefix);
                if (OpcodeNames.ContainsKey(opcode))
                {
                    var pduText = "Opcode: " + OpcodeNames[opcode] + " (" + prefix + "), ";
                    // Example: C0 11 22 05 AA with a named C01122 prefix yields "Opcode: name
                    // (C01122), Command: name (05), Data: AA, Raw: C0112205AA". A PDU of exactly
                    // three bytes falls to the else branch with empty data.
                    if (prefixLength == 6 && pduLength >= 8)
                    {
                        var cmdText = stringPdu.Substring(prefixLength, 2);

                        if(CommandNamesByVendorOpcode.ContainsKey(opcode))
                        {
                            var cmdMap = CommandNamesByVendorOpcode[opcode];
                            // rawData[3] is the same byte as cmdText, read as an int to match the
                            // command map keys.
                            var cmdHex = rawData[3];
                            pduText += "Command: " + (cmdMap.ContainsKey(cmdHex) ? cmdMap[cmdHex] : "Unknown") + " (" +
                                          cmdText + ")";
                        }
                        else
                        {
                            pduText += "Command: " + cmdText;
                        }

                        pduText += ", Data: " + stringPdu.Substring(prefixLength + 2);
                    }
                    else
                    {
                        pduText += "Data: " + stringPdu.Substring(prefixLength);
                    }

                    stringPdu = pduText + ", Raw: " + stringPdu;
                }
            }

            return stringPdu;
        }
    }
}
