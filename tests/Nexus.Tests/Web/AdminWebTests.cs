/*
 * Checks that the admin listener serves the browser panel and its script while API routes still
 * reach the API. A fresh client stands in for a browser without a session, and the fixture's Admin
 * client shows an authenticated call.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Nexus.Tests.Coordinator;

namespace Nexus.Tests.Web;

/// <summary>
/// Port base 56400 keeps this coordinator apart from the 562xx and 567xx fixtures.
/// </summary>
public sealed class WebCoordinator() : CoordinatorHost(56400);

public sealed class AdminWebTests(WebCoordinator host) : IClassFixture<WebCoordinator>
{
    [Fact]
    public async Task AdminListenerServesThePanelAndKeepsTheApi()
    {
        // A new client on the admin port carries no session, unlike host.Admin.
        using var browser = CoordinatorHost.NewClient(host.AdminPort);
        var page = await browser.GetAsync("/");
        Assert.Equal("text/html", page.Content.Headers.ContentType?.MediaType);
        Assert.Contains("<script src=\"/app.js\"></script>", await page.Content.ReadAsStringAsync());
        Assert.Contains("/api/auth/login", await browser.GetStringAsync("/app.js"));
        // API routes are not swallowed by the page fallback: without a session they refuse, with one they answer JSON.
        Assert.Equal(HttpStatusCode.Unauthorized, (await browser.GetAsync("/api/auth/me")).StatusCode);
        var about = await host.Admin.GetFromJsonAsync<JsonElement>("/api/about");
        Assert.Equal("Coordinator", about.GetProperty("component").GetString());
    }
}
