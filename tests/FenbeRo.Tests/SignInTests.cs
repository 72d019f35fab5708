/*
 * Sign-in, registration, recovery and log-out through ApiClient against the stand-in service.
 */
using Xunit;
using FenbeRo.Core.Remote;

namespace FenbeRo.Tests;

[Collection("stand-in")]
public sealed class SignInTests
{
    private readonly StandInFixture _service;

    public SignInTests(StandInFixture service)
    {
        _service = service;
        _service.UseService();
    }

    [Fact]
    public async Task SignIn_WithTheRightPassword_SetsTheSessionWithStatusAndPlan()
    {
        var (_, username) = await _service.SignInNewUserAsync();

        Assert.True(ClientSession.IsLoggedIn);
        Assert.Equal("active", ClientSession.User!.Status);
        Assert.Equal("free", ClientSession.User.Plan);
        Assert.False(string.IsNullOrWhiteSpace(username));
    }

    [Fact]
    public async Task SignIn_WithAWrongPassword_FailsAndLeavesTheSessionEmpty()
    {
        var (api, username) = await _service.SignInNewUserAsync();
        // Logging out first means the session check below passes only if the failed attempt leaves
        // the session empty.
        api.Logout();

        var result = await api.LoginAsync(username, "wrong-password");

        Assert.False(result.Success);
        Assert.False(string.IsNullOrWhiteSpace(result.Error));
        Assert.False(ClientSession.IsLoggedIn);
    }

    [Fact]
    public async Task SignIn_WhenTheServiceIsUnreachable_ReturnsAFailedResult()
    {
        // Nothing listens on port 1, so the client must turn the connection failure into a failed
        // result with an error instead of throwing.
        Environment.SetEnvironmentVariable("API_BASE_URL", "http://127.0.0.1:1/api/");

        var result = await new ApiClient().LoginAsync("anyone", "secret1");

        Assert.False(result.Success);
        Assert.False(string.IsNullOrWhiteSpace(result.Error));
        Assert.False(ClientSession.IsLoggedIn);
    }

    [Fact]
    public async Task Register_WithATakenName_Fails()
    {
        var (api, username) = await _service.SignInNewUserAsync();

        var result = await api.RegisterAsync(username.ToUpperInvariant(), "other12", "other12", "Q?", "A1");

        Assert.False(result.Success);
        Assert.False(string.IsNullOrWhiteSpace(result.Error));
    }

    [Fact]
    public async Task Recovery_FindsTheQuestionAndChecksTheAnswer()
    {
        var (api, username) = await _service.SignInNewUserAsync();

        var question = await api.GetSecurityQuestionAsync(" " + username + " ");
        Assert.True(question.Success, question.Error);
        Assert.Equal("Pet?", question.SecurityQuestion);

        Assert.False((await api.VerifySecurityAnswerAsync(username, "Dog")).Success);
        Assert.True((await api.VerifySecurityAnswerAsync(username, " Cat ")).Success);
    }

    [Fact]
    public async Task Recovery_OfAnUnknownUser_Fails()
    {
        var api = new ApiClient();

        var question = await api.GetSecurityQuestionAsync("nobody_" + Guid.NewGuid().ToString("N"));

        Assert.False(question.Success);
        Assert.Null(question.SecurityQuestion);
    }

    [Fact]
    public async Task Logout_ClearsTheSession()
    {
        var (api, _) = await _service.SignInNewUserAsync();
        Assert.True(ClientSession.IsLoggedIn);

        api.Logout();

        Assert.False(ClientSession.IsLoggedIn);
        Assert.Null(ClientSession.Token);
    }
}
