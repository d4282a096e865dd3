using System.Net;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace MO_Cross.Workers;

/// <summary>
/// Reads the dictionary sites. An open-data page links each version of its set as
/// ".../data-yyyyMMdd-structure-....csv" and shows the date of its last change after
/// "Дата последнего внесения изменений" as dd.MM.yyyy. A KBK file carries its date at the end of
/// its name, e.g. ADM_FNS_24042023.txt. A site that cannot be read gives null.
/// </summary>
class NetWorker
{
    public string getLastDictLink(string url)
    {
        // The newest version is the link with the latest data- date.
        var link = LoadPage(url)?.DocumentNode.SelectNodes("//a[@href]")?
            .Select(a => a.GetAttributeValue("href", ""))
            .Where(href => Regex.IsMatch(href, @"data-\d{8}.*\.csv$"))
            .MaxBy(href => Regex.Match(href, @"data-(\d{8})").Groups[1].Value);
        return link == null ? null : new Uri(new Uri(url), link).ToString();
    }

    public string getLastDictDateFromSite(string url)
    {
        var page = LoadPage(url);
        if (page == null)
        {
            return null;
        }
        var date = url.EndsWith(".txt")
            ? Regex.Match(url, @"(\d{8})\.txt$")
            : Regex.Match(HtmlEntity.DeEntitize(page.DocumentNode.InnerText), @"Дата последнего внесения изменений\D*(\d{2}\.\d{2}\.\d{4})");
        return date.Success ? date.Groups[1].Value : null;
    }

    private static HtmlDocument LoadPage(string url)
    {
        try
        {
            var web = new HtmlWeb();
            var page = web.Load(url);
            return web.StatusCode == HttpStatusCode.OK ? page : null;
        }
        catch (Exception ex)
        {
            Services.Logger.Error(ex);
            return null;
        }
    }
}
