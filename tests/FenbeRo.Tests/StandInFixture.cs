/*
 * Hosts the stand-in publishing service in-process on 127.0.0.1 with a free port and points
 * API_BASE_URL and UPDATE_BASE_URL at it. The client session and the environment are
 * process-wide, so the tests of this assembly run one at a time.
 */
using ApiServer;
using FenbeRo.Core.Remote;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenbeRo.Tests;

[CollectionDefinition("stand-in")]
public sealed class StandInCollection : ICollectionFixture<StandInFixture>
{
}

public sealed class StandInFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public string BaseUrl { get; private set; } = string.Empty;

    /// <summary>
    /// The stand-in's settings (advertisement text, update policy), read on every request.
    /// </summary>
    public IConfiguration Settings => _app!.Configuration;

    public async Task InitializeAsync()
    {
        _app = StandInService.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await _app.StartAsync();

        string address = _app.Services.GetRequiredService<IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses.First();

        BaseUrl = address.TrimEnd('/');
        UseService();
    }

    /// <summary>
    /// Points the program's settings back at this service and signs out.
    /// </summary>
    public void UseService()
    {
        Environment.SetEnvironmentVariable("API_BASE_URL", BaseUrl + "/api/");
        Environment.SetEnvironmentVariable("UPDATE_BASE_URL", BaseUrl);
        ClientSession.Clear();
    }

    /// <summary>
    /// Registers a new user with a unique name and signs in as that user through ApiClient.
    /// </summary>
    public async Task<(ApiClient Api, string Username)> SignInNewUserAsync()
    {
        UseService();
        var api = new ApiClient();
        string username = "user_" + Guid.NewGuid().ToString("N")[..10];

        var registered = await api.RegisterAsync(username, "secret1", "secret1", "Pet?", "Cat");
        Assert.True(registered.Success, registered.Error);

        var login = await api.LoginAsync(username, "secret1");
        Assert.True(login.Success, login.Error);

        return (api, username);
    }

    public async Task DisposeAsync()
    {
        ClientSession.Clear();

        if (_app != null)
            await _app.DisposeAsync();
    }
}
