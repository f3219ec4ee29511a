/*
 * Fills a panel with small round color buttons, one for each entry in a fixed table of hex codes
 * and localized tooltips. A left click goes to the caller's handler, which reads the color from
 * the button's Tag. A right click, when allowed, opens a one-item menu. That item saves the color
 * as the default through ColorSettings, moves the default marker in the tooltips, and then replays
 * the click through the same handler. While the menu is open, any Popup that hosts the panel is
 * held open.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Resources;

namespace Dialogs;

internal static class ColorSwatches
{
	/// <summary>
	/// Holds thirty entries, each a hex string and a tooltip picked by Localizer.Choose from two
	/// strings, resolved once when the class is first used. The thirteenth entry uses the same
	/// string that ColorSettings falls back to, so that swatch carries the default marker when no
	/// valid saved default exists.
	/// </summary>
	public static readonly (string Hex, string Tooltip)[] Swatches = new (string, string)[30]
	{
		(StringTable.GetString1957(), Localizer.Choose(StringTable.GetString1955(), StringTable.GetString1956())),
		(StringTable.GetString2145(), Localizer.Choose(StringTable.GetString2146(), StringTable.GetString2147())),
		(StringTable.GetString2148(), Localizer.Choose(StringTable.GetString1819(), StringTable.GetString1820())),
		(StringTable.GetString2149(), Localizer.Choose(StringTable.GetString2150(), StringTable.GetString2151())),
		(StringTable.GetString2152(), Localizer.Choose(StringTable.GetString2153(), StringTable.GetString2154())),
		(StringTable.GetString2155(), Localizer.Choose(StringTable.GetString2156(), StringTable.GetString2157())),
		(StringTable.GetString2158(), Localizer.Choose(StringTable.GetString2159(), StringTable.GetString2160())),
		(StringTable.GetString2161(), Localizer.Choose(StringTable.GetString1801(), StringTable.GetString1802())),
		(StringTable.GetString2162(), Localizer.Choose(StringTable.GetString2163(), StringTable.GetString2164())),
		(StringTable.GetString2165(), Localizer.Choose(StringTable.GetString2166(), StringTable.GetString2167())),
		(StringTable.GetString2168(), Localizer.Choose(StringTable.GetString2169(), StringTable.GetString2170())),
		(StringTable.GetString2171(), Localizer.Choose(StringTable.GetString1804(), StringTable.GetString1805())),
		(StringTable.GetString406(), Localizer.Choose(StringTable.GetString2172(), StringTable.GetString2173())),
		(StringTable.GetString2174(), Localizer.Choose(StringTable.GetString2175(), StringTable.GetString2176())),
		(StringTable.GetString2177(), Localizer.Choose(StringTable.GetString2178(), StringTable.GetString2179())),
		(StringTable.GetString2180(), Localizer.Choose(StringTable.GetString2181(), StringTable.GetString2182())),
		(StringTable.GetString2183(), Localizer.Choose(StringTable.GetString2184(), StringTable.GetString2185())),
		(StringTable.GetString2186(), Localizer.Choose(StringTable.GetString1810(), StringTable.GetString1811())),
		(StringTable.GetString2187(), Localizer.Choose(StringTable.GetString2188(), StringTable.GetString2189())),
		(StringTable.GetString2190(), Localizer.Choose(StringTable.GetString2191(), StringTable.GetString2192())),
		(StringTable.GetString2193(), Localizer.Choose(StringTable.GetString2194(), StringTable.GetString2195())),
		(StringTable.GetString2196(), Localizer.Choose(StringTable.GetString2197(), StringTable.GetString2198())),
		(StringTable.GetString2199(), Localizer.Choose(StringTable.GetString2200(), StringTable.GetString1959())),
		(StringTable.GetString2201(), Localizer.Choose(StringTable.GetString1813(), StringTable.GetString1814())),
		(StringTable.GetString2202(), Localizer.Choose(StringTable.GetString2203(), StringTable.GetString2204())),
		(StringTable.GetString2205(), Localizer.Choose(StringTable.GetString2206(), StringTable.GetString2207())),
		(StringTable.GetString2208(), Localizer.Choose(StringTable.GetString1816(), StringTable.GetString1817())),
		(StringTable.GetString2209(), Localizer.Choose(StringTable.GetString2210(), StringTable.GetString2211())),
		(StringTable.GetString2212(), Localizer.Choose(StringTable.GetString1960(), StringTable.GetString1961())),
		(StringTable.GetString2213(), Localizer.Choose(StringTable.GetString2214(), StringTable.GetString2215()))
	};

	public static void BuildSwatches(this Panel panel, RoutedEventHandler clickHandler, bool allowSetDefault = true)
	{
		if (panel == null)
		{
			return;
		}
		// Clearing first lets repeated calls rebuild the row instead of appending a second set.
		panel.Children.Clear();
		(string, string)[] array = Swatches;
		foreach (var (Hex, Tooltip) in array)
		{
			Button button = new Button();
			button.Width = 14.0;
			button.Height = 14.0;
			// Zero minimums, padding and border keep the button at exactly 14 by 14, so the
			// ellipse fills it.
			button.MinWidth = 0.0;
			button.MinHeight = 0.0;
			button.Padding = new Thickness(0.0);
			button.BorderThickness = new Thickness(0.0);
			button.Margin = new Thickness(2.0);
			// Handlers read the hex back from Tag, both on click and in the right-click menu.
			button.Tag = Hex;
			// The comparison ignores case, so "#aabbcc" still matches a default of "#AABBCC" and
			// gets the marker suffix.
			button.ToolTip = (Hex.Equals(ColorSettings.DefaultHex, StringComparison.OrdinalIgnoreCase) ? Tooltip + Localizer.Choose(StringTable.GetString2141(), StringTable.GetString2142()) : Tooltip);
			button.Cursor = Cursors.Hand;
			button.SnapsToDevicePixels = true;
			button.UseLayoutRounding = true;
			System.Windows.Controls.Button swatch = button;
			// Replacing the template drops the standard button chrome so that only the ellipse is
			// drawn, while Click still fires.
			swatch.Template = new ControlTemplate(typeof(Button))
			{
				VisualTree = CreateSwatchVisual(Hex)
			};
			swatch.Click += clickHandler;
			if (allowSetDefault)
			{
				// Marking the event handled stops the bubbling right-button-up from reaching other
				// handlers. Because swatch is a fresh local in each iteration, each closure opens
				// the menu for its own button.
				swatch.PreviewMouseRightButtonUp += delegate(object _, MouseButtonEventArgs @event)
				{
					@event.Handled = true;
					ShowSwatchMenu(panel, swatch, clickHandler);
				};
			}
			panel.Children.Add(swatch);
		}
	}

	private static void ShowSwatchMenu(Panel panel, Button victim, RoutedEventHandler clickHandler)
	{
		System.Windows.Application application = System.Windows.Application.Current;
		// Styles come from application resources. With no application or no matching resource, the
		// as cast leaves Style null and the default look applies.
		ContextMenu contextMenu = new ContextMenu
		{
			PlacementTarget = victim,
			Style = application?.TryFindResource(StringTable.GetString195()) as Style
		};
		MenuItem menuItem = new MenuItem();
		menuItem.Header = Localizer.Choose(StringTable.GetString2143(), StringTable.GetString2144());
		menuItem.Style = application?.TryFindResource(StringTable.GetString194()) as Style;
		MenuItem menuItem2 = menuItem;
		menuItem2.Click += delegate
		{
			// A Tag that is not a string ends the handler without saving or refreshing anything.
			if (!(victim.Tag is string savedHex))
			{
				return;
			}
			ColorSettings.SaveDefaultHex(savedHex);
			foreach (Button swatch in panel.Children.OfType<Button>())
			{
				object tag = swatch.Tag;
				if (!(tag is string hex))
				{
					continue;
				}
				// FirstOrDefault on a tuple array returns a default tuple with a null Tooltip when
				// nothing matches, so the raw hex is used instead.
				string tooltip = Swatches.FirstOrDefault(((string Hex, string Tooltip) c) => c.Hex.Equals(hex, StringComparison.OrdinalIgnoreCase)).Tooltip ?? hex;
				System.Windows.FrameworkElement frameworkElement = swatch;
				// The marker follows savedHex, so afterwards only swatches matching it, ignoring
				// case, carry the suffix.
				frameworkElement.ToolTip = (hex.Equals(savedHex, StringComparison.OrdinalIgnoreCase) ? (tooltip + Localizer.Choose(StringTable.GetString2141(), StringTable.GetString2142())) : tooltip);
			}
			// Replaying a synthetic Click with the swatch as source means that choosing the
			// default also applies the color, as a left click would.
			clickHandler(victim, new System.Windows.RoutedEventArgs(ButtonBase.ClickEvent, victim));
		};
		contextMenu.Items.Add(menuItem2);
		Popup popup = FindPopupAncestor(panel);
		if (popup != null)
		{
			// Keeps a host popup from closing while the user works in the context menu, which
			// opens outside it.
			popup.StaysOpen = true;
		}
		contextMenu.Closed += delegate
		{
			if (popup != null)
			{
				// On close StaysOpen is set to false, whatever it was before the menu opened.
				popup.StaysOpen = false;
			}
		};
		contextMenu.IsOpen = true;
	}

	private static Popup FindPopupAncestor(DependencyObject start)
	{
		// The walk starts with start itself and climbs logical parents, returning null once it
		// passes the root.
		for (DependencyObject dependencyObject = start; dependencyObject != null; dependencyObject = LogicalTreeHelper.GetParent(dependencyObject))
		{
			if (dependencyObject is Popup result)
			{
				return result;
			}
		}
		return null;
	}

	private static FrameworkElementFactory CreateSwatchVisual(string hex)
	{
		FrameworkElementFactory frameworkElementFactory = new FrameworkElementFactory(typeof(Ellipse));
		// ConvertFromString throws on a string it cannot parse, so every hex in the table must be
		// a valid color.
		frameworkElementFactory.SetValue(Shape.FillProperty, new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)));
		frameworkElementFactory.SetValue(Shape.StrokeProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)170, (byte)170, (byte)170)));
		frameworkElementFactory.SetValue(Shape.StrokeThicknessProperty, 0.7);
		return frameworkElementFactory;
	}
}
