/*
 * Tests how PdfiumFile opens files and reads page sizes, and holds WritePdf, the hand-made PDF
 * writer that other test classes call too. WritePdf lays out numbered objects in order, records
 * the offset of each one, and ends with a cross-reference table and a trailer. With a password it
 * appends an encryption dictionary built with Pad and Rc4. The text is pure ASCII, so character
 * counts equal byte offsets.
 */
using System.Security.Cryptography;
using System.Text;

namespace BatchPrintCN.Tests;

public class PdfiumFileTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pdfium-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Open_reads_page_count_and_sizes_from_a_utf8_path()
    {
        // A Chinese file name checks that a non-ASCII path is opened correctly.
        string pdf = Path.Combine(_dir, "样张.pdf");
        // The second page is 792×612 pt, a landscape size, to show that sizes are read per page.
        WritePdf(pdf, new[] { (595.3, 841.9, ""), (792.0, 612.0, "") });

        using var doc = PdfiumFile.Open(pdf);

        Assert.Equal(2, doc.PageCount);
        Assert.Equal(595.3f, doc.GetPageSizePt(0).Width, 0.1f);
        Assert.Equal(841.9f, doc.GetPageSizePt(0).Height, 0.1f);
        Assert.Equal(792f, doc.GetPageSizePt(1).Width, 0.1f);
        Assert.Equal(612f, doc.GetPageSizePt(1).Height, 0.1f);
    }

    [Fact]
    public void Open_tells_password_errors_apart_from_other_failures()
    {
        string locked = Path.Combine(_dir, "locked.pdf");
        WritePdf(locked, new[] { (595.3, 841.9, "") }, userPassword: "秘密1");
        string junk = Path.Combine(_dir, "junk.pdf");
        File.WriteAllText(junk, "not a pdf");

        // A wrong password must throw PdfPasswordException, while a missing file or junk bytes
        // throw another IOException.
        Assert.Throws<PdfPasswordException>(() => PdfiumFile.Open(locked, "wrong"));
        using (var doc = PdfiumFile.Open(locked, "秘密1")) Assert.Equal(1, doc.PageCount);
        var missing = Assert.ThrowsAny<IOException>(() => PdfiumFile.Open(Path.Combine(_dir, "none.pdf")));
        Assert.IsNotType<PdfPasswordException>(missing);
        var bad = Assert.ThrowsAny<IOException>(() => PdfiumFile.Open(junk));
        Assert.IsNotType<PdfPasswordException>(bad);
    }

    /// <summary>
    /// Writes a minimal PDF by hand: per page (width pt, height pt, content stream), font F1 is Helvetica.
    /// With a userPassword it adds standard RC4 40-bit encryption (R2); page content must then be empty, as streams are not encrypted.
    /// </summary>
    internal static void WritePdf(string path, (double W, double H, string Content)[] pages, string userPassword = null)
    {
        // Object 1 is the catalog and object 2 the page tree. Page i takes objects 3+2i (the page)
        // and 4+2i (its content), so with two pages the kids are 3 and 5 and the font is 7.
        var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((_, i) => (3 + i * 2) + " 0 R")) + "] /Count " + pages.Length + " >>" };
        int font = 3 + pages.Length * 2;
        foreach (var p in pages)
        {
            // objs.Count + 2 is the number of the content stream added next. Before the page is
            // added, Count is one less than the page's own number; e.g. Count 2 gives page 3 and
            // content 4.
            objs.Add(FormattableString.Invariant($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {p.W} {p.H}] /Resources << /Font << /F1 {font} 0 R >> >> /Contents {objs.Count + 2} 0 R >>"));
            // /Length uses the string length, which is the byte count only because the content is
            // ASCII.
            objs.Add("<< /Length " + p.Content.Length + " >>\nstream\n" + p.Content + "\nendstream");
        }
        objs.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
        string trailerExtra = "";
        if (userPassword != null)
        {
            // A fixed 16-byte file ID, used both in the key and in the trailer's /ID pair.
            byte[] id = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            // /O is the padded user password encrypted with RC4, keyed by the first 5 bytes of the
            // MD5 of the padded text "owner". Five bytes make the 40-bit key.
            byte[] owner = Rc4(MD5.HashData(Pad("owner"))[..5], Pad(userPassword));
            // The file key is MD5 over the padded password, /O, the /P value -4 as BitConverter
            // bytes, and the ID, cut to 5 bytes. These must match the dictionary and the trailer,
            // or no password opens the file.
            byte[] key = MD5.HashData(Pad(userPassword).Concat(owner).Concat(BitConverter.GetBytes(-4)).Concat(id).ToArray())[..5];
            // /U is Pad of the empty string encrypted with the file key. A reader checks a
            // password by rebuilding this value.
            objs.Add("<< /Filter /Standard /V 1 /R 2 /O <" + Convert.ToHexString(owner) + "> /U <" + Convert.ToHexString(Rc4(key, Pad(""))) + "> /P -4 >>");
            // After Add, objs.Count is the encryption dictionary's own number, because objects are
            // numbered from 1.
            trailerExtra = " /Encrypt " + objs.Count + " 0 R /ID [<" + Convert.ToHexString(id) + "><" + Convert.ToHexString(id) + ">]";
        }
        var sb = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objs.Count; i++)
        {
            // The offset is taken before the object is written, because the xref entry must point
            // at its 'obj' line.
            offsets.Add(sb.Length);
            sb.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n");
        }
        int xref = sb.Length;
        // Entry 0 heads the free list. Each entry is exactly 20 bytes, including the space and
        // newline.
        sb.Append("xref\n0 ").Append(objs.Count + 1).Append("\n0000000000 65535 f \n");
        foreach (int o in offsets) sb.Append(o.ToString("0000000000")).Append(" 00000 n \n");
        sb.Append("trailer\n<< /Size ").Append(objs.Count + 1).Append(" /Root 1 0 R").Append(trailerExtra)
          .Append(" >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
        File.WriteAllBytes(path, Encoding.ASCII.GetBytes(sb.ToString()));
    }

    /// <summary>
    /// The bytes that follow the password to fill 32 bytes.
    /// </summary>
    private static readonly byte[] Padding = Convert.FromHexString("28BF4E5E4E758A4164004E56FFFA01082E2E00B6D0683E802F0CA9FE6453697A");

    /// <summary>
    /// Encodes the password as UTF-8 and keeps at most 32 bytes. A shorter one is filled from the
    /// start of Padding; e.g. "owner" takes 5 bytes and then the first 27 of Padding.
    /// </summary>
    private static byte[] Pad(string password)
        => Encoding.UTF8.GetBytes(password).Concat(Padding).Take(32).ToArray();

    /// <summary>
    /// RC4: the key schedule permutes 0..255 by the key, then each data byte is XORed with the next
    /// keystream byte. Applying it twice with the same key gives back the input.
    /// </summary>
    private static byte[] Rc4(byte[] key, byte[] data)
    {
        byte[] s = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        for (int i = 0, j = 0; i < 256; i++)
        {
            j = (j + s[i] + key[i % key.Length]) & 255;
            (s[i], s[j]) = (s[j], s[i]);
        }
        var output = new byte[data.Length];
        for (int n = 0, i = 0, j = 0; n < data.Length; n++)
        {
            i = (i + 1) & 255;
            j = (j + s[i]) & 255;
            (s[i], s[j]) = (s[j], s[i]);
            output[n] = (byte)(data[n] ^ s[(s[i] + s[j]) & 255]);
        }
        return output;
    }
}
