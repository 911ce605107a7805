/*
 * Parses a binary element record into lists of SIG and vendor model IDs, and derives capability
 * flags from which ModelId values are present. A record is a two-byte LOC, a one-byte SIG model
 * count and a one-byte vendor model count, followed by 2-byte SIG IDs and then 4-byte vendor IDs.
 * The byte constructor turns its input into hex and passes it to the string constructor, which
 * turns it back into bytes, reads the header, checks the length and fills both lists through
 * ExtractIds. ElementsFromBytes walks a buffer of records placed end to end, sizing each one from
 * its own header.
 */
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Validation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalviRen.WRC.Core.Nodes
{
    public class Element
    {
        /// <summary>
        /// Holds the hex string passed to the string constructor; ToString returns it unchanged.
        /// </summary>
        private readonly string _data;

        #region Constants
        public const int LocSize = 2;
        public const int NumSSize = 1;
        public const int NumVSize = 1;
        /// <summary>
        /// Equals LocSize + NumSSize + NumVSize (2 + 1 + 1), the fixed part that comes before the
        /// model IDs.
        /// </summary>
        public const int HeaderSize = 4;
        #endregion Constants

        public int Loc { get; private set; }
        public int SigModelsCount { get; private set; }
        public int VendorModelsCount { get; private set; }
        /// <summary>
        /// Union drops duplicate IDs, and a new list is built on every access, so each Is* property
        /// below rebuilds it.
        /// </summary>
        public List<ModelId> AllModelIds => SigModelIds.Union(VendorModelIds).ToList();
        public bool IsOutputTrackingSwitch => AllModelIds.Contains(ModelId.LightLightnessServer);
        public bool IsOutputTrackingSensor => AllModelIds.Contains(ModelId.LightLCServer);
        public bool IsGenericSensor => AllModelIds.Contains(ModelId.SensorServer);
        public bool IsSwitch => AllModelIds.Contains(ModelId.GenericOnOffClient);
        public bool IsDimmableSwitch => IsSwitch && AllModelIds.Contains(ModelId.GenericLevelClient);

        /// <summary>
        /// Each check adds its own bit, so an element with several matching models reports several
        /// flags; IsDimmableSwitch contributes no flag here.
        /// </summary>
        public Enums.ElementCapability Capabilities
        {
            get
            {
                Enums.ElementCapability result = Enums.ElementCapability.None;
                if (this.IsOutputTrackingSwitch)
                    result |= Enums.ElementCapability.OutputTrackingSwitch;
                if (this.IsOutputTrackingSensor)
                    result |= Enums.ElementCapability.OutputTrackingSensor;
                if (this.IsGenericSensor)
                    result |= Enums.ElementCapability.GenericSensor;
                if (this.IsSwitch)
                    result |= Enums.ElementCapability.Switch;

                return result;
            }
        }

        /// <summary>
        /// Construct an Element Object from bytes
        /// </summary>
        public Element(byte[] elementData) : this(BitHelper.BytesToHex(elementData))
        { }

        /// <summary>
        /// ExtractIds appends to these lists; the constructor fills them once, SIG IDs first.
        /// </summary>
        public List<ModelId> SigModelIds { get; private set; } = new List<ModelId>();
        public List<ModelId> VendorModelIds { get; private set; } = new List<ModelId>();

        /// <summary>
        /// Default Constructor
        /// </summary>
        public Element(string elementData)
        {
            var byteData = BitHelper.HexToBytes(elementData);

            // Input shorter than the four header bytes is rejected; a null conversion result is
            // reported as size 0.
            if ((byteData == null) || (byteData.Length < HeaderSize))
                throw new ArgumentException($"Element data size is invalid: {(byteData == null ? 0 : byteData.Length)}");
            ExtractHeader(byteData, out int locLocal, out int sigModelsCountLocal, out int vendorModelsCountLocal);
            Loc = locLocal;
            SigModelsCount = sigModelsCountLocal;
            VendorModelsCount = vendorModelsCountLocal;
            // Vendor IDs start right after the SIG IDs; with 3 SIG models that is 6 bytes, so they
            // begin at offset 4 + 6 = 10.
            var sigSize = SigModelsCount * sizeof(ushort);
            // For 3 SIG models and 1 vendor model this gives 4 + 3*2 + 1*4 = 14 bytes.
            var elementLength = ElementLengthFromHeader(SigModelsCount, VendorModelsCount);

            ValidationHelper.ValidateForOutOfRange(byteData, "data", elementLength);
            // ExtractIds reads only the counted entries from each slice, so bytes beyond the
            // computed element length are not parsed.
            ExtractIds(byteData.Skip(Element.HeaderSize).ToArray(), SigModelIds, SigModelsCount, sizeof(ushort), false);
            ExtractIds(byteData.Skip(Element.HeaderSize + sigSize).ToArray(), VendorModelIds, VendorModelsCount, sizeof(uint), true);

            _data = elementData;
        }

        /// <summary>
        /// Extracts the essential header properties for an element out of its raw bytes
        /// </summary>
        /// <param name="source">Raw element bytes</param>
        /// <param name="loc">Value of LOC</param>
        /// <param name="sigModelsCount">Value of NUMS</param>
        /// <param name="vendorModelsCount">Value of NUMV</param>
        private static void ExtractHeader(byte[] source,
                                          out int loc,
                                          out int sigModelsCount,
                                          out int vendorModelsCount)
        {
            loc = 0;
            sigModelsCount = 0;
            vendorModelsCount = 0;
            if ((source != null) && (source.Length >= HeaderSize))
            {
                // Bytes 2 and 3 hold the two counts directly, so each count ranges from 0 to 255.
                loc = BitHelper.BytesToUInt16(source.Take(LocSize).ToArray());
                sigModelsCount = source[LocSize];
                vendorModelsCount = source[LocSize + NumSSize];
            }
        }

        /// <summary>
        /// Extracts object IDs from the byte data and stores them into a target collection
        /// The IDs are switched to little endian
        /// </summary>
        /// <param name="source">Data of either SigModelIds or VendorIds</param>
        /// <param name="destination">Destination for output. Does not need to be empty.</param>
        /// <param name="count">Quantity of SigModelIds or VendorModelIds</param>
        /// <param name="modelSize">SigModelId size = 2, VendorModelId size = 4</param>
        /// <param name="areVendorModelIds">SigModelIds and VendorModelIds are byte-ordered differently</param>
        private void ExtractIds(byte[] source,
                                List<ModelId> destination,
                                int count,
                                int modelSize,
                                bool areVendorModelIds)
        {
            // Every defined ModelId value is allowed; any other ID throws KeyNotFoundException,
            // and ElementsFromBytes relies on that exception to stop parsing.
            var modelIds = new List<int>(Enum.GetValues(typeof(ModelId)).Cast<int>());
            for (var i = 0; i < count; i++)
            {
                var offset = i * modelSize;
                int idHexNumber = 0;
                if (!areVendorModelIds)
                {
                    // A SIG ID is two bytes with their order reversed before conversion.
                    idHexNumber = (int)BitHelper
                                       .BytesToUInt32(source.Skip(offset)
                                                            .Take(modelSize)   // SigModelID = Take 2
                                                            .Reverse()         // Switch to little endian (variable.Reverse())
                                                            .ToArray());
                }
                else
                {
                    // A vendor ID is treated as two 16-bit halves, each reversed on its own while
                    // the halves stay in order, so bytes A B C D become B A D C before conversion.
                    var idHexInList = source.Skip(offset).Take(2).Reverse().ToList();
                    var idHexVendor = source.Skip(offset + 2).Take(2).Reverse();
                    idHexInList.AddRange(idHexVendor);
                    idHexNumber = (int)BitHelper.BytesToUInt32(idHexInList.ToArray());
                }
                if (modelIds.Contains(idHexNumber))
                    destination.Add((ModelId)idHexNumber);
                else
                    throw new KeyNotFoundException($"Model IDs do not contain: {idHexNumber}");
            }
        }

        /// <summary>
        /// sizeof(int) is 4, the same as the sizeof(uint) the constructor uses to step through
        /// vendor IDs.
        /// </summary>
        private static int ElementLengthFromHeader(int sigModelsCount,
                                                    int vendorModelsCount) => (Element.HeaderSize + sigModelsCount *
                                                                                 sizeof(ushort) + vendorModelsCount * sizeof(int));
        public static List<Element> ElementsFromBytes(byte[] elementsData)
        {
            var results = new List<Element>();
            // A null buffer, or one shorter than a single header, yields an empty list.
            if ((elementsData != null) && (elementsData.Length >= Element.HeaderSize))
            {
                int offset = 0;
                int vendorModelsCount;
                int sigModelsCount;
                for (; offset < elementsData.Length; )
                {
                    var remainingBytes = elementsData.Skip(offset).ToArray();
                    // LOC is discarded here because only the two counts are needed to size the
                    // record.
                    ExtractHeader(remainingBytes, out _, out sigModelsCount, out vendorModelsCount);
                    int elementLength = ElementLengthFromHeader(sigModelsCount, vendorModelsCount);
                    // A truncated trailing record ends the loop, and elements parsed before it are
                    // kept.
                    if (elementLength > remainingBytes.Length)
                        break;
                    try
                    {
                        var element = new Element(remainingBytes.Take(elementLength).ToArray());
                        results.Add(element);
                        offset += elementLength;
                    }
                    catch (KeyNotFoundException)
                    {
                        // A record with an unknown model ID ends parsing instead of throwing, and
                        // earlier elements are kept.
                        break;
                    }
                    // A record with no models is still added and the offset advances past its 4
                    // bytes, but parsing then stops, so any bytes after it are ignored.
                    if (sigModelsCount + vendorModelsCount == 0)
                        break;
                }
            }
            return results;
        }
        /// <summary>
        /// Returns the hex form of the record, which for the byte constructor is the BytesToHex
        /// output.
        /// </summary>
        public override string ToString() => _data;
    }
}
