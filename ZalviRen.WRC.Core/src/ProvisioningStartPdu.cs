namespace ZalviRen.WRC.Core
{
    /// <summary>
    ///     The Provisioning Start Pdu
    /// </summary>
    public class ProvisioningStartPdu : ImmutableProvisioningPdu
    {
        /// <summary>
        /// Gets the provisioning algorithm.
        /// </summary>
        /// <value>
        /// The algorithm.
        /// </value>
        public int Algorithm => GetInt32(1);

        /// <summary>
        /// Gets the public key type.
        /// </summary>
        /// <value>
        /// The public key type.
        /// </value>
        public int PublicKey => GetInt32(2);

        /// <summary>
        /// Gets the authentication method.
        /// </summary>
        /// <value>
        /// The authentication method.
        /// </value>
        public int AuthenticationMethod => GetInt32(3);

        /// <summary>
        /// Gets the authentication action.
        /// </summary>
        /// <value>
        /// The authentication action.
        /// </value>
        public int AuthenticationAction => GetInt32(4);

        /// <summary>
        /// Gets the size of the authentication.
        /// </summary>
        /// <value>
        /// The size of the authentication.
        /// </value>
        public int AuthenticationSize => GetInt32(5);

        /// <summary>
        /// The available provisioning algorithms
        /// </summary>
        public enum AlgorithmType : byte
        {
            /// <summary>
            ///     FIPS P-256 Elliptic Curve
            /// </summary>
            Fips_P_256,
            FipsP256EllipticCurve = Fips_P_256
        }

        /// <summary>
        /// Provisioning key types
        /// </summary>
        public enum PublicKeyType : byte
        {
            /// <summary>
            /// The no out of band public key
            /// </summary>
            NoOobPublicKey,
            /// <summary>
            /// The out of band public key
            /// </summary>
            OobPublicKey,
            NoPublicKeyInformationIsAvailable = NoOobPublicKey
        }

        /// <summary>
        /// Provisioning authentication methods
        /// </summary>
        public enum AuthenticationMethodType : byte
        {
            /// <summary>
            /// The no out of band authentication
            /// </summary>
            NoOobAuthentication,
            /// <summary>
            /// The static out of band authentication
            /// </summary>
            StaticOobAuthentication,
            /// <summary>
            /// The output out of band authentication
            /// </summary>
            OutputOobAuthentication,
            /// <summary>
            /// The input out of band authentication
            /// </summary>
            InputOobAuthentication,
            NoOobIsUsed = NoOobAuthentication
        }

        /// <summary>
        /// Action types 
        /// </summary>
        public enum AuthenticationActionType : byte
        {
            /// <summary>
            /// Blinker
            /// </summary>
            Blink,
            /// <summary>
            /// Beeper
            /// </summary>
            Beep,
            /// <summary>
            /// Vibrator
            /// </summary>
            Vibrate,
            /// <summary>
            /// Output Numeric
            /// </summary>
            OutputNumeric,
            /// <summary>
            /// Output Alphanumeric
            /// </summary>
            OutputAlphanumeric,
            /// <summary>
            /// Without OOB authentication the action field is sent as 0
            /// </summary>
            NoOobActionIsUsed = 0
        }

        /// <summary>
        /// Authentication size types
        /// </summary>
        public enum AuthenticationSizeType : byte
        {
            /// <summary>
            /// The no out of band size
            /// </summary>
            NoOobSize,
            /// <summary>
            /// The one
            /// </summary>
            One,
            /// <summary>
            /// The two
            /// </summary>
            Two,
            /// <summary>
            /// The three
            /// </summary>
            Three,
            /// <summary>
            /// The four
            /// </summary>
            Four,
            /// <summary>
            /// The five
            /// </summary>
            Five,
            /// <summary>
            /// The six
            /// </summary>
            Six,
            /// <summary>
            /// The seven
            /// </summary>
            Seven,
            /// <summary>
            /// The eight
            /// </summary>
            Eight,
            NoOobSizeIsUsed = NoOobSize
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProvisioningStartPdu" /> class.
        /// </summary>
        /// <param name="algorithm">The algorithm.</param>
        /// <param name="publicKeyType">Public key.</param>
        /// <param name="authenticationMethod">The authentication method.</param>
        /// <param name="authenticationAction">The authentication action.</param>
        /// <param name="authenticationSize">Size of the authentication.</param>
        public ProvisioningStartPdu(AlgorithmType algorithm = AlgorithmType.Fips_P_256, PublicKeyType publicKeyType = PublicKeyType.NoOobPublicKey, AuthenticationMethodType authenticationMethod = AuthenticationMethodType.NoOobAuthentication, AuthenticationActionType authenticationAction = AuthenticationActionType.Blink, AuthenticationSizeType authenticationSize = AuthenticationSizeType.NoOobSize)
            : base(new[] { (byte)algorithm, (byte)publicKeyType, (byte)authenticationMethod, (byte)authenticationAction, (byte)authenticationSize }, 
                ProvisioningPduType.Start)
        {
        }
    }
}
