// Stand-in for the MyMemory translation service: answers GET /get?q=…&langpair=en|vi (or vi|en) on 127.0.0.1 at the
// port given as the argument, translating word by word with glossary.txt beside it; unknown words stay as they are.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace MyMemory;

public static class Program
{
    public static void Main(string[] args)
    {
        // Each glossary line is "english<TAB>vietnamese"; one table serves both directions.
        var pairs = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "glossary.txt"))
            .Select(line => line.Split('\t'))
            .Where(parts => parts.Length == 2)
            .ToList();
        var glossaries = new Dictionary<string, Dictionary<string, string>>
        {
            ["en|vi"] = Glossary(pairs.Select(parts => (parts[0], parts[1]))),
            ["vi|en"] = Glossary(pairs.Select(parts => (parts[1], parts[0])))
        };

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
        listener.Start();
        Console.WriteLine($"MyMemory stand-in listening on http://127.0.0.1:{args[0]}/");

        while (true)
        {
            var context = listener.GetContext();
            var text = context.Request.QueryString["q"];
            var pair = context.Request.QueryString["langpair"];
            if (context.Request.Url.AbsolutePath != "/get" || text is null || pair is null ||
                !glossaries.TryGetValue(pair, out var glossary))
            {
                context.Response.StatusCode = 400;
                context.Response.Close();
                continue;
            }

            // Longer phrases are tried first, so "good morning" wins over "good"; the text is HTML-encoded as the
            // service's is.
            var pattern = @"(?<!\w)(" + string.Join("|", glossary.Keys.OrderByDescending(key => key.Length).Select(Regex.Escape)) + @")(?!\w)";
            var translated = Regex.Replace(text, pattern, match => glossary[match.Value], RegexOptions.IgnoreCase);
            var json = new JavaScriptSerializer().Serialize(new
            {
                responseData = new { translatedText = WebUtility.HtmlEncode(translated) },
                responseStatus = 200
            });

            var body = Encoding.UTF8.GetBytes(json);
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    private static Dictionary<string, string> Glossary(IEnumerable<(string From, string To)> pairs)
    {
        var glossary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (from, to) in pairs)
            glossary[from] = to;
        return glossary;
    }
}
