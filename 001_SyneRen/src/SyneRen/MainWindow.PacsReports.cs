/*
 * Pulls a study's report and PACS work document from the server, merges them into the cached
 * report and asks the user before replacing local selections that differ. LoadPacsWorkAsync first
 * awaits RefreshRemoteReportAsync, then fetches the work document, builds shots and key images off
 * the UI thread and compares selection hashes. Both loaders re-check IsDisplayedStudy after
 * fetching and stop if the study is no longer shown. loadedStudyUids receives a sop UID on each
 * outcome except the paths that return early before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen;

internal partial class MainWindow : Window
{
	private async Task RefreshRemoteReportAsync(StudyViewModel locator, string reportKey, ClientSettings session)
	{
		LoadContext2 loadContext = new LoadContext2
		{
			StudyConnection = session,
			StudyReference = locator
		};
		// WaitAsync(0) does not wait: if another refresh holds the gate, this call returns at once
		// without refreshing. The return sits before the try, so Release runs only after a
		// successful acquire.
		if (!await loadGate.WaitAsync(0))
		{
			return;
		}
		try
		{
			// Any exception in the refresh is discarded, so the caller's PACS load still proceeds.
			try
			{
				PatientSearchOptions reportContext = new PatientSearchOptions
				{
					ParentContext = loadContext
				};
				reportContext.SeriesSeed = await Task.Run(() => reportContext.ParentContext.FetchSeriesAsync());
				if (reportContext.SeriesSeed == null)
				{
					return;
				}
				// A missing cache falls back to an empty Report so the version and pending-upload
				// checks below still run.
				Report report = LoadStudyCache(reportContext.ParentContext.StudyReference) ?? new Report();
				// Skip when the fetched report is the one already cached, older than it, or when a
				// local edit still awaits upload.
				if (reportContext.SeriesSeed.MatchesIdentifier(report.ReportSopUid) || reportContext.SeriesSeed.Version < report.ReportVersion || report.ReportPendingUpload)
				{
					return;
				}
				// Unsaved edits in the open report window for this key take precedence over the
				// server copy.
				if (ReportPath == reportKey && reportWindow != null && reportWindow.IsDirty)
				{
					return;
				}
				ReportInstance series = (await Task.Run(() => reportContext.FetchSeriesDetailsAsync())).Item1;
				// The displayed study may have changed during the awaits, so the result is dropped
				// if it is no longer shown.
				if (series == null || !IsDisplayedStudy(reportContext.ParentContext.StudyReference))
				{
					return;
				}
				ApplyStudyUpdate(reportKey, reportContext.ParentContext.StudyReference, series, ReportPath == reportKey, false);
				RefreshReportFlag(reportContext.ParentContext.StudyReference);
			}
			catch
			{
			}
		}
		finally
		{
			loadGate.Release();
		}
	}

	private async Task LoadPacsWorkAsync(StudyViewModel locator, string sopUid, ClientSettings session)
	{
		SessionContext sessionContext = new SessionContext
		{
			Connection = session,
			StudyRef = locator
		};
		try
		{
			PacsWorkContext workContext = new PacsWorkContext
			{
				ParentStudy = sessionContext
			};
			await RefreshRemoteReportAsync(workContext.ParentStudy.StudyRef, sopUid, workContext.ParentStudy.Connection);
			workContext.PacsResultValue = await Task.Run(() => workContext.ParentStudy.FetchStudyAsync());
			Report report = LoadStudyCache(workContext.ParentStudy.StudyRef);
			// No result, or the same SOP as the stored PacsWorkSop, means nothing new to load.
			if (workContext.PacsResultValue == null || workContext.PacsResultValue.MatchesSop(report?.PacsWorkSop))
			{
				loadedStudyUids.Add(sopUid);
				return;
			}
			(WorkDocument document, string error) = await Task.Run(() => workContext.FetchPacsAsync());
			workContext.SeriesPayload = document;
			if (workContext.SeriesPayload == null)
			{
				// An empty error means no document exists, so the UID is marked loaded. A
				// non-empty error leaves it unmarked.
				if (error.Length == 0)
				{
					loadedStudyUids.Add(sopUid);
				}
				return;
			}
			if (!IsDisplayedStudy(workContext.ParentStudy.StudyRef))
			{
				return;
			}
			(List<Shot> shots, List<KeyImage> keyImages, int failures) = await Task.Run(() => workContext.BuildShotsAndKeyImages());
			report = LoadStudyCache(workContext.ParentStudy.StudyRef);
			// isEmpty holds when there is no cache or the cache has no shot items and no key
			// images. hashMatches holds when the cached selection is unchanged since its stored
			// hash.
			bool isEmpty = report == null || (report.Shots.All(DelegateCache.Instance.HasNoItems) && report.KeyImages.Count == 0);
			bool hashMatches = report?.PacsWorkHash != null && SnapshotPackager.ComputeSelectionHash(report) == report.PacsWorkHash;
			bool hasLocalChanges = HasPendingChanges(workContext.ParentStudy.StudyRef);
			// A clean fetch whose selection hashes equal to the cache's only records the token and
			// keeps the local data.
			if (report != null && !hasLocalChanges && failures == 0)
			{
				if (SnapshotPackager.ComputeSelectionHash(new Report
				{
					Shots = shots,
					KeyImages = keyImages
				}) == SnapshotPackager.ComputeSelectionHash(report))
				{
					StoreWorkSop(sopUid, workContext.PacsResultValue.Token);
					return;
				}
			}
			string savedAt = workContext.SeriesPayload.SavedAtUtc.ToLocalTime().ToString(StringTable.DateTimeFormat());
			string computer = string.IsNullOrWhiteSpace(workContext.SeriesPayload.Computer) ? Localizer.Choose(StringTable.UnknownComputer(), StringTable.UnknownComputerAlt()) : workContext.SeriesPayload.Computer;
			// Ask only when the cached selection has content that differs from its stored hash, or
			// when local changes are pending.
			if (!(isEmpty || hashMatches) || hasLocalChanges)
			{
				// Nothing parsed and some failures: return without asking and without marking the
				// UID.
				if (shots.Count == 0 && keyImages.Count == 0 && failures > 0)
				{
					return;
				}
				string prompt = StringTable.ConflictPromptStart() + computer + StringTable.ConflictPromptSavedAt() + savedAt + StringTable.ConflictPromptShots() + shots.Sum(DelegateCache.Instance.ItemCount) + StringTable.KeyImagesSeparator() + keyImages.Count + StringTable.ConflictPromptEnd();
				string promptAlt = StringTable.ConflictPromptAltStart() + shots.Sum(DelegateCache.Instance.ItemTotal) + StringTable.ConflictPromptAltShots() + keyImages.Count + StringTable.ConflictPromptAltFrom() + computer + StringTable.ConflictPromptAltSavedAt() + savedAt + StringTable.ConflictPromptAltEnd();
				// Any answer but Yes keeps the local selection and stores the token through
				// ApplySopToken.
				if (MessageBox.Show(this, Localizer.Choose(prompt, promptAlt), Localizer.Choose(StringTable.ConflictCaption(), StringTable.ConflictCaptionAlt()), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
				{
					Report updated = ReportStore.UpdateReport(sopUid, workContext.ApplySopToken);
					CacheStudy(sopUid, updated);
					loadedStudyUids.Add(sopUid);
					return;
				}
			}
			// The token is passed only on a clean load. With failures, the UID also stays
			// unmarked.
			ApplyRemoteReport(workContext.ParentStudy.StudyRef, sopUid, shots, keyImages, failures == 0 ? workContext.PacsResultValue.Token : null);
			if (failures == 0)
			{
				loadedStudyUids.Add(sopUid);
			}
			string status = StringTable.LoadedStatusStart() + computer + StringTable.LoadedStatusShots() + shots.Sum(DelegateCache.Instance.ItemNumber) + StringTable.KeyImagesSeparator() + keyImages.Count + StringTable.LoadedStatusSavedAt() + savedAt;
			string statusAlt = StringTable.LoadedStatusAltStart() + computer + StringTable.LoadedStatusAltShots() + shots.Sum(DelegateCache.Instance.ItemQuantity) + StringTable.LoadedStatusAltKeyImages() + keyImages.Count + StringTable.LoadedStatusAltSavedAt() + savedAt;
			string failureText;
			if (failures <= 0)
			{
				failureText = StringTable.GetString15();
			}
			else
			{
				failureText = Localizer.Choose(StringTable.FailuresStart() + failures + StringTable.FailuresEnd(), StringTable.GetString181() + failures + StringTable.FailuresAltEnd());
			}
			statusText.Text = Localizer.Choose(status, statusAlt) + failureText;
		}
		catch
		{
			// Any exception during the load still marks the UID as loaded.
			loadedStudyUids.Add(sopUid);
		}
	}

	private async Task SaveReportToPacsAsync(StudyViewModel locator, string sopUid, Report report, bool isForced)
	{
		try
		{
			await SyncReportAsync(locator, sopUid, report, isForced);
		}
		catch (Exception ex)
		{
			// Sync errors go to the study's report text and to the status bar.
			UpdateReportText(sopUid, Localizer.Choose(StringTable.ReportErrorPrefix(), StringTable.ReportErrorPrefixAlt()) + ex.Message);
			statusText.Text = Localizer.Choose(StringTable.StatusErrorPrefix(), StringTable.StatusErrorPrefixAlt()) + ex.Message;
		}
	}
}
