using App.Dialogs;

namespace App.Core
{
    /// <summary>
    /// Lets the user pick one of several host panels with the mouse for a
    /// snapshot. The button's context menu offers the pick modes; a click
    /// outside every host, a right click, Escape or leaving the window cancels.
    /// </summary>
    internal sealed class HostPicker
    {
        private readonly System.Windows.Window _owner;
        private readonly System.Windows.Controls.Button _button;
        private readonly System.Func<System.Collections.Generic.IReadOnlyList<System.Windows.FrameworkElement>> _hosts;
        private readonly System.Action<int> _snapshot;
        private readonly System.Action<string> _showToast;

        private bool _snipping;
        private bool _captureAllPanels;

        public HostPicker(
            System.Windows.Window owner,
            System.Windows.Controls.Button button,
            System.Func<System.Collections.Generic.IReadOnlyList<System.Windows.FrameworkElement>> hosts,
            System.Action<int> snapshot,
            System.Action<string> showToast)
        {
            _owner = owner;
            _button = button;
            _hosts = hosts;
            _snapshot = snapshot;
            _showToast = showToast;

            // InputManager.Current is process-wide. Deactivating on Closed removes the
            // PreProcessInput subscription, which would otherwise stay attached after the window
            // is gone.
            _owner.Closed += OnWindowClosed;
        }

        public bool IsActive => _snipping;

        public void Toggle()
        {
            if (_snipping)
            {
                Deactivate();
                _showToast(Picker.Pick(Resources.Strings.qqi(), Resources.Strings.qqj()));
                return;
            }

            var menu = _button.ContextMenu;
            if (menu != null)
            {
                menu.PlacementTarget = _button;
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                menu.IsOpen = true;
            }
            else
            {
                // Defensive fallback: if no menu is wired, drop straight into
                // single-panel pick mode.
                Activate(false);
            }
        }

        public void Activate(bool allPanels)
        {
            // All returns true for an empty list, so with no hosts, or only hosts narrower than 2
            // DIPs, the call does nothing.
            if (System.Linq.Enumerable.All(_hosts(), h => h == null || h.ActualWidth < 2))
            {
                return;
            }

            // Handlers are added only on the first activation. Calling Activate again while active
            // just switches the mode without subscribing twice.
            if (!_snipping)
            {
                // handledEventsToo makes clicks that a control has already handled still reach the
                // picker.
                _owner.AddHandler(System.Windows.Controls.Control.PreviewMouseLeftButtonDownEvent,
                    new System.Windows.Input.MouseButtonEventHandler(OnPointerDown), handledEventsToo: true);
                _owner.AddHandler(System.Windows.Controls.Control.PreviewMouseRightButtonDownEvent,
                    new System.Windows.Input.MouseButtonEventHandler(OnCancelPointer), handledEventsToo: true);
                System.Windows.Input.InputManager.Current.PreProcessInput += OnPreProcessInput;
                _owner.Deactivated += OnOwnerDeactivated;
            }

            _snipping = true;
            _captureAllPanels = allPanels;
            System.Windows.Input.Mouse.OverrideCursor = CursorFactory.GetCursor();
            _showToast(_hosts().Count == 1
                ? Picker.Pick(Resources.Strings.qqo(), Resources.Strings.qqp())
                : allPanels
                    ? Picker.Pick(Resources.Strings.qqm(), Resources.Strings.qqn())
                    : Picker.Pick(Resources.Strings.qqk(), Resources.Strings.qql()));
        }

        public void Deactivate()
        {
            if (!_snipping) return;
            _snipping = false;
            // A new delegate for the same method and target compares equal to the one added, so
            // RemoveHandler finds it.
            _owner.RemoveHandler(System.Windows.Controls.Control.PreviewMouseLeftButtonDownEvent,
                new System.Windows.Input.MouseButtonEventHandler(OnPointerDown));
            _owner.RemoveHandler(System.Windows.Controls.Control.PreviewMouseRightButtonDownEvent,
                new System.Windows.Input.MouseButtonEventHandler(OnCancelPointer));
            System.Windows.Input.InputManager.Current.PreProcessInput -= OnPreProcessInput;
            _owner.Deactivated -= OnOwnerDeactivated;
            System.Windows.Input.Mouse.OverrideCursor = null;
        }

        private void OnPointerDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!_snipping) return;
            // Clicks on the button itself are left to the button, whose Toggle cancels the pick.
            if (_button.IsMouseOver) return;

            var hosts = _hosts();
            int target = -1;
            // When hosts overlap, the first one in list order wins. Bounds are half-open: a point
            // exactly at ActualWidth is outside.
            for (int i = 0; i < hosts.Count; i++)
            {
                var host = hosts[i];
                if (host == null || !host.IsVisible || host.ActualWidth < 2) continue;
                var p = e.GetPosition(host);
                if (p.X >= 0 && p.Y >= 0 && p.X < host.ActualWidth && p.Y < host.ActualHeight)
                {
                    target = i;
                    break;
                }
            }

            if (target < 0)
            {
                Deactivate();
                _showToast(Picker.Pick(Resources.Strings.qqi(), Resources.Strings.qqj()));
                return;
            }

            // Marking the click handled keeps it from reaching the control under the pointer.
            e.Handled = true;
            // In all-panels mode the clicked host only confirms the pick, and -1 is passed instead
            // of its index.
            int snapshotIndex = _captureAllPanels ? -1 : target;
            Deactivate();
            // Deactivate has already cleared the cursor override. Background priority defers the
            // snapshot until the current input has been processed.
            _owner.Dispatcher.BeginInvoke(new System.Action(() => _snapshot(snapshotIndex)), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void OnCancelPointer(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!_snipping) return;
            e.Handled = true;
            Deactivate();
            _showToast(Picker.Pick(Resources.Strings.qqi(), Resources.Strings.qqj()));
        }

        private void OnPreProcessInput(object sender, System.Windows.Input.PreProcessInputEventArgs e)
        {
            // Escape is intercepted only while the owner window is active, so key presses in other
            // windows pass through.
            if (!_snipping || !_owner.IsActive) return;
            if (e.StagingItem.Input is not System.Windows.Input.KeyEventArgs ke) return;
            // Only the PreviewKeyDown staging item is acted on, so one Escape press cancels once.
            if (ke.RoutedEvent != System.Windows.Input.Keyboard.PreviewKeyDownEvent) return;
            if (ke.Key != System.Windows.Input.Key.Escape) return;
            // Cancelling the input keeps Escape from also reaching handlers in the window.
            e.Cancel();
            Deactivate();
            _showToast(Picker.Pick(Resources.Strings.qqi(), Resources.Strings.qqj()));
        }

        private void OnOwnerDeactivated(object sender, System.EventArgs e) => Deactivate();

        private void OnWindowClosed(object sender, System.EventArgs e) => Deactivate();
    }
}
