namespace Evsatix.Semconv.Attributes;

/// <summary>
/// Attribute keys for token validation. The expiry and size buckets keep the values bounded, so raw
/// sizes and times are not sent as attribute values.
/// </summary>
public static class EvsatixTokenAttributes
{
    /// <summary>
    /// Claims identifier assigned by the controller, when available.
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_TOKEN_CLAIMS_ID = "evsatix.token.claims_id";

    /// <summary>
    /// Entitlement identifier, when available.
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_TOKEN_ENTITLEMENT_ID = "evsatix.token.entitlement_id";

    /// <summary>
    /// Bucketed characterization of the validity window of the token at observation time. Bounded enum.
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_TOKEN_EXPIRY_BUCKET = "evsatix.token.expiry_bucket";

    /// <summary>
    /// Bucketed characterization of the serialized token size. Bounded enum.
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_TOKEN_SIZE_BUCKET = "evsatix.token.size_bucket";

    /// <summary>
    /// Logical token kind being validated.
    /// Note: Stability: development
    /// </summary>
    public const string EVSATIX_TOKEN_TYPE = "evsatix.token.type";

    /// <summary>
    /// Bucketed characterization of the validity window of the token at observation time. Bounded enum.
    /// </summary>
    public static class EvsatixTokenExpiryBucketValues
    {
       /// <summary>
       /// The bucket edges run in order: expired, under 1h, 1h to 24h, 24h to 7d, over 7d. For
       /// example, a token with 3h left falls in 1h_to_24h. Unknown is used when the validity
       /// cannot be determined.
       /// </summary>
       public const string EXPIRED = "expired";
       public const string LT_1H = "lt_1h";
       public const string FROM_1H_TO_24H = "1h_to_24h";
       public const string FROM_24H_TO_7D = "24h_to_7d";
       public const string GT_7D = "gt_7d";
       public const string UNKNOWN = "unknown";
    }

    /// <summary>
    /// Bucketed characterization of the serialized token size. Bounded enum.
    /// </summary>
    public static class EvsatixTokenSizeBucketValues
    {
       /// <summary>
       /// Size buckets in ascending order. For example, a 10k token falls in 4k_to_16k. New edges
       /// should keep the ranges contiguous.
       /// </summary>
       public const string LT_4K = "lt_4k";
       public const string FROM_4K_TO_16K = "4k_to_16k";
       public const string FROM_16K_TO_64K = "16k_to_64k";
       public const string FROM_64K_TO_256K = "64k_to_256k";
       public const string GT_256K = "gt_256k";
    }

    /// <summary>
    /// Logical token kind being validated.
    /// </summary>
    public static class EvsatixTokenTypeValues
    {
       /// <summary>claims token</summary>
       public const string CLAIMS = "claims";
       /// <summary>entitlement token</summary>
       public const string ENTITLEMENT = "entitlement";
    }

}
