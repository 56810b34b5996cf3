namespace Synolin.Uninstaller.Domain.Models;

public record BrowserAddon(string Browser, string Profile, string Id, string Name, string Version, string Status, string Permissions, string? IconPath)
{
    public string Manager => Browser switch { "Firefox" => "about:addons", "Edge" => $"edge://extensions/?id={Id}", _ => $"chrome://extensions/?id={Id}" };
}
