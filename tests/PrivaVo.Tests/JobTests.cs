/*
 * Runs file jobs built by Ops and Deleter through a JobRunner on real folders and checks the
 * results on disk and in each job's reported tail. Run enqueues jobs and blocks until the runner
 * reports it is idle, collecting Finished events in order. Ops keeps its options in statics, so
 * each test sets them with Reset first and Dispose resets them after. Stop is tested with a runner
 * made under a counting SynchronizationContext, which shows that events are posted through that
 * context.
 */
using PrivaVo.Core;
using Xunit;

namespace PrivaVo.Tests;

/// <summary>Ops keeps its settings in statics: every test that sets them sits in this collection.</summary>
[CollectionDefinition("Ops")]
public class OpsCollection;

/// <summary>File jobs as MainWindow queues them, run by a JobRunner with the real rclone.</summary>
[Collection("Ops")]
public class JobTests : IDisposable
{
    static readonly DateTime Old = new(2001, 1, 1);

    /// <summary>Runs the jobs to the end; what Finished reported, in order.</summary>
    internal static List<(Job Job, bool Ok, List<string> Tail)> Run(IEnumerable<Job> jobs, JobRunner? runner = null)
    {
        // Handlers are attached before Enqueue so no event is missed. The two-minute wait fails
        // the test rather than hanging it.
        runner ??= new JobRunner();
        var done = new List<(Job, bool, List<string>)>();
        using var idle = new ManualResetEventSlim();
        // Locked because Finished may be raised on another thread.
        runner.Finished += (job, ok, tail) => { lock (done) done.Add((job, ok, tail)); };
        runner.RunningChanged += running => { if (!running) idle.Set(); };
        runner.Enqueue(jobs);
        Assert.True(idle.Wait(TimeSpan.FromMinutes(2)));
        return done;
    }

    static void AllOk(List<(Job Job, bool Ok, List<string> Tail)> done, int count)
    {
        Assert.Equal(count, done.Count);
        // The failure message names the job and joins its tail lines.
        Assert.All(done, d => Assert.True(d.Ok, d.Job.Title + ": " + string.Join(" | ", d.Tail)));
    }

    static FileRow Row(string name, bool dir = false) => new() { Name = name, IsDir = dir };

    static void Reset(bool verify = false, bool stamp = false)
    {
        Ops.VerifyHash = verify;
        Ops.StampNow = stamp;
    }

    public void Dispose() => Reset();

    [Fact]
    public void CopiesMarkedWithBlake3AndCopyTime()
    {
        using var dir = new TempDir();
        string a = dir.Path + "/a", b = dir.Path + "/b";
        File.SetLastWriteTime(dir.File("a/docs/sub/deep.txt", "deep"), Old);
        dir.File("a/one.txt", "one");
        Directory.CreateDirectory(b);
        Reset(verify: true, stamp: true);
        // False copies; true, as in the move test, moves. Two items, each with a copy and a BLAKE3
        // check, make 4 jobs.
        var jobs = Ops.CopyItems(a, b, [Row("docs", true), Row("one.txt")], false);
        Assert.Equal(4, jobs.Count); // copy and BLAKE3 check for each
        AllOk(Run(jobs), 4);
        Assert.Equal("deep", File.ReadAllText(b + "/docs/sub/deep.txt"));
        // StampNow gives the copy the current time instead of Old.
        Assert.True(File.GetLastWriteTime(b + "/docs/sub/deep.txt") > DateTime.Now.AddHours(-1));
        Assert.True(File.Exists(a + "/one.txt") && File.Exists(b + "/one.txt"));
    }

    [Fact]
    public void MovesWithMasksAndAge()
    {
        using var dir = new TempDir();
        string a = dir.Path + "/a", b = dir.Path + "/b";
        dir.File("a/docs/x.txt", "x");
        dir.File("a/docs/sub/y.TXT", "y");
        dir.File("a/docs/z.log", "z");
        File.SetLastWriteTime(dir.File("a/docs/old.txt", "old"), Old);
        dir.File("a/one.txt", "one");
        Directory.CreateDirectory(b);
        // with the check: copied, compared, then the source files go; masks leave the rest
        Reset(verify: true);
        // One item with a check makes two jobs. x.txt and sub/y.TXT move, while old.txt, too old
        // for @age:day, and z.log, not *.txt, stay.
        AllOk(Run(Ops.CopyItems(a, b, [Row("docs", true)], true, ["*.txt", "@age:day"])), 2);
        Assert.Equal(["old.txt", "z.log"], Directory.GetFiles(a + "/docs").Select(Path.GetFileName).Order());
        Assert.True(File.Exists(b + "/docs/sub/y.TXT") && !File.Exists(b + "/docs/old.txt"));
        // without it rclone moves by itself
        Reset();
        // Without the check a move is a single job.
        AllOk(Run(Ops.CopyItems(a, b, [Row("one.txt")], true)), 1);
        Assert.False(File.Exists(a + "/one.txt"));
        Assert.Equal("one", File.ReadAllText(b + "/one.txt"));
    }

