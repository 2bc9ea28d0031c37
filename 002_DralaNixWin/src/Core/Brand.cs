using System.Text;
using System.Text.RegularExpressions;

namespace DralaNix.Win.Core;

/// <summary>
/// What the customer may see. Engine names are kept as base64 and replaced
/// with the product's own engine name in messages shown to the user.
/// </summary>
public static class Brand
{
    public const string Engine = "灵镜云端引擎";

    /// <summary>
    /// Applied in order, so the longer URL and SDK forms are replaced before the bare name is.
    /// </summary>
    private static readonly string[] Patterns =
    {
        B("KD9pKWh0dHBzPzovL1teXHNdKnhtYXhbXlxzXSo="),
        B("KD9pKVthLXowLTkuLV0qMjJkdWNrXC5jblteXHNdKg=="),
        B("KD9pKXhtYXhccypzZGs="),
        B("KD9pKXhtYXhbXHMtXSp4PzJcLjE="),
        B("KD9pKXhtYXhcLmFp"),
        B("KD9pKXhtYXg="),
        B("KD9pKVxiWDJbLl9dMVxi"),
        B("KD9pKWFnb3Jh"),
    };

    private static string B(string s) => Encoding.UTF8.GetString(Convert.FromBase64String(s));

    public static string Scrub(string text)
    {
        // Keep the key prefix visible (tk-/uk-) but mask the body.
        var s = Regex.Replace(text, @"\b(uk|tk)-[A-Za-z0-9_-]{4,}", "$1-***");
        foreach (var p in Patterns) s = Regex.Replace(s, p, Engine);
        return s;
    }
}
