/*
 * Starts the program and checks that its first reported state holds each of seven expected
 * top-level properties.
 */
namespace ZenmeRa.Tests;

public sealed class StartTests
{
    [Fact]
    public void Start_ShowsTheFormAndPushesTheFirstState()
    {
        using var app = new AppProcess();
        var state = app.State();
        foreach (var name in new[] { "host", "wallpapers", "widgets", "rainEnabled", "music", "player", "window" })
            Assert.True(state.TryGetProperty(name, out _), name);
    }
}
