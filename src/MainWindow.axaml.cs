using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivaVo.Core;
using PrivaVo.Views;

namespace PrivaVo;

public partial class MainWindow : Window, IReveal
{
	FilePanel Active = null!;
	bool MasksReady;
	bool Started;
	ColourThemes Themes = null!;
	Avalonia.Threading.DispatcherTimer? AskAgain;
	Panel Into = null!;
	Avalonia.Threading.DispatcherTimer? NoteLook;
	/// <summary>
	/// Set while a window close is being held back rather than let through.
	/// </summary>
	bool CloseHeld;
	SearchWindow? Search;
	DiffWindow? Diff;
	int CountLeft;
	System.Func<System.Threading.Tasks.Task<string>>? CountAction;
	bool CountWaits;
	// living in the tray
	Avalonia.Controls.TrayIcon? Tray;
	NativeMenuItem? TrayShowItem;
	NativeMenuItem? TrayExitItem;
	bool InTray;
	/// <summary>
	/// Kept so the window can go back to the state it had before it was sent to the tray.
	/// </summary>
	WindowState BeforeTray;
	static System.Action<object>? Relay;
}
