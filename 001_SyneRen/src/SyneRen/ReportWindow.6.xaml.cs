/*
 * Helper types for the report window's editable tables. Small classes hold a cell, row or window
 * reference so that their instance methods can serve as event handlers, LINQ predicates or menu
 * actions. The editor handlers keep a table cell in step with its TextBox and move focus between
 * rows from the keyboard. ContextMenuBuilder2 and CellTextUpdate turn a list of strings into a
 * drop-down that writes the chosen value back into the cell. ControlSequence yields the table
 * context-menu entries one at a time and picks one of two fixed lists depending on whether the
 * current table is a formula table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.TextFormatting;
using System.Windows;
using Microsoft.Win32;
using App.Dialogs;
using App.Core;
using Resources;

namespace SyneRen
{
	internal partial class ReportWindow : Window
	{
		/// <summary>
		/// Auto layout lets the runtime choose the field order, and the struct carries only a block
		/// reference.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct CellCursor
		{
			public ReportBlock Row4;
		}
		private sealed partial class DefaultTemplateContext
		{
			/// <summary>
			/// True only when the template's scope and name both equal the stored defaults and the
			/// owner also accepts the template for the current mode.
			/// </summary>
			internal bool MatchesTemplate(ReportTemplate template)
			{
				return template.Scope == this.Settings.DefaultTemplateScope && template.Name == this.Settings.DefaultTemplateName && this.Owner.IsTemplateForMode(template);
			}
		}
		private sealed class HiddenColumnFilter
		{
			public List<string> Names;

			public int Count;

			/// <summary>
			/// A name that is not in Names gives -1, and IsBelowCount treats -1 as below any Count
			/// of zero or more.
			/// </summary>
			internal int IndexOfName(string name)
			{
				return this.Names.IndexOf(name);
			}

			internal bool IsBelowCount(int index)
			{
				return index < this.Count;
			}
		}
		private sealed class FocusTarget
		{
			public ValueTuple<TableRow, int> RowEntry;

			internal bool MatchesRow(InputRow row)
			{
				// Reference comparison against the stored TableRow, which defines no equality of
				// its own.
				return row.ffn == this.RowEntry.Item1;
			}
		}
		/// <summary>
		/// Per-cell handler set: the Host border is highlighted while the pointer is over it, and
		/// the window's cell menu replaces the default context menu.
		/// </summary>
		private sealed class HoverHandlers
		{
			public Border Host;

			public ReportWindow Owner;

			public InputRow Row5;

			internal void OnMouseEnter(object sender, MouseEventArgs e)
			{
				this.Host.Background = ReportWindow.HeaderBackgroundBrush;
			}

			internal void OnMouseLeave(object sender, MouseEventArgs e)
			{
				// Null clears the local value instead of restoring a saved brush.
				this.Host.Background = null;
			}

			internal void OnContextMenu(object sender, ContextMenuEventArgs e)
			{
				// Marking the event handled stops the default context menu from opening, and
				// ShowCellMenu then shows its own menu.
				e.Handled = true;
				this.Owner.ShowCellMenu(this.Host, this.Row5);
			}
		}
		/// <summary>
		/// Binds one TextBox to one table cell. For column 0 the text is also copied to the row's
		/// ffq field. Entry and ColumnIndex give the position used for keyboard navigation.
		/// </summary>
		private sealed class CellEditHandlers
		{
			public TextBox Editor;

			public ReportWindow Report;

			public TableCell Cell4;

			public int ColumnIndex;

			public InputRow Entry;

			internal void OnTextChanged(object sender, TextChangedEventArgs e)
			{
				// Tag gets a marker string when the trimmed text is non-empty and null otherwise,
				// and this happens even on the early return below.
				this.Editor.Tag = ((this.Editor.Text.Trim().Length > 0) ? Strings.nwo() : null);
				// While the report's isInitialized flag is true, only the Tag changes and the cell
				// and Entry keep their values.
				if (this.Report.isInitialized)
				{
					return;
				}
				// The text is trimmed before it is stored, so "  5 " is written to the cell as
				// "5".
				ReportWindow.SetCellText(this.Cell4, this.Editor.Text.Trim());
				if (this.ColumnIndex == 0)
				{
					this.Entry.ffq = this.Editor.Text.Trim();
				}
			}

			internal void OnFocusChanged(object sender, KeyboardFocusChangedEventArgs e)
			{
				this.Editor.SelectAll();
			}

			internal void OnEditorMouseDown(object sender, MouseButtonEventArgs e)
			{
				// An editor that already has focus gets normal mouse handling, so later clicks
				// place the caret as usual.
				if (this.Editor.IsKeyboardFocusWithin)
				{
					return;
				}
				// The first click on an unfocused editor is consumed and only moves keyboard focus
				// into it.
				e.Handled = true;
				this.Editor.Focus();
			}

			internal void OnEditorKeyDown(object sender, KeyEventArgs e)
			{
				// Return and Down map to +1 and Up to -1. Any other key gives 0 and returns
				// without touching the event.
				int direction;
				if (e.Key == Key.Return || e.Key == Key.Down)
				{
					direction = 1;
				}
				else if (e.Key == Key.Up)
				{
					direction = -1;
				}
				else
				{
					direction = 0;
				}
				int step = direction;
				if (step == 0)
				{
					return;
				}
				// The key is marked handled only when FocusAdjacentCell returns true; otherwise it
				// passes on to the TextBox unchanged.
				if (this.Report.FocusAdjacentCell(this.Entry, this.ColumnIndex, step))
				{
					e.Handled = true;
				}
			}
		}
		/// <summary>
		/// Builds the drop-down for a choice cell. Host anchors the menu, MenuItems supplies the
		/// choices, and Cell5 and Label receive the chosen text.
		/// </summary>
		private sealed class ContextMenuBuilder2
		{
			public Border Host;

			public ReportWindow Owner;

			public string[] MenuItems;

			public TableCell Cell5;

			public TextBlock Label;

			internal void OpenMenu(object sender, MouseButtonEventArgs e)
			{
				// TryFindResource returns null when the style key is absent, and so does the
				// as-cast for a non-Style resource, which leaves the menu with its default style.
				ContextMenu contextMenu = new ContextMenu
				{
					PlacementTarget = this.Host,
					Placement = PlacementMode.Bottom,
					Style = (this.Owner.TryFindResource(Strings.lrl()) as System.Windows.Style)
				};
				// An extra entry from Strings.lkn() is placed before the given items, so a
				// MenuItems array of two strings gives a menu of three entries.
				foreach (string text in Enumerable.Prepend<string>(this.MenuItems, Strings.lkn()))
				{
					// A separate CellTextUpdate for each item binds each menu action to its own
					// text.
					ReportWindow.CellTextUpdate update = new ReportWindow.CellTextUpdate();
					update.Parent = this;
					update.Text = text;
					// An empty item is shown with a substitute caption from Picker.Pick, but Apply
					// still writes the empty string.
					contextMenu.Items.Add(this.Owner.CreateMenuItem((update.Text.Length == 0) ? Picker.Pick(Strings.shy(), Strings.shz()) : update.Text, new System.Action(update.Apply), true));
				}
				contextMenu.IsOpen = true;
			}
		}
		private sealed class CellTextUpdate
		{
			public string Text;

			public ReportWindow.ContextMenuBuilder2 Parent;

			internal void Apply()
			{
				ReportWindow.SetCellText(this.Parent.Cell5, this.Text);
				this.Parent.Label.Text = this.Text;
				// A non-empty value gets LinkBrush as the border, and an empty value gets the
				// fixed colour from CreateBrush(58, 77, 107).
				this.Parent.Host.BorderBrush = ((this.Text.Length > 0) ? ReportWindow.LinkBrush : ReportWindow.CreateBrush(58, 77, 107));
			}
		}
		private sealed class BlockFilter
		{
			public Paragraph Target;

			public Func<Block, bool> Filter;

			/// <summary>
			/// Used as a predicate that keeps every block except Target, compared by reference.
			/// </summary>
			internal bool IsNotTarget(Block block)
			{
				return block != this.Target;
			}
		}
		private sealed class RowHeaderContext
		{
			public ReportWindow Report;

			public Table Table2;

			public bool Expanded;

			/// <summary>
			/// Expanded holds the state captured when the header was built and is not changed here,
			/// so every click requests the opposite of that captured state.
			/// </summary>
			internal void OnToggleClick(object sender, MouseButtonEventArgs e)
			{
				this.Report.ApplyRowVisibility(this.Table2, !this.Expanded);
			}
		}
		private sealed class RowVisibility
		{
			public ReportBlock Table3;

			public CalculationRenderer.CalculatorLayout Filter;

			internal bool IsVisibleRow(int index)
			{
				// A row is visible when there is no filter, no row list, or the index is past the
				// end. Otherwise a row that IsValueRow accepts is hidden. With 4 rows, index 6 is
				// visible.
				return this.Filter == null || this.Table3.Rows == null || index >= this.Table3.Rows.Count || !ReportWindow.IsValueRow(this.Table3.Rows[index], this.Filter);
			}
		}
		private sealed class CellTextChecker
		{
			public List<TableCell2> Cells;

			internal bool HasText(int index)
			{
				// An index past the end counts as empty, and so does a cell that holds only spaces
				// once it is trimmed.
				return index < this.Cells.Count && this.Cells[index].Text.Trim().Length > 0;
			}
		}
		private sealed class CalcMatch
		{
			public string CalcText;

			internal bool MatchesCalc(ReportTemplate template)
			{
				// Ordinal, case-sensitive string equality, under which two null values also match.
				return template.Calc == this.CalcText;
			}
		}
		private sealed class ItemMenuContext
		{
			public ReportTemplate Item;

			public ReportWindow Report;

			/// <summary>
			/// Holds a template so that fds can run as a parameterless menu action.
			/// </summary>
			internal void Show()
			{
				this.Report.fds(this.Item);
			}
		}
		private sealed class CellInfoFactory
		{
			public bool IsHeader;

			public bool IsFooter;

			internal CellInfo CreateInfo(TableCell cell)
			{
				// ffy is the column span with a floor of 1, so a span of 0 gives 1 and a span of 3
				// gives 3. ffz is true for header and footer cells.
				return new CellInfo
				{
					ffx = CalculationRenderer.ExtractText(cell).Replace(Strings.nys(), Strings.loy()),
					ffy = Math.Max(1, cell.ColumnSpan),
					ffz = (this.IsHeader || this.IsFooter)
				};
			}
		}
		/// <summary>
		/// Lazy, single-pass enumerator of table context-menu controls; each MoveNext creates
		/// exactly one control, so items are built only as they are read.
		/// </summary>
		private sealed class ControlSequence : IEnumerable<global::System.Windows.Controls.Control>, IEnumerable, IEnumerator<global::System.Windows.Controls.Control>, IEnumerator, IDisposable
		{
			[DebuggerHidden]
			public ControlSequence(int initialState)
			{
				this.state = initialState;
				this.initialThreadId = Environment.CurrentManagedThreadId;
			}

			[DebuggerHidden]
			void IDisposable.Dispose()
			{
				// State -2 lets GetEnumerator reuse this instance when it is called on the
				// creating thread.
				this.state = -2;
			}

			bool IEnumerator.MoveNext()
			{
				// States 1-12 make up the formula-table list and states 13-27 the other list.
				// State -1 is set while a step runs and stays set after the last step, so any
				// further call returns false.
				switch (this.state)
				{
				case 0:
				{
					this.state = -1;
					CellPosition position = this.Report.GetCurrentTableLocation();
					// A formula table gets the list that starts with EditTable, and any other
					// location, including none, gets the list that starts with HideRuler.
					if (position != null && this.Report.IsFormulaTable(position.Table))
					{
						// isReadOnly holds when the caret's row is tagged as the header row, and
						// in that case HideGrid and the first DeleteRow get false as
						// CreateMenuItem's last argument.
						this.isReadOnly = object.Equals(position.Row.Tag, FlowDocumentConverter.HeaderRowTag);
						this.current = this.Report.CreateMenuItem(Picker.Pick(Strings.nws(), Strings.nwt()), new Action(this.Report.EditTable), true);
						this.state = 1;
						return true;
					}
					CellPosition location = this.Report.GetCurrentTableLocation();
					// isEditable holds when the table has hidden columns, and in that case
					// CollapseSide, ExpandSide and DeleteColumn get false as CreateMenuItem's last
					// argument.
					this.isEditable = (location != null && FlowDocumentConverter.HasHiddenColumns(location.Table));
					this.current = this.Report.CreateMenuItem(Picker.Pick(Strings.nwu(), Strings.nwv()), new Action(this.Report.HideRuler), true);
					this.state = 13;
					return true;
				}
				case 1:
					this.state = -1;
					this.current = ReportWindow.CreateSeparator();
					this.state = 2;
					return true;
				case 2:
					this.state = -1;
					this.current = this.Report.CreateMenuItem(Picker.Pick(Strings.nwu(), Strings.nwv()), new Action(this.Report.HideGrid), !this.isReadOnly);
					this.state = 3;
					return true;
				case 3:
					this.state = -1;
					this.current = this.Report.CreateMenuItem(Picker.Pick(Strings.nww(), Strings.nwx()), new Action(this.Report.ShowGrid), true);
					this.state = 4;
					return true;
				case 4:
					this.state = -1;
					this.current = this.Report.CreateMenuItem(Picker.Pick(Strings.nwy(), Strings.nwz()), new Action(this.Report.DeleteRow), !this.isReadOnly);
					this.state = 5;
					return true;
				case 5:
					this.state = -1;
					this.current = this.Report.CreateMenuItem(Picker.Pick(Strings.sia(), Strings.sib()), null, false);
					this.state = 6;
					return true;
				case 6:
					this.state = -1;
					this.current = ReportWindow.CreateSeparator();
					this.state = 7;
					return true;
				case 7:
					this.state = -1;
					this.current = this.Report.CreateMenuItem(Picker.Pick(Strings.sic(), Strings.sid()), new Action(this.Report.ZoomIn), true);
					this.state = 8;
					return true;
				case 8:
					this.state = -1;
					this.current = this.Report.CreateMenuItem(Picker.Pick(Strings.sie(), Strings.sif()), new Action(this.Report.ZoomOut), true);
					this.state = 9;
					return true;
				case 9:
					this.state = -1;
					this.current = this.Report.CreateMenuItem(Picker.Pick(Strings.sig(), Strings.sih()), new Action(this.Report.EqualizeColumnWidths), true);
					this.state = 10;
					return true;
				case 10:
					this.state = -1;
					this.current = this.Report.CreateZoomMenu();
					this.state = 11;
					return true;
				case 11:
					this.state = -1;
					this.current = this.Report.CreateMenuItem(Picker.Pick(Strings.sii(), Strings.sij()), null, false);
					this.state = 12;
					return true;
				case 12:
					this.state = -1;
					// End of the formula-table list, which falls through to return false.
					break;
				case 13:
					this.state = -1;
					this.current = this.Report.CreateMenuItem(Picker.Pick(Strings.nww(), Strings.nwx()), new Action(this.Report.ShowRuler), true);
					this.state = 14;
					return true;
				case 14:
					this.state = -1;
					this.current = this.Report.CreateMenuItem(Picker.Pick(Strings.sik(), Strings.sil()), new Action(this.Report.CollapseSide), !this.isEditable);
					this.state = 15;
					return true;
				case 15:
					this.state = -1;
					this.current = this.Report.CreateMenuItem(Picker.Pick(Strings.sim(), Strings.sin()), new Action(this.Report.ExpandSide), !this.isEditable);
					this.state = 16;
					return true;
				case 16:
					this.state = -1;
					this.current = ReportWindow.CreateSeparator();
					this.state = 17;
					return true;
				case 17:
					this.state = -1;
					this.current = this.Report.CreateMenuItem(Picker.Pick(Strings.nwy(), Strings.nwz()), new Action(this.Report.DeleteRow), true);
					this.state = 18;
					return true;
				case 18:
					this.state = -1;
					this.current = this.Report.CreateMenuItem(Picker.Pick(Strings.sio(), Strings.sip()), new Action(this.Report.DeleteColumn), !this.isEditable);
					this.state = 19;
					return true;
				case 19:
					this.state = -1;
					this.current = this.Report.CreateMenuItem(Picker.Pick(Strings.siq(), Strings.sir()), new Action(this.Report.ToggleHeaderRow), true);
					this.state = 20;
					return true;
				case 20:
					this.state = -1;
					this.current = ReportWindow.CreateSeparator();
					this.state = 21;
					return true;
				case 21:
					this.state = -1;
					this.current = this.Report.CreateMenuItem(Picker.Pick(Strings.sic(), Strings.sid()), new Action(this.Report.ZoomInLarge), true);
					this.state = 22;
					return true;
				case 22:
					this.state = -1;
					this.current = this.Report.CreateMenuItem(Picker.Pick(Strings.sie(), Strings.sif()), new Action(this.Report.ZoomOutLarge), true);
					this.state = 23;
					return true;
				case 23:
					this.state = -1;
					this.current = this.Report.CreateMenuItem(Picker.Pick(Strings.sig(), Strings.sih()), new Action(this.Report.EqualizeColumnWidths), true);
					this.state = 24;
					return true;
				case 24:
					this.state = -1;
					this.current = this.Report.CreateZoomMenu();
					this.state = 25;
					return true;
				case 25:
					this.state = -1;
					this.current = ReportWindow.CreateSeparator();
					this.state = 26;
					return true;
				case 26:
					this.state = -1;
					this.current = this.Report.CreateMenuItem(Picker.Pick(Strings.sis(), Strings.sit()), new Action(this.Report.DeleteTable), true);
					this.state = 27;
					return true;
				case 27:
					this.state = -1;
					break;
				}
				return false;
			}

			Control IEnumerator<global::System.Windows.Controls.Control>.Current
			{
				[DebuggerHidden]
				get
				{
					return this.current;
				}
			}

			[DebuggerHidden]
			void IEnumerator.Reset()
			{
				// Reset is not supported, so enumerate again through GetEnumerator.
				throw new NotSupportedException();
			}

			object IEnumerator.Current
			{
				[DebuggerHidden]
				get
				{
					return this.current;
				}
			}

			[DebuggerHidden]
			IEnumerator<global::System.Windows.Controls.Control> IEnumerable<global::System.Windows.Controls.Control>.GetEnumerator()
			{
				ReportWindow.ControlSequence sequence;
				// A -2 instance on its creating thread is reset and reused. Any other call gets a
				// fresh instance that carries over only Report, so flags from an earlier pass do
				// not leak.
				if (this.state == -2 && this.initialThreadId == Environment.CurrentManagedThreadId)
				{
					this.state = 0;
					sequence = this;
				}
				else
				{
					sequence = new ReportWindow.ControlSequence(0);
					sequence.Report = this.Report;
				}
				return sequence;
			}

			[DebuggerHidden]
			IEnumerator IEnumerable.GetEnumerator()
			{
				return ((IEnumerable<global::System.Windows.Controls.Control>)this).GetEnumerator();
			}

			private int state;

			private Control current;

			private int initialThreadId;

			public ReportWindow Report;

			private bool isEditable;

			private bool isReadOnly;
		}
		private static class Converters
		{
			/// <summary>
			/// Static, so a single value is shared by every ReportWindow instance.
			/// </summary>
			public static Func<ReportBlock, ReportBlock> RowConverter;

			public static Func<string, string> TextConverter;
		}
	}
}
