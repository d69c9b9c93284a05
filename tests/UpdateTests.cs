/*
 * Runs UpdateRunner against a StubServer's update tree on temporary game folders and checks the
 * Result of each run. GameDir makes a fresh folder each time. Run points Settings at the server's
 * "update/" path and passes log lines to an optional list. Each test calls Run several times on
 * the same folder, so a later call sees what the earlier one wrote.
 */
namespace CalroFen.Tests;

public sealed class UpdateTests : IClassFixture<StubServer>
{
    /// <summary>
    /// One StubServer is shared by every test in this class through IClassFixture, so its files
    /// affect all of them.
    /// </summary>
    private readonly StubServer _srv;
    public UpdateTests(StubServer srv) => _srv = srv;

    /// <summary>A game folder is one that holds the client exe; old.dat is retired by delete.txt.</summary>
    private static string GameDir()
    {
        var d = Temp.Dir();
        File.WriteAllText(Path.Combine(d, "KeroroFighter.exe"), "client");
        File.WriteAllText(Path.Combine(d, "old.dat"), "retired");
        return d;
    }

    private static async Task<UpdateRunner.Result> Run(StubServer srv, string dir, bool fullCheck = false,
        bool alreadyRestarted = false, List<string>? log = null)
    {
        var s = new Settings { GameDir = dir, UpdateUrl = srv.Url + "update/" };
        // A null log list makes the callback drop lines; the second element of the returned tuple
        // is discarded.
        var (r, _) = await UpdateRunner.RunAsync(s, fullCheck, alreadyRestarted, new[] { "--updated" }, null,
            l => log?.Add(l), CancellationToken.None);
        return r;
    }

    [Fact]
    public async Task FirstRunDownloadsAndDeletes_SecondRunIsUpToDate()
    {
        var dir = GameDir();
        // The first run fetches data/readme.txt and removes old.dat. The second finds nothing left
        // to do.
        Assert.Equal(UpdateRunner.Result.Updated, await Run(_srv, dir));
        Assert.Equal(File.ReadAllBytes(Path.Combine(_srv.Data, "update/files/data/readme.txt")),
            File.ReadAllBytes(Path.Combine(dir, "data", "readme.txt")));
        Assert.False(File.Exists(Path.Combine(dir, "old.dat")));
        Assert.Equal(UpdateRunner.Result.UpToDate, await Run(_srv, dir));
    }

    [Fact]
    public async Task SameSizeChangeIsFoundOnlyByFullCheck()
    {
        var dir = GameDir();
        await Run(_srv, dir);
        var f = Path.Combine(dir, "data", "readme.txt");
        var good = File.ReadAllBytes(f);
        var bad = (byte[])good.Clone();
        // Flipping the low bit of the first byte changes the content but keeps the file length.
        bad[0] ^= 1;
        File.WriteAllBytes(f, bad);
        // The default run leaves the altered file and reports UpToDate. Only fullCheck finds it
        // and downloads it again, which the byte comparison below confirms.
        Assert.Equal(UpdateRunner.Result.UpToDate, await Run(_srv, dir));
        Assert.Equal(UpdateRunner.Result.Updated, await Run(_srv, dir, fullCheck: true));
        Assert.Equal(good, File.ReadAllBytes(f));
    }

    [Fact]
    public async Task AfterRestartAnOutdatedLauncherFileIsOnlyLogged()
    {
        // Own server: a launcher file on the shared one would make the other tests self-update.
        using var srv = new StubServer();
        File.WriteAllText(Path.Combine(srv.Data, "update/launcher/new.dll"), "new launcher part");
        var log = new List<string>();
        // With alreadyRestarted set, the outdated launcher file only yields a log line containing
        // "여전히", and the game files are still updated.
        Assert.Equal(UpdateRunner.Result.Updated, await Run(srv, GameDir(), alreadyRestarted: true, log: log));
        Assert.Contains(log, l => l.Contains("여전히"));
        // No staging folder means no launcher self-update was prepared.
        Assert.False(Directory.Exists(SelfUpdate.StagingDir));
    }
}
