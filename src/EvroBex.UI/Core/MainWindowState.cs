/*
 * Names the main window's screens, numbered from one; Dashboard shares Main's value.
 */
namespace EvroBex.UI.Core;

public enum MainWindowState
{
    Setup = 1,
    Main,
    RequestHelp,
    Chat,

    Dashboard = Main,
}
