namespace JalsaVia;

/// <summary>Test double of the WinForms tray (src/TrayManager.cs): records notices, answers the idle check.</summary>
public class TrayManager
{
    /// <summary>
    /// Kept in call order, with duplicates, so tests can assert exactly what was shown.
    /// </summary>
    public List<(string Title, string Text)> Notices { get; } = new();
    public bool SafeToInterrupt { get; set; } = true;

    public void ShowNotice(string title, string text) => Notices.Add((title, text));

    public bool IsAttachedWindowSafeToInterrupt() => SafeToInterrupt;
}
