/*
 * Stand-in for the speech services that the text-to-speech app (OBROVIK_APP_DORRAVEL_TTS_API_URL) and
 * the speech-to-text app (its API URL and key settings) call.
 *   POST /tts   form { text, voice_url } -> audio/wav: Debian's espeak-ng (ESPEAK_NG names another
 *               program) speaks the text, at a pitch of its own for each voice name; no text answers 400.
 *   POST /v1/audio/transcriptions   form { file, response_format, language? } with a Bearer key ->
 *               verbose JSON. It recognises no words: it reads a PCM WAV file, finds the stretches of
 *               sound by their loudness, and answers them as segments with the text "[speech]", the
 *               duration, and the duration left without the silence. Other audio answers 400.
 *   GET  /v1/models   the one model, with a Bearer key.
 * A call without a Bearer key answers 401.
 */
using System.Diagnostics;
using System.Text;

public static class Speech
{
    public static void MapSpeech(this WebApplication app)
    {
        IResult Detail(string detail, int status) => Results.Json(new { detail }, statusCode: status);
        bool HasKey(HttpRequest request) => request.Headers.Authorization.ToString() is var value
            && value.StartsWith("Bearer ", StringComparison.Ordinal) && value.Length > 7;

        app.MapPost("/tts", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string text = form["text"].ToString().Trim(), voice = form["voice_url"].ToString();
            if (text.Length == 0) return Detail("text is required", 400);
            string file = Path.Combine(Path.GetTempPath(), "tts-" + Guid.NewGuid().ToString("N") + ".wav");
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("ESPEAK_NG") ?? "espeak-ng")
            {
                ArgumentList = { "-w", file, "-p", (voice.Sum(c => c) % 80 + 10).ToString(), "--stdin" },
                RedirectStandardInput = true,
                RedirectStandardError = true,
            };
            try
            {
                using (var process = Process.Start(start)!)
                {
                    await process.StandardInput.WriteAsync(text);
                    process.StandardInput.Close();
                    string error = await process.StandardError.ReadToEndAsync();
                    await process.WaitForExitAsync();
                    if (process.ExitCode != 0) return Detail("espeak-ng failed: " + error, 500);
                }
                return Results.File(await File.ReadAllBytesAsync(file), "audio/wav");
            }
            finally
            {
                File.Delete(file);
            }
        });

        app.MapGet("/v1/models", (HttpRequest request) => HasKey(request)
            ? Results.Json(new { @object = "list", data = new[] { new { id = "speech-to-text", @object = "model" } } })
            : Detail("A Bearer key is required.", 401));

        app.MapPost("/v1/audio/transcriptions", async (HttpRequest request) =>
        {
            if (!HasKey(request)) return Detail("A Bearer key is required.", 401);
            var form = await request.ReadFormAsync();
            if (form.Files["file"] is not { } upload) return Detail("file is required", 400);
            using var buffer = new MemoryStream();
            await upload.CopyToAsync(buffer);
            if (ReadWav(buffer.ToArray()) is not var (samples, rate)) return Detail("Only PCM WAV audio (16 bits) can be read.", 400);

            // Loudness of each 20 ms window; a window counts as sound above a twentieth of the loudest,
            // and stretches of sound less than 300 ms apart are joined.
            int window = Math.Max(1, rate / 50);
            var loudness = Enumerable.Range(0, (samples.Length + window - 1) / window)
                .Select(w => Math.Sqrt(new ArraySegment<short>(samples, w * window, Math.Min(window, samples.Length - w * window)).Average(s => (double)s * s))).ToList();
            double threshold = Math.Max(100, loudness.DefaultIfEmpty(0).Max() / 20);
            var stretches = new List<(double Start, double End)>();
            for (int w = 0; w < loudness.Count; w++)
            {
                if (loudness[w] < threshold) continue;
                double from = w * (double)window / rate, to = Math.Min(samples.Length, (w + 1) * window) / (double)rate;
                if (stretches.Count > 0 && from - stretches[^1].End < 0.3) stretches[^1] = (stretches[^1].Start, to);
                else stretches.Add((from, to));
            }
            string? language = form["language"].ToString() is { Length: > 0 } requested ? requested : null;
            return Results.Json(new
            {
                text = string.Join(' ', stretches.Select(_ => "[speech]")),
                language,
                duration = Math.Round(samples.Length / (double)rate, 3),
                duration_after_vad = Math.Round(stretches.Sum(s => s.End - s.Start), 3),
                segments = stretches.Select((s, i) => new { id = i, start = Math.Round(s.Start, 3), end = Math.Round(s.End, 3), text = "[speech]" })
            });
        });
    }

    /// <summary>The first channel of a 16-bit PCM RIFF file and its sample rate, or null for anything else.</summary>
    static (short[] Samples, int Rate)? ReadWav(byte[] data)
    {
        if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "WAVE") return null;
        int channels = 0, rate = 0, bits = 0;
        for (int at = 12; at + 8 <= data.Length;)
        {
            string id = Encoding.ASCII.GetString(data, at, 4);
            int size = BitConverter.ToInt32(data, at + 4), body = at + 8;
            if (id == "fmt " && size >= 16)
            {
                channels = BitConverter.ToInt16(data, body + 2);
                rate = BitConverter.ToInt32(data, body + 4);
                bits = BitConverter.ToInt16(data, body + 14);
            }
            else if (id == "data")
            {
                if (bits != 16 || channels < 1 || rate < 1) return null;
                // A streamed file leaves its sizes unset; what is there is read.
                int frames = (int)Math.Min((uint)size, (uint)(data.Length - body)) / (2 * channels);
                var samples = new short[frames];
                for (int i = 0; i < frames; i++) samples[i] = BitConverter.ToInt16(data, body + i * 2 * channels);
                return (samples, rate);
            }
            if (size < 0) return null;
            at = body + size + (size & 1);
        }
        return null;
    }
}
