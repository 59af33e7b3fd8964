/*
 * Converts a few HTML tags to BBCode for display: paragraph ends become newlines, code and strong
 * become [code] and [b], links become blue [url] spans, and every other tag is stripped.
 */
using System.Text.RegularExpressions;

namespace Porifera.Services;

public class HtmlConversionService
{
    public static string ConvertHtmlToBbcode(string s)
    {
        if (!s.Contains("<")) // Check for obvious non-HTML first
        {
            return s;
        }
        Regex para = new("</p> *");
        Regex code = new("< *code[^>]*>([^>]*)</ *code[^>]*>");
        Regex strongTag = new("< *strong[^>]*>([^>]*)</ *strong[^>]*>"); // For bold tags
        Regex linkTag = new("< *a[^>]* href=([^> ]*)[^>]*>([^>]*)</ *a[^>]*>");
        Regex remainingTags = new("</?[^>]*>"); // Remove any remaining tags

        var t = para.Replace(s, "\n");
        t = code.Replace(t, match => "[code]" + match.Groups[1].Value + "[/code]");
        t = strongTag.Replace(t, match => "[b]" + match.Groups[1].Value + "[/b]");
        t = linkTag.Replace(
            t, match => $"[color=blue][url={match.Groups[1].Value}]{match.Groups[2].Value}[/url][/color]");
        // The pattern has no capture group, so Groups[1].Value is empty and each leftover tag is
        // deleted. This step must run last, or it would strip the tags the earlier patterns
        // convert.
        t = remainingTags.Replace(t, match => match.Groups[1].Value);

        return t;
    }
}
