using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PrivaVo.Core;
namespace PrivaVo.Views;
public partial class FilePanel : UserControl
{
    // ---- Stale analysis handshake --------------------------------------
    // The filesystem watcher posts pokes from threadpool threads, but folder
    // deep-sizes must only be flagged on the UI thread. A wave sets the
    // volatile _deepPending off-thread, posts a poke, and the UI side moves
    // it into _deepStale.

    // ================================================================= //
    //  Path bar / archive navigation                                    //
    // ================================================================= //

    private void Crumb(string text, string dir, bool last)
    {
        var sep = new TextBlock { Text = "›" };
        sep.Classes.Add("sep");
        Crumbs.Children.Add(sep);
        var b = new Button() { Content = new TextBlock { Text = text } };
        b.Classes.Add("crumb");
        // Each crumb's click navigates to its own dir captured here, then returns focus to the
        // list.
        if (last) b.Classes.Add("last");
        b.Click += (_, _) => { GoArchiveDir(dir, null); FocusList(); };
        Crumbs.Children.Add(b);
    }

    // True when the current listing holds an entry with this name.

    private bool Visible(string file) => _rows.Any(r => !r.IsUp &&
                                         string.Equals(r.Name, file, StringComparison.OrdinalIgnoreCase));

    private void CatchUp()
    {
        // Only the first caller since the last run posts; later pokes before the UI callback fold
        // into that one post, so a burst of notices costs one dispatch.
        if (Interlocked.Exchange(ref _pokePosted, 1) != 0) return;
        Dispatcher.UIThread.Post(() =>
        {
            // Cleared before reading _deepPending, so a wave that lands after this point posts a
            // fresh poke instead of being lost.
            Interlocked.Exchange(ref _pokePosted, 0);
            if (_deepPending) { _deepPending = false; _deepStale = true; }
            // Restarting the timer pushes the refresh back while pokes keep arriving.
            _debounce.Stop(); _debounce.Start();
        });
    }

    // A human-readable size, labelled in bytes when exact sizes are on.

    internal static string Bytes(long bytes)
    {
        string human = Format.Size(bytes);
        return Format.ExactBytes ? Lang.F("{0} байт", human) : human;
    }
}
