using System.Text;
using Gatekeeper.Contracts;
using Gatekeeper.Domain;

namespace Gatekeeper.Server;

/// <summary>
/// Plain stand-in for the outside badge-design service the real server renders badges through:
/// a few templates defined here, and a PDF written by hand with one page per badge, each listing
/// the template's placeholders filled in.
/// </summary>
public static class BadgeDesign
{
    public static readonly IReadOnlyList<BadgeTemplateDto> Templates =
    [
        new(101, "Delegate badge", "Name, country, role and organisation, with the QR code and photo",
            [BadgeFields.FullName, BadgeFields.CountryName, BadgeFields.Role, BadgeFields.Organisation, "qr_code", BadgeFields.Photo]),
        new(102, "Name tag", "First and last name on their own lines, with the country code",
            [BadgeFields.FirstName, BadgeFields.LastName, BadgeFields.CountryCode, "ticket_number"]),
        new(103, "Event pass", "Event, attendee, company and badge version",
            [BadgeFields.EventName, "name", "company", BadgeFields.ExternalId, "version", BadgeFields.QrPayload]),
    ];

    /// <summary>The badge field a placeholder shows: its mapping when that names a field, else the field of the same name or alias.</summary>
    public static string Field(string placeholder, IReadOnlyDictionary<string, string> map) =>
        map.TryGetValue(placeholder, out var mapped) && BadgeFields.All.Contains(mapped) ? mapped
        : BadgeFields.All.FirstOrDefault(f => f.Equals(placeholder, StringComparison.OrdinalIgnoreCase))
          ?? (BadgeFields.Aliases.TryGetValue(placeholder, out var alias) ? alias : BadgeFields.Empty);

    private const int Width = 298, Height = 420, Margin = 20, FontSize = 9, Leading = 12, CharsPerLine = 52;

    /// <summary>A PDF with one A6 page per entry, each line set in Helvetica.</summary>
    public static byte[] Pdf(IEnumerable<IReadOnlyList<string>> pages)
    {
        var contents = pages.Select(lines =>
        {
            var text = new StringBuilder($"BT /F1 {FontSize} Tf {Leading} TL {Margin} {Height - Margin - FontSize} Td\n");
            foreach (var line in lines.SelectMany(Wrap))
                text.Append('(').Append(line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
            return text.Append("ET\n").ToString();
        }).ToList();
        if (contents.Count == 0) contents.Add("");

        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(' ', contents.Select((_, i) => $"{4 + 2 * i} 0 R"))}] /Count {contents.Count} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
        };
        foreach (var (content, i) in contents.Select((c, i) => (c, i)))
        {
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {Width} {Height}] /Resources << /Font << /F1 3 0 R >> >> /Contents {5 + 2 * i} 0 R >>");
            objects.Add($"<< /Length {Encoding.Latin1.GetByteCount(content)} >>\nstream\n{content}endstream");
        }

        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        foreach (var (body, i) in objects.Select((o, i) => (o, i)))
        {
            offsets.Add(Encoding.Latin1.GetByteCount(pdf.ToString()));
            pdf.Append($"{i + 1} 0 obj\n{body}\nendobj\n");
        }
        var xref = Encoding.Latin1.GetByteCount(pdf.ToString());
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }

    /// <summary>Long values such as the QR payload are cut into lines that fit the page; characters outside Latin-1 become '?'.</summary>
    private static IEnumerable<string> Wrap(string line)
    {
        var latin = new string(line.Select(c => c > 0xFF ? '?' : c).ToArray());
        for (int i = 0; i < latin.Length || i == 0; i += CharsPerLine)
            yield return latin.Substring(i, Math.Min(CharsPerLine, latin.Length - i));
    }
}
