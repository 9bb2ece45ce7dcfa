/*
 * Declares the error codes for CRM linking, the outcomes of a CRM sync, and a store that can load,
 * save and delete one saved CrmLink.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Softphone;

public enum CrmError
{
    /// <summary>
    /// The default value, meaning no error.
    /// </summary>
    None,
    CodeFormat,
    InvalidCode,
    Revoked,
    NoExtension,
    PbxNotConfigured,
    AccountDisabled,
    TenantSuspended,
    RateLimited,
    Network,
    Timeout,
    Tls,
    Server,
    InvalidAddress,
    InsecureAddress,
    InvalidResponse,
    TokenUnreadable,
    Outdated,
    DeviceLimit,
    PolicyDenied,
    WebDesktopExclusive,
    NotPermitted,
    RecordingNotFound,
    SmsNotConfigured,
    Rejected,
}

public enum CrmSyncStatus
{
    NotLinked,
    Unchanged,
    Updated,
    Revoked,
    NoExtension,
    PolicyBlocked,
    Failed,
}

public interface ICrmLinkStore
{
    CrmLink? Load();
    void Save(CrmLink link);
    void Delete();
}
