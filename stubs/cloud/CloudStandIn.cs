// Stand-in for the Gemini and OpenAI cloud AI services that mxspeech calls (servers that cannot be had
// here). Started with the address to listen on and the one API key that it accepts; mxspeech reaches it
// through MXSPEECH_CLOUD_URL. Its replies carry what mxspeech reads of them: a "text" field, a "content"
// field, an error's "message". Speech is transcribed by the System.Speech replacement (dictation), and a
// question is answered with a text made from the question itself.
using System.Net;
using System.Speech.Recognition;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

static class CloudStandIn
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: cloud <address, e.g. http://127.0.0.1:18089> <api key>");
            return 2;
        }
        var listener = new HttpListener();
        listener.Prefixes.Add(args[0].TrimEnd('/') + "/");
        listener.Start();
        Console.WriteLine("listening on " + args[0]);
        while (true)
        {
            HttpListenerContext c = listener.GetContext();
            try { Answer(c, args[1]); }
            catch (Exception e) { Reply(c, 500, new { error = new { message = e.Message } }); }
        }
    }

    static void Answer(HttpListenerContext c, string key)
    {
        string path = c.Request.Url.AbsolutePath;
        bool gemini = path.StartsWith("/v1beta/models/") && path.EndsWith(":generateContent");
        string given = gemini ? c.Request.Headers["x-goog-api-key"] : c.Request.Headers["Authorization"];
        if (given != (gemini ? key : "Bearer " + key)) { Reply(c, 401, new { error = new { message = "the API key is not valid" } }); return; }
        var body = new MemoryStream();
        c.Request.InputStream.CopyTo(body);
        if (gemini)
        {
            JsonNode parts = JsonNode.Parse(body.ToArray())["contents"][0]["parts"];
            string prompt = (string)parts[0]["text"];
            string heard = Transcribe(Convert.FromBase64String((string)parts[1]["inline_data"]["data"]));
            string text = heard.Length == 0 ? "NOSPEECH" : prompt.Contains("HEARD:") ? "HEARD: " + heard + "\nANSWER: " + AnswerTo(heard) : heard;
            Reply(c, 200, new { candidates = new[] { new { content = new { parts = new[] { new { text } } } } } });
        }
        else if (path == "/v1/audio/transcriptions")
            Reply(c, 200, new { text = Transcribe(FormFile(body.ToArray(), c.Request.ContentType)) });
        else if (path == "/v1/chat/completions")
        {
            JsonArray messages = JsonNode.Parse(body.ToArray())["messages"].AsArray();
            string question = (string)messages.Last(m => (string)m["role"] == "user")["content"];
            Reply(c, 200, new { choices = new[] { new { message = new { role = "assistant", content = AnswerTo(question) } } } });
        }
        else Reply(c, 404, new { error = new { message = "no such service: " + path } });
    }

    static string AnswerTo(string question) { return "You asked: " + question; }

    /// <summary>The bytes of the "file" part of a multipart form.</summary>
    static byte[] FormFile(byte[] body, string contentType)
    {
        byte[] boundary = Encoding.ASCII.GetBytes("\r\n--" + contentType.Split("boundary=")[1].Trim('"'));
        int part = body.AsSpan().IndexOf("name=\"file\""u8);
        int start = part + body.AsSpan(part).IndexOf("\r\n\r\n"u8) + 4;
        int end = start + body.AsSpan(start).IndexOf(boundary);
        return body[start..end];
    }

    /// <summary>What the System.Speech replacement hears in a WAV, by dictation; empty when nobody speaks.</summary>
    static string Transcribe(byte[] wav)
    {
        string file = Path.Combine(Path.GetTempPath(), "cloud_" + Guid.NewGuid().ToString("N") + ".wav");
        File.WriteAllBytes(file, wav);
        try
        {
            var heard = new List<string>();
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            using (var engine = new SpeechRecognitionEngine(SpeechRecognitionEngine.InstalledRecognizers()[0]))
            {
                engine.LoadGrammar(new DictationGrammar());
                engine.SetInputToWaveFile(file);
                engine.SpeechRecognized += (s, e) => heard.Add(e.Result.Text);
                engine.RecognizeCompleted += (s, e) => { error = e.Error; done.Set(); };
                engine.RecognizeAsync(RecognizeMode.Multiple);
                done.Wait();
            }
            if (error != null) throw error;
            return string.Join(" ", heard);
        }
        finally { File.Delete(file); }
    }

    static void Reply(HttpListenerContext c, int status, object json)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(json);
        c.Response.StatusCode = status;
        c.Response.ContentType = "application/json";
        c.Response.OutputStream.Write(bytes);
        c.Response.Close();
    }
}
