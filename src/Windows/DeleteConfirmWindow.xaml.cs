/*
 * Asks the user to confirm deleting a device, naming it in quotes, or as "this device" when the
 * name is blank; Delete closes with DialogResult true, and Cancel or Escape with false.
 */
using System.Windows;
using System.Windows.Input;

namespace JalsaVia.Windows;

public partial class DeleteConfirmWindow : Window
{
	public DeleteConfirmWindow(string? deviceName)
	{
		InitializeComponent();
		runDeviceName.Text = (string.IsNullOrWhiteSpace(deviceName) ? "this device" : ("\"" + deviceName + "\""));
	}

	private void BtnCancel_Click(object sender, RoutedEventArgs e)
	{
		DialogResult = false;
		Close();
	}

	private void BtnDelete_Click(object sender, RoutedEventArgs e)
	{
		DialogResult = true;
		Close();
	}

	private void Window_KeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key == Key.Escape)
		{
			DialogResult = false;
			Close();
		}
	}

	private void DialogChrome_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		if (e.ChangedButton != MouseButton.Left)
		{
			return;
		}
		try
		{
			// DragMove throws if the left button is already released, and that failure is ignored.
			DragMove();
		}
		catch
		{
		}
	}
}
