/*
 * Holds the main window's instance state (flags, optional timers and child windows, a countdown
 * with an async action, tray items) and one static action shared across every window instance.
 */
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
	/// <summary>
	/// The null-forgiving initializer only silences nullability warnings, so this field stays null
	/// until assigned.
	/// </summary>
	FilePanel _active = null!;
	bool _masksReady;
	bool _started;
	ColourThemes? _themes;
	Avalonia.Threading.DispatcherTimer? _askAgain;
	Panel _into = null!;
	Avalonia.Threading.DispatcherTimer? NoteLook;
	bool CloseHeld;
	SearchWindow? _search;
	DiffWindow? _diff;
	int _countLeft;
	System.Func<System.Threading.Tasks.Task<string>>? _countAction;
	bool _countWaitsForJobs;
	// living in the tray
	Avalonia.Controls.TrayIcon? _tray;
	NativeMenuItem? _trayShow;
	NativeMenuItem? _trayExit;
	bool _inTray;
	WindowState _beforeTray;
	/// <summary>
	/// Being static, this one delegate is shared by every MainWindow.
	/// </summary>
	static System.Action<object>? Relay;
	bool _holes;
	Avalonia.Threading.DispatcherTimer? _lookSave;
}
