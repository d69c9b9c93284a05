/*
 * Checks what RankingForm shows from its ranking loader, with the guild loader always returning
 * nothing. Each test builds and shows the form inside Ui.Run, then polls with Ui.Until until a
 * control's text matches or the loader calls reach the expected count.
 */
namespace CalroFen.Tests;

/// <summary>RankingForm with fake loaders in place of the server.</summary>
public class RankingFormTests
{
    /// <summary>
    /// Ignores the force flag and always yields null, so only the player ranking decides what the
    /// form shows.
    /// </summary>
    private static Task<ApiClient.GuildRanking?> NoGuilds(bool force) => Task.FromResult<ApiClient.GuildRanking?>(null);

    [Fact]
    public void SubtitleGivesCountsAndRefreshForcesReload() => Ui.Run(() =>
    {
        // Records the force flag of every loader call, in call order.
        var forced = new List<bool>();
        var r = new ApiClient.Ranking
        {
            Ok = true, Total = 1234,
            List = { new() { Rank = 1, Nick = "가" }, new() { Rank = 2, Nick = "나" } },
        };
        using var f = new RankingForm(false, force => { forced.Add(force); return Task.FromResult<ApiClient.Ranking?>(r); }, NoGuilds);
        f.Show();
        // Two list entries out of Total 1234 give "상위 2명 · 전체 1,234명", with the total grouped by
        // thousands.
        Ui.Until(() => Ui.All(f).Any(c => c.Text == "상위 2명 · 전체 1,234명 · 계급, 같으면 경험치 순"));

        Ui.Click(Ui.Find(f, "새로고침"));
        // Showing the form loads once with false, and the refresh click loads again with true, so
        // the list must end as exactly [false, true].
        Ui.Until(() => forced.Count == 2);
        Assert.Equal(new[] { false, true }, forced);
    });

    [Fact]
    public void FailedLoadSaysServerUnreachable() => Ui.Run(() =>
    {
        // A null result from the ranking loader is the failure case that must produce the
        // unreachable-server text.
        using var f = new RankingForm(true, _ => Task.FromResult<ApiClient.Ranking?>(null), NoGuilds);
        f.Show();
        Ui.Until(() => Ui.All(f).Any(c => c.Text == "서버에 연결할 수 없습니다"));
    });
}
