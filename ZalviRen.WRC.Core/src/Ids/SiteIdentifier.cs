using ZalviRen.WRC.Core.Base;
using System.Linq;

namespace ZalviRen.WRC.Core.Ids
{
  /// <summary>
  /// The last 2 octets of a site's network id are its site identifier
  /// </summary>
  public class SiteIdentifier : ImmutableBinary
  {
    /// <summary>
    /// The identifier is fixed at 2 octets, matching the tail taken from a NetworkID.
    /// </summary>
    public SiteIdentifier( string id ) : base(id, 2)
    {

    }

    public SiteIdentifier( byte[] id ) : base(id, 2)
    {

    }

    /// <summary>
    /// Given a @see NetworkID, return it's conjugate @see SiteIdentifier
    /// </summary>
    public static SiteIdentifier FromNetworkId( NetworkID networkID )
    {
      // Skips octets 0-5 and keeps octets 6 and 7. For an 8-byte id 00 11 22 33 44 55 66 77, the
      // result is 66 77.
      return new SiteIdentifier(networkID.ToBytes().Skip(6).Take(2).ToArray());
    }
  }
}
