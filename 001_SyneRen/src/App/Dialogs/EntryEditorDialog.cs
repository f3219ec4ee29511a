/*
 * A modal WPF window that edits a list of ModalityFilter entries, one row per entry, and hands
 * back a checked list. The constructor copies the incoming filters into entries, builds the fixed
 * header, action buttons, error line and footer, then calls RebuildRows to draw the rows. Row
 * controls write their edits straight into the matching entry. Add, reset, move and remove change
 * entries and then redraw every row. Save checks and normalises entries into a new list, which
 * becomes Result, and closes with true; Cancel closes with false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Core;
namespace App.Dialogs;

internal sealed class EntryEditorDialog : Window
{
	/// <summary>
	/// Backing field for Result. It starts as an empty list and only Save replaces it, so a caller
	/// reading Result after Cancel gets that empty list.
	/// </summary>
	private List<ModalityFilter> result;

	/// <summary>
	/// Working copies that the row handlers edit in place; their order is the row order and the
	/// order of the saved Result.
	/// </summary>
	private readonly List<ModalityFilter> entries;

	/// <summary>
	/// Holds only the entry rows, which RebuildRows throws away and recreates.
	/// </summary>
	private readonly StackPanel rowsPanel;

	/// <summary>
	/// Shows the message Save writes when it refuses to close the dialog.
	/// </summary>
	private readonly TextBlock errorText;

	public List<ModalityFilter> Result
	{
		get
		{
			return result;
		}
		private set
		{
			result = value;
		}
	}

	public EntryEditorDialog(IEnumerable<ModalityFilter> filters)
	{
		result = new List<ModalityFilter>();
		rowsPanel = new StackPanel();
		// Each filter is copied into a new ModalityFilter, so edits in the rows change only these
		// copies and never the objects the caller passed in.
		entries = Enumerable.ToList(Enumerable.Select(filters, (ModalityFilter filter) => new ModalityFilter
		{
			Code = filter.Code,
			Label = filter.Label,
			Visible = filter.Visible
		}));
		// The frame styling runs on SourceInitialized, once the native window exists.
		base.SourceInitialized += OnSourceInitialized;
		base.Title = Picker.Pick(global::App.Resources.Strings.mue(), global::App.Resources.Strings.muf());
		base.Width = 560.0;
		base.SizeToContent = SizeToContent.Height;
		base.ResizeMode = ResizeMode.NoResize;
		base.WindowStartupLocation = WindowStartupLocation.CenterOwner;
		// Uses the resource brush when it is found and is a Brush; otherwise it falls back to a
		// fixed dark colour.
		Brush? background = TryFindResource(global::App.Resources.Strings.lnx()) as Brush;
		if (background == null)
		{
			background = new SolidColorBrush(Color.FromRgb(11, 15, 20));
		}
		base.Background = background;
		if (TryFindResource(global::App.Resources.Strings.mug()) is FontFamily fontFamily)
		{
			base.FontFamily = fontFamily;
		}
		Brush? labelBrush = TryFindResource(global::App.Resources.Strings.lob()) as Brush;
		if (labelBrush == null)
		{
			labelBrush = Brushes.Gray;
		}
		StackPanel child = new StackPanel();
		Border content = new Border
		{
			Background = base.Background,
			Padding = new Thickness(18.0, 16.0, 18.0, 16.0),
			Child = child
		};
		base.Content = content;
		child.Children.Add(new TextBlock
		{
			Text = Picker.Pick(global::App.Resources.Strings.muh(), global::App.Resources.Strings.mui()),
			TextWrapping = TextWrapping.Wrap,
			Foreground = labelBrush,
			FontSize = 12.0,
			Margin = new Thickness(0.0, 0.0, 0.0, 12.0)
		});
		// Column widths shared with every row: four fixed pixel widths, and 0.0 meaning a star
		// column that takes the remaining width, so header and rows line up.
		List<double> list = new List<double> { 40.0, 64.0, 70.0, 170.0, 0.0 };
		Grid rowGrid = new Grid
		{
			Margin = new Thickness(0.0, 0.0, 0.0, 4.0)
		};
		foreach (double item in list)
		{
			rowGrid.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = ((item > 0.0) ? new GridLength(item) : new GridLength(1.0, GridUnitType.Star))
			});
		}
		// Headers are added for columns 0 to 3 only; the button column 4 has none.
		AddHeader(0, Picker.Pick(global::App.Resources.Strings.muj(), global::App.Resources.Strings.muk()));
		AddHeader(1, Picker.Pick(global::App.Resources.Strings.mul(), global::App.Resources.Strings.mum()));
		AddHeader(2, Picker.Pick(global::App.Resources.Strings.mun(), global::App.Resources.Strings.muo()));
		AddHeader(3, Picker.Pick(global::App.Resources.Strings.mup(), global::App.Resources.Strings.muq()));
		child.Children.Add(rowGrid);
		child.Children.Add(rowsPanel);
		StackPanel value = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Margin = new Thickness(0.0, 10.0, 0.0, 0.0),
			Children =
			{
				CreateButton(Picker.Pick(global::App.Resources.Strings.mur(), global::App.Resources.Strings.mus()), AddEntry),
				CreateButton(Picker.Pick(global::App.Resources.Strings.mut(), global::App.Resources.Strings.muu()), ResetToDefaults)
			}
		};
		child.Children.Add(value);
		errorText = new TextBlock
		{
			Foreground = new SolidColorBrush(Color.FromRgb(byte.MaxValue, 138, 138)),
			FontSize = 12.0,
			Margin = new Thickness(0.0, 8.0, 0.0, 0.0),
			TextWrapping = TextWrapping.Wrap
		};
		child.Children.Add(errorText);
		StackPanel footer = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			HorizontalAlignment = HorizontalAlignment.Right,
			Margin = new Thickness(0.0, 14.0, 0.0, 0.0)
		};
		footer.Children.Add(CreateButton(Picker.Pick(global::App.Resources.Strings.muv(), global::App.Resources.Strings.muw()), Cancel));
		// An optional resource style goes on the save button; the Padding set after it is a local
		// value, which takes precedence over the style's setter in WPF.
		Button saveButton = CreateButton(Picker.Pick(global::App.Resources.Strings.mux(), global::App.Resources.Strings.muy()), Save);
		if (TryFindResource(global::App.Resources.Strings.muz()) is Style style)
		{
			saveButton.Style = style;
		}
		saveButton.Padding = new Thickness(18.0, 6.0, 18.0, 6.0);
		footer.Children.Add(saveButton);
		child.Children.Add(footer);
		RebuildRows();

		void AddHeader(int column, string text)
		{
			TextBlock element = new TextBlock
			{
				Text = text,
				Foreground = labelBrush,
				FontSize = 11.0
			};
			Grid.SetColumn(element, column);
			rowGrid.Children.Add(element);
		}
	}

	/// <summary>
	/// The click handler drops the sender and event arguments and just runs onClick.
	/// </summary>
	private static Button CreateButton(string text, Action onClick)
	{
		Button button = new Button
		{
			Content = text,
			Padding = new Thickness(12.0, 5.0, 12.0, 5.0),
			Margin = new Thickness(0.0, 0.0, 8.0, 0.0)
		};
		button.Click += (object sender, RoutedEventArgs e) => onClick();
		return button;
	}

	/// <summary>
	/// Every structural change calls this method, so each row's captured index always matches the
	/// entry's current position.
	/// </summary>
	private void RebuildRows()
	{
		rowsPanel.Children.Clear();
		for (int i = 0; i < entries.Count; i++)
		{
			ModalityFilter entry = entries[i];
			// A copy made per iteration, so the move and remove handlers capture this row's
			// position rather than the loop variable.
			int index = i;
			Grid grid = new Grid
			{
				Margin = new Thickness(0.0, 3.0, 0.0, 3.0)
			};
			List<double> list = new List<double> { 40.0, 64.0, 70.0, 170.0, 0.0 };
			foreach (double item in list)
			{
				grid.ColumnDefinitions.Add(new ColumnDefinition
				{
					Width = ((item > 0.0) ? new GridLength(item) : new GridLength(1.0, GridUnitType.Star))
				});
			}
			CheckBox visibleCheckBox = new CheckBox
			{
				IsChecked = entry.Visible,
				VerticalAlignment = VerticalAlignment.Center
			};
			// A null IsChecked becomes false when written back to entry.Visible.
			visibleCheckBox.Click += (object sender, RoutedEventArgs e) => entry.Visible = visibleCheckBox.IsChecked.GetValueOrDefault();
			grid.Children.Add(visibleCheckBox);
			TextBlock codeLabel = new TextBlock
			{
				FontSize = 11.5,
				FontWeight = FontWeights.Bold,
				HorizontalAlignment = HorizontalAlignment.Center
			};
			Border codeBadge = new Border
			{
				CornerRadius = new CornerRadius(4.0),
				Padding = new Thickness(6.0, 1.0, 6.0, 1.0),
				MinWidth = 34.0,
				HorizontalAlignment = HorizontalAlignment.Left,
				VerticalAlignment = VerticalAlignment.Center,
				Child = codeLabel
			};
			// Fills in the badge text and colours from the entry's current code before the badge
			// is shown.
			RefreshBadge();
			Grid.SetColumn(codeBadge, 1);
			grid.Children.Add(codeBadge);
			// MaxLength and upper casing only limit typing; Save still trims, upper-cases and
			// checks the code.
			TextBox codeBox = new TextBox
			{
				Text = entry.Code,
				Margin = new Thickness(0.0, 0.0, 8.0, 0.0),
				Padding = new Thickness(6.0, 3.0, 6.0, 3.0),
				MaxLength = 4,
				CharacterCasing = CharacterCasing.Upper
			};
			// Runs on every keystroke, storing the trimmed code and recolouring only the badge.
			// The row is not rebuilt, so the text box keeps focus.
			codeBox.TextChanged += (object sender, TextChangedEventArgs e) =>
			{
				entry.Code = codeBox.Text.Trim();
				RefreshBadge();
			};
			Grid.SetColumn(codeBox, 2);
			grid.Children.Add(codeBox);
			TextBox labelBox = new TextBox
			{
				Text = entry.Label,
				Margin = new Thickness(0.0, 0.0, 8.0, 0.0),
				Padding = new Thickness(6.0, 3.0, 6.0, 3.0),
				MaxLength = 24
			};
			// The label is stored untrimmed here; Save trims it or replaces a blank label with the
			// code.
			labelBox.TextChanged += (object sender, TextChangedEventArgs e) => entry.Label = labelBox.Text;
			Grid.SetColumn(labelBox, 3);
			grid.Children.Add(labelBox);
			StackPanel stackPanel = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				HorizontalAlignment = HorizontalAlignment.Right
			};
			Button upButton = CreateButton(global::App.Resources.Strings.mva(), MoveUp);
			Button downButton = CreateButton(global::App.Resources.Strings.mvb(), MoveDown);
			Button removeButton = CreateButton(global::App.Resources.Strings.mvc(), Remove);
			Thickness padding = new Thickness(8.0, 2.0, 8.0, 2.0);
			Thickness margin = new Thickness(0.0, 0.0, 4.0, 0.0);
			foreach (Button button in new Button[] { upButton, downButton, removeButton })
			{
				button.Padding = padding;
				button.Margin = margin;
				stackPanel.Children.Add(button);
			}
			// With three entries, the up button is off at index 0 and the down button is off at
			// index 2. A single entry has both off.
			upButton.IsEnabled = index > 0;
			downButton.IsEnabled = index < entries.Count - 1;
			upButton.ToolTip = Picker.Pick(global::App.Resources.Strings.mvd(), global::App.Resources.Strings.mve());
			downButton.ToolTip = Picker.Pick(global::App.Resources.Strings.mvf(), global::App.Resources.Strings.mvg());
			removeButton.ToolTip = Picker.Pick(global::App.Resources.Strings.mvh(), global::App.Resources.Strings.mvi());
			Grid.SetColumn(stackPanel, 4);
			grid.Children.Add(stackPanel);
			rowsPanel.Children.Add(grid);

			void RefreshBadge()
			{
				// Normalises the code the same way Save does, using the resource string when Code
				// is null. An empty result shows a resource placeholder in the badge.
				string code = (entry.Code ?? global::App.Resources.Strings.lkn()).Trim().ToUpperInvariant();
				codeLabel.Text = (code.Length > 0) ? code : global::App.Resources.Strings.mcw();
				codeBadge.Background = ModalityPalette.CreateGradientBrush(code);
				codeLabel.Foreground = ModalityPalette.CreateSolidBrush(code);
			}

			void MoveUp()
			{
				// Repeats the enabled-state check, then swaps the neighbouring entries with a
				// tuple assignment and redraws.
				if (index > 0)
				{
					(entries[index - 1], entries[index]) = (entries[index], entries[index - 1]);
					RebuildRows();
				}
			}

			void MoveDown()
			{
				if (index < entries.Count - 1)
				{
					(entries[index + 1], entries[index]) = (entries[index], entries[index + 1]);
					RebuildRows();
				}
			}

			void Remove()
			{
				// Removal shifts the indices of later entries; the rebuild gives each remaining
				// row its new index.
				entries.RemoveAt(index);
				RebuildRows();
			}
		}
	}

	/// <summary>
	/// Builds a fresh list and leaves entries untouched, so a rejected save keeps the dialog open
	/// with every edit intact.
	/// </summary>
	private void Save()
	{
		List<ModalityFilter> list = new List<ModalityFilter>();
		foreach (ModalityFilter entry in entries)
		{
			string code = (entry.Code ?? global::App.Resources.Strings.lkn()).Trim().ToUpperInvariant();
			// Entries whose code is empty after trimming are skipped without a message.
			if (code.Length != 0)
			{
				// char.IsLetterOrDigit accepts any Unicode letter or digit, not just ASCII.
				if (!Enumerable.All(code, (char c) => char.IsLetterOrDigit(c)))
				{
					errorText.Text = Picker.Pick(global::App.Resources.Strings.mvj() + code + global::App.Resources.Strings.mvk(), global::App.Resources.Strings.mvl() + code + global::App.Resources.Strings.mvm());
					return;
				}
				// Duplicates are found after normalisation, so "ct" and "CT " both become "CT" and
				// the second one is rejected.
				if (Enumerable.Any(list, (ModalityFilter existing) => existing.Code == code))
				{
					errorText.Text = Picker.Pick(global::App.Resources.Strings.mvj() + code + global::App.Resources.Strings.mvn(), global::App.Resources.Strings.mvl() + code + global::App.Resources.Strings.mvo());
					return;
				}
				list.Add(new ModalityFilter
				{
					Code = code,
					Label = (string.IsNullOrWhiteSpace(entry.Label) ? code : entry.Label.Trim()),
					Visible = entry.Visible
				});
			}
		}
		// At least one entry with a code is required to save.
		if (list.Count == 0)
		{
			errorText.Text = Picker.Pick(global::App.Resources.Strings.mvp(), global::App.Resources.Strings.mvq());
			return;
		}
		// Result is set before DialogResult, because setting DialogResult closes the window.
		Result = list;
		base.DialogResult = true;
	}

	private void OnSourceInitialized(object? sender, EventArgs? e)
	{
		WindowFrameHelper.ApplyDarkMode(this);
	}

	private void AddEntry()
	{
		// A new row starts visible, and its code and label come from the resource string.
		entries.Add(new ModalityFilter
		{
			Code = global::App.Resources.Strings.lkn(),
			Label = global::App.Resources.Strings.lkn(),
			Visible = true
		});
		RebuildRows();
	}

	private void ResetToDefaults()
	{
		// Replaces the working rows with the defaults; nothing reaches Result until Save succeeds.
		entries.Clear();
		entries.AddRange(ClientSettings.DefaultModalityFilters());
		RebuildRows();
	}

	private void Cancel()
	{
		// Closes the dialog with false and leaves Result as it was.
		base.DialogResult = false;
	}
}
