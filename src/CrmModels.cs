/*
 * Data types for CRM pairing. They hold the device, line settings and client policy returned for a
 * pairing code, the possible failure reasons, and a result that carries either the provisioning or
 * an error with an optional retry delay and minimum version.
 */
using System;

namespace Softphone;

public sealed class CrmProvisioning
{
    public string DeviceToken { get; set; }
    public Guid DeviceId { get; set; }
    public string Extension { get; set; } = "";
    public int SipPort { get; set; }
    public string SipUser { get; set; } = "";
    public string SipPassword { get; set; } = "";
    public string PbxHost { get; set; } = "";
    public string OutboundNumber { get; set; }
    public string Transport { get; set; }
    public bool SettingsManaged { get; set; }
    public string DisplayName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Language { get; set; } = "";
    public string TenantName { get; set; } = "";
    public string TimeZone { get; set; } = "";
    public CrmClientPolicy Policy { get; set; }

    /// <summary>
    /// Only the device id and extension are printed, so logging the object leaves out the token and
    /// the SIP credentials.
    /// </summary>
    public override string ToString() => $"CrmProvisioning(device {DeviceId}, extension {Extension})";
}

public sealed class CrmClientPolicy
{
    public string MinVersion { get; set; }
    /// <summary>
    /// Starts as true unless it is set.
    /// </summary>
    public bool AllowWebAndDesktop { get; set; } = true;
    public string LatestVersion { get; set; } = "";
    public bool UpdateAvailable { get; set; }
    public bool ForceUpdate { get; set; }
}

public sealed class CrmResult
{
    private CrmResult(CrmProvisioning provisioning, CrmError error, TimeSpan? retryAfter, string minVersion = null)
    {
        Provisioning = provisioning;
        Error = error;
        RetryAfter = retryAfter;
        MinVersion = minVersion;
    }

    public CrmProvisioning Provisioning { get; }
    public CrmError Error { get; }
    public TimeSpan? RetryAfter { get; }
    public string MinVersion { get; }
    /// <summary>
    /// Success depends only on whether provisioning is present, not on Error.
    /// </summary>
    public bool Ok => Provisioning is not null;

    public static CrmResult Success(CrmProvisioning provisioning) =>
        new(provisioning, CrmError.None, null);

    /// <summary>
    /// Fail always leaves Provisioning null, so Ok is false for every failed result.
    /// </summary>
    public static CrmResult Fail(CrmError error, TimeSpan? retryAfter = null, string minVersion = null) =>
        new(null, error, retryAfter, minVersion);
}

/// <summary>
/// One device call's outcome: the value on success, otherwise the mapped error with the CRM's own
/// code, its Retry-After delay and, for Outdated, the minimum version.
/// </summary>
public sealed record CrmCall<T>(T? Value, CrmError Error = CrmError.None, string? Code = null, TimeSpan? RetryAfter = null, string? MinVersion = null)
{
    public bool Ok => Error == CrmError.None;
}

public sealed class CrmCallPage
{
    public List<CrmCallItem> Items { get; set; } = [];
}

public sealed class CrmCallItem
{
    public Guid Id { get; set; }
    public string Number { get; set; } = "";
    public DateTimeOffset StartedAt { get; set; }
    public bool HasRecording { get; set; }
}

public sealed class CrmSmsStatus
{
    public bool Configured { get; set; }
    public int LocalEncoding { get; set; }
}

public sealed class CrmSmsTemplate
{
    public string Name { get; set; } = "";
    public string TextTr { get; set; } = "";
    public string TextEn { get; set; } = "";
}

public sealed class CrmSmsSendResult
{
    public int Queued { get; set; }
    public int Rejected { get; set; }
    public List<CrmSmsSendItem> Items { get; set; } = [];
}

public sealed class CrmSmsSendItem
{
    public int Index { get; set; }
    public string Status { get; set; } = "";
    public string ErrorCode { get; set; } = "";
}
