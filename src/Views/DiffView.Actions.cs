using System.Diagnostics;
using PrivaVo.Core;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace PrivaVo.Views;

public sealed partial class DiffView
{
    /// <summary>
    /// BLAKE3 over pairs of files: which of them are unread, which are read
    /// and still different, which are the same bytes. Non-pairs are not
    /// content and are left alone. With a selection, only the selected pairs
    /// are read.
    /// </summary>
    private async Task CheckContent()
    {
        // A selection narrows the pass; without one every row is a candidate, not only the
        // filtered view.
        List<DiffRow> chosen = [.. _grid.SelectedItems.OfType<DiffRow>()];
        List<DiffRow> rows = [.. (chosen.Count > 0 ? chosen : [.. _all])
            .Where(r => r.Entry.Hashable)];
        if (rows.Count == 0)
        {
            _status.Text = Lang.T("среди выбранного нет пар файлов — BLAKE3 сравнивает файл с файлом");
            return;
        }

        // Cancelling the previous source first means that only one reader touches the rows'
        // content at a time.
        _cts?.Cancel();
        CancellationTokenSource cts = _cts = new();
        // Captured before the pool thread starts, so a Run that switches folders midway does not
        // mix paths.
        string left = Left, right = Right;
        Busy(true);
        int done = 0, differ = 0;
        try
        {
            List<DiffRow> batch = [];
            Stopwatch clock = Stopwatch.StartNew();
            // Finished rows reach the screen in batches, once 100 ms have
            // passed since the last one; the rest is handed over when the
            // pass ends, stopped or not.
            void Done()
            {
                // The copy lets the pool thread keep filling batch while the UI thread refreshes
                // the rows already handed over.
                List<DiffRow> ready = [.. batch];
                batch.Clear();
                // Captured now because done keeps growing after the post is queued.
                int n = done;
                Dispatcher.UIThread.Post(() =>
                {
                    foreach (DiffRow r in ready) r.Refresh();
                    // Rows are still refreshed after a stop, but the count text is left for the
                    // stopped message.
                    if (!cts.IsCancellationRequested)
                        _status.Text = Lang.F("BLAKE3: {0} из {1}", n, rows.Count);
                });
                clock.Restart();
            }
            try
            {
                await Task.Run(() =>
                {
                    foreach (DiffRow row in rows)
                    {
                        cts.Token.ThrowIfCancellationRequested();
                        (ContentState state, string? error) = DiffTree.Content(
                            Path.Combine(left, row.Entry.Rel), Path.Combine(right, row.Entry.Rel), cts.Token);
                        (row.Entry.Content, row.Entry.ContentError) = (state, error);
                        // differ and done are written only on the pool thread and read after the
                        // await, so there are no concurrent writes.
                        if (state == ContentState.Differs) differ++;
                        done++;
                        batch.Add(row);
                        if (clock.ElapsedMilliseconds >= 100) Done();
                    }
                }, cts.Token);
            }
            finally
            {
                // Runs on a stop too, so rows already hashed show their verdict instead of waiting
                // on a batch that never comes.
                Done();
            }
            Dispatcher.UIThread.Post(() =>
                _status.Text = Lang.F("BLAKE3: проверено {0}, другие байты {1}", done, differ) + " · " + Summary());
        }
        catch (OperationCanceledException)
        {
            Dispatcher.UIThread.Post(() =>
                _status.Text = Lang.F("BLAKE3 остановлен: проверено {0} из {1}", done, rows.Count) + " · " + Summary());
        }
        finally
        {
            // A newer comparison owns the busy state; turning it off here would hide that
            // comparison's stop button.
            if (_cts == cts) Busy(false);
            BuildChips();
            _view.Refresh();
            // Folder changes seen during the pass were deferred by Update; they are replayed now.
            if (_updateAgain && !_closed) _ = Update();
        }
    }

    /// <summary>Closing the window: stops every comparison and the watching of both folders.</summary>
    public void Shutdown()
    {
        _closed = true;
        _cts?.Cancel();
        _updateCts?.Cancel();
        Detach();
    }

    /// <summary>Abandon the running comparison; false when none is running.</summary>
    public bool Stop()
    {
        // The stop button is visible exactly while Busy(true) is in effect, so it doubles as the
        // "running" flag.
        if (!_stop.IsVisible) return false;
        _cts?.Cancel();
        return true;
    }

    /// <summary>
    /// Relocalization: headers, captions and chips in the current language,
    /// and every row refreshes its texts.
    /// </summary>
    public void Relocalize()
    {
        _grid.Columns[0].Header = Lang.T("ОБЪЕКТ");
        _grid.Columns[1].Header = Lang.T("СЛЕВА");
        _grid.Columns[2].Header = Lang.T("СПРАВА");
        _grid.Columns[3].Header = Lang.T("РАЗЛИЧИЕ");
        _leftPath.Caption = Lang.T("СЛЕВА");
        _rightPath.Caption = Lang.T("СПРАВА");
        _check.Content = Lang.T("ПРОВЕРИТЬ BLAKE3");
        ToolTip.SetTip(_check, Lang.T("BLAKE3 читает оба файла и сравнивает байты: выбранные строки, а без выбора — все пары файлов, и совпавшие по дате и размеру тоже, они совпадения не доказывают. В колонке различия: BLAKE3 ✓ — байты те же, ✗ — другие (такая пара встаёт в изменённые), ? — не прочитан."));
        _mark.Content = Lang.T("ОТМЕТИТЬ В ПАНЕЛЯХ");
        ToolTip.SetTip(_mark, Lang.T("Выбранные различия (или все показанные) — отметками в панелях, каждое на своей стороне: дальше F5 или F11. Отличия в подпапках отмечаются в плоском виде (Ctrl+B)."));
        _again.Content = Lang.T("СРАВНИТЬ ЗАНОВО");
        _stop.Content = Lang.T("СТОП");
        // Chips are rebuilt rather than relabelled, because their captions embed the counts.
        BuildChips();
        foreach (DiffRow row in _all) row.Refresh();
    }
}
