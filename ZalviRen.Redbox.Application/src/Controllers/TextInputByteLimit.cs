/*
 * Exposes a fixed set of text byte limits as a name-to-limit dictionary, built by reflection over
 * this class's own int fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ZalviRen.Utils.Text;

namespace ZalviRen.Redbox.Application.Controllers
{
    public class TextInputByteLimit
    {
        private const int siteName = 50;
        private const int groupName = 100;
        private const int networkGroupName = 20;
        private const int edgeDeviceName = 20;
        private const int company = 50;
        private const int address = 50;
        private const int city = 50;
        private const int state = 50;
        private const int zipCode = 10;
        private const int country = 20;
        
        public static Dictionary<string, int> makeDictionary()
        {
            var limits = new TextInputByteLimit();
            // GetRuntimeFields includes private constants, and GetValue reads a constant without
            // using the instance. So every int field, including one added later, becomes an entry,
            // such as zipCode with limit 10.
            return typeof(TextInputByteLimit).GetRuntimeFields().Where(f => f.FieldType == typeof(int))
                .ToDictionary(t => t.Name.LowercaseFirst(), t => Convert.ToInt32(t.GetValue(limits)));
        }
    }
}
