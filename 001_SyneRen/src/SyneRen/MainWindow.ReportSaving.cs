/*
 * Holds the main window's static lookup tables and caches, together with the small handlers behind
 * report actions. The context-menu tables are built once from the string table when the type
 * initializes. BuildKeyImageKey turns a key image into one text key. Save and delete requests both
 * go through SaveReport, differing only in its flag. Print and refresh requests start asynchronous
 * work without waiting for it. A settings change restarts the poll timer before it refreshes.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen
{
    internal partial class MainWindow : Window, IComponentConnector, IStyleConnector
    {
        /// <summary>
        /// Static, so one cache keyed by series is shared by every instance of the window for the
        /// life of the process.
        /// </summary>
        private static readonly Dictionary<DicomSeries, CachedSeries> seriesCache = new Dictionary<DicomSeries, CachedSeries>();
        /// <summary>
        /// Fixed span of 15 seconds, created once at type initialization.
        /// </summary>
        private static readonly TimeSpan activityTimeout = TimeSpan.FromSeconds(15.0);
        /// <summary>
        /// A ConditionalWeakTable does not keep its UI elements alive: when an element is
        /// garbage-collected, its attached state goes with it, so the table needs no manual
        /// cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<UIElement, AttachedState> elementMappings = new ConditionalWeakTable<UIElement, AttachedState>();
        /// <summary>
        /// Fixed span of 8 seconds, created once at type initialization.
        /// </summary>
        private static readonly TimeSpan retryDelay = TimeSpan.FromSeconds(8.0);
        /// <summary>
        /// Eight command entries, each with a command, a message and a code. Localizer.Choose picks
        /// the code from one of two strings when the array is built, so a later change in its
        /// choice does not reach these entries.
        /// </summary>
        private static readonly (string Command, string Message, string Code)[] contextMenuItems = new (string Command, string Message, string Code)[]
        {
            (StringTable.GetString772(), StringTable.GetString430(), Localizer.Choose(StringTable.GetString773(), StringTable.GetString774())),
            (StringTable.GetString775(), StringTable.GetString429(), Localizer.Choose(StringTable.GetString776(), StringTable.GetString777())),
            (StringTable.GetString778(), StringTable.GetString779(), Localizer.Choose(StringTable.GetString780(), StringTable.GetString781())),
            (StringTable.GetString782(), StringTable.GetString783(), Localizer.Choose(StringTable.GetString784(), StringTable.GetString785())),
            (StringTable.GetString786(), StringTable.GetString271(), Localizer.Choose(StringTable.GetString787(), StringTable.GetString788())),
            (StringTable.GetString569(), StringTable.GetString270(), Localizer.Choose(StringTable.GetString789(), StringTable.GetString790())),
            (StringTable.GetString570(), StringTable.GetString269(), Localizer.Choose(StringTable.GetString791(), StringTable.GetString792())),
            (StringTable.GetString793(), StringTable.GetString794(), Localizer.Choose(StringTable.GetString795(), StringTable.GetString796()))
        };

        /// <summary>
        /// Built with indexer assignments, so a repeated key would overwrite the earlier pair
        /// instead of throwing. A few entries use the same string for both Name and Path.
        /// </summary>
        private static readonly Dictionary<string, (string Name, string Path)> contextMenuEntries = new Dictionary<string, (string Name, string Path)>
        {
            // Each key maps to a (Name, Path) pair taken from the string table.
            [StringTable.GetString797()] = (StringTable.GetString798(), StringTable.GetString799()),
            [StringTable.GetString800()] = (StringTable.GetString801(), StringTable.GetString802()),
            [StringTable.GetString803()] = (StringTable.GetString804(), StringTable.GetString805()),
            [StringTable.GetString806()] = (StringTable.GetString807(), StringTable.GetString808()),
            [StringTable.GetString809()] = (StringTable.GetString810(), StringTable.GetString811()),
            [StringTable.GetString812()] = (StringTable.GetString813(), StringTable.GetString814()),
            [StringTable.GetString815()] = (StringTable.GetString816(), StringTable.GetString817()),
            [StringTable.GetString818()] = (StringTable.GetString819(), StringTable.GetString820()),
            [StringTable.GetString821()] = (StringTable.GetString822(), StringTable.GetString823()),
            [StringTable.GetString824()] = (StringTable.GetString825(), StringTable.GetString826()),
            [StringTable.GetString827()] = (StringTable.GetString828(), StringTable.GetString829()),
            [StringTable.GetString830()] = (StringTable.GetString831(), StringTable.GetString832()),
            [StringTable.GetString833()] = (StringTable.GetString834(), StringTable.GetString835()),
            [StringTable.GetString836()] = (StringTable.GetString837(), StringTable.GetString838()),
            [StringTable.GetString839()] = (StringTable.GetString840(), StringTable.GetString841()),
            [StringTable.GetString842()] = (StringTable.GetString843(), StringTable.GetString844()),
            [StringTable.GetString845()] = (StringTable.GetString846(), StringTable.GetString847()),
            [StringTable.GetString848()] = (StringTable.GetString849(), StringTable.GetString850()),
            [StringTable.GetString851()] = (StringTable.GetString852(), StringTable.GetString853()),
            [StringTable.GetString854()] = (StringTable.GetString855(), StringTable.GetString856()),
            [StringTable.GetString857()] = (StringTable.GetString858(), StringTable.GetString859()),
            [StringTable.GetString860()] = (StringTable.GetString861(), StringTable.GetString862()),
            [StringTable.GetString863()] = (StringTable.GetString864(), StringTable.GetString865()),
            [StringTable.GetString866()] = (StringTable.GetString867(), StringTable.GetString868()),
            [StringTable.GetString869()] = (StringTable.GetString870(), StringTable.GetString871()),
            [StringTable.GetString872()] = (StringTable.GetString873(), StringTable.GetString874()),
            [StringTable.GetString875()] = (StringTable.GetString876(), StringTable.GetString877()),
            [StringTable.GetString878()] = (StringTable.GetString879(), StringTable.GetString879()),
            [StringTable.GetString880()] = (StringTable.GetString881(), StringTable.GetString881()),
            [StringTable.GetString882()] = (StringTable.GetString883(), StringTable.GetString884()),
            [StringTable.GetString885()] = (StringTable.GetString886(), StringTable.GetString887()),
            [StringTable.GetString888()] = (StringTable.GetString890(), StringTable.GetString891()),
            [StringTable.GetString892()] = (StringTable.GetString893(), StringTable.GetString894()),
            [StringTable.GetString895()] = (StringTable.GetString896(), StringTable.GetString896()),
            [StringTable.GetString897()] = (StringTable.GetString898(), StringTable.GetString899()),
            [StringTable.GetString900()] = (StringTable.GetString901(), StringTable.GetString902()),
            [StringTable.GetString903()] = (StringTable.GetString904(), StringTable.GetString905()),
            [StringTable.GetString906()] = (StringTable.GetString907(), StringTable.GetString908()),
            [StringTable.GetString909()] = (StringTable.GetString910(), StringTable.GetString911()),
            [StringTable.GetString912()] = (StringTable.GetString913(), StringTable.GetString914()),
            [StringTable.GetString915()] = (StringTable.GetString916(), StringTable.GetString917()),
            [StringTable.GetString918()] = (StringTable.GetString919(), StringTable.GetString920())
        };

        /// <summary>
        /// Joins series UID, file name, instance number and frame index in that order. Two key
        /// images give equal keys only when all four parts match. A null part is written as empty
        /// text.
        /// </summary>
        internal static string BuildKeyImageKey(KeyImage keyImage)
        {
            // Putting the same separator between every part keeps neighbouring values apart:
            // instance 1 with frame 23 and instance 12 with frame 3 both give "123" when run
            // together, but stay distinct with a separator between them.
            string separator = StringTable.GetString354();
            return $"{keyImage.SeriesUid}{separator}{keyImage.FileName}{separator}{keyImage.InstanceNumber}{separator}{keyImage.FrameIndex}";
        }

        private void RecordPopupToggle(object sender, EventArgs e)
        {
            // Stored in UTC so that time-zone or daylight-saving changes do not distort
            // comparisons against this stamp.
            this.lastPopupToggle = DateTime.UtcNow;
        }

        private void PostStudySelection(string studyName)
        {
            // The owner and study name are captured in a context object, and its InvokeSelect
            // method becomes the queued delegate.
            DispatchContext context = new DispatchContext();
            context.Owner = this;
            context.StudyName = studyName;
            // BeginInvoke queues the call on the window's dispatcher and returns at once, so the
            // selection runs later, after this method has returned. The empty array means the
            // delegate takes no arguments.
            base.Dispatcher.BeginInvoke(new Action(context.InvokeSelect), Array.Empty<object>());
        }

        private void OnReportSaveRequested()
        {
            // False is the non-delete path; OnReportDeleteRequested passes true into the same
            // method.
            this.SaveReport(false);
        }

        private void OnReportPrintRequested()
        {
            // Returns as soon as printing has started; completion is not awaited here.
            this.PrintReportWithNoticeAsync();
        }

        private void OnReportDeleteRequested()
        {
            // Deletion reuses SaveReport with the flag set to true rather than a separate method.
            this.SaveReport(true);
        }

        /// <summary>
        /// As in OnReportPrintRequested, the save is started but not awaited.
        /// </summary>
        private void OnReportRefreshRequested()
        {
            this.TryRefreshReportsAsync(true);
        }

        private void OnReportSettingsChanged()
        {
            // The timer is restarted first, so the next poll is counted from this change rather
            // than from the old schedule; the immediate refresh then picks up the new settings.
            this.RestartPollTimer();
            this.TryRefreshReportsAsync(true);
        }
    }
}
