using System;
using System.Windows;

namespace SyneRen
{
    internal partial class MainWindow : Window
    {
        private sealed class UndoEntry
        {
            public UndoKind Kind;
            public ImageHandle? Target;
            public int Position;
            public long Stamp;
            public Action Revert = null!;
            public string Description = null!;
        }

        private async void BoostAdjacentSeriesPrefetchOnceAsync(string kind)
        {
            // With SeriesIndex + SeriesCount = 7 and 5 viewers, start is 2; an empty viewer list
            // gives 0 instead of dividing by zero.
            int start = viewers.Count > 0 ? (SeriesIndex + SeriesCount) % viewers.Count : 0;
            // Incremented before the await, so each call moves one series further on.
            SeriesCount++;
            await ReportProgressAsync(kind, start);
            PacsSearch?.Activate();
        }
    }
}
