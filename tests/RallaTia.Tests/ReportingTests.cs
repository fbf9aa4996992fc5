/*
 * Saves analysed reports to the report store and reads them back, including the order of listing,
 * finding the previous report and handling a corrupt share file. It also checks that the HTML
 * export embeds the report JSON and the page assets without letting a string close the script tag,
 * and that the Markdown and text exports follow the chosen language. Finally it starts the local
 * web server and tests its API, its static page, and its method and Host checks. Analysed builds a
 * minimal report whose CPU name contains markup and runs the real analysis, so every export has
 * findings and a score.
 */
using System.Net;
using System.Text;
using RallaTia.Core;
using RallaTia.Core.Analysis;
using RallaTia.Core.Model;
using RallaTia.LocalWeb;
using RallaTia.Reporting;

namespace RallaTia.Tests;

public class ReportingTests
{
    private static DiagReport Analysed(string machine, DateTime created, string lang = "fr")
    {
        var r = new DiagReport
        {
            Meta = { MachineName = machine, CreatedUtc = created, Profile = "quick", Language = lang },
            Hardware = new HardwareInfo { Cpu = { Name = "Test CPU </script><b>x</b>" }, Memory = new MemoryInfo { TotalBytes = 4L << 30 } },
        };
        AnalysisEngine.Run(r, RulesProvider.Current);
        return r;
    }

    [Fact]
    public void Saved_reports_list_newest_first_and_find_their_previous()
    {
        // A unique machine name lets this test pick out its own reports from everything else in
        // the store.
        string machine = "Store-" + Guid.NewGuid().ToString("N")[..8];
        var older = Analysed(machine, DateTime.UtcNow.AddDays(-2));
        var newer = Analysed(machine, DateTime.UtcNow.AddDays(-1));
        var folderOld = ReportStore.Save(older);
        var folder = ReportStore.Save(newer);

        // Each saved report folder holds the JSON, HTML, Markdown and text exports.
        foreach (var f in new[] { ReportStore.JsonName, ReportStore.HtmlName, ReportStore.MarkdownName, ReportStore.TxtName })
            Assert.True(File.Exists(Path.Combine(folder, f)), f);
        var mine = ReportStore.List().Where(s => s.Machine == machine).ToList();
        // Reports are listed newest first by CreatedUtc.
        Assert.Equal([newer.Meta.ReportId, older.Meta.ReportId], mine.Select(s => s.Id));
        Assert.Equal(newer.Score!.Global, mine[0].Score);
        Assert.Equal(newer.Findings.Count, ReportStore.Load(newer.Meta.ReportId)!.Findings.Count);
        // Previous finds the older report for the same machine. For the oldest one there is none.
        Assert.Equal(older.Meta.ReportId, ReportStore.Previous(newer)!.Meta.ReportId);
        Assert.Null(ReportStore.Previous(older));
        Assert.Equal(folderOld, ReportStore.FolderOf(older.Meta.ReportId));

        ReportStore.SaveShare(folder, new ShareInfo());
        Assert.NotNull(ReportStore.LoadShare(folder));
        File.WriteAllText(Path.Combine(folder, ReportStore.ShareName), "{broken");
        // A share file that no longer parses gives null rather than an exception.
        Assert.Null(ReportStore.LoadShare(folder));
    }

    [Fact]
    public void Html_export_embeds_the_data_and_the_page_without_letting_a_string_close_the_script()
    {
        var report = Analysed("Html", DateTime.UtcNow);
        // The second report is passed as the previous one, which adds a "previous" object to the
        // embedded data.
        var html = HtmlExporter.Export(report, Analysed("Html", DateTime.UtcNow.AddDays(-3)));
        int start = html.IndexOf("<script type=\"application/json\" id=\"dd-data\">", StringComparison.Ordinal);
        int end = html.IndexOf("</script>", start, StringComparison.Ordinal);
        string data = html[(start + "<script type=\"application/json\" id=\"dd-data\">".Length)..end];
        // "</" inside strings is written as "<\/", so the browser cannot end the script block
        // early, while the JSON still parses to the same text.
        Assert.Contains("Test CPU <\\/script>", data);
        Assert.Contains(report.Meta.ReportId, data);
        Assert.Contains("\"previous\":{", data);
        Assert.Contains("data-source=\"embedded\"", html);
        // The start of app.js is inlined into the page, together with the embedded data source.
        Assert.Contains(WebAssets.Text("app.js").Trim()[..40], html);
        Assert.Contains("id=\"dd-logo\"", html);
    }

    [Fact]
    public void Markdown_and_text_exports_follow_the_report_language()
    {
        var report = Analysed("Docs", DateTime.UtcNow);
        var ram = report.Findings.Single(f => f.Id == "hw.ram.verylow");
        var mdFr = MarkdownExporter.Export(report, "fr");
        var mdEn = MarkdownExporter.Export(report, "en");
        Assert.Contains(ram.Title.Get("fr"), mdFr);
        Assert.Contains("Problèmes détectés", mdFr);
        Assert.Contains(ram.Title.Get("en"), mdEn);
        Assert.Contains($"{report.Score!.Global}/100", mdEn);
        var txtEn = TxtExporter.Export(report, "en");
        Assert.Contains(ram.Title.Get("en"), txtEn);
        Assert.DoesNotContain(ram.Title.Get("fr"), txtEn);
    }

    [Fact]
    public async Task Local_server_serves_the_report_page_and_api_on_loopback_only()
    {
        var report = Analysed("Served", DateTime.UtcNow);
        ReportStore.Save(report);
        // The server gets a callback that returns the current report, with null as the second
        // value.
        using var server = LocalServer.Start(() => (report, null));
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{server.Port}/") };

        var current = await http.GetStringAsync("api/current");
        Assert.Contains(report.Meta.ReportId, current);
        Assert.Contains("\"hw\":", current);
        Assert.Contains(report.Meta.ReportId, await http.GetStringAsync("api/history"));
        Assert.Contains("\"bench\":", await http.GetStringAsync("api/report/" + report.Meta.ReportId));
        // An unknown report id gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("api/report/nope-1")).StatusCode);
        var page = await http.GetAsync("/");
        Assert.Equal("text/html; charset=utf-8", page.Content.Headers.ContentType!.ToString());
        Assert.Contains("/app.js", await page.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("app.js")).StatusCode);
        // POST on an API path gives 405.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await http.PostAsync("api/current", new StringContent(""))).StatusCode);

        using var foreign = new HttpRequestMessage(HttpMethod.Get, "api/current");
        // A Host header that does not name the loopback address is answered with 403, even though
        // the connection itself comes over loopback.
        foreign.Headers.Host = "attacker.example";
        Assert.Equal(HttpStatusCode.Forbidden, (await http.SendAsync(foreign)).StatusCode);
    }
}
