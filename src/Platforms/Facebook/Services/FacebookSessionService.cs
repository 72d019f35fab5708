/*
 * The shared embedded-browser session. CreateWebViewAsync makes the WPF WebView2 control for one
 * account, with that account's profile folder as its user-data folder so each account keeps its
 * own Facebook cookies; the caller puts the control on screen. InitializeAsync starts the
 * browser, opens Facebook, makes the account current in storage and marks the session ready.
 * CloseAsync disposes the control and forgets the account. Everything here runs on the UI thread
 * that owns the control.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using FenbeRo.Platforms.Facebook.Models;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace FenbeRo.Platforms.Facebook.Services;

public sealed class FacebookSessionService
{
    private const string HomeUrl = "https://www.facebook.com/";

    private readonly FacebookAccountStorageService _accountStorage;

    public FacebookSessionService(FacebookAccountStorageService accountStorage)
    {
        _accountStorage = accountStorage ?? throw new ArgumentNullException(nameof(accountStorage));
    }

    public WebView2? CurrentWebView { get; private set; }

    public FacebookAccount? CurrentAccount { get; private set; }

    public bool IsReady { get; private set; }

    /// <summary>
    /// Closes any earlier control, then creates one whose browser data lives in the account's
    /// profile folder. The browser itself starts in InitializeAsync.
    /// </summary>
    public async Task<WebView2> CreateWebViewAsync(FacebookAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);

        await CloseAsync();

        CurrentWebView = new WebView2
        {
            CreationProperties = new CoreWebView2CreationProperties
            {
                UserDataFolder = _accountStorage.GetProfileDirectory(account.Id)
            }
        };

        return CurrentWebView;
    }

    public async Task InitializeAsync(FacebookAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);

        var webView = CurrentWebView ?? await CreateWebViewAsync(account);

        IsReady = false;
        await webView.EnsureCoreWebView2Async();

        await NavigateAsync(HomeUrl);

        // The stored copy carries the current flag just set, so a later UpdateAsync of
        // CurrentAccount (the login check) does not write an older copy back.
        await _accountStorage.SetCurrentAsync(account.Id);
        CurrentAccount = await _accountStorage.GetByIdAsync(account.Id) ?? account;
        IsReady = true;
    }

    /// <summary>
    /// Returns when the navigation has completed, whether or not the page loaded successfully.
    /// </summary>
    public async Task NavigateAsync(string url)
    {
        var core = CurrentWebView?.CoreWebView2
            ?? throw new InvalidOperationException("جلسة المتصفح غير جاهزة.");

        var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        void OnCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            core.NavigationCompleted -= OnCompleted;
            completed.TrySetResult();
        }

        core.NavigationCompleted += OnCompleted;
        core.Navigate(url);

        await completed.Task;
    }

    /// <summary>
    /// Returns WebView2's raw result: the script's value encoded as JSON.
    /// </summary>
    public async Task<string> ExecuteScriptAsync(string script)
    {
        if (CurrentWebView?.CoreWebView2 == null)
            throw new InvalidOperationException("جلسة المتصفح غير جاهزة.");

        return await CurrentWebView.ExecuteScriptAsync(script);
    }

    /// <summary>
    /// Polls the page every half second until the selector matches; false when the time runs out.
    /// </summary>
    public async Task<bool> WaitForElementAsync(string selector, int timeoutSeconds)
    {
        var script = "document.querySelector(" + JsonSerializer.Serialize(selector) + ") !== null";
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);

        do
        {
            if (await ExecuteScriptAsync(script) == "true")
                return true;

            await Task.Delay(500);
        }
        while (DateTime.UtcNow < deadline);

        return false;
    }

    public string GetCurrentUrl()
    {
        return CurrentWebView?.CoreWebView2?.Source ?? string.Empty;
    }

    public string GetCurrentTitle()
    {
        return CurrentWebView?.CoreWebView2?.DocumentTitle ?? string.Empty;
    }

    public Task CloseAsync()
    {
        IsReady = false;
        CurrentAccount = null;

        var webView = CurrentWebView;
        CurrentWebView = null;
        webView?.Dispose();

        return Task.CompletedTask;
    }
}
