using System.Text.Json.Serialization;

namespace Dallenex.Windows.Services.Licensing;

/// <summary>
/// Subset of the Lemon Squeezy License API v1 response we care about. The full
/// schema is much wider (variants, products, store, customer, timestamps) but
/// activate/validate/deactivate always populate the same envelope and we only
/// need a handful of fields.
///
/// Docs: https://docs.lemonsqueezy.com/help/licensing/license-api
/// </summary>
public sealed class LicenseResponse
{
    /// <summary>
    /// All flags are nullable because each endpoint fills only its own flag: activate sets
    /// activated, validate sets valid, deactivate sets deactivated.
    /// </summary>
    [JsonPropertyName("activated")]
    public bool? Activated { get; set; }

    [JsonPropertyName("valid")]
    public bool? Valid { get; set; }

    [JsonPropertyName("deactivated")]
    public bool? Deactivated { get; set; }

    /// <summary>
    /// Only the refusal path in the API wrapper reads this, as the message of the rejection it
    /// throws.
    /// </summary>
    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("license_key")]
    public LicenseKeyInfo? LicenseKey { get; set; }

    [JsonPropertyName("instance")]
    public InstanceInfo? Instance { get; set; }

    [JsonPropertyName("meta")]
    public MetaInfo? Meta { get; set; }

    public sealed class LicenseKeyInfo
    {
        [JsonPropertyName("id")]
        public int? Id { get; set; }

        [JsonPropertyName("status")]
        public string? Status { get; set; }

        [JsonPropertyName("key")]
        public string? Key { get; set; }

        [JsonPropertyName("activation_limit")]
        public int? ActivationLimit { get; set; }

        [JsonPropertyName("activation_usage")]
        public int? ActivationUsage { get; set; }

        /// <summary>
        /// Kept as the raw string so a null or unparseable expiry does not fail deserialisation of
        /// the whole response.
        /// </summary>
        [JsonPropertyName("expires_at")]
        public string? ExpiresAt { get; set; }

        [JsonPropertyName("customer_email")]
        public string? CustomerEmail { get; set; }
    }

    public sealed class InstanceInfo
    {
        /// <summary>
        /// The instance id is a string, unlike the numeric licence key id; validate and deactivate
        /// take it as instance_id.
        /// </summary>
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }
    }

    public sealed class MetaInfo
    {
        [JsonPropertyName("store_id")]
        public int? StoreId { get; set; }

        [JsonPropertyName("product_id")]
        public int? ProductId { get; set; }

        [JsonPropertyName("variant_id")]
        public int? VariantId { get; set; }
    }
}
