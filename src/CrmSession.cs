/*
 * Keeps one CRM device link for the softphone: the stored link is loaded at construction,
 * PairAsync creates it from a one-time code, RefreshAsync renews the SIP account and profile from
 * it, and Unlink or UnlinkAsync removes it. PairAsync and RefreshAsync run one at a time through a
 * semaphore. Every change to the in-memory link and the store happens together under a lock on the
 * store. The unlink paths skip the semaphore, so RefreshAsync compares the link reference after
 * its network call and drops results for a link that was removed meanwhile. The device token is
 * kept only in protected form and is unprotected just before each request.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Softphone;

/// <summary>
/// Softphone'un CRM oturumu: depodaki bağlantıyı, korunarak saklanan cihaz anahtarını ve CRM'in
/// verdiği SIP hesabını bir arada yönetir.</summary>
public sealed class CrmSession(
    ICrmLinkStore store,
    Func<Uri, CrmClient>? clientFactory = null,
    Func<string, string>? protect = null,
    Func<string, string>? unprotect = null,
    Func<DateTime>? utcNow = null,
    string? apiUrl = null,
    string? appVersion = null)
{
    private readonly ICrmLinkStore _store = store;
    /// <summary>
    /// Any null argument falls back to the default shown here. The client factory is called once
    /// per request, and each client is disposed after that request.
    /// </summary>
    private readonly Func<Uri, CrmClient> _clientFactory = clientFactory ?? (uri => new CrmClient(uri));
    private readonly Func<string, string> _protect = protect ?? Storage.Protect;
    private readonly Func<string, string> _unprotect = unprotect ?? Storage.Unprotect;
    private readonly Func<DateTime> _utcNow = utcNow ?? (() => DateTime.UtcNow);
    private readonly string _apiUrl = apiUrl ?? AppInfo.EffectiveCrmApiUrl;
    private readonly string _appVersion = appVersion ?? AppInfo.Version;
    /// <summary>
    /// Allows one pair or refresh at a time; Unlink and UnlinkAsync never wait on it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    // Anahtarı boş olan kayıt bağlı sayılmaz.
    private CrmLink? _link = store.Load() is { } loaded && loaded.ProtectedToken.Length > 0 ? loaded : null;

    public CrmLink? Link => _link;
    public bool IsLinked => _link != null;

    /// <summary>
    /// Bağlantı yoksa, kayıtlı adres geçersizse ya da anahtar çözülemiyorsa null döner.</summary>
    public CrmDeviceApi? CreateDeviceApi(HttpMessageHandler? handler = null)
    {
        // Read once into a local so a concurrent Forget can't turn it null between the check and
        // the unprotect call.
        CrmLink? link = _link;
        if (link == null
            || !CrmEndpoint.TryParse(_apiUrl, out Uri baseUri, out _))
            return null;
        // A token that can't be unprotected and a constructor that throws both end as null rather
        // than an exception.
        try
        {
            return new CrmDeviceApi(baseUri, _unprotect(link.ProtectedToken), handler, _appVersion);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Kodla bu cihazı CRM'e bağlar ve CRM'in verdiği SIP hesabını döndürür;
    /// <paramref name="previous"/> yeni hesabın temeli olarak kullanılır.</summary>
    public async Task<CrmPairResult> PairAsync(string code, string deviceName,
        Account? previous, CancellationToken cancellationToken = default)
    {
        // Address and code format are checked before waiting on the gate, so these errors return
        // at once and no request is made.
        if (!CrmEndpoint.TryParse(_apiUrl, out Uri baseUri, out CrmError endpointError))
            return new CrmPairResult(null, endpointError);
        if (CrmEndpoint.NormalizeCode(code) == null)
            return new CrmPairResult(null, CrmError.CodeFormat);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            CrmResult result;
            // The client is disposed as soon as the response is read; the rest works only on the
            // returned result.
            using (CrmClient client = _clientFactory(baseUri))
                result = await client.PairAsync(code, deviceName, _appVersion, cancellationToken)
                    .ConfigureAwait(false);

            CrmProvisioning? provisioning = result.Provisioning;
            // On failure the current link and the store stay as they were, and the error, retry
            // delay and minimum version go back to the caller.
            if (provisioning == null)
                return new CrmPairResult(null, result.Error, result.RetryAfter, result.MinVersion);

            Account account = CrmAccountMapper.ToAccount(provisioning, previous, _protect);
            DateTime now = _utcNow();
            // Pairing time and last sync start out equal, and the device token from the CRM is
            // protected before it goes into the link.
            CrmLink link = new()
            {
                DeviceId = provisioning.DeviceId.ToString(),
                ProtectedToken = _protect(provisioning.DeviceToken),
                PairedUtc = now,
                LastSyncUtc = now
            };
            link.Apply(provisioning);

            // Saving before assigning means a Save that throws leaves the old link in place. The
            // lock keeps Forget from running between the two steps.
            lock (_store)
            {
                _store.Save(link);
                _link = link;
            }
            return new CrmPairResult(account, CrmError.None);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Profil, firma durumu ve SIP hesabını CRM'den yeniler. Hesap değişmediyse
    /// <paramref name="current"/> geri verilir; bağlantı bu sırada kaldırıldıysa sonuç
    /// <see cref="CrmSyncStatus.NotLinked"/> olur.</summary>
    public async Task<CrmSyncResult> RefreshAsync(Account? current,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            CrmLink? link = _link;
            if (link == null)
                return new CrmSyncResult(CrmSyncStatus.NotLinked, null, CrmError.None);
            if (!CrmEndpoint.TryParse(_apiUrl, out Uri baseUri, out CrmError endpointError))
                return new CrmSyncResult(CrmSyncStatus.Failed, null, endpointError);
            string token;
            try
            {
                // A token that can't be unprotected won't work on a later try, so the link is
                // removed and the result is Revoked with TokenUnreadable.
                token = _unprotect(link.ProtectedToken);
            }
            catch (Exception)
            {
                Forget();
                return new CrmSyncResult(CrmSyncStatus.Revoked, null, CrmError.TokenUnreadable);
            }

            CrmResult result;
            using (CrmClient client = _clientFactory(baseUri))
                result = await client.RefreshAsync(token, _appVersion, cancellationToken).ConfigureAwait(false);
            // Unlink or UnlinkAsync may have run during the request. If the link object changed,
            // the result belongs to a removed link and is dropped without saving.
            if (!ReferenceEquals(_link, link))
                return new CrmSyncResult(CrmSyncStatus.NotLinked, null, CrmError.None);

            CrmProvisioning? provisioning = result.Provisioning;
            if (provisioning != null)
            {
                Account next = CrmAccountMapper.ToAccount(provisioning, current, _protect);
                lock (_store)
                {
                    // Checked again under the lock because Forget can run between the first check
                    // and here; past this point the save and a Forget can't interleave.
                    if (!ReferenceEquals(_link, link))
                        return new CrmSyncResult(CrmSyncStatus.NotLinked, null, CrmError.None);
                    link.Apply(provisioning);
                    link.LastSyncUtc = _utcNow();
                    _store.Save(link);
                }
                // Unchanged is chosen only when a current account exists and has the same
                // registration as the new one. The caller then gets back that same current
                // instance. With a null current, the result is always Updated.
                CrmSyncStatus status = current != null
                    && CrmAccountMapper.SameRegistration(current, next, _unprotect)
                        ? CrmSyncStatus.Unchanged : CrmSyncStatus.Updated;

                return new CrmSyncResult(
                    status,
                    status == CrmSyncStatus.Unchanged ? current : next,
                    CrmError.None);
            }

            // Only Revoked removes the local link; every other error below keeps it, so a later
            // refresh can run against the same link.
            if (result.Error == CrmError.Revoked)
            {
                Forget();
                return new CrmSyncResult(CrmSyncStatus.Revoked, null, CrmError.Revoked);
            }
            // Policy errors carry the minimum version for the message, and the remaining failures
            // carry the retry delay.
            return result.Error switch
            {
                CrmError.NoExtension
                    => new CrmSyncResult(CrmSyncStatus.NoExtension, null, CrmError.NoExtension),
                CrmError.Outdated or CrmError.NotPermitted or CrmError.PolicyDenied or CrmError.WebDesktopExclusive
                    => new CrmSyncResult(CrmSyncStatus.PolicyBlocked, null, result.Error, MinVersion: result.MinVersion),
                _ => new CrmSyncResult(CrmSyncStatus.Failed, null, result.Error, result.RetryAfter)
            };
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Yerel bağlantıyı CRM'e haber vermeden kaldırır; CRM'den ayrılmak için
    /// <see cref="UnlinkAsync"/> kullanılır.</summary>
    public void Unlink() => Forget();

    /// <summary>
    /// Cihazı CRM'den ayırmayı dener ve her durumda yerel bağlantıyı siler. Sunucu bağlantıyı zaten
    /// kaldırmışsa (<see cref="CrmError.Revoked"/>) bu başarı sayılır.
    /// </summary>
    public async Task<CrmError> UnlinkAsync(CancellationToken cancellationToken = default)
    {
        // Read once; with no link there is nothing to tell the CRM, and None is returned.
        CrmLink? link = _link;
        if (link == null)
            return CrmError.None;
        CrmError error;
        try
        {
            string token = _unprotect(link.ProtectedToken);
            if (!CrmEndpoint.TryParse(_apiUrl, out Uri baseUri, out CrmError endpointError))
                error = endpointError;
            else
            {
                using CrmClient client = _clientFactory(baseUri);
                error = await client.UnpairAsync(token, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation, whether from unprotecting or from the request,
            // is reported as TokenUnreadable.
            error = CrmError.TokenUnreadable;
        }
        finally
        {
            // Runs even on cancellation, so the local link is removed whether or not the CRM was
            // told.
            Forget();
        }
        // The CRM having already dropped the device counts as a successful unlink.
        return error == CrmError.Revoked ? CrmError.None : error;
    }

    /// <summary>
    /// Clears the in-memory link before deleting the store, both under the store lock, so other
    /// threads see IsLinked and the store change together.
    /// </summary>
    private void Forget()
    {
        lock (_store)
        {
            _link = null;
            _store.Delete();
        }
    }
}
