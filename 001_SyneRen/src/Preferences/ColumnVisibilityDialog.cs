/*
 * Builds a check box list from a report table so the user can pick which columns and rows stay
 * visible. Column boxes come from the first row. Later rows become section boxes (merged rows) or
 * row boxes, and each row box is tied to the last section above it. Section and row boxes keep
 * each other in step through SetSection and SyncSection, and isBulkUpdating suppresses those
 * reactions while code sets many boxes at once. When the dialog is accepted, ValidateInput turns
 * the unchecked boxes into index lists in HiddenRows and HiddenCols for the caller to read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Dialogs;
using Imaging;
using SyneRen;
using SyneRen.Services;
using Resources;

namespace Preferences
{
    /// <summary>選擇報告表格中要顯示哪些列與欄的對話框。</summary>
    internal sealed partial class ColumnVisibilityDialog : DialogBase
    {
        /// <summary>未勾選而要隱藏的列索引；沒有則為 null。</summary>
        public List<int> HiddenRows { get; private set; } = new();
        /// <summary>未勾選而要隱藏的欄索引；沒有則為 null。</summary>
        public List<int> HiddenCols { get; private set; } = new();
        private readonly Block2 table;
        /// <summary>Columns, sections (merged banner rows with the rows under them) and rows, each with its box.</summary>
        private readonly List<(int, CheckBox)> columnBoxes = new();
        private readonly List<(int Idx, CheckBox Chk, List<(int Idx, CheckBox Chk)> Rows)> sectionBoxes = new();
        private readonly List<(int, CheckBox)> rowBoxes = new();
        /// <summary>True while boxes are set in bulk, so no box reacts to another.</summary>
        private bool isBulkUpdating;
        public ColumnVisibilityDialog(Block2 block)
        {
            table=block;
            Title=nameof(ColumnVisibilityDialog);
            var rows=block.Rows??new List<List<Cell>>();
            var hiddenRows=block.HiddenRows??new List<int>();
            var hiddenCols=block.HiddenCols??new List<int>();
            // The column map is parsed from the trimmed header texts of row 0; GetRowValue uses it
            // to choose the value shown next to each row's label.
            EchoReportParser.ColumnMap echo=EchoReportParser.ParseColumnMap(rows.Count>0?rows[0].Select(b=>b.Text.Trim()).ToList():new List<string>());
            var cols=new WrapPanel{Margin=new(0,0,0,8)};
            // One box per column of the first row, at its column position (spans count).
            int col=0;
            foreach(Cell c in rows.Count>0?rows[0]:new List<Cell>())
            {
                var chk=new CheckBox{Content=c.Text.Trim(),IsChecked=!hiddenCols.Contains(col),Margin=new(0,0,12,4)};
                columnBoxes.Add((col,chk));cols.Children.Add(chk);
                // Positions advance by the cell's span, at least 1: header spans 1, 2, 1 give
                // column indices 0, 1 and 3, and these are the indices later stored in HiddenCols.
                col+=Math.Max(1,c.Span);
            }
            var list=new StackPanel();
            (int Idx, CheckBox Chk, List<(int Idx, CheckBox Chk)> Rows)? section=null;
            // Row 0 is always treated as the header, even when HeaderRows is 0.
            for(int r=Math.Max(1,block.HeaderRows);r<rows.Count;r++)
            {
                // Each box starts from the table's stored hidden state for its own row, section
                // rows included.
                var chk=new CheckBox{IsChecked=!hiddenRows.Contains(r),Margin=new(0,2,0,2)};
                if(SyneRen.ReportWindow.IsMergedRow(rows[r]))
                {
                    chk.Content=rows[r][0].Text.Trim();chk.FontWeight=FontWeights.SemiBold;
                    var s=(r,chk,new List<(int Idx, CheckBox Chk)>());
                    sectionBoxes.Add(s);section=s;
                    chk.Checked+=(b,e)=>SetSection(s,true);chk.Unchecked+=(b,e)=>SetSection(s,false);
                }
                else
                {
                    string value=GetRowValue(rows[r],echo);
                    chk.Content=(rows[r].Count>0?rows[r][0].Text.Trim():StringTable.GetString15())+(value.Length>0?StringTable.GetString181()+value:StringTable.GetString15());
                    // Rows after a section are indented by 16; rows before the first section have
                    // no owner and no indent.
                    chk.Margin=new(section==null?0:16,2,0,2);
                    rowBoxes.Add((r,chk));section?.Rows.Add((r,chk));
                    // The copy fixes the current section for this row's handlers; capturing
                    // section itself would let every handler see whatever section the loop last
                    // assigned. The Rows list is shared by reference, so rows added to the section
                    // later still show through the copy.
                    var owner=section;
                    chk.Checked+=(b,e)=>SyncSection(owner);chk.Unchecked+=(b,e)=>SyncSection(owner);
                }
                list.Children.Add(chk);
            }
            var bar=new StackPanel{Orientation=Orientation.Horizontal,Margin=new(0,8,0,0)};
            bar.Children.Add(CreateButton(nameof(CheckAll),CheckAll));
            bar.Children.Add(CreateButton(nameof(UncheckAll),UncheckAll));
            bar.Children.Add(CreateButton(nameof(ResetChecks),ResetChecks));
            SetBody(new StackPanel{Children={cols,new ScrollViewer{Content=list,MaxHeight=420,Width=360,VerticalScrollBarVisibility=ScrollBarVisibility.Auto},bar}});
        }
        /// <summary>A section box sets every row under it.</summary>
        private void SetSection((int Idx, CheckBox Chk, List<(int Idx, CheckBox Chk)> Rows) section,bool isChecked)
        {
            // Returning during a bulk update keeps SetAllChecked and ResetChecks from having their
            // own section assignments overwrite the row states they have just set.
            if(isBulkUpdating)return;
            isBulkUpdating=true;
            foreach(var (_,chk) in section.Rows)chk.IsChecked=isChecked;
            isBulkUpdating=false;
        }
        private Button CreateButton(string text, Action onClick)
        {
            var button=new Button{Content=text,Margin=new(0,0,6,0),Padding=new(10,3,10,3)};
            ApplyStyle(button,StringTable.GetString111());
            button.Click+=(c,e)=>onClick();
            return button;
        }
        private static string GetRowValue(List<Cell> row, EchoReportParser.ColumnMap echo)
        {
            // Without a column map, the first non-empty cell after the label cell is used.
            // Otherwise the average column wins when it is in range and non-empty, and then the
            // input columns are tried in their listed order. Example: AverageColumn 3 on a
            // three-cell row is out of range, so the inputs are tried.
            if(echo==null)return row.Skip(1).Select(b=>b.Text.Trim()).FirstOrDefault(b=>b.Length>0)??StringTable.GetString15();
            if(echo.AverageColumn<row.Count){string average=row[echo.AverageColumn].Text.Trim();if(average.Length>0)return average;}
            foreach(int column in echo.Inputs)if(column<row.Count){string input=row[column].Text.Trim();if(input.Length>0)return input;}
            return StringTable.GetString15();
        }
        /// <summary>段落內有任一列勾選時段落即勾選；更新中時略過。</summary>
        private void SyncSection((int Idx, CheckBox Chk, List<(int Idx, CheckBox Chk)> Rows)? section)
        {
            if(isBulkUpdating||section==null)return;
            var entry=section.Value;
            entry.Chk.IsChecked=entry.Rows.Any(d=>d.Chk.IsChecked==true);
        }
        /// <summary>全選/取消全選整表（段落 + 列）；純調整 UI 不觸發處理。</summary>
        private void SetAllChecked(bool isChecked)
        {
            isBulkUpdating=true;
            foreach(var (_,chk) in rowBoxes)chk.IsChecked=isChecked;
            // Only row and section boxes change; column boxes keep their state.
            foreach(var (_,chk,_) in sectionBoxes)chk.IsChecked=isChecked;
            isBulkUpdating=false;
        }
        /// <summary>依目前表格內容重置勾選狀態：有值的列預設勾選。</summary>
        private void ResetChecks()
        {
            var rows=table.Rows??new List<List<Cell>>();
            EchoReportParser.ColumnMap echo=EchoReportParser.ParseColumnMap(rows.Count>0?rows[0].Select(a=>a.Text.Trim()).ToList():new List<string>());
            isBulkUpdating=true;
            foreach(var (idx,chk) in rowBoxes)
            {
                // rows[idx] relies on the table still having the rows it had when the dialog was
                // built. A row is checked when GetRowValue returns non-empty text.
                bool def=GetRowValue(rows[idx],echo).Length>0;
                chk.IsChecked=def;
            }
            // 段落：僅當該段落有任何列勾選時，段落也勾選
            foreach(var (_,chk,sectionRows) in sectionBoxes)chk.IsChecked=sectionRows.Any(r=>r.Item2.IsChecked==true);
            isBulkUpdating=false;
        }
        /// <summary>輸出：要隱藏的列 = 未勾選的列；段落列在未勾選，或勾選但段內列全未勾時隱藏。</summary>
        protected override bool ValidateInput()
        {
            var hidden=new List<int>();
            foreach(var(idx,chk) in rowBoxes) if(chk.IsChecked!=true) hidden.Add(idx);
            foreach(var(idx,chk,rows) in sectionBoxes)
            {
                if(chk.IsChecked==true)
                {
                    if(rows.Count<=0) continue;
                    // Example: a checked section whose two rows are both unchecked is hidden along
                    // with them; if one of its rows is checked, the section stays visible.
                    if(!rows.All(r=>r.Item2.IsChecked!=true)) continue;
                }
                hidden.Add(idx);
            }
            var cols=columnBoxes.Where(c=>c.Item2.IsChecked!=true).Select(c=>c.Item1).ToList();
            // Rows are collected before sections, so sorting restores table order; an empty result
            // becomes null rather than an empty list.
            HiddenRows=hidden.Count>0?hidden.OrderBy(a=>a).ToList():null;
            HiddenCols=cols.Count>0?cols:null;
            return true;
        }
        private void CheckAll() => SetAllChecked(true);
        private void UncheckAll() => SetAllChecked(false);
    }
}
