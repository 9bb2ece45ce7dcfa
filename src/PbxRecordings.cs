/*
 * Finds the exchange's recording of a call from the call history and returns it as WAV bytes.
 * Fetch asks the API's "cdr" action for rows in a window around the call. It keeps recorded rows
 * that match the number and start within three minutes of the call, prefers rows that name this
 * line, and picks the row closest in duration and then in start time. It downloads that row's
 * audio by id and converts it with GsmDecoder.ToWav. FileName and CachePath give the name and temp
 * location of a local copy; PurgeCache deletes that whole temp folder.
 */
using System.IO;
using System.Linq;
using System.Net.Http;

namespace Softphone;

/// <summary>
/// Santraldeki görüşme kayıtlarını bulup WAV olarak indirir; kayıtlar listeden çalınıp
/// dışarı verilebilir.
/// </summary>
public static class PbxRecordings
{
    /// <summary>Kayıt indirmek için 60 saniye zaman aşımlı istemci.</summary>
    private static readonly HttpClient Http = PbxApi.NewClient(TimeSpan.FromSeconds(60));

    /// <summary>Kayıt dosyasının adı: dahili@numara-tarih.wav.</summary>
    public static string FileName(CallRecord record) =>
        $"{Safe(PhoneNumber.Extension(record.Line))}@{Safe(record.Number)}"
        + $"-{record.Started:yyyy-MM-dd_HH-mm-ss}.wav";

    /// <summary>
    /// Replaces each character that is not allowed in a file name with an underscore; for example,
    /// a dial code "12*34" becomes "12_34".
    /// </summary>
    private static string Safe(string text) =>
        new(text.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

    /// <summary>Çalmadan önce inilen yerel kopya.</summary>
    public static string CachePath(CallRecord record) =>
        Path.Combine(Path.GetTempPath(), AppInfo.DataFolder, "Kayitlar", FileName(record));

    /// <summary>Önceki oturumlardan kalan geçici kopyaları temizler.</summary>
    public static void PurgeCache()
    {
        // The folder is deleted recursively; an IO or access error, such as a copy still held
        // open, is only logged and not thrown.
        try
        {
            var folder = Path.Combine(Path.GetTempPath(), AppInfo.DataFolder, "Kayitlar");
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write("Geçici kayıtlar silinemedi: " + ex.Message);
        }
    }

    /// <summary>
    /// Fetch's result: Ok with converted WAV bytes, or not Ok with a user-facing message and an
    /// empty array.
    /// </summary>
    public sealed record Found(bool Ok, string Message, byte[] Wav);

    /// <summary>
    /// Çağrı geçmişindeki görüşmenin santral kaydını bulup WAV olarak verir. Başarısızsa
    /// <see cref="Found.Message"/> nedenini anlatır.
    /// </summary>
    public static async Task<Found> Fetch(PbxApiSettings settings, CallRecord record)
    {
        var password = PbxApi.Password(settings);
        // The query spans from three minutes before the start to five minutes after the call ends,
        // at minute precision. For a call started at 10:00 that lasted 120 s, rows from 09:57 to
        // 10:07 are requested.
        var earliest = record.Started.AddMinutes(-3);
        var latest = record.Started.AddSeconds(record.Seconds).AddMinutes(5);

        var calls = await PbxApi.Call(settings, password, "cdr", ("date1",
            earliest.ToString("ddMMyyyyHHmm", System.Globalization.CultureInfo.InvariantCulture)),
            ("date2", latest.ToString("ddMMyyyyHHmm", System.Globalization.CultureInfo.InvariantCulture)));
        if (!calls.Ok)
            return new Found(false, calls.Message, []);

        // Aynı numaraya/numaradan birden çok arama olabiliyor; hat, süre ve saat bunları ayırıyor.
        var candidates = calls.Data.OfType<System.Text.Json.Nodes.JsonObject>()
            .Where(r => PbxApi.IsTrue(r["record"]))
            .Select(r => new
            {
                Id = Convert.ToString(r["id"]) ?? "",
                Src = Convert.ToString(r["src"]) ?? "",
                Dst = Convert.ToString(r["dst"]) ?? "",
                Duration = int.TryParse(Convert.ToString(r["duration"]), out var seconds) ? seconds : 0,
                Date = DateTime.TryParseExact(
                    Convert.ToString(r["calldate"]), "dd.MM.yyyy HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var at) ? at : DateTime.MinValue,
            })
            .Where(r => r.Id.Length > 0 && (PhoneNumber.Same(r.Src, record.Number)
                                             || PhoneNumber.Same(r.Dst, record.Number)))
            .Where(r => Math.Abs((r.Date - record.Started).TotalSeconds) <= 180)
            .ToList();

        // Hat, santral kaydında tam adıyla ya da yalnızca dahili numarasıyla geçebiliyor.
        var extension = PhoneNumber.Extension(record.Line);
        // Rows that name the line are preferred; if none do, all candidates are used rather than
        // giving up. Rows whose calldate did not parse got DateTime.MinValue and were already
        // dropped by the 180-second filter. A duration that did not parse counts as 0.
        var mine = candidates.Where(r => r.Src == record.Line || r.Dst == record.Line
                                          || r.Src == extension || r.Dst == extension).ToList();
        // Ranking example for a 120 s call: a 118 s row beats a 125 s row. When two rows are
        // equally close in duration, the one that started nearer the call's start wins.
        var best = (mine.Count > 0 ? mine : candidates)
            .OrderBy(r => Math.Abs(r.Duration - record.Seconds))
            .ThenBy(r => Math.Abs((r.Date - record.Started).TotalSeconds))
            .FirstOrDefault();
        if (best is null)
            return new Found(false, Loc.T("Bu görüşmenin santralde kaydı bulunamadı."), []);

        try
        {
            var api = PbxApi.BaseUrl(settings);
            // A null base URL stops here, before any request carrying the credentials is made.
            if (api is null)
                return new Found(false, Loc.T("Santral API adresi, hesaptaki santral sunucusuyla aynı olmalı."), []);
            // Each value is URI-escaped, so an & or = in the user name, password or id cannot
            // break up the query.
            var query = $"username={Uri.EscapeDataString(settings.User)}"
                      + $"&password={Uri.EscapeDataString(password)}"
                      + $"&action=record&id={Uri.EscapeDataString(best.Id)}";
            // Uses this class's own client with its 60-second timeout. A timeout surfaces as
            // TaskCanceledException, which the catch below turns into a message.
            var bytes = await Http.GetByteArrayAsync(api + "/?" + query);
            // Birkaç baytlık yanıt kayıt sayılmıyor.
            if (bytes.Length < GsmDecoder.FrameBytes)
                return new Found(false, Loc.T("Santraldeki kayıt dosyası boş."), []);
            Log.Write($"Santral kaydı alındı: cdr={best.Id}, {bytes.Length} bayt");
            // The raw bytes are converted before returning, so a successful Found carries WAV data
            // rather than the downloaded format.
            return new Found(true, "", GsmDecoder.ToWav(bytes));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException)
        {
            Log.Write("Santral kaydı indirilemedi: " + ex.Message);
            return new Found(false, Loc.T("Kayıt santralden indirilemedi."), []);
        }
    }

}
