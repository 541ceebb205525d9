/*
 * Builds the row objects that the dashboard's lists bind to, and handles the sync button on each
 * device row. LogRow.From turns a LogRecord into display strings and badge colours, mapping
 * numeric status codes to check-in or check-out. DeviceRow holds a device's connection status and
 * sync progress. Its StatusText and IsSyncing setters re-raise change notifications for every flag
 * derived from them. FetchedUserRow raises a change only for its selection. The click handler
 * reads the DeviceRow from the button's Tag, confirms the device can be reached, and only then
 * starts the sync.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalsaVia.Models;
using JalsaVia.Services;

namespace JalsaVia.Windows;

public partial class DashboardWindow : Window
{
	private async void BtnSyncDevice_Click(object sender, RoutedEventArgs e)
	{
		// Marking the routed click handled stops parent elements from handling the same click,
		// such as a list row that would otherwise react to it.
		e.Handled = true;
		// Rows built from a discovered device have no Device, so clicking sync on them does
		// nothing.
		DeviceRow? row = (sender as Button)?.Tag as DeviceRow;
		if (row?.Device == null)
		{
			return;
		}
		// The reachability check runs before the sync and can cancel it; a false result ends the
		// handler without syncing.
		if (!await EnsureDeviceReachableForActionAsync(row.Device))
		{
			return;
		}
		await SyncDeviceAsync(row.Device);
	}
}

/// <summary>
/// One read-only display snapshot of a log record; it has no change notification, so a changed
/// record needs a new row.
/// </summary>
public class LogRow
{
	/// <summary>
	/// Brushes are static and shared by every row: green tones for check-in, red tones for
	/// everything else.
	/// </summary>
	private static readonly Brush InBg = new SolidColorBrush(Color.FromRgb(209, 250, 229));

	private static readonly Brush InFg = new SolidColorBrush(Color.FromRgb(6, 95, 70));

	private static readonly Brush OutBg = new SolidColorBrush(Color.FromRgb(254, 226, 226));

	private static readonly Brush OutFg = new SolidColorBrush(Color.FromRgb(153, 27, 27));

	private const string StatusIn = "Check-In";

	private const string StatusOut = "Check-Out";

	public DateTime Timestamp { get; set; }

	public string TimestampDisplay { get; set; }

	public string DeviceDisplay { get; set; }

	public string NameDisplay { get; set; }

	public string UserIdDisplay { get; set; }

	public int RawStatus { get; set; }

	public string TypeText { get; set; }

	public string StatusDisplay { get; set; }

	public string SyncStatus { get; set; }

	public Brush TypeBg { get; set; }

	public Brush TypeFg { get; set; }

	public static LogRow From(LogRecord log)
	{
		string typeText = MapStatusToText(log.Status);
		string statusDisplay = FormatStatusForDisplay(log.Status);
		// Any status that is not Check-In, including unknown "STATUS n" codes, gets the check-out
		// colours.
		bool isIn = string.Equals(typeText, StatusIn, StringComparison.OrdinalIgnoreCase);
		DateTime timestamp = DateTime.MinValue;
		if (!string.IsNullOrWhiteSpace(log.Timestamp))
		{
			// With a null provider the current culture is used. A failed parse leaves timestamp at
			// DateTime.MinValue, which the code below treats as "no time". RoundtripKind marks a
			// trailing 'Z' as UTC.
			DateTime.TryParse(log.Timestamp, null, DateTimeStyles.RoundtripKind, out timestamp);
		}
		// Only UTC times are converted; local or unspecified times are shown as parsed.
		if (timestamp != DateTime.MinValue && timestamp.Kind == DateTimeKind.Utc)
		{
			timestamp = timestamp.ToLocalTime();
		}
		// When parsing failed, TimestampDisplay shows the raw text, or "-" if it was null.
		return new LogRow
		{
			Timestamp = timestamp,
			TimestampDisplay = ((timestamp != DateTime.MinValue) ? timestamp.ToString("dd-MM-yyyy HH:mm:ss") : (log.Timestamp ?? "-")),
			DeviceDisplay = (string.IsNullOrWhiteSpace(log.DeviceId) ? "-" : log.DeviceId.Trim()),
			NameDisplay = FormatLogNameForDisplay(log),
			UserIdDisplay = ((log.UserId > 0) ? log.UserId.ToString() : "-"),
			RawStatus = log.Status,
			TypeText = typeText,
			StatusDisplay = statusDisplay,
			SyncStatus = (log.SyncStatus ?? "-"),
			TypeBg = (isIn ? InBg : OutBg),
			TypeFg = (isIn ? InFg : OutFg)
		};
	}

	internal static string MapStatusToText(int status)
	{
		switch (status)
		{
		default:
			// Codes 1, 2, 5 and 101 mean check-out. Any other code, e.g. 7, becomes "STATUS 7" in
			// invariant culture.
			if (status == 1 || status == 2 || status == 5 || status == 101)
			{
				return StatusOut;
			}
			return "STATUS " + status.ToString(CultureInfo.InvariantCulture);
		case 0:
		case 3:
		case 4:
			return StatusIn;
		}
	}

	/// <summary>
	/// Shortens the mapped text to "IN" or "OUT"; unknown codes pass through unchanged as "STATUS
	/// n".
	/// </summary>
	internal static string FormatStatusForDisplay(int status)
	{
		string typeText = MapStatusToText(status);
		if (string.Equals(typeText, StatusIn, StringComparison.OrdinalIgnoreCase))
		{
			return "IN";
		}
		if (string.Equals(typeText, StatusOut, StringComparison.OrdinalIgnoreCase))
		{
			return "OUT";
		}
		return typeText;
	}

	internal static string FormatLogNameForDisplay(LogRecord? log)
	{
		// A null log and any placeholder name both end up as "-".
		string name = ((log != null && IsRealUserName(log.Name, log.UserId)) ? log.Name.Trim() : string.Empty);
		if (!string.IsNullOrWhiteSpace(name))
		{
			return name;
		}
		return "-";
	}

	/// <summary>
	/// Rejects names that are blank or are placeholders: "Unknown", "Employee {id}", the id itself,
	/// or any number equal to the id. For id 42, " employee 42 " and "0042" are both rejected.
	/// Names that pass these checks are still rejected if IsGarbledName flags them.
	/// </summary>
	private static bool IsRealUserName(string? name, long userId)
	{
		if (string.IsNullOrWhiteSpace(name))
		{
			return false;
		}
		string trimmed = name.Trim();
		if (!string.Equals(trimmed, "Unknown", StringComparison.OrdinalIgnoreCase) && !string.Equals(trimmed, "Employee " + userId.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase) && !string.Equals(trimmed, userId.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase))
		{
			if (!long.TryParse(trimmed, out var number) || number != userId)
			{
				return !BiometricAttendanceStore.IsGarbledName(trimmed);
			}
		}
		return false;
	}
}
/// <summary>
/// A device list row that either wraps a configured Device or a DiscoveredDevice found on the
/// network; it notifies bindings as status and sync state change.
/// </summary>
public class DeviceRow : INotifyPropertyChanged
{
	private static readonly Brush SuccessBg = new SolidColorBrush(Color.FromRgb(220, 252, 231));

	private static readonly Brush SuccessFg = new SolidColorBrush(Color.FromRgb(22, 101, 52));

	private static readonly Brush InfoBg = new SolidColorBrush(Color.FromRgb(239, 246, 255));

	private static readonly Brush InfoFg = new SolidColorBrush(Color.FromRgb(29, 78, 216));

	private static readonly Brush ErrorBg = new SolidColorBrush(Color.FromRgb(254, 226, 226));

	private static readonly Brush ErrorFg = new SolidColorBrush(Color.FromRgb(153, 27, 27));

	private string _statusText;

	private Brush _statusBg;

	private Brush _statusFg;

	private bool _isSyncing;

	private int _syncProgress;

	private string _syncLabel;

	private string _syncError;

	private void Notify(string name)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}

	public event PropertyChangedEventHandler? PropertyChanged;

	public Device? Device { get; set; }

	public DiscoveredDevice? Discovered { get; set; }

	public string PrimaryName { get; set; }

	public string IpAddress { get; set; }

	public string LastSyncDisplay { get; set; }

	/// <summary>
	/// Fetching users is offered only for devices whose NormalizedWay is "ESSL".
	/// </summary>
	public bool SupportsFetchUsers => Device?.NormalizedWay == "ESSL";

	public bool ShowFetchUsers => SupportsFetchUsers;

	public string? StatusText
	{
		get
		{
			return _statusText;
		}
		set
		{
			// Every property derived from the status text is notified here. A new derived property
			// must be added to this list, or the UI will not refresh it.
			_statusText = value;
			Notify("StatusText");
			Notify("IsError");
			Notify("IsNotError");
			Notify("IsInUse");
			Notify("ShowFetchUsers");
			Notify("CanSync");
			Notify("ShowErrorBadge");
			Notify("ShowLastSync");
		}
	}

	public bool IsError
	{
		get
		{
			// Only configured rows can be in error; a discovered-only row with "Error" text still
			// reports false.
			if (_statusText == "Error")
			{
				return Device != null;
			}
			return false;
		}
	}

	public bool IsNotError => !IsError;

	public bool IsInUse
	{
		get
		{
			if (_statusText == "In Use")
			{
				return Device != null;
			}
			return false;
		}
	}

	/// <summary>
	/// While not syncing, the error badge and the last-sync text are mutually exclusive; during a
	/// sync both are hidden.
	/// </summary>
	public bool ShowErrorBadge => IsNotSyncing && (IsError || IsInUse);

	public bool ShowLastSync => IsNotSyncing && IsNotError && !IsInUse;

	public Brush? StatusBg
	{
		get
		{
			return _statusBg;
		}
		set
		{
			_statusBg = value;
			Notify("StatusBg");
		}
	}

	public Brush? StatusFg
	{
		get
		{
			return _statusFg;
		}
		set
		{
			_statusFg = value;
			Notify("StatusFg");
		}
	}

	public bool IsSyncing
	{
		get
		{
			return _isSyncing;
		}
		set
		{
			_isSyncing = value;
			Notify("IsSyncing");
			Notify("IsNotSyncing");
			Notify("CanSync");
			Notify("ShowErrorBadge");
			Notify("ShowLastSync");
		}
	}

	public bool IsNotSyncing => !_isSyncing;

	public bool CanSync
	{
		get
		{
			if (!_isSyncing)
			{
				return IsNotError;
			}
			return false;
		}
	}

	public int SyncProgress
	{
		get
		{
			return _syncProgress;
		}
		set
		{
			// Values are clamped to 0–100, e.g. 150 becomes 100 and -5 becomes 0. Nothing is
			// notified when the clamped value is unchanged.
			int clamped = Math.Max(0, Math.Min(100, value));
			if (_syncProgress != clamped)
			{
				_syncProgress = clamped;
				Notify("SyncProgress");
				Notify("SyncPercentText");
			}
		}
	}

	public string SyncPercentText => $"{_syncProgress}%";

	public string? SyncLabel
	{
		get
		{
			return _syncLabel;
		}
		set
		{
			_syncLabel = value;
			Notify("SyncLabel");
		}
	}

	public string? SyncError
	{
		get
		{
			return _syncError;
		}
		set
		{
			_syncError = value;
			Notify("SyncError");
		}
	}

	public bool IsDiscovered
	{
		get
		{
			if (Discovered != null)
			{
				return Device == null;
			}
			return false;
		}
	}

	public bool IsConfigured => Device != null;

	public void ApplyReachability(bool reachable, string? errorMessage = null)
	{
		// Produces the same status, brushes and error text as FromDevice, so a row can be
		// refreshed in place after a new reachability check.
		StatusText = (reachable ? "Connected" : "Error");
		StatusBg = (reachable ? SuccessBg : ErrorBg);
		StatusFg = (reachable ? SuccessFg : ErrorFg);
		SyncError = (reachable ? null : (string.IsNullOrWhiteSpace(errorMessage) ? "No response from device." : errorMessage));
	}

	public static DeviceRow FromDevice(Device device, bool? isReachable = null, string? errorMessage = null)
	{
		// Only an explicit false counts as unreachable; null (not yet checked) is shown as
		// Connected.
		bool reachable = isReachable != false;
		string syncError = (reachable ? null : (string.IsNullOrWhiteSpace(errorMessage) ? "No response from device." : errorMessage));
		// LastSyncDisplay reads "Another location" when DeviceLocationStore reports the device as
		// belonging elsewhere, instead of showing a relative time.
		return new DeviceRow
		{
			Device = device,
			PrimaryName = BuildPrimaryName(device),
			IpAddress = BuildIdentifier(device),
			LastSyncDisplay = (DeviceLocationStore.IsOtherLocation(device) ? "Another location" : FormatLastSync(device.LastSyncAt)),
			StatusText = (reachable ? "Connected" : "Error"),
			StatusBg = (reachable ? SuccessBg : ErrorBg),
			StatusFg = (reachable ? SuccessFg : ErrorFg),
			SyncError = syncError
		};
	}

	/// <summary>
	/// The IP becomes the primary name and the port the secondary line. There is no Device, so
	/// IsError and IsInUse stay false.
	/// </summary>
	public static DeviceRow FromDiscovered(DiscoveredDevice d)
	{
		return new DeviceRow
		{
			Discovered = d,
			PrimaryName = d.Ip,
			IpAddress = "Port " + d.EffectivePort,
			LastSyncDisplay = "-",
			StatusText = "Found on Wi-Fi",
			StatusBg = InfoBg,
			StatusFg = InfoFg
		};
	}

	/// <summary>
	/// Turns a stored sync time into relative text. For example, 90 minutes ago gives "1 hour ago",
	/// 45 days gives "1 month ago", and 400 days gives "1 year ago".
	/// </summary>
	private static string FormatLastSync(string? ts)
	{
		if (string.IsNullOrWhiteSpace(ts))
		{
			return "-";
		}
		// Text that cannot be parsed is shown as stored.
		if (!DateTime.TryParse(ts, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
		{
			return ts;
		}
		TimeSpan age = DateTime.Now - parsed.ToLocalTime();
		// A time in the future is clamped to zero age, so it reads "Just now".
		if (age < TimeSpan.Zero)
		{
			age = TimeSpan.Zero;
		}
		if (age.TotalMinutes < 1.0)
		{
			return "Just now";
		}
		if (age.TotalMinutes < 60.0)
		{
			int minutes = (int)age.TotalMinutes;
			return $"{minutes} minute{((minutes == 1) ? "" : "s")} ago";
		}
		if (age.TotalHours < 24.0)
		{
			int hours = (int)age.TotalHours;
			return $"{hours} hour{((hours == 1) ? "" : "s")} ago";
		}
		if (age.TotalDays < 30.0)
		{
			int days = (int)age.TotalDays;
			return $"{days} day{((days == 1) ? "" : "s")} ago";
		}
		if (age.TotalDays < 365.0)
		{
			// Months are whole 30-day blocks, truncated, so 364 days gives "12 months ago".
			int months = Math.Max(1, (int)(age.TotalDays / 30.0));
			return $"{months} month{((months == 1) ? string.Empty : "s")} ago";
		}
		int years = Math.Max(1, (int)(age.TotalDays / 365.0));
		return $"{years} year{((years == 1) ? string.Empty : "s")} ago";
	}

	/// <summary>
	/// Uses the trimmed device name, or falls back to the identifier used for the secondary line.
	/// </summary>
	private static string BuildPrimaryName(Device? device)
	{
		if (device == null)
		{
			return "-";
		}
		if (!string.IsNullOrWhiteSpace(device.Name))
		{
			return device.Name.Trim();
		}
		return BuildIdentifier(device);
	}

	private static string BuildIdentifier(Device? device)
	{
		if (device == null)
		{
			return "-";
		}
		// TIMEMACHINE devices have no address to show, so the corporate id is tried first, then
		// the username, then the bare label. Other devices show "ip | port", or DisplayName when
		// there is no IP.
		if (device.NormalizedWay == "TIMEMACHINE")
		{
			if (!string.IsNullOrWhiteSpace(device.CorporateId))
			{
				return "TIMEMACHINE | " + device.CorporateId.Trim();
			}
			if (!string.IsNullOrWhiteSpace(device.Username))
			{
				return "TIMEMACHINE | " + device.Username.Trim();
			}
			return "TIMEMACHINE";
		}
		if (!string.IsNullOrWhiteSpace(device.Ip))
		{
			return device.Ip.Trim() + " | " + device.EffectivePort;
		}
		return device.DisplayName;
	}
}
/// <summary>
/// One user row from a device fetch; only IsSelected raises change notifications, so the other
/// values are expected to be set once.
/// </summary>
public class FetchedUserRow : INotifyPropertyChanged
{
	private bool _isSelected;

	private void Notify(string name)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}

	public string Name { get; set; }

	public string BiometricDeviceId { get; set; }

	public string LastPunchDisplay { get; set; }

	public string Mobile { get; set; }

	public string Role { get; set; }

	public bool Tracked { get; set; }

	public int OperationResults { get; set; }

	public bool CanSelect { get; set; }

	public bool IsSelected
	{
		get
		{
			return _isSelected;
		}
		set
		{
			// Assigning the same value does not notify, which avoids redundant binding updates.
			if (_isSelected != value)
			{
				_isSelected = value;
				Notify("IsSelected");
			}
		}
	}

	public event PropertyChangedEventHandler? PropertyChanged;
}
