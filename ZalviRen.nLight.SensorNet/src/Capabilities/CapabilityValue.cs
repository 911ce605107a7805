/*
 * Pairs a capability field with its raw value bytes. Flag capabilities carry an empty array, and
 * the integer value is decoded by the field.
 */
namespace ZalviRen.nLight.SensorNet.Capabilities
{
	public class CapabilityValue
	{
		readonly byte[] _bytes;

		public CapabilityField Field { get; private set; }

		public CapabilityValue(CapabilityType type, byte[] value)
			: this(new CapabilityField(type), value)
		{
		}

		/// <summary>
		/// A one-byte value such as a pole count.
		/// </summary>
		public CapabilityValue(CapabilityType type, byte value)
			: this(new CapabilityField(type), new[] { value })
		{
		}

		/// <summary>
		/// A flag capability, which has no value bytes.
		/// </summary>
		public CapabilityValue(CapabilityType type)
			: this(new CapabilityField(type))
		{
		}

		public CapabilityValue(CapabilityField field)
			: this(field, new byte[0])
		{
		}

		public CapabilityValue(CapabilityField field, byte[] value)
		{
			Field = field;
			_bytes = value;
		}

		public CapabilityType Type { get { return Field.Type; } }

		public string Description { get { return Field.Description; } }

		/// <summary>
		/// Depends on the field's declared bit length, not on how many bytes were stored.
		/// </summary>
		public bool HasValue { get { return Field.BitLength > 0; } }

		public int GetValueInt32()
		{
			return Field.ReadInt32(_bytes);
		}

		/// <summary>
		/// Returns the stored array itself, and the constructor keeps the caller's array as passed,
		/// so changes to either array show here.
		/// </summary>
		public byte[] GetBytes()
		{
			return _bytes;
		}

		public override string ToString()
		{
			if (HasValue) { return string.Format("{0}: {1}", Field, GetValueInt32()); }
			return Field.ToString();
		}
	}
}
