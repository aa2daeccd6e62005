using System;

namespace Windows.Shared.Security
{
    /// <summary>
    /// The underlying uint matches the DWORD fields of the Win32 WINTRUST_DATA structure, so values
    /// must stay unchanged.
    /// </summary>
    public enum WinTrustDataRevocationChecks : uint
    {
        None = 0x00000000,
        WholeChain = 0x00000001
    }

    public enum WinTrustDataUiContext : uint
    {
        Execute = 0,
        Install = 1
    }

    /// <summary>
    /// Members are single bits and may be OR-ed together, e.g. HashOnlyFlag | RevocationCheckNone
    /// gives 0x210.
    /// </summary>
    [Flags]
    public enum WinTrustDataProvFlags : uint
    {
        /// <summary>
        ///     Use IE4 trust flag
        ///     WINTRUST_DATA_PROVFLAGS.WTD_USE_IE4_TRUST_FLAG
        /// </summary>
        UseIe4TrustFlag = 0x00000001,

        /// <summary>
        ///     No IE4 Chain flag
        ///     WINTRUST_DATA_PROVFLAGS.WTD_NO_IE4_CHAIN_FLAG
        /// </summary>
        NoIe4ChainFlag = 0x00000002,

        /// <summary>
        ///     WINTRUST_DATA_PROVFLAGS.WTD_NO_POLICY_USAGE_FLAG
        /// </summary>
        NoPolicyUsageFlag = 0x00000004,

        /// <summary>
        ///     WINTRUST_DATA_PROVFLAGS.WTD_REVOCATION_CHECK_NONE
        /// </summary>
        RevocationCheckNone = 0x00000010,

        /// <summary>
        ///     WINTRUST_DATA_PROVFLAGS.WTD_REVOCATION_CHECK_END_CERT
        /// </summary>
        RevocationCheckEndCert = 0x00000020,

        /// <summary>
        ///     WINTRUST_DATA_PROVFLAGS.WTD_REVOCATION_CHECK_CHAIN
        /// </summary>
        RevocationCheckChain = 0x00000040,

        /// <summary>
        ///     WINTRUST_DATA_PROVFLAGS.WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
        /// </summary>
        RevocationCheckChainExcludeRoot = 0x00000080,

        /// <summary>
        ///     WINTRUST_DATA_PROVFLAGS.WTD_SAFER_FLAG
        /// </summary>
        SaferFlag = 0x00000100,

        /// <summary>
        ///     WINTRUST_DATA_PROVFLAGS.WTD_HASH_ONLY_FLAG
        /// </summary>
        HashOnlyFlag = 0x00000200,

        /// <summary>
        ///     WINTRUST_DATA_PROVFLAGS.WTD_USE_DEFAULT_OSVER_CHECK
        /// </summary>
        UseDefaultOsverCheck = 0x00000400,

        /// <summary>
        ///     WINTRUST_DATA_PROVFLAGS.WTD_LIFETIME_SIGNING_FLAG
        /// </summary>
        LifetimeSigningFlag = 0x00000800,

        /// <summary>
        ///     WINTRUST_DATA_PROVFLAGS.WTD_CACHE_ONLY_URL_RETRIEVAL
        /// </summary>
        CacheOnlyUrlRetrieval = 0x00001000, // affects CERT_CHAIN_CACHE_END_CERT

        /// <summary>
        ///     WINTRUST_DATA_PROVFLAGS.WTD_DISABLE_MD2_MD4
        /// </summary>
        DisableMd2AndMd4 = 0x00002000 // Win7 Signing only - NEED CATAID TO BE SET!!!!!
    }

    /// <summary>
    /// Numbering starts at 1 to match WTD_UI_*, so default(WinTrustDataUiChoice) is 0 and names no
    /// member.
    /// </summary>
    public enum WinTrustDataUiChoice : uint
    {
        All = 1,
        None = 2,
        NoBad = 3,
        NoGood = 4
    }

    /// <summary>
    /// State data obtained with Verify must be released by a second call with Close.
    /// </summary>
    public enum WinTrustDataStateAction : uint
    {
        Ignore = 0x00000000,
        Verify = 0x00000001,
        Close = 0x00000002,
        AutoCache = 0x00000003,
        AutoCacheFlush = 0x00000004
    }

    /// <summary>
    /// Selects which union member of WINTRUST_DATA is read; the matching info structure must be
    /// supplied.
    /// </summary>
    public enum WinTrustDataChoice : uint
    {
        File = 1,
        Catalog = 2,
        Blob = 3,
        Signer = 4,
        Certificate = 5
    }

    /// <summary>
    /// HRESULTs with the high bit set, such as 0x800B0100, exceed int range, so the enum is uint.
    /// Any code not listed here will not map to a named member.
    /// </summary>
    public enum WinVerifyTrustResult : uint
    {
        Success = 0,
        ProviderUnknown = 0x800b0001, // Trust provider is not recognized on this system
        ActionUnknown = 0x800b0002, // Trust provider does not support the specified action
        SubjectFormUnknown = 0x800b0003, // Trust provider does not support the form specified for the subject
        SubjectNotTrusted = 0x800b0004, // Subject failed the specified verification action
        FileNotSigned = 0x800B0100, // TRUST_E_NOSIGNATURE - File was not signed
        SubjectExplicitlyDistrusted = 0x800B0111, // Signer's certificate is in the Untrusted Publishers store
        SignatureOrFileCorrupt = 0x80096010, // TRUST_E_BAD_DIGEST - Hash mismatch
        SubjectCertExpired = 0x800B0101, // CERT_E_EXPIRED - Certificate was expired
        SubjectCertificateRevoked = 0x800B010C, // CERT_E_REVOKED - Certificate was revoked
        UntrustedRoot = 0x800B0109 // CERT_E_UNTRUSTEDROOT - A certification chain could not be built to a trusted
        // root authority
    }
}
