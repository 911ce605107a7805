using ZalviRen.WRC.Core.Base;

namespace ZalviRen.WRC.Core.Ids
{
  /// <summary>
  /// Represents a site's 8 octet network identifier
  /// </summary>
  public class NetworkID : ImmutableBinary
  {
    /// <summary>
    /// The identifier is fixed at 8 octets.
    /// </summary>
    public NetworkID( string id ) : base(id, 8)
    {
    }

    /// <summary>
    /// Same 8-octet length as the string form.
    /// </summary>
    public NetworkID( byte[] id ) : base(id, 8)
    {

    }
  }
}
