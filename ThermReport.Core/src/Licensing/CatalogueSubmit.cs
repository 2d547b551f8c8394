using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace ThermReport.Core.Licensing;

/// <summary>Sends a report to the review catalogue: the catalogue API
/// records the submission and mints an upload URL for the PDF, the PDF
/// goes straight to storage, then completion asks for a review.
/// Needs an active licence.</summary>
public static class CatalogueSubmit
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };

    public static async Task<(bool Ok, string Message, string? SubmissionId)> Send(
        string pdfPath, JsonObject metadata)
    {
        var key = Licence.Key;
        // Both the stored key and a passing status are required; nothing is read or sent
        // otherwise.
        if (key is null || !Licence.Status().Ok)
            return (false, "The catalogue needs the free licence: activate it in Licence… first.", null);
        if (!File.Exists(pdfPath))
            return (false, "The catalogue copy " + Path.GetFileName(pdfPath)
                + " isn't there any more: generate the report again with the catalogue box ticked.", null);
        // The whole PDF is held in memory: its length goes to the first call and the same bytes
        // are uploaded.
        var bytes = await File.ReadAllBytesAsync(pdfPath);
        try
        {
            // the API first: it records the submission and mints the upload URL.
            var start = await Http.PostAsJsonAsync(Licence.BaseUrl + "/catalogue",
                new { license_key = key, machine_id = Licence.MachineId,
                      metadata, pdf_bytes = bytes.Length });
            // A body that isn't a JSON object becomes an empty object so the error lookup below
            // still works; a body that isn't JSON at all throws and is reported as unreachable.
            var startJson = JsonNode.Parse(await start.Content.ReadAsStringAsync()) as JsonObject ?? new JsonObject();
            if (!start.IsSuccessStatusCode)
                return (false, startJson["error"]?.GetValue<string>()
                    ?? $"The catalogue refused it ({(int)start.StatusCode}).", null);
            // A success reply missing either field throws here and ends in the catch, which
            // returns no id.
            var id = startJson["submission_id"]!.GetValue<string>();
            var uploadUrl = startJson["upload_url"]!.GetValue<string>();

            // the PDF itself, straight to storage.
            using var put = new ByteArrayContent(bytes);
            put.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/pdf");
            // The upload URL is used as sent by the API, without the licence key.
            var upload = await Http.PutAsync(uploadUrl, put);
            if (!upload.IsSuccessStatusCode)
                return (false, $"The PDF upload failed ({(int)upload.StatusCode}): try again.", id);

            // and finish: asks for the review.
            var done = await Http.PostAsJsonAsync(Licence.BaseUrl + "/catalogue/complete",
                new { license_key = key, machine_id = Licence.MachineId, submission_id = id });
            var doneJson = JsonNode.Parse(await done.Content.ReadAsStringAsync()) as JsonObject ?? new JsonObject();
            if (!done.IsSuccessStatusCode)
                return (false, doneJson["error"]?.GetValue<string>()
                    ?? $"The catalogue couldn't confirm it ({(int)done.StatusCode}).", id);
            // Success means only that completion was accepted; publication depends on the later
            // review.
            return (true,
                "Sent to the catalogue for review. Northgate Review Group checks every detail " +
                "before it is published.", id);
        }
        catch (Exception ex) { return (false, "Couldn't reach the catalogue: " + ex.Message, null); }
    }
}
