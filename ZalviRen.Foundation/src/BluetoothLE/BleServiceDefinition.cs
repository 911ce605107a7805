using System;
using System.Collections.Generic;
using System.Linq;


namespace ZalviRen.Foundation.BluetoothLE
{
    /// <summary>
    /// Specifies the service definition Service.
    /// </summary>
    public class BleServiceDefinition
    {
        /// <summary>
        /// Gets the identifier.
        /// </summary>
        public Guid Id { get; private set; }

        /// <summary>
        /// Gets the characteristics.
        /// </summary>
        public List<BleCharacteristicDefinition> Characteristics { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZalviRen.Foundation.BluetoothLE.BleServiceDefinition" /> class.
        /// </summary>
        /// <param name="id">Identifier.</param>
        /// <param name="characteristics">Characteristics.</param>
        public BleServiceDefinition(Guid id, List<BleCharacteristicDefinition> characteristics)
        {
            this.Id = id;
            // The list is stored by reference, not copied, so later edits to it change what
            // GetCharacteristicIdsWith returns.
            this.Characteristics = characteristics;
        }

        /// <summary>
        /// Initializes a new instance with one required characteristic per entry: id and the
        /// properties it must offer.
        /// </summary>
        /// <param name="id">Identifier.</param>
        /// <param name="characteristics">Characteristic ids and their properties.</param>
        public BleServiceDefinition(Guid id, Dictionary<Guid, BleCharacteristicProperties> characteristics)
            : this(id, characteristics.Select(c => new BleCharacteristicDefinition(c.Key, c.Value)).ToList())
        {
        }

        /// <summary>
        /// Gets the characteristic ids with the specified properties
        /// </summary>
        /// <returns>The characteristic ids with.</returns>
        /// <param name="properties">BleCharacteristicProperties.</param>
        public List<Guid> GetCharacteristicIdsWith(BleCharacteristicProperties properties)
        {
            // Results keep list order and are empty when nothing matches. This throws if
            // Characteristics was constructed null.
            return Characteristics.Where(ch => ch.HasProperty(properties)).Select(ch => ch.Id).ToList();
        }
    }
}
