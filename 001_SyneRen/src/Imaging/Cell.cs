using System.Collections.Generic;
using System.Linq;

namespace Imaging;

/// <summary>One table cell: a mini-document (recursive — a CELL contains its own formatting).</summary>
internal sealed class Cell
{
    public List<Block2> Paras
    {
        get;
        set;
    } = new List<Block2>();
    public string? Bg
    {
        get;
        set;
    }
    public string? Fg
    {
        get;
        set;
    }

    /// <summary>Cells this one spans rightwards.</summary>
    public int Span
    {
        get;
        set;
    } = 1;

    /// <summary>Newlines inside a plain-string cell → cascaded sub-paragraphs.</summary>
    public static Cell FromText(string? s)
    {
        Cell c = new Cell();
        // Only LF splits lines here, so a CR from CRLF input stays at the end of each line; null
        // gives one empty paragraph.
        foreach (string line in (s ?? "").Split('\n'))
        {
            c.Paras.Add(Block2.FromText(line, false));
        }
        return c;
    }

    /// <summary>All text in the sub-document, one line per paragraph.</summary>
    public string Text => string.Join("\n", Paras.Select(p => p.PlainText));
}
