/*
 * Holds the persisted CRM link for this machine and maps a CRM provisioning document to a SIP
 * account. Apply copies the provisioning's identity and update policy onto the link, and
 * FileCrmLinkStore reads, writes and deletes the link through Storage. ToAccount builds the line
 * settings from the document and keeps machine-specific network settings only from an earlier
 * CRM-managed account. SameRegistration compares two accounts so that an unchanged re-provision
 * can be recognised.
 * Declares the error codes for CRM linking, the outcomes of a CRM sync, and a store that can load,
 * save and delete one saved CrmLink.
 */
namespace Softphone;

/// <summary>
/// A machine's link to one CRM — survives restarts and updates; the only credential
/// in it is <see cref="ProtectedToken"/>.
/// </summary>
public sealed class CrmLink
	{
	public string DeviceId { get; set; } = "";
	public string ProtectedToken { get; set; } = "";
	public string Extension { get; set; } = "";
	public string Email { get; set; } = "";
	public string TenantName { get; set; } = "";
	public DateTime PairedUtc { get; set; }
	public DateTime? LastSyncUtc { get; set; }

	/// <summary>Account settings are managed by the CRM; the UI must not let an operator edit them.</summary>
	public bool SettingsManaged { get; set; }

	// The update policy outlives a restart so the app has something to say offline.

	public string LatestVersion { get; set; } = "";
	public bool UpdateAvailable { get; set; }
	public bool ForceUpdate { get; set; }

	/// <summary>
	/// DeviceId, ProtectedToken, PairedUtc and LastSyncUtc are left untouched. A missing Policy
	/// resets the update fields to "" and false instead of keeping old values.
	/// </summary>
	public void Apply(CrmProvisioning p)
		{
		Extension = p.Extension;
		Email = p.Email;
		TenantName = p.TenantName;
		SettingsManaged = p.SettingsManaged;
		LatestVersion = p.Policy?.LatestVersion ?? "";
		UpdateAvailable = p.Policy?.UpdateAvailable ?? false;
		ForceUpdate = p.Policy?.ForceUpdate ?? false;
		}
	}

/// <summary>Keeps the machine's CRM link in <see cref="Storage"/>.</summary>
public sealed class FileCrmLinkStore : ICrmLinkStore
	{
	public CrmLink? Load() => Storage.LoadCrmLink();

	public void Save(CrmLink link) => Storage.SaveCrmLink(link);

	public void Delete() => Storage.DeleteCrmLink();
	}

/// <param name="Account"><c>null</c> unless <see cref="CrmSyncStatus.Updated"/> or <see cref="CrmSyncStatus.Unchanged"/>.</param>
/// <param name="RetryAfter">Retry-After of a 429 — the app waits rather than hammering.</param>
/// <param name="MinVersion">The CRM's own minimum version, carried by a 426 response.</param>
public sealed record CrmSyncResult(CrmSyncStatus Status, Account? Account, CrmError Error, TimeSpan? RetryAfter = null, string? MinVersion = null);

/// <param name="Account"><c>null</c> on any failure — never a half-applied registration.</param>
public sealed record CrmPairResult(Account? Account, CrmError Error, TimeSpan? RetryAfter = null, string? MinVersion = null)
	{
	/// <summary>
	/// Success depends only on whether an account was produced, not on Error.
	/// </summary>
	public bool Ok => Account is not null;
	}

/// <summary>Pure provisioning → account mapping; no file or network access.</summary>
public static class CrmAccountMapper
	{
	public const int DefaultSipPort = 5060;

	/// <summary>
	/// The CRM document owns host, port, credentials and display name; transport falls
	/// back to the previous line. STUN, the local port, the public address and the outbound
	/// proxy are network facts about this machine and are kept from <paramref name="previous"/>
	/// only when it was already CRM-managed. Media encryption is kept the same way.
	/// </summary>
	public static Account ToAccount(CrmProvisioning p, Account? previous, Func<string, string> protect)
		{
		ArgumentNullException.ThrowIfNull(p);
		ArgumentNullException.ThrowIfNull(protect);

		// A previous account that was not CRM-managed contributes nothing, so its proxy, STUN
		// server, ports and media setting are dropped.
		Account? keep = previous is { CrmManaged: true } ? previous : null;
		string host = p.PbxHost.Trim();

		// RegistrarServer may not spell a bare IPv6 literal — its first colon would read as the port.
		if (host.Contains(':', StringComparison.Ordinal) && !host.StartsWith('[')) host = "[" + host + "]";

		// For example, host "fe80::1" becomes "[fe80::1]", and port 5070 then gives
		// "[fe80::1]:5070". A port of 0 or 5060 leaves the host bare.
		return new Account
			{
			Server = p.SipPort is 0 or DefaultSipPort ? host : $"{host}:{p.SipPort}",
			User = p.SipUser.Trim(),
			AuthUser = "",
			Domain = "",
			ProtectedPassword = protect(p.SipPassword),
			DisplayName = p.DisplayName.Trim(),
			CrmManaged = true,
			Proxy = keep?.Proxy ?? "",
			Transport = p.Transport ?? previous?.Transport ?? "",

			// Kept only from a line that was already CRM-managed.
			EncryptMedia = keep?.EncryptMedia ?? false,
			PublicAddress = keep?.PublicAddress ?? "",
			LocalPort = keep?.LocalPort ?? 0,
			StunServer = keep?.StunServer ?? "",
			};
		}

	/// <summary>Equal credentials mean a re-provision changes nothing and must restart nothing.</summary>
	public static bool SameRegistration(Account a, Account b, Func<string, string> unprotect)
		{
		// Server is compared ignoring case and the other fields exactly. Proxy, ports, STUN and
		// media encryption are not compared.
		if (!string.Equals(a.Server, b.Server, StringComparison.OrdinalIgnoreCase)
			|| a.User != b.User || a.DisplayName != b.DisplayName
			|| a.CrmManaged != b.CrmManaged || a.Transport != b.Transport)
			{
			return false;
			}

		try
			{
			// The passwords are compared in their unprotected form.
			return unprotect(a.ProtectedPassword) == unprotect(b.ProtectedPassword);
			}
		catch (Exception)
			{
			// If either password cannot be unprotected, the two registrations count as different.
			return false;
			}
		}
	}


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
