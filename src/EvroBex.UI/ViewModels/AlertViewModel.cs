/*
 * Turns the alert record whose name matches into a coloured status line, and offers a command that
 * hands that name back to the owner's callback.
 */
using System.Windows.Input;
using ReactiveUI;
using EvroBex.Contracts.Models;

namespace EvroBex.UI.ViewModels;

public class AlertViewModel
{
    private readonly Action<string> _runAlert;

    public AlertViewModel(string name, string title, AlertInfo[] alerts, Action<string> runAlert)
    {
        _runAlert = runAlert;
        Name = name;
        Title = title;

        // Only the first exact name match is used, and any later duplicates are ignored.
        var alertInfo = alerts.FirstOrDefault(p => p.Name == name);
        if (alertInfo is null)
        {
            Color = "Black";
            Value = "Alert not found";
            return;
        }

        Color = alertInfo.IsActive ? "Red" : "Green";
        // Active alerts show when they last fired; inactive ones show when they were last checked.
        var date = alertInfo.IsActive ? alertInfo.LastAlertedAt : alertInfo.LastCheckedAt;
        Value = $"[{date:dd MMM HH:mm}] {alertInfo.Description}";
    }

    private string Name { get; }
    public string? Title { get; set; }

    public string? Color { get; set; }
    public string? Value { get; set; }

    /// <summary>
    /// Each read of this property builds a new command.
    /// </summary>
    public ICommand RunAlert => ReactiveCommand.Create(() => _runAlert.Invoke(Name));
}
