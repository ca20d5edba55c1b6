using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using Dallenex.Windows.Services;

namespace Dallenex.Windows.Views.Settings;

/// <summary>Jetons des plateformes en ligne : coffre chiffré et réglages de l'application.</summary>
public static class OnlineSettingsStore
{
    /// <summary>Écrit le jeton (null l'efface) dans le coffre chiffré, hors du fil de l'interface.</summary>
    public static Task SaveTokenAsync(string platform, string? token)
    {
        if (platform != "lichess") return Task.CompletedTask;
        return Task.Run(() =>
        {
            SecretsVault.Shared.LichessToken = token ?? string.Empty;
            SecretsVault.Shared.Save();
        });
    }

    /// <summary>Rend le jeton visible des réglages courants, que lisent les appels en ligne.</summary>
    public static void RegisterToken(string platform, string token)
    {
        if (platform == "lichess" && AppSettings.Current.LichessToken != token) AppSettings.Current.LichessToken = token;
    }
}

/// <summary>Vérifie un jeton Lichess auprès de l'API et retient le pseudo du compte.</summary>
public static class LichessOAuthService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>(vrai, pseudo) si le jeton ouvre un compte ; le pseudo va dans
    /// Settings.LastDetectedLichessUsername. Réseau en panne ou jeton refusé : (faux, null).</summary>
    public static async Task<(bool, string?)> VerifyAccountAsync(string token)
    {
        try
        {
            using var requete = new HttpRequestMessage(HttpMethod.Get, "https://lichess.org/api/account");
            requete.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var reponse = await Http.SendAsync(requete);
            if (!reponse.IsSuccessStatusCode) return (false, null);
            using var json = JsonDocument.Parse(await reponse.Content.ReadAsStringAsync());
            string? pseudo = json.RootElement.TryGetProperty("username", out var u) ? u.GetString() : null;
            if (string.IsNullOrWhiteSpace(pseudo)) return (false, null);
            AppSettings.Current.LastDetectedLichessUsername = pseudo;
            return (true, pseudo);
        }
        catch
        {
            return (false, null);
        }
    }
}
