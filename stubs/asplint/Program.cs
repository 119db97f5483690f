// A small stand-in for the command-line linter that the ASPLintUI window runs. It takes the one
// call the window makes, `asplint --format=html --output=FILE FOLDER`, checks each *.asp page
// under FOLDER with a few plain rules, prints "P% (i/n)" on stderr after each page and writes
// an HTML report to FILE. It writes nothing on stdout.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ASPLint;

internal static class Program
{
    private static readonly Regex OptionExplicit = new(@"\bOption\s+Explicit\b",
        RegexOptions.IgnoreCase);
    private static readonly Regex OnErrorResumeNext = new(@"\bOn\s+Error\s+Resume\s+Next\b",
        RegexOptions.IgnoreCase);

    private static int Main(string[] args)
    {
        string? format = null;
        string? output = null;
        string? folder = null;
        foreach (var arg in args)
        {
            if (arg.StartsWith("--format=")) format = arg.Substring("--format=".Length);
            else if (arg.StartsWith("--output=")) output = arg.Substring("--output=".Length);
            else folder = arg;
        }

        if (format != "html" || string.IsNullOrEmpty(output) || string.IsNullOrEmpty(folder))
        {
            Console.Error.WriteLine("usage: asplint --format=html --output=FILE FOLDER");
            return 2;
        }

        if (!Directory.Exists(folder))
        {
            Console.Error.WriteLine($"asplint: folder not found: {folder}");
            return 2;
        }

        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            MatchCasing = MatchCasing.CaseInsensitive
        };
        string[] pages = Directory.GetFiles(folder, "*.asp", options);
        if (pages.Length == 0)
        {
            Console.Error.WriteLine($"asplint: no .asp files found under {folder}");
            return 1;
        }

        Array.Sort(pages, StringComparer.OrdinalIgnoreCase);
        var findings = new List<(string Page, int Line, string Message)>();
        for (int i = 0; i < pages.Length; i++)
        {
            string page = Path.GetRelativePath(folder, pages[i]);
            foreach (var (line, message) in Check(File.ReadAllText(pages[i])))
            {
                findings.Add((page, line, message));
            }
            Console.Error.WriteLine($"{(i + 1) * 100 / pages.Length}% ({i + 1}/{pages.Length})");
        }

        File.WriteAllText(output, Report(folder, pages.Length, findings));
        return 0;
    }

    private static IEnumerable<(int Line, string Message)> Check(string text)
    {
        int firstScript = text.IndexOf("<%", StringComparison.Ordinal);
        if (firstScript < 0) yield break;

        int open = firstScript;
        while (open >= 0)
        {
            int close = text.IndexOf("%>", open + 2, StringComparison.Ordinal);
            if (close < 0)
            {
                yield return (LineOf(text, open), "'<%' is never closed by '%>'.");
                break;
            }
            open = text.IndexOf("<%", close + 2, StringComparison.Ordinal);
        }

        if (!OptionExplicit.IsMatch(text))
        {
            yield return (LineOf(text, firstScript), "Server-side script without Option Explicit.");
        }

        foreach (Match match in OnErrorResumeNext.Matches(text))
        {
            yield return (LineOf(text, match.Index), "On Error Resume Next hides run-time errors.");
        }
    }

    private static int LineOf(string text, int index)
    {
        int line = 1;
        for (int i = 0; i < index; i++)
        {
            if (text[i] == '\n') line++;
        }
        return line;
    }

    private static string Report(string folder, int pageCount, List<(string Page, int Line, string Message)> findings)
    {
        var html = new StringBuilder();
        html.AppendLine("<!DOCTYPE html>");
        html.AppendLine("<html><head><meta charset=\"utf-8\"><title>ASPLint report</title></head><body>");
        html.AppendLine($"<h1>ASPLint report for {WebUtility.HtmlEncode(folder)}</h1>");
        html.AppendLine($"<p>{pageCount} page(s) checked, {findings.Count} problem(s) found.</p>");
        if (findings.Count == 0)
        {
            html.AppendLine("<p>No problems were found.</p>");
        }
        else
        {
            html.AppendLine("<table border=\"1\"><tr><th>Page</th><th>Line</th><th>Message</th></tr>");
            foreach (var (page, line, message) in findings)
            {
                html.AppendLine($"<tr><td>{WebUtility.HtmlEncode(page)}</td><td>{line}</td>"
                    + $"<td>{WebUtility.HtmlEncode(message)}</td></tr>");
            }
            html.AppendLine("</table>");
        }
        html.AppendLine("</body></html>");
        return html.ToString();
    }
}
