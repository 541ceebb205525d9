using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalsaVia.Models;
using JalsaVia.Services;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using ComboBox = System.Windows.Controls.ComboBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Point = System.Windows.Point;
using Clipboard = System.Windows.Clipboard;
using Keyboard = System.Windows.Input.Keyboard;
using ModifierKeys = System.Windows.Input.ModifierKeys;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Key = System.Windows.Input.Key;
using MouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseButton = System.Windows.Input.MouseButton;
using System.Windows.Input;

namespace JalsaVia.Windows;

public partial class DashboardWindow : Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
{
	private async void BtnSyncDevice_Click(object sender, RoutedEventArgs e)
	{
		e.Handled = true;
		DeviceRow? row = (sender as Button)?.Tag as DeviceRow;
		if (row?.Device == null)
		{
			return;
		}
		if (!await EnsureDeviceReachableForActionAsync(row.Device))
		{
			return;
		}
		await SyncDeviceAsync(row.Device);
	}
}

public class LogRow
{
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
		string text = MapStatusToText(log.Status);
		string text2 = FormatStatusForDisplay(log.Status);
		bool isIn = string.Equals(text, "Check-In", StringComparison.OrdinalIgnoreCase);
		DateTime timestamp = DateTime.MinValue;
		if (!string.IsNullOrWhiteSpace(log.Timestamp))
		{
			DateTime.TryParse(log.Timestamp, null, DateTimeStyles.RoundtripKind, out timestamp);
		}
		if (timestamp != DateTime.MinValue && timestamp.Kind == DateTimeKind.Utc)
		{
			timestamp = timestamp.ToLocalTime();
		}
		return new LogRow
		{
			Timestamp = timestamp,
			TimestampDisplay = ((timestamp != DateTime.MinValue) ? timestamp.ToString("dd-MM-yyyy HH:mm:ss") : (log.Timestamp ?? "-")),
			DeviceDisplay = (string.IsNullOrWhiteSpace(log.DeviceId) ? "-" : log.DeviceId.Trim()),
			NameDisplay = FormatLogNameForDisplay(log),
			UserIdDisplay = ((log.UserId > 0) ? log.UserId.ToString() : "-"),
			RawStatus = log.Status,
			TypeText = text,
			StatusDisplay = text2,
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
			if (status == 1 || status == 2 || status == 5 || status == 101)
			{
				return "Check-Out";
			}
			return "STATUS " + status.ToString(CultureInfo.InvariantCulture);
		case 0:
		case 3:
		case 4:
			return "Check-In";
		}
	}

	internal static string FormatStatusForDisplay(int status)
	{
		string text = MapStatusToText(status);
		if (string.Equals(text, "Check-In", StringComparison.OrdinalIgnoreCase))
		{
			return "IN";
		}
		if (string.Equals(text, "Check-Out", StringComparison.OrdinalIgnoreCase))
		{
			return "OUT";
		}
		return text;
	}

	internal static string FormatLogNameForDisplay(LogRecord? log)
	{
		string text = ((log != null && IsRealUserName(log.Name, log.UserId)) ? log.Name.Trim() : string.Empty);
		if (!string.IsNullOrWhiteSpace(text))
		{
			return text;
		}
		return "-";
	}

	private static bool IsRealUserName(string? name, long userId)
	{
		if (string.IsNullOrWhiteSpace(name))
		{
			return false;
		}
		string text = name.Trim();
		if (!string.Equals(text, "Unknown", StringComparison.OrdinalIgnoreCase) && !string.Equals(text, "Employee " + userId.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase) && !string.Equals(text, userId.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase))
		{
			long result;
			if (!long.TryParse(text, out result) || result != userId)
			{
				return !BiometricAttendanceStore.IsGarbledName(text);
			}
		}
		return false;
	}
}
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
		this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}

	public DeviceRow() {
    }

	public event PropertyChangedEventHandler? PropertyChanged;

	public Device? Device { get; set; }

	public DiscoveredDevice? Discovered { get; set; }

	public string PrimaryName { get; set; }

	public string IpAddress { get; set; }

	public string LastSyncDisplay { get; set; }

	public bool SupportsFetchUsers
	{
		get
		{
			Device? device = Device;
			if (device != null)
			{
				return device.NormalizedWay == "ESSL";
			}
			return false;
		}
	}

	public bool ShowFetchUsers => SupportsFetchUsers;

	public string? StatusText
	{
		get
		{
			return _statusText;
		}
		set
		{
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
			int num = Math.Max(0, Math.Min(100, value));
			if (_syncProgress != num)
			{
				_syncProgress = num;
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
		StatusText = (reachable ? "Connected" : "Error");
		StatusBg = (reachable ? SuccessBg : ErrorBg);
		StatusFg = (reachable ? SuccessFg : ErrorFg);
		SyncError = (reachable ? null : (string.IsNullOrWhiteSpace(errorMessage) ? "No response from device." : errorMessage));
	}

	public static DeviceRow FromDevice(Device device, bool? isReachable = null, string? errorMessage = null)
	{
		bool flag = isReachable != false;
		string text = (flag ? null : (string.IsNullOrWhiteSpace(errorMessage) ? "No response from device." : errorMessage));
		return new DeviceRow
		{
			Device = device,
			PrimaryName = BuildPrimaryName(device),
			IpAddress = BuildIdentifier(device),
			LastSyncDisplay = (DeviceLocationStore.IsOtherLocation(device) ? "Another location" : FormatLastSync(device.LastSyncAt)),
			StatusText = (flag ? "Connected" : "Error"),
			StatusBg = (flag ? SuccessBg : ErrorBg),
			StatusFg = (flag ? SuccessFg : ErrorFg),
			SyncError = text
		};
	}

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

	private static string FormatLastSync(string? ts)
	{
		if (string.IsNullOrWhiteSpace(ts))
		{
			return "-";
		}
		if (!DateTime.TryParse(ts, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var result))
		{
			return ts;
		}
		DateTime dateTime = result.ToLocalTime();
		TimeSpan timeSpan = DateTime.Now - dateTime;
		if (timeSpan < TimeSpan.Zero)
		{
			timeSpan = TimeSpan.Zero;
		}
		if (timeSpan.TotalMinutes < 1.0)
		{
			return "Just now";
		}
		if (timeSpan.TotalMinutes < 60.0)
		{
			int num = (int)timeSpan.TotalMinutes;
			return $"{num} minute{((num == 1) ? "" : "s")} ago";
		}
		if (timeSpan.TotalHours < 24.0)
		{
			int num2 = (int)timeSpan.TotalHours;
			return $"{num2} hour{((num2 == 1) ? "" : "s")} ago";
		}
		if (timeSpan.TotalDays < 30.0)
		{
			int num3 = (int)timeSpan.TotalDays;
			return $"{num3} day{((num3 == 1) ? "" : "s")} ago";
		}
		if (timeSpan.TotalDays < 365.0)
		{
			int num4 = Math.Max(1, (int)(timeSpan.TotalDays / 30.0));
			return $"{num4} month{((num4 == 1) ? string.Empty : "s")} ago";
		}
		int num5 = Math.Max(1, (int)(timeSpan.TotalDays / 365.0));
		return $"{num5} year{((num5 == 1) ? string.Empty : "s")} ago";
	}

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
public class FetchedUserRow : INotifyPropertyChanged
{
	private bool _isSelected;

	private void Notify(string name)
	{
		this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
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
			if (_isSelected != value)
			{
				_isSelected = value;
				Notify("IsSelected");
			}
		}
	}

	public event PropertyChangedEventHandler? PropertyChanged;
}
