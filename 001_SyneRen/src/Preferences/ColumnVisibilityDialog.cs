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
        private readonly Block2 erc;
        /// <summary>Columns, sections (merged banner rows with the rows under them) and rows, each with its box.</summary>
        private readonly List<(int, CheckBox)> erd = new();
        private readonly List<(int Idx, CheckBox Chk, List<(int Idx, CheckBox Chk)> Rows)> ere = new();
        private readonly List<(int, CheckBox)> erf = new();
        /// <summary>True while boxes are set in bulk, so no box reacts to another.</summary>
        private bool erg;
        public ColumnVisibilityDialog(Block2 a)
        {
            erc=a;
            Title=nameof(ColumnVisibilityDialog);
            var rows=a.Rows??new List<List<Cell>>();
            var hiddenRows=a.HiddenRows??new List<int>();
            var hiddenCols=a.HiddenCols??new List<int>();
            EchoReportParser.ColumnMap echo=EchoReportParser.ParseColumnMap(rows.Count>0?rows[0].Select(b=>b.Text.Trim()).ToList():new List<string>());
            var cols=new WrapPanel{Margin=new(0,0,0,8)};
            // One box per column of the first row, at its column position (spans count).
            int col=0;
            foreach(Cell c in rows.Count>0?rows[0]:new List<Cell>())
            {
                var chk=new CheckBox{Content=c.Text.Trim(),IsChecked=!hiddenCols.Contains(col),Margin=new(0,0,12,4)};
                erd.Add((col,chk));cols.Children.Add(chk);
                col+=Math.Max(1,c.Span);
            }
            var list=new StackPanel();
            (int Idx, CheckBox Chk, List<(int Idx, CheckBox Chk)> Rows)? section=null;
            for(int r=Math.Max(1,a.HeaderRows);r<rows.Count;r++)
            {
                var chk=new CheckBox{IsChecked=!hiddenRows.Contains(r),Margin=new(0,2,0,2)};
                if(SyneRen.ReportWindow.IsMergedRow(rows[r]))
                {
                    chk.Content=rows[r][0].Text.Trim();chk.FontWeight=FontWeights.SemiBold;
                    var s=(r,chk,new List<(int Idx, CheckBox Chk)>());
                    ere.Add(s);section=s;
                    chk.Checked+=(b,e)=>SetSection(s,true);chk.Unchecked+=(b,e)=>SetSection(s,false);
                }
                else
                {
                    string value=GetRowValue(rows[r],echo);
                    chk.Content=(rows[r].Count>0?rows[r][0].Text.Trim():StringTable.GetString15())+(value.Length>0?StringTable.GetString181()+value:StringTable.GetString15());
                    chk.Margin=new(section==null?0:16,2,0,2);
                    erf.Add((r,chk));section?.Rows.Add((r,chk));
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
        private void SetSection((int Idx, CheckBox Chk, List<(int Idx, CheckBox Chk)> Rows) a,bool b)
        {
            if(erg)return;
            erg=true;
            foreach(var (_,chk) in a.Rows)chk.IsChecked=b;
            erg=false;
        }
        private Button CreateButton(string a, Action b)
        {
            var d=new Button{Content=a,Margin=new(0,0,6,0),Padding=new(10,3,10,3)};
            ApplyStyle(d,StringTable.GetString111());
            d.Click+=(c,e)=>b();
            return d;
        }
        private static string GetRowValue(List<Cell> a, EchoReportParser.ColumnMap echo)
        {
            // Without a column map, the first non-empty cell after the label cell counts as the
            // row's value; the fallback string is used when none is found.
            if(echo==null)return a.Skip(1).Select(b=>b.Text.Trim()).FirstOrDefault(b=>b.Length>0)??StringTable.GetString15();
            // The average column is preferred; the index check guards short rows, and input
            // columns are tried in order after it.
            if(echo.AverageColumn<a.Count){string b=a[echo.AverageColumn].Text.Trim();if(b.Length>0)return b;}
            foreach(int d in echo.Inputs)if(d<a.Count){string f=a[d].Text.Trim();if(f.Length>0)return f;}
            return StringTable.GetString15();
        }
        /// <summary>段落內有任一列勾選時段落即勾選；更新中時略過。</summary>
        private void SyncSection((int Idx, CheckBox Chk, List<(int Idx, CheckBox Chk)> Rows)? section)
        {
            // Skipped while a bulk update runs, so setting many rows does not recompute each
            // section once per row.
            if(erg||section==null)return;
            var a=section.Value;
            a.Chk.IsChecked=a.Rows.Any(d=>d.Chk.IsChecked==true);
        }
        /// <summary>全選/取消全選整表（段落 + 列）；純調整 UI 不觸發處理。</summary>
        private void SetAllChecked(bool a)
        {
            erg=true;
            foreach(var (_,chk) in erf)chk.IsChecked=a;
            foreach(var (_,chk,_) in ere)chk.IsChecked=a;
            erg=false;
        }
        /// <summary>依目前表格內容重置勾選狀態：有值的列預設勾選。</summary>
        private void ResetChecks()
        {
            var rows=erc.Rows??new List<List<Cell>>();
            EchoReportParser.ColumnMap echo=EchoReportParser.ParseColumnMap(rows.Count>0?rows[0].Select(a=>a.Text.Trim()).ToList():new List<string>());
            erg=true;
            foreach(var (idx,chk) in erf)
            {
                // A row starts checked only when its value is non-empty.
                bool def=GetRowValue(rows[idx],echo).Length>0;
                chk.IsChecked=def;
            }
            // 段落：僅當該段落有任何列勾選時，段落也勾選
            foreach(var (_,chk,sectionRows) in ere)chk.IsChecked=sectionRows.Any(r=>r.Item2.IsChecked==true);
            erg=false;
        }
        /// <summary>輸出：要隱藏的列 = 未勾選的列；段落列在未勾選，或勾選但段內列全未勾時隱藏。</summary>
        protected override bool ValidateInput()
        {
            var hidden=new List<int>();
            foreach(var(idx,chk) in erf) if(chk.IsChecked!=true) hidden.Add(idx);
            foreach(var(idx,chk,rows) in ere)
            {
                // A checked section is kept only if it has no rows or at least one row is checked;
                // e.g. a checked section whose three rows are all unchecked is still hidden.
                if(chk.IsChecked==true)
                {
                    if(rows.Count<=0) continue;
                    if(!rows.All(r=>r.Item2.IsChecked!=true)) continue;
                }
                hidden.Add(idx);
            }
            var cols=erd.Where(c=>c.Item2.IsChecked!=true).Select(c=>c.Item1).ToList();
            // Null rather than an empty list means nothing is hidden; row indices are sorted
            // because rows and sections are gathered in two passes.
            HiddenRows=hidden.Count>0?hidden.OrderBy(a=>a).ToList():null;
            HiddenCols=cols.Count>0?cols:null;
            return true;
        }
        private void CheckAll() => SetAllChecked(true);
        private void UncheckAll() => SetAllChecked(false);
    }
}