    [Fact]
    public void SyncsUpdateMirrorAndBisync()
    {
        using var dir = new TempDir();
        string a = dir.Path + "/a", b = dir.Path + "/b";
        dir.File("a/new.txt", "new");
        File.SetLastWriteTime(dir.File("a/same.txt", "older"), Old);
        dir.File("b/same.txt", "newer");
        dir.File("b/extra.txt", "extra");
        Reset(verify: true);
        // update: the newer copy in b stays
        AllOk(Run(Ops.Sync(SyncMode.Update, a, b, [], false)), 3);
        Assert.Equal("new", File.ReadAllText(b + "/new.txt"));
        Assert.Equal("newer", File.ReadAllText(b + "/same.txt"));
        // mirror: b becomes a
        AllOk(Run(Ops.Sync(SyncMode.Mirror, a, b, [], false)), 3);
        Assert.Equal(["new.txt", "same.txt"], Directory.GetFiles(b).Select(Path.GetFileName).Order());
        Assert.Equal("older", File.ReadAllText(b + "/same.txt"));
        // bisync: first run with --resync, then changes on both sides meet
        Reset();
        // True asks for a resync on this first bisync run.
        AllOk(Run(Ops.Sync(SyncMode.Bisync, a, b, [], true)), 1);
        dir.File("a/left.txt", "l");
        dir.File("b/right.txt", "r");
        AllOk(Run(Ops.Sync(SyncMode.Bisync, a, b, [], false)), 1);
        Assert.True(File.Exists(a + "/right.txt") && File.Exists(b + "/left.txt"));
    }

    [Fact]
    public void ErasesForGood()
    {
        using var dir = new TempDir();
        dir.File("docs/sub/a.txt", "a");
        File.SetAttributes(dir.File("ro.txt", "r"), FileAttributes.ReadOnly);
        dir.File("keep.txt", "k");
        // The whole erase, read-only file included, is one job.
        AllOk(Run([Deleter.Erase(dir.Path, [Row("docs", true), Row("ro.txt")])]), 1);
        Assert.Equal(["keep.txt"], Directory.GetFileSystemEntries(dir.Path).Select(Path.GetFileName));
    }

    [Fact]
    public void FailedJobsDoNotStopTheQueue()
    {
        using var dir = new TempDir();
        Reset();
        bool after = false, next = false;
        // Prepare returning text refuses the job, which fails with that text as its only tail
        // line.
        var refused = new Job { Title = "refused", Exe = "false", Prepare = _ => "no" };
        var failing = Ops.CopyItems(dir.Path, dir.Path + "/b", [Row("missing.txt")], false)[0];
        // The copy of a missing file fails, so OnSuccess is never called.
        failing.OnSuccess = () => after = true;
        // Succeeded accepts exit code 3, so the job counts as ok and its tail is the echoed line.
        var warned = new Job { Title = "warned", Exe = "sh", Args = ["-c", "echo warn; exit 3"], Succeeded = c => c < 8 };
        // Work runs in process; it still runs after three earlier jobs, two of them failed.
        var last = new Job { Title = "last", Work = (_, _) => { next = true; return []; } };
        var done = Run([refused, failing, warned, last]);
        Assert.Equal([false, false, true, true], done.Select(d => d.Ok));
        Assert.Equal(["no"], done[0].Tail);
        Assert.Contains(done[1].Tail, l => l.Contains("missing.txt"));
        Assert.Equal(["warn"], done[2].Tail);
        Assert.False(after);
        Assert.True(next);
    }

    [Fact]
    public void StopKillsTheRunningJobAndClearsTheQueue()
    {
        var ui = new Ui();
        // The runner is made while this context is current, then the context is cleared. Events
        // still arrive through it, which Posts counts.
        SynchronizationContext.SetSynchronizationContext(ui);
        var runner = new JobRunner();
        SynchronizationContext.SetSynchronizationContext(null);
        var finished = new List<string>();
        runner.Finished += (job, ok, tail) => finished.Add(job.Title + (ok ? "" : ": " + tail.Last()));
        var started = new ManualResetEventSlim();
        // The running job's title in Status shows the sleep process has started.
        runner.Status += text => { if (text == "sleep") started.Set(); };
        runner.Enqueue([new Job { Title = "sleep", Exe = "sleep", Args = ["60"] }, new Job { Title = "queued", Exe = "true" }]);
        Assert.True(started.Wait(10_000, TestContext.Current.CancellationToken));
        Thread.Sleep(300);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        runner.Stop();
        // queued after Stop: runs once the stopped job is gone
        var after = new Job { Title = "after", Exe = "true" };
        // Run reuses the stopped runner. The job queued before Stop never reports, as the expected
        // list shows.
        Run([after], runner);
        // Stopping must take far less than the 60-second sleep.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20));
        Assert.Equal(["sleep: " + Lang.T("остановлено"), "after"], finished);
        Assert.True(ui.Posts > 0); // events went through the context the runner was made in
    }

    /// <summary>A UI context that runs what is posted at once and counts it.</summary>
    sealed class Ui : SynchronizationContext
    {
        public int Posts;
        public override void Post(SendOrPostCallback d, object? state)
        {
            Interlocked.Increment(ref Posts);
            // Callbacks run at once under a lock, so two posts never run together.
            lock (this) d(state);
        }
    }
}
