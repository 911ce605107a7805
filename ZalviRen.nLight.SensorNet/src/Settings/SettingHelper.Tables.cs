/*
 * Builds the setting format keys, field collections, binding rules and the parse and encode
 * transform lists once, and exposes them as shared read-only static fields for the rest of the
 * partial SettingHelper class.
 */
using System.Collections.Generic;
using ZalviRen.Utils.Collections;

namespace ZalviRen.nLight.SensorNet.Settings
{
    public static partial class SettingHelper
    {
        internal static readonly KeyedCollection<int, SettingFormatKey> SettingFormatKeys;
        internal static readonly KeyedCollection<SettingEncoding, SettingField> StandardFields;
        internal static readonly KeyedCollection<SettingEncoding, SettingField> GlobalFields;
        internal static readonly KeyedCollection<SettingEncoding, VirtualSettingField> VirtualFields;
        internal static readonly SchemeMaskFormatRuleProcessor<SettingBindingWithPole> BindingRules;
        internal static readonly KeyedCollection<SettingEncoding, SettingBinding> GlobalBindings;
        internal static readonly List<SettingTransformWithInverse> ParsingTransforms;
        internal static readonly List<SettingTransformWithInverse> EncodingTransforms;

        /// <summary>
        /// Runs once, before any static member is first used, and fills every table in this fixed
        /// order; if any builder throws, the whole class becomes unusable through
        /// TypeInitializationException.
        /// </summary>
        static SettingHelper()
        {
            SettingFormatKeys = GetNewAndLegacySettingFormatKeys();
            StandardFields = GetStandardFields();
            GlobalFields = GetGlobalFields();
            VirtualFields = GetVirtualFields();
            BindingRules = GetBindingRules();
            GlobalBindings = GetGlobalBindings();
            ParsingTransforms = GetParseTransforms();
            EncodingTransforms = GetEncodeTransforms();
        }
    }
}
