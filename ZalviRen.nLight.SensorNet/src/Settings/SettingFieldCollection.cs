/*
 * Holds SettingField values and groups or filters them by Encoding: a map with one field per
 * encoding, a map with every field for each encoding in list order, or a new collection holding
 * only the fields of one encoding.
 */
using System.Collections.Generic;
using ZalviRen.Utils.Collections;

namespace ZalviRen.nLight.SensorNet.Settings
{   
    public class SettingFieldCollection : List<SettingField>
    {
        public SettingFieldCollection()
        {
        }

        public SettingFieldCollection(IEnumerable<SettingField> collection) : base(collection)
        {
        }
        
        public Dictionary<SettingEncoding, SettingField> ToDictionary()
        {
            return this.ToStrictDictionary(s => s.Encoding);
        }

        public IDictionary<SettingEncoding, SettingFieldCollection> ToGenericDictionary()
        {
            // Reading an encoding not yet in the map yields a new empty collection from this
            // factory, so the loop can Add without first checking for the key.
            var indexLookup = new DefaultDictionary<SettingEncoding, SettingFieldCollection>(
                () => new SettingFieldCollection());

            foreach (var field in this)
            {
                indexLookup[field.Encoding].Add(field);
            }

            return indexLookup;
        }
        public SettingFieldCollection GetSettings(SettingEncoding encoding)
        {
            return this.FindAll(new SettingFieldCollection(), s => s.Encoding == encoding);
        }

    }
}
