/*
 * Shows the user old case files on a chosen drive and deletes the ones the user selects, to free
 * disk space. A change of drive or time span calls SearchFiles. It refreshes the drive figures and
 * starts SearchFilesAsync. That method runs a native finder through ManagedEntFileHandler once per
 * drive, writes the results to a JSON temp file, and hands off to ReadLogFile, which fills Files
 * and SelectedFiles on the dispatcher. Selection changes go through UpdateCapacities to move the
 * free-space indicators. Confirm runs DeleteFilesAsync and UpdateDurationAsync under one
 * cancellation token, and unloading cancels the native search, disposes it and removes the temp
 * directory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using VelbeTra;
using BranoTor.Managers;
using BranoTor.MonitoredServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SiControls.Commands;
using SharedUtility;
using SharedBase;

namespace BranoTor.Controls
{
	public class DSFreeDiskSpaceDialog : Control
	{
		/// <summary>
		/// Current sort order. SortCommand writes it and OrderFileList reads it; None leaves the
		/// list as it is.
		/// </summary>
		public static readonly DependencyProperty OrderMetricProperty = DependencyProperty.Register("OrderMetric", typeof(OrderMetrics), typeof(DSFreeDiskSpaceDialog), new PropertyMetadata(OrderMetrics.None));
		/// <summary>
		/// Index into TimeSpans. The default 0 means 30 days, and every change re-runs SearchFiles.
		/// </summary>
		public static readonly DependencyProperty SelectedTimeSpanIndexProperty = DependencyProperty.Register("SelectedTimeSpanIndex", typeof(int), typeof(DSFreeDiskSpaceDialog), new PropertyMetadata(0, OnSelectedTimeSpanIndexChanged));
		public static readonly DependencyProperty IsSearchingForFilesProperty = DependencyProperty.Register("IsSearchingForFiles", typeof(bool), typeof(DSFreeDiskSpaceDialog), new PropertyMetadata(false));
		/// <summary>
		/// The default -1 means no drive is chosen, so SearchFiles returns at once until the user
		/// picks one.
		/// </summary>
		public static readonly DependencyProperty SelectedDriveIndexProperty = DependencyProperty.Register("SelectedDriveIndex", typeof(int), typeof(DSFreeDiskSpaceDialog), new PropertyMetadata(-1, OnSelectedDriveIndexChanged));
		/// <summary>
		/// Bytes available on the drive, as DriveInfo reports them, refreshed by
		/// UpdateDriveInformation.
		/// </summary>
		public static readonly DependencyProperty CurrentFreeSpaceProperty = DependencyProperty.Register("CurrentFreeSpace", typeof(long), typeof(DSFreeDiskSpaceDialog), new PropertyMetadata(0L));
		/// <summary>
		/// Sum of FileSize over SelectedFiles, computed in UpdateCapacities.
		/// </summary>
		public static readonly DependencyProperty AdditionalFreeSpaceProperty = DependencyProperty.Register("AdditionalFreeSpace", typeof(long), typeof(DSFreeDiskSpaceDialog), new PropertyMetadata(0L));
		public static readonly DependencyProperty PotentialFreeSpaceProperty = DependencyProperty.Register("PotentialFreeSpace", typeof(long), typeof(DSFreeDiskSpaceDialog), new PropertyMetadata(0L));
		public static readonly DependencyProperty CurrentDiskProperty = DependencyProperty.Register("CurrentDisk", typeof(string), typeof(DSFreeDiskSpaceDialog), new PropertyMetadata(string.Empty));
		public static readonly DependencyProperty DiskCapacityProperty = DependencyProperty.Register("DiskCapacity", typeof(long), typeof(DSFreeDiskSpaceDialog), new PropertyMetadata(0L));
		public static readonly DependencyProperty AllFilesSelectedProperty = DependencyProperty.Register("AllFilesSelected", typeof(bool), typeof(DSFreeDiskSpaceDialog), new PropertyMetadata(false));
		/// <summary>
		/// Starts at the lower bound of its range, so the bar is at its minimum before any drive is
		/// read.
		/// </summary>
		public static readonly DependencyProperty CurrentFreeSpaceVisualizerIndicatorProperty = DependencyProperty.Register("CurrentFreeSpaceVisualizerIndicator", typeof(int), typeof(DSFreeDiskSpaceDialog), new PropertyMetadata(CurrentFreeSpaceVisualizerMinimum));
		public static readonly DependencyProperty PotentialFreeSpaceVisualizerIndicatorProperty = DependencyProperty.Register("PotentialFreeSpaceVisualizerIndicator", typeof(int), typeof(DSFreeDiskSpaceDialog), new PropertyMetadata(PotentialFreeSpaceVisualizerMinimum));

		/// <summary>
		/// One ascending and descending pair per sortable column; OrderFileList treats each pair as
		/// one key with two directions.
		/// </summary>
		public enum OrderMetrics
		{
			None,
			PatientNameAscending,
			PatientNameDescending,
			CaseNameAscending,
			CaseNameDescending,
			DateAscending,
			DateDescending,
			FileSizeAscending,
			FileSizeDescending
		}

		/// <summary>
		/// Backing field for the lazy FileHandler. DeleteFileHandlerAsync sets it back to null.
		/// </summary>
		private ManagedEntFileHandler _fileHandler = null;

		/// <summary>
		/// Indicator ranges: current free space maps into 200..400 and potential free space into
		/// 270..450. UpdateCapacities and the clamping setters both use them.
		/// </summary>
		private static int CurrentFreeSpaceVisualizerMinimum { get => 200; }
		private static int CurrentFreeSpaceVisualizerMaximum { get => 400; }
		private static int PotentialFreeSpaceVisualizerMinimum { get => 270; }
		private static int PotentialFreeSpaceVisualizerMaximum { get => 450; }
		/// <summary>
		/// Set by DeleteFilesAsync while its loop runs; UpdateDurationAsync refreshes the elapsed
		/// time only while it is true.
		/// </summary>
		private bool FileDeletionRunning { get; set; }

		/// <summary>
		/// The "tmp" folder beside the executing assembly. It stays null when no low-storage
		/// service was found.
		/// </summary>
		private string TempDirectory { get; set; }
		/// <summary>
		/// Path of the temp file for the drive last searched. ReadLogFile and DeleteCurrentTempFile
		/// read it.
		/// </summary>
		private string TempFilePath { get; set; }

		private SiCLowStorageCapacityMonitoredService AssociatedService { get; set; }
		/// <summary>
		/// Every listed entry. SelectedFiles holds the entries whose IsSelected is true, and the
		/// handlers below keep the two in step.
		/// </summary>
		public ObservableCollection<DSFileListEntry> Files { get; private set; }
		public ObservableCollection<DSFileListEntry> SelectedFiles { get; private set; }

		/// <summary>
		/// Maps a position in DriveNames to that drive's temp file name, so SelectedDriveIndex
		/// looks it up directly.
		/// </summary>
		public Dictionary<int, string> TempFileNames { get; }

		public IList DriveNames { get; }
		/// <summary>
		/// Builds a new list on each access. The order must match the cases in TimeSpanToDays.
		/// </summary>
		public IEnumerable TimeSpans => new List<string>
		{
			VelbeTraWrapper.GetStringResource("String_IDS_FilesOlderThanOneMonth"),	//Index 0
			VelbeTraWrapper.GetStringResource("String_IDS_FilesOlderThanThreeMonths"), //Index 1
			VelbeTraWrapper.GetStringResource("String_IDS_FilesOlderThanSixMonths"),	//Index 2
			VelbeTraWrapper.GetStringResource("String_IDS_FilesOlderThanOneYear"),		//Index 3
		};

		/// <summary>
		/// Creates the native wrapper on first use, and again after DeleteFileHandlerAsync has
		/// cleared it.
		/// </summary>
		private ManagedEntFileHandler FileHandler
		{
			get
			{
				if (_fileHandler == null)
				{
					_fileHandler = new ManagedEntFileHandler();
				}

				return _fileHandler;
			}
		}

		/// <summary>
		/// Disposes the handler, then polls every 100 ms for at most 2000 ms (20 rounds), leaving
		/// early if the check throws. It calls Dispose on the field directly, so the field must be
		/// set; OnUnloaded guarantees this by using FileHandler first.
		/// </summary>
		private async Task DeleteFileHandlerAsync()
		{
			_fileHandler.Dispose();
			for (var timeWaited = 0; timeWaited < 2000; timeWaited += 100)
			{
				try
				{
					// Check if _fileHandler is disposed
					var typeOfFileHandler = _fileHandler.GetType();
				}
				catch (ObjectDisposedException e)
				{
					Logging.LogError(e.Message);
					break;
				}
				catch (NullReferenceException e)
				{
					Logging.LogError(e.Message);
					break;
				}

				// Sleeping on a pool thread keeps the UI thread responsive during the wait.
				await Task.Run(() =>
				{
					Thread.Sleep(100);
				});
			}

			// The next FileHandler access will build a fresh native finder.
			_fileHandler = null;
		}


		#region Dependency Properties Getter/Setter
		public OrderMetrics OrderMetric
		{
			get => (OrderMetrics)GetValue(OrderMetricProperty);
			set => SetValue(OrderMetricProperty, value);
		}
		public int SelectedTimeSpanIndex
		{
			get => (int)GetValue(SelectedTimeSpanIndexProperty);
			set => SetValue(SelectedTimeSpanIndexProperty, value);
		}

		/// <summary>
		/// The temp file for the drive already exists after the first search, so a new span only
		/// re-reads and re-filters it.
		/// </summary>
		private static void OnSelectedTimeSpanIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
		{
			if (d is DSFreeDiskSpaceDialog dialog)
			{
				dialog.SearchFiles();
			}
		}

		/// <summary>
		/// Turns the chosen span into a day count: index 2 gives 180. An unknown index gives -1,
		/// which makes SearchFilesAsync return without searching.
		/// </summary>
		private int TimeSpanToDays
		{
			get
			{
				switch (SelectedTimeSpanIndex)
				{
					case 0:	// Older than one month
						return 30;
					case 1: // Older than three months
						return 90;
					case 2: // Older than six months
						return 180;
					case 3: // Older than one year
						return 365;
					default:
						return -1;
				}
			}
		}

		public bool IsSearchingForFiles
		{
			get => (bool)GetValue(IsSearchingForFilesProperty);
			set => SetValue(IsSearchingForFilesProperty, value);
		}

		public int SelectedDriveIndex
		{
			get => (int)GetValue(SelectedDriveIndexProperty);
			set => SetValue(SelectedDriveIndexProperty, value);
		}
		/// <summary>
		/// Picking another drive starts a new search for it.
		/// </summary>
		private static void OnSelectedDriveIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
		{
			if (d is DSFreeDiskSpaceDialog dialog)
			{
				dialog.SearchFiles();
			}
		}

		public long CurrentFreeSpace
		{
			get => (long)GetValue(CurrentFreeSpaceProperty);
			set => SetValue(CurrentFreeSpaceProperty, value);
		}
		public long AdditionalFreeSpace
		{
			get => (long)GetValue(AdditionalFreeSpaceProperty);
			set => SetValue(AdditionalFreeSpaceProperty, value);
		}
		public long PotentialFreeSpace
		{
			get => (long)GetValue(PotentialFreeSpaceProperty);
			set => SetValue(PotentialFreeSpaceProperty, value);
		}
		public string CurrentDisk
		{
			get => (string)GetValue(CurrentDiskProperty);
			set => SetValue(CurrentDiskProperty, value);
		}
		public long DiskCapacity
		{
			get => (long)GetValue(DiskCapacityProperty);
			set => SetValue(DiskCapacityProperty, value);
		}
		public bool AllFilesSelected
		{
			get => (bool)GetValue(AllFilesSelectedProperty);
			set => SetValue(AllFilesSelectedProperty, value);
		}
		public int CurrentFreeSpaceVisualizerIndicator
		{
			get => (int)GetValue(CurrentFreeSpaceVisualizerIndicatorProperty);
			set
			{
				// Clamps into 200..400: 150 becomes 200, 500 becomes 400, and 300 stays 300.
				int minValue = value < CurrentFreeSpaceVisualizerMinimum ? CurrentFreeSpaceVisualizerMinimum : value;
				int adjustedValue = minValue > CurrentFreeSpaceVisualizerMaximum ? CurrentFreeSpaceVisualizerMaximum : minValue;
				SetValue(CurrentFreeSpaceVisualizerIndicatorProperty, adjustedValue);
			}
		}

		public int PotentialFreeSpaceVisualizerIndicator
		{
			get => (int)GetValue(PotentialFreeSpaceVisualizerIndicatorProperty);
			set
			{
				// The same clamp with 270..450, so 600 becomes 450.
				int minValue = value < PotentialFreeSpaceVisualizerMinimum ? PotentialFreeSpaceVisualizerMinimum : value;
				int adjustedValue = minValue > PotentialFreeSpaceVisualizerMaximum ? PotentialFreeSpaceVisualizerMaximum : minValue;
				SetValue(PotentialFreeSpaceVisualizerIndicatorProperty, adjustedValue);
			}
		}
		#endregion

		#region Commands

		public SiCRelayCommand ChangeAllFilesCommand { get; }
		/// <summary>
		/// Ignores any parameter that is not a bool. SelectedFiles is cleared first and refilled
		/// only when checking, so no entry appears twice. If setting IsSelected raises the entry's
		/// PropertyChanged, FileListEntry_PropertyChanged also removes and re-adds it, which still
		/// leaves one copy.
		/// </summary>
		private void ExecuteChangeAllFilesCommand(object parameter)
		{
			if (parameter is bool isChecked)
			{
				SelectedFiles.Clear();

				foreach (var file in Files)
				{
					if (isChecked)
					{
						SelectedFiles.Add(file);
					}

					file.IsSelected = isChecked;
				}

				AllFilesSelected = isChecked;

				// Recalculates the freed space for the new selection.
				UpdateCapacities();
			}
		}

		public SiCRelayCommand ConfirmButtonClickedCommand { get; }
		/// <summary>
		/// Builds the prompt from the number of selected entries and asks for confirmation.
		/// </summary>
		private void ExecuteConfirmButtonClickedCommand(object parameter)
		{
			var confirmationText = VelbeTraWrapper.GetStringResource("String_IDS_FileDeletionConfirmationBeginning");
			confirmationText += SelectedFiles.Count;
			confirmationText += VelbeTraWrapper.GetStringResource("String_IDS_FileDeletionConfirmationEnd");

			var confirmationResult = DSMessageBoxManager.Instance.ShowDialog(
				null,
				VelbeTraWrapper.GetStringResource("String_IDS_CEREC"),
				confirmationText,
				false,
				DSMessageBoxControl.Icons.Delete,
				VelbeTraWrapper.GetStringResource("String_IDS_Delete"),
				null,
				-1,
				true);

			// Only an explicit false stops here; true or no result goes on to delete.
			if (confirmationResult.HasValue && confirmationResult.Value == false)
			{
				return;
			}

			// One token is shared by the duration timer and the deletion. Both start without
			// await, so they run while the wait dialog below is open.
			var cancellationTokenSource = new CancellationTokenSource();
			UpdateDurationAsync(cancellationTokenSource.Token);
			DeleteFilesAsync(cancellationTokenSource.Token);

			// Starting text in the same "mm:ss, drive:" form that UpdateDurationAsync writes
			// later.
			var message = "00:00, " + CurrentDisk + ":";
			var wasCancelled = DSMessageBoxManager.Instance.ShowDialog(
				null,
				VelbeTraWrapper.GetStringResource("String_IDS_DeletingEntFiles"),
				message,
				true,
				DSMessageBoxControl.Icons.Wait,
				String.Empty,
				null,
				SelectedFiles.Count,
				true);

			// Any result with a value cancels the token. This is also what ends the
			// UpdateDurationAsync loop.
			if (wasCancelled.HasValue)
			{
				cancellationTokenSource.Cancel();
			}

			cancellationTokenSource.Dispose();
		}

		public SiCRelayCommand CancelButtonClickedCommand { get; }
		/// <summary>
		/// Closing goes through the service, and does nothing when none was found.
		/// </summary>
		private void ExecuteCancelButtonClickedCommand(object parameter)
		{
			AssociatedService?.CloseDialogWindow();
		}

		public SiCRelayCommand SortCommand { get; }
		private void ExecuteSortCommand(object parameter)
		{
			// Parameters of other types skip the header mapping, and the list is re-sorted with
			// the current OrderMetric.
			if (parameter is DSSortableListHeaderItem sortingHeader)
			{
				var currentStatus = sortingHeader.Status;

				// A header without a sort direction leaves the order untouched.
				if (currentStatus == DSSortableListHeaderItem.SortingStatus.None)
				{
					return;
				}

				var isAscending = currentStatus == DSSortableListHeaderItem.SortingStatus.Ascending;

				var patientName = VelbeTraWrapper.GetStringResource("String_IDS_PatientName");
				var caseName = VelbeTraWrapper.GetStringResource("String_IDS_CaseName");
				var date = VelbeTraWrapper.GetStringResource("String_IDS_Date");
				var fileSize = VelbeTraWrapper.GetStringResource("String_IDS_EntSize");

				// Headers are matched by their localized text, so these resource keys must give
				// the same strings the headers show.
				if (sortingHeader.Text == patientName)
				{
					OrderMetric = isAscending ? OrderMetrics.PatientNameAscending : OrderMetrics.PatientNameDescending;
				}
				else if (sortingHeader.Text == caseName)
				{
					OrderMetric = isAscending ? OrderMetrics.CaseNameAscending : OrderMetrics.CaseNameDescending;
				}
				else if (sortingHeader.Text == date)
				{
					OrderMetric = isAscending ? OrderMetrics.DateAscending : OrderMetrics.DateDescending;
				}
				else if (sortingHeader.Text == fileSize)
				{
					OrderMetric = isAscending ? OrderMetrics.FileSizeAscending : OrderMetrics.FileSizeDescending;
				}
				else
				{
					// Unknown header text sets None, which makes OrderFileList return without
					// changes.
					OrderMetric = OrderMetrics.None;
				}
			}

			OrderFileList();
		}

		#endregion Commands

		/// <summary>
		/// Registers the default style of the <see cref="DSFreeDiskSpaceDialog"/> class.
		/// </summary>
		static DSFreeDiskSpaceDialog()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(DSFreeDiskSpaceDialog), new FrameworkPropertyMetadata(typeof(DSFreeDiskSpaceDialog)));
		}

		public DSFreeDiskSpaceDialog()
		{
			// The service is looked up by its type. If it is not a
			// SiCLowStorageCapacityMonitoredService the dialog gets no drives and no temp
			// directory.
			AssociatedService = SiCServicesMonitorManager.Instance.GetServiceByType((int)SiEServiceType.LowStorageCapacity) as SiCLowStorageCapacityMonitoredService;

			ChangeAllFilesCommand = new SiCRelayCommand(new Action<object>(ExecuteChangeAllFilesCommand));
			ConfirmButtonClickedCommand = new SiCRelayCommand(new Action<object>(ExecuteConfirmButtonClickedCommand));
			CancelButtonClickedCommand = new SiCRelayCommand(new Action<object>(ExecuteCancelButtonClickedCommand));
			SortCommand = new SiCRelayCommand(new Action<object>(ExecuteSortCommand));

			Files = new ObservableCollection<DSFileListEntry>();
			SelectedFiles = new ObservableCollection<DSFileListEntry>();

			DriveNames = new List<string>();
			TempFileNames = new Dictionary<int, string>();

			if (AssociatedService != null)
			{
				if (AssociatedService.DriveNames != null)
				{
					foreach (var name in AssociatedService.DriveNames)
					{
						DriveNames.Add(name);

						// Count - 1 is the index of the name just added: drives C and D get keys 0
						// and 1.
						TempFileNames.Add(DriveNames.Count - 1, TempFileNameFromDrive(name));
					}
				}

				var executionPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
				TempDirectory = Path.Combine(executionPath, "tmp");
			}


			// Removes temp files left by an earlier dialog, so the first search per drive runs the
			// native finder again. When TempDirectory is null, Directory.Exists is false and
			// nothing happens.
			DeleteTempFiles();

			// Cleanup of the native finder and temp files runs on unload.
			Unloaded += OnUnloaded;

			Logging.LogInfo("Opening FreeDiskSpaceDialog");
		}

		private void SearchFiles()
		{
			// A search needs both a time span and a drive.
			if (SelectedTimeSpanIndex < 0 || SelectedDriveIndex < 0)
			{
				return;
			}

			// Refreshes capacity and free space, and returns the drive name, or an empty string
			// when the drive can't be read.
			var drive = UpdateDriveInformation();
			if (string.IsNullOrEmpty(drive))
			{
				ShowWarning(VelbeTraWrapper.GetStringResource("String_IDS_FileSearchFailed"));
				return;
			}

			Logging.LogInfo("Start searching for Files on Drive " + drive);

			// Clears the old results and resets the capacities before the async search, so stale
			// entries and sizes don't stay on screen.
			Files.Clear();
			SelectedFiles.Clear();
			AllFilesSelected = false;
			UpdateCapacities();

			IsSearchingForFiles = true;

			// Not awaited. SearchFilesAsync and ReadLogFile reset IsSearchingForFiles when they
			// finish.
			SearchFilesAsync(drive, TimeSpanToDays);
		}

		private async Task SearchFilesAsync(string drive, int days)
		{
			if (String.IsNullOrEmpty(drive) || days < 0)
			{
				return;
			}

			// The temp file name comes from the drive index, not the drive name.
			if (TempFileNames.TryGetValue(SelectedDriveIndex, out string tempFileName))
			{
				TempFilePath = Path.Combine(TempDirectory, tempFileName);
			}
			else
			{
				return;
			}

			// A drive change during the awaits below sets TempFilePath anew, so this search writes to
			// the path of its own drive.
			var tempFilePath = TempFilePath;

			// An existing file means an earlier search of this drive in this dialog already wrote
			// results, so the native search is skipped and only the file is read.
			if (!File.Exists(TempFilePath))
			{
				char chosenDrive;
				try
				{
					// char.Parse accepts exactly one character, so a drive name of any other
					// length ends the search here.
					chosenDrive = char.Parse(drive);
				}
				catch (FormatException e)
				{
					Logging.LogError(e.Message);
					return;
				}

				try
				{
					Directory.CreateDirectory(TempDirectory);
					// Creates an empty file first, so the native side writes to a path that
					// already exists.
					File.Create(TempFilePath).Dispose();
				}
				catch (Exception e)
				{
					Logging.LogError(e.Message);
					ShowWarning(VelbeTraWrapper.GetStringResource("String_IDS_FileSearchFailed"));
					IsSearchingForFiles = false;
					return;
				}

				try
				{
					// IsValid is false when the native library couldn't create a finder.
					if (!FileHandler.IsValid)
					{
						ShowWarning(VelbeTraWrapper.GetStringResource("String_IDS_FileSearchFailed"));
						IsSearchingForFiles = false;
						return;
					}

					// Waits in 100 ms steps until the finder accepts a new search, for example
					// while a previous one is still stopping.
					while (!FileHandler.CanStartFileSearch())
					{
						await Task.Run(() =>
						{
							Thread.Sleep(100);
						});
					}

					await Task.Run(() => FileHandler.SearchFiles(chosenDrive));
					// Filter Files to write results to file that will be read upon next request for User
					await Task.Run(() => FileHandler.FilterAndWriteResults(30, tempFilePath));
				}
				catch (DllNotFoundException e)
				{
					Logging.LogError(e.Message);
					ShowWarning(VelbeTraWrapper.GetStringResource("String_IDS_FileSearchFailed"));
					IsSearchingForFiles = false;
					return;
				}
				catch (EntryPointNotFoundException e)
				{
					Logging.LogError(e.Message);
					ShowWarning(VelbeTraWrapper.GetStringResource("String_IDS_FileSearchFailed"));
					IsSearchingForFiles = false;
					return;
				}
			}

			// Runs on a pool thread; ReadLogFile sends every UI change through the Dispatcher.
			await Task.Run(() => ReadLogFile(days));

			IsSearchingForFiles = false;

			Logging.LogInfo($"Found {Files.Count} Files on Drive {drive}");
		}

		/// <summary>
		/// Runs off the UI thread, so every change to the collections and the dependency properties
		/// is dispatched. It expects a JSON array whose items convert to RootObject, each with Data
		/// entries that hold FoundCases.
		/// </summary>
		private void ReadLogFile(int days)
		{
			if (!File.Exists(TempFilePath))
			{
				Dispatcher.BeginInvoke(new Action(() => {
					ShowWarning(VelbeTraWrapper.GetStringResource("String_IDS_FileSearchFailed"));
				}), DispatcherPriority.Normal, null);

				return;
			}

			// Queued with BeginInvoke at Normal priority, so it runs before the Invoke calls
			// below, which use the same priority.
			Dispatcher.BeginInvoke(new Action(() => {
				Files.Clear();
			}), DispatcherPriority.Normal, null);

			var filesToAdd = new List<DSFileListEntry>();

			var dayDouble = Convert.ToDouble(days);
			var now = DateTime.Now;
			try
			{
				string jsonText = File.ReadAllText(TempFilePath);
				if (string.IsNullOrEmpty(jsonText))
				{
					Dispatcher.BeginInvoke(new Action(() => {
						ShowWarning(VelbeTraWrapper.GetStringResource("String_IDS_FileSearchFailed"));
					}), DispatcherPriority.Normal, null);

					return;
				}

				var parsedJson = JsonConvert.DeserializeObject(jsonText);
				if (parsedJson is JArray jsonArray)
				{
					foreach (var logbook in jsonArray)
					{
						RootObject root = logbook.ToObject<RootObject>();

						foreach (var datum in root.Data)
						{
							foreach (var foundCase in datum.FoundCases)
							{
								// Only files older than the selected number of days are listed
								if ((now - foundCase.LastModified).TotalDays >= dayDouble)
								{
									// Replaces the placeholder patient name with the localized
									// "unknown" text.
									if (foundCase.PatientName.Equals("%%%UNKNOWN%%%"))
									{
										foundCase.PatientName = VelbeTraWrapper.GetStringResource("String_IDS_Unknown");
									}

									var tempFile = new DSFileListEntry(
										foundCase.PatientName,
										foundCase.CaseName,
										foundCase.LastModified,
										foundCase.TotalSize,
										foundCase.EntFilePaths);

									// Subscribing lets each checkbox toggle update SelectedFiles
									// and the capacities.
									tempFile.PropertyChanged += FileListEntry_PropertyChanged;

									filesToAdd.Add(tempFile);
								}
							}
						}
					}
				}
			}
			catch (JsonSerializationException e)
			{
				Logging.LogError(e.Message);
				Dispatcher.BeginInvoke(new Action(() => {
					ShowWarning(VelbeTraWrapper.GetStringResource("String_IDS_FileSearchFailed"));
				}), DispatcherPriority.Normal, null);
			}
			catch (Exception e)
			{
				// Entries parsed before an exception stay in filesToAdd and are still added below.
				Logging.LogError(e.Message);
				Dispatcher.BeginInvoke(new Action(() => {
					ShowWarning(VelbeTraWrapper.GetStringResource("String_IDS_FileSearchFailed"));
				}), DispatcherPriority.Normal, null);
			}

			// Only entries that already have IsSelected set go into SelectedFiles.
			Dispatcher.Invoke(new Action(() => {
				filesToAdd.ForEach(file => {
					Files.Add(file);

					if (file.IsSelected)
					{
						SelectedFiles.Add(file);
					}
				});

				IsSearchingForFiles = false;
			}), DispatcherPriority.Normal);

			// Must run after the previous Invoke, because OrderFileList returns early while
			// IsSearchingForFiles is still true.
			Dispatcher.Invoke(new Action(() => {
				OrderFileList();
				AllFilesSelected = true;
				UpdateCapacities();
			}), DispatcherPriority.Normal);
		}

		/// <summary>
		/// Started from the confirm command on the UI thread. Removals are collected in
		/// removedFiles and applied after the loop, so SelectedFiles is not changed while the loop
		/// enumerates it.
		/// </summary>
		private async Task DeleteFilesAsync(CancellationToken cancellationToken)
		{
			Logging.LogInfo($"Starting deletion of {SelectedFiles.Count} files");

			FileDeletionRunning = true;

			var wasCancelled = false;
			var removedFiles = new ObservableCollection<DSFileListEntry>();
			var numberOfSkippedFiles = 0;
			var numberOfFilesToDelete = SelectedFiles.Count;
			foreach (var file in SelectedFiles)
			{
				// Checked before each entry. The summary reports how many entries were removed out
				// of the total, such as 3 of 10.
				if (cancellationToken.IsCancellationRequested)
				{
					DSMessageBoxManager.Instance.ShowDialog(
						null,
						VelbeTraWrapper.GetStringResource("String_IDS_FileDeletionCancelled"),
						VelbeTraWrapper.GetStringResource("String_IDS_FileDeletionCancelledBeginning") + removedFiles.Count + VelbeTraWrapper.GetStringResource("String_IDS_FileDeletionCancelledMiddle") + numberOfFilesToDelete + VelbeTraWrapper.GetStringResource("String_IDS_FileDeletionCancelledEnd"),
						false,
						DSMessageBoxControl.Icons.Default,
						"Ok",
						null,
						-1,
						false);

					wasCancelled = true;
					break;
				}

				try
				{
					// Passes all paths of one entry together. A true result counts the whole entry
					// as removed.
					var deletionSuccess = await Task.Run(() => ManagedEntFileHandler.DeleteFilesAtomic(file.FilePaths, file.FilePaths.Length));
					// Only after all files are deleted we can remove them from database and FileList, otherwise we might miss not deleted Files when Application crashes
					if (deletionSuccess)
					{
						removedFiles.Add(file);

						// Progress indicator for deleting Files
						var progressDescription = !string.IsNullOrEmpty(file.PatientName) ? file.PatientName + ", " + file.CaseName : file.CaseName;
						// Moves the wait dialog's progress to the number of entries removed so far
						// and names the current entry.
						Dispatcher.Invoke(new Action(() =>
						{
							DSMessageBoxManager.Instance.Update(null, null, DSMessageBoxControl.Icons.Invalid, removedFiles.Count, progressDescription);
						}), DispatcherPriority.Normal);
						continue;
					}

					// A false result leaves the entry in the lists and counts it as skipped.
					++numberOfSkippedFiles;
				}
				catch (DllNotFoundException e)
				{
					Logging.LogError(e.Message);
					// A native load failure ends the deletion. Entries already removed stay
					// listed, because the cleanup below is skipped.
					FileDeletionRunning = false;
					ShowWarning(VelbeTraWrapper.GetStringResource("String_IDS_FileDeletionFailed"));
					return;
				}
				catch (EntryPointNotFoundException e)
				{
					Logging.LogError(e.Message);
					FileDeletionRunning = false;
					ShowWarning(VelbeTraWrapper.GetStringResource("String_IDS_FileDeletionFailed"));
					return;
				}
			}

			FileDeletionRunning = false;

			Dispatcher.Invoke(new Action(() => {
				foreach (var removedFile in removedFiles)
				{
					Files.Remove(removedFile);
					SelectedFiles.Remove(removedFile);
				}

				// The check requires at least one file, so an empty list reports not all selected.
				AllFilesSelected = Files.Count > 0 && Files.Count == SelectedFiles.Count;

				// Reads the new free space from the drive first; UpdateCapacities then adds what
				// is still selected.
				UpdateDriveInformation();
				UpdateCapacities();

			}), DispatcherPriority.Normal);

			// Ensure the confirm dialog closes, if it has not been cancelled already
			if (!wasCancelled)
			{
				// Closes the wait dialog when the deletion finished without cancellation.
				DSMessageBoxManager.Instance.SetDialogResult(true);
			}

			// Reports skipped entries as a count out of the total, such as 2 of 10.
			if (numberOfSkippedFiles > 0)
			{
				ShowWarning(numberOfSkippedFiles + VelbeTraWrapper.GetStringResource("String_IDS_SomeFilesNotDeletedBeginning") + numberOfFilesToDelete + VelbeTraWrapper.GetStringResource("String_IDS_SomeFilesNotDeletedEnd"));
			}

			Logging.LogInfo($"Deleted {numberOfFilesToDelete - numberOfSkippedFiles} files, skipped {numberOfSkippedFiles} files");
			// Drops this drive's temp file, so the next search of the drive runs the native finder
			// instead of reading results that include deleted files.
			DeleteCurrentTempFile();
		}

		/// <summary>
		/// Wakes once a second until the token is cancelled, so it stops at most one second after
		/// cancellation. After 75 s the message reads "01:15, C:" for drive C.
		/// </summary>
		private async Task UpdateDurationAsync(CancellationToken cancellationToken)
		{
			DateTime startTime = DateTime.Now;
			while(!cancellationToken.IsCancellationRequested)
			{
				await Task.Run(() =>
				{
					Thread.Sleep(1000);
				});

				if (FileDeletionRunning)
				{
					var timeSpan = DateTime.Now - startTime;
					var message = TimeSpanToMinutesSeconds(timeSpan) + ", " + CurrentDisk + ":";
					Dispatcher.Invoke(new Action(() =>
					{
						DSMessageBoxManager.Instance.Update(null, message, DSMessageBoxControl.Icons.Invalid, null, "");
					}), DispatcherPriority.Normal);
				}
			}
		}

		private string UpdateDriveInformation()
		{
			// Checks only the upper bound; callers reach this only after a nonnegative drive index
			// was chosen.
			if (AssociatedService?.DriveNames != null && SelectedDriveIndex < AssociatedService.DriveNames.Count)
			{
				var driveName = AssociatedService.DriveNames[SelectedDriveIndex];

				if (string.IsNullOrEmpty(driveName))
				{
					return string.Empty;
				}

				long diskCapacity;
				long currentFreeSpace;

				try
				{
					// A drive that is not ready, such as an empty removable drive, throws IOException.
					DriveInfo driveInfo = new DriveInfo(driveName);
					diskCapacity = driveInfo.TotalSize;
					currentFreeSpace = driveInfo.AvailableFreeSpace;
				}
				catch (ArgumentException e)
				{
					Logging.LogError(e.Message);
					return string.Empty;
				}
				catch (IOException e)
				{
					Logging.LogError(e.Message);
					return string.Empty;
				}

				CurrentDisk = driveName;
				CurrentFreeSpace = currentFreeSpace;
				// Potential equals current until UpdateCapacities adds the selected sizes.
				PotentialFreeSpace = CurrentFreeSpace;
				DiskCapacity = diskCapacity;

				return CurrentDisk;
			}

			return string.Empty;
		}

		/// <summary>
		/// Maps each space's share of the disk linearly into its indicator range. With DiskCapacity
		/// 1000, CurrentFreeSpace 250 gives 0.25*200+200 = 250. A PotentialFreeSpace of 500 gives
		/// 0.5*180+270 = 360. Values outside the range are clamped by the property setters.
		/// </summary>
		private void UpdateCapacities()
		{
			long additionalFreeSpace = 0;

			foreach (var file in SelectedFiles)
			{
				additionalFreeSpace += file.FileSize;
			}

			AdditionalFreeSpace = additionalFreeSpace;
			PotentialFreeSpace = CurrentFreeSpace + additionalFreeSpace;

			double currentFreeSpacePercent = (double)CurrentFreeSpace / DiskCapacity;
			double potentialFreeSpacePercent = (double)PotentialFreeSpace / DiskCapacity;

			CurrentFreeSpaceVisualizerIndicator = (int)(currentFreeSpacePercent * (CurrentFreeSpaceVisualizerMaximum - CurrentFreeSpaceVisualizerMinimum) + CurrentFreeSpaceVisualizerMinimum);
			PotentialFreeSpaceVisualizerIndicator = (int)(potentialFreeSpacePercent * (PotentialFreeSpaceVisualizerMaximum - PotentialFreeSpaceVisualizerMinimum) + PotentialFreeSpaceVisualizerMinimum);
		}

		/// <summary>
		/// Unsubscribes first, so cleanup runs only once. The search is cancelled before the wait,
		/// so the wait doesn't last a whole search. The handler is disposed only after the finder
		/// reports it is idle.
		/// </summary>
		public async void OnUnloaded(object sender, RoutedEventArgs e)
		{
			Unloaded -= OnUnloaded;

			Logging.LogInfo("Closing FreeDiskSpaceDialog");

			DSSortableListHeaderItem.RemoveInstances();

			try
			{
				// Accessing FileHandler here also makes sure _fileHandler is set before
				// DeleteFileHandlerAsync disposes it.
				FileHandler.CancelFileSearch();
			}
			catch (DllNotFoundException exception)
			{
				Logging.LogError(exception.Message);
			}
			catch (EntryPointNotFoundException exception)
			{
				Logging.LogError(exception.Message);
			}
			try
			{
				while (!FileHandler.CanStartFileSearch())
				{
					await Task.Run(() =>
					{
						Thread.Sleep(100);
					});
				}
			}
			catch (DllNotFoundException exception)
			{
				Logging.LogError(exception.Message);
			}
			catch (EntryPointNotFoundException exception)
			{
				Logging.LogError(exception.Message);
			}

			await DeleteFileHandlerAsync();

			// Removes every temp file, so a reopened dialog searches again.
			DeleteTempFiles();

			Logging.LogInfo("Deleted Tempfiles from FreeDiskSpaceDialog");
		}

		/// <summary>
		/// Reacts only to IsSelected. Removing before re-adding keeps one copy of each entry, and a
		/// toggled entry moves to the end of SelectedFiles.
		/// </summary>
		private void FileListEntry_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (sender is DSFileListEntry tempFile)
			{
				if (e.PropertyName == "IsSelected")
				{
					SelectedFiles.Remove(tempFile);

					if (tempFile.IsSelected)
					{
						SelectedFiles.Add(tempFile);
					}

					AllFilesSelected = SelectedFiles.Count == Files.Count;

					UpdateCapacities();
				}
			}
		}

		/// <summary>
		/// Non-modal warning with a single OK button. The title defaults to the localized error
		/// text.
		/// </summary>
		private void ShowWarning(string message, string title = "")
		{
			if (string.IsNullOrEmpty(title))
			{
				title = VelbeTraWrapper.GetStringResource("String_IDS_Error");
			}

			DSMessageBoxManager.Instance.Show(
				null,
				title,
				message,
				false,
				DSMessageBoxControl.Icons.Warning,
				VelbeTraWrapper.GetStringResource("String_IDS_StatusOK"),
				null,
				-1,
				false);
		}

		/// <summary>
		/// Uses only the minutes and seconds parts, so hours drop out: 1 h 2 min 5 s gives "02:05",
		/// and 9 min 5 s gives "09:05".
		/// </summary>
		private string TimeSpanToMinutesSeconds(TimeSpan timeSpan)
		{
			var minuteString = timeSpan.Minutes > 9 ? timeSpan.Minutes.ToString() : $"0{timeSpan.Minutes}";
			var secondString = timeSpan.Seconds > 9 ? timeSpan.Seconds.ToString() : $"0{timeSpan.Seconds}";

			return minuteString + ":" + secondString;
		}

		/// <summary>
		/// Insertion sort: it takes entries from the front of Files one by one and inserts each
		/// into orderedFiles. It skips work while a search runs, when the list is empty, or when
		/// the metric is None.
		/// </summary>
		private void OrderFileList()
		{
			if (IsSearchingForFiles ||
				Files.Count < 1 ||
				OrderMetric == OrderMetrics.None)
			{
				return;
			}

			bool isAscending =
				OrderMetric == OrderMetrics.CaseNameAscending ||
				OrderMetric == OrderMetrics.DateAscending ||
				OrderMetric == OrderMetrics.FileSizeAscending ||
				OrderMetric == OrderMetrics.PatientNameAscending;

			var orderedFiles = new List<DSFileListEntry>();

			// Each RemoveAt raises a collection change, so bound views see the list drain and then
			// refill.
			while (Files.Count > 0)
			{
				var file = Files[0];
				if (orderedFiles.Count < 1)
				{
					orderedFiles.Add(file);
					Files.RemoveAt(0);
					continue;
				}

				var insertionIndex = orderedFiles.Count;

				var index = 0;
				foreach (var orderedFile in orderedFiles)
				{
					var metric1 = string.Empty;
					var metric2 = string.Empty;

					switch (OrderMetric)
					{
						case OrderMetrics.CaseNameAscending:
						case OrderMetrics.CaseNameDescending:
							metric1 = file.CaseName;
							metric2 = orderedFile.CaseName;
							break;
						case OrderMetrics.DateAscending:
						case OrderMetrics.DateDescending:
							// Tick counts are compared as text, which matches numeric order when
							// both have the same number of digits.
							metric1 = file.Date.Ticks.ToString();
							metric2 = orderedFile.Date.Ticks.ToString();
							break;
						case OrderMetrics.FileSizeAscending:
						case OrderMetrics.FileSizeDescending:
							// Zero-padding to 19 digits makes text order match numeric order for
							// nonnegative sizes: 5 becomes "0000000000000000005" and sorts before
							// 40.
							metric1 = file.FileSize.ToString($"D{19}");
							metric2 = orderedFile.FileSize.ToString($"D{19}");
							break;
						case OrderMetrics.PatientNameAscending:
						case OrderMetrics.PatientNameDescending:
							metric1 = file.PatientName;
							metric2 = orderedFile.PatientName;
							break;
						case OrderMetrics.None:
							break;
					}

					// string.Compare uses the current culture.
					var comparison = string.Compare(metric1, metric2);

					if (isAscending)
					{
						// An equal or larger key moves past the existing entry. Insertion happens
						// before the first strictly larger one.
						if (comparison >= 0)
						{
							index++;
							continue;
						}

						insertionIndex = index;
						break;
					}

					if (comparison > 0)
					{
						insertionIndex = index;
						break;
					}

					index++;
				}

				// Inserting at insertionIndex keeps the list sorted at every step. In ascending
				// mode an element equal to existing ones goes after them, so equal keys keep their
				// original relative order. In descending mode equal keys also go after them,
				// because the loop only stops before an entry with a strictly smaller key.
				orderedFiles.Insert(insertionIndex, file);
				Files.RemoveAt(0);
			}

			// Clear selected files, but keep the selection
			SelectedFiles.Clear();
			// Refills Files in sorted order and rebuilds SelectedFiles in the same order from each
			// entry's IsSelected flag.
			orderedFiles.ForEach(file => {
				Files.Add(file);

				if (file.IsSelected)
				{
					SelectedFiles.Add(file);
				}
			});
		}

		/// <summary>
		/// Deletes each file in the temp folder, then the folder. The first failure, including a
		/// subfolder that blocks the non-recursive Directory.Delete, is logged and ends the
		/// cleanup.
		/// </summary>
		private void DeleteTempFiles()
		{
			if (Directory.Exists(TempDirectory))
			{
				try
				{
					var existingFiles = Directory.GetFiles(TempDirectory);
					foreach (var tempFilePath in existingFiles)
					{
						File.Delete(tempFilePath);
					}

					Directory.Delete(TempDirectory);
				}
				catch (Exception e)
				{
					Logging.LogError(e.Message);
				}
			}
		}

		/// <summary>
		/// Removes only the file of the last searched drive; the other drives keep their cached
		/// results.
		/// </summary>
		private void DeleteCurrentTempFile()
		{
			if (TempFilePath != null && File.Exists(TempFilePath))
			{
				try
				{
					File.Delete(TempFilePath);
				}
				catch (Exception e)
				{
					Logging.LogError(e.Message);
				}
			}
		}

		/// <summary>
		/// Drive "C" gives "entfilestmp_C.json".
		/// </summary>
		private string TempFileNameFromDrive(string drive) => "entfilestmp_" + drive + ".json";

		/// <summary>
		/// Owns one native finder handle. IntPtr.Zero means there is no finder, and IsValid reports
		/// that. DllImport loads the library on first call, so the constructor catches load and
		/// entry-point failures.
		/// </summary>
		private class ManagedEntFileHandler : IDisposable
		{
			#region External DLL Functions

			[DllImport("EntFileFinder.dll")]
			private static extern IntPtr CreateEntFilesFinder();

			[DllImport("EntFileFinder.dll")]
			private static extern void DisposeEntFilesFinder(IntPtr entFilesFinder);

			[DllImport("EntFileFinder.dll")]
			private static extern bool CanStartFileSearch(IntPtr entFilesFinder);

			[DllImport("EntFileFinder.dll")]
			private static extern void SearchFiles(IntPtr entFilesFinder, char drive);

			[DllImport("EntFileFinder.dll")]
			private static extern void CancelFileSearch(IntPtr entFilesFinder);

			[DllImport("EntFileFinder.dll")]
			private static extern void FilterAndWriteResults(IntPtr entFilesFinder, int days, string path);

			/// <summary>
			/// Static and independent of any finder, so DeleteFilesAsync calls it without a handler
			/// instance.
			/// </summary>
			[DllImport("EntFileFinder.dll")]
			public static extern bool DeleteFilesAtomic(string[] paths, int numberOfPaths);

			#endregion External DLL Functions

			private IntPtr NativeEntFilesFinder { get; set; }

			public bool IsValid => NativeEntFilesFinder != IntPtr.Zero;

			public ManagedEntFileHandler()
			{
				try
				{
					NativeEntFilesFinder = CreateEntFilesFinder();
				}
				catch (DllNotFoundException e)
				{
					Logging.LogError(e.Message);
					NativeEntFilesFinder = IntPtr.Zero;
				}
				catch (EntryPointNotFoundException e)
				{
					Logging.LogError(e.Message);
					NativeEntFilesFinder = IntPtr.Zero;
				}
			}

			/// <summary>
			/// Frees the native finder if Dispose was never called.
			/// </summary>
			~ManagedEntFileHandler()
			{
				Dispose(false);
			}

			/// <summary>
			/// Zeroing the handle after freeing it makes repeated calls harmless.
			/// </summary>
			protected virtual void Dispose(bool disposing)
			{
				if (NativeEntFilesFinder != IntPtr.Zero)
				{
					try
					{
						DisposeEntFilesFinder(NativeEntFilesFinder);
					}
					catch (DllNotFoundException e)
					{
						Logging.LogError(e.Message);
					}
					catch (EntryPointNotFoundException e)
					{
						Logging.LogError(e.Message);
					}

					NativeEntFilesFinder = IntPtr.Zero;
				}

				if (disposing)
				{
					GC.SuppressFinalize(this);
				}
			}

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}

			#region C++ Function Wrapper

			/// <summary>
			/// These wrappers pass the current handle, which is IntPtr.Zero after Dispose.
			/// </summary>
			public bool CanStartFileSearch()
			{
				return CanStartFileSearch(NativeEntFilesFinder);
			}

			public void SearchFiles(char drive)
			{
				SearchFiles(NativeEntFilesFinder, drive);
			}

			public void CancelFileSearch()
			{
				CancelFileSearch(NativeEntFilesFinder);
			}

			public void FilterAndWriteResults(int days, string path)
			{
				FilterAndWriteResults(NativeEntFilesFinder, days, path);
			}

			#endregion C++ Function Wrapper
		}
	}
}
