using System;
using System.Collections.Generic;
using System.Linq;

namespace Imaging;

/// <summary>
/// A report document: an ordered list of blocks.
/// </summary>
internal sealed class Document
{
    public int Version
    {
        get;
        set;
    } = 1;
    public List<Block2> Blocks
    {
        get;
        set;
    } = new List<Block2>();

    /// <summary>
    /// A document with no blocks counts as empty, since All is true for an empty list.
    /// </summary>
    public bool IsEmpty => Blocks.All(b => b.IsEmpty);

    /// <summary>Create a document with one text block per line of plain text.</summary>
    public static Document FromText(string? text)
    {
        Document doc = new Document();
        // CRLF is folded to LF first so a Windows line ending leaves no trailing carriage return
        // in a block; empty or null text still yields one empty block.
        foreach (string line in (text ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            doc.Blocks.Add(Block2.FromText(line, false));
        }
        return doc;
    }
}

/// <summary>
/// One rich-text run: colour + bold/italic/underline + optional background.
/// </summary>
internal sealed class Run2
{
    public string Text
    {
        get;
        set;
    } = "";
    public bool Bold
    {
        get;
        set;
    }
    public bool Italic
    {
        get;
        set;
    }
    public bool Underline
    {
        get;
        set;
    }
    public string? Color
    {
        get;
        set;
    }
    public string? Bg
    {
        get;
        set;
    }
}

/// <summary>One block in the cascade: a text paragraph (default) or a table.</summary>
internal sealed class Block2
{
    public string Type
    {
        get;
        set;
    } = "text";
    public List<Run2>? Runs
    {
        get;
        set;
    }

    // table fields (cells hold their own blocks)
    public List<double>? ColWidths
    {
        get;
        set;
    }
    public List<List<Cell>>? Rows
    {
        get;
        set;
    }
    public int HeaderRows
    {
        get;
        set;
    }

    public bool HideEmptyRows
    {
        get;
        set;
    }
    public int ValueCol
    {
        get;
        set;
    } = 1;
    public int WidthPercent
    {
        get;
        set;
    }
    public List<int>? HiddenRows
    {
        get;
        set;
    }
    public List<int>? HiddenCols
    {
        get;
        set;
    }

    public bool HasHidden => (HiddenRows?.Count ?? 0) > 0 || (HiddenCols?.Count ?? 0) > 0;

    public bool IsTable => Type == "table";

    /// <summary>
    /// A table is empty when every cell's text is whitespace only; a table with no rows, or rows
    /// with no cells, also counts as empty.
    /// </summary>
    public bool IsEmpty =>
        !IsTable
            ? (Runs == null || Runs.All(r => string.IsNullOrWhiteSpace(r.Text)))
            : (Rows == null || Rows.All(r => r.All(c => c.Text.Trim().Length == 0)));

    /// <summary>All run text joined; empty for blocks without runs.</summary>
    public string PlainText => Runs != null ? string.Concat(Runs.Select(r => r.Text)) : "";

    /// <summary>
    /// Return a copy of this table without its hidden rows and columns.
    /// Non-tables and tables with nothing hidden are returned as they are.
    /// </summary>
    public Block2 WithoutHiddenRows()
    {
        // The same instance is returned, not a copy, so callers must not mutate the result
        // expecting the original to stay intact.
        if (!IsTable || Rows == null || !HasHidden)
        {
            return this;
        }
        // Hidden indices refer to positions in the unfiltered rows and columns; duplicates and
        // out-of-range indices are harmless here.
        HashSet<int> hiddenRows = HiddenRows?.ToHashSet() ?? new HashSet<int>();
        HashSet<int> hiddenCols = HiddenCols?.ToHashSet() ?? new HashSet<int>();
        List<List<Cell>> rows = new List<List<Cell>>();
        int headers = 0;
        for (int r = 0; r < Rows.Count; r++)
        {
            if (hiddenRows.Contains(r))
            {
                continue;
            }
            List<Cell> keep = new List<Cell>();
            // Spans are worked out against the hidden columns, so a kept cell's span may shrink
            // when columns it covered are hidden.
            foreach (var (cell, _, hidden, span) in FlowDocumentConverter.EnumerateCellSpans(Rows[r], hiddenCols))
            {
                if (!hidden)
                {
                    // Paras is shared with the source cell, not copied, so editing a paragraph in
                    // the copy also changes the original.
                    keep.Add(new Cell
                    {
                        Paras = cell.Paras,
                        Bg = cell.Bg,
                        Fg = cell.Fg,
                        Span = span
                    });
                }
            }
            rows.Add(keep);
            // Header count only includes header rows that survive, e.g. HeaderRows 2 with row 0
            // hidden gives 1.
            if (r < HeaderRows)
            {
                headers++;
            }
        }
        // value column after hidden columns before it are removed
        int valueCol = Enumerable.Range(0, Math.Max(0, ValueCol)).Count(c => !hiddenCols.Contains(c));
        // HiddenRows and HiddenCols are left unset, so the copy reports nothing hidden and a
        // second call returns it unchanged.
        return new Block2
        {
            Type = "table",
            Rows = rows,
            HeaderRows = headers,
            HideEmptyRows = HideEmptyRows,
            ValueCol = valueCol,
            WidthPercent = WidthPercent,
            ColWidths = ColWidths?.Where((w, i) => !hiddenCols.Contains(i)).ToList()
        };
    }

    /// <summary>Create a text block from plain (possibly multi-line) text.</summary>
    public static Block2 FromText(string text, bool bold = false) =>
        new Block2
        {
            Type = "text",
            Runs = new List<Run2>
                {
                    new Run2
                    {
                        Text = text,
                        Bold = bold
                    }
                }
        };

    /// <summary>Create a table from rows of plain-text cells.</summary>
    public static Block2 FromTable(IEnumerable<string[]> rows, int headerRows = 1, params double[] widths) =>
        new Block2
        {
            Type = "table",
            Rows = rows.Select(r => r.Select(Cell.FromText).ToList()).ToList(),
            HeaderRows = headerRows,
            ColWidths = widths.Length > 0 ? widths.ToList() : null
        };
}
