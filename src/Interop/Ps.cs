using System.Diagnostics;
using System.Text.Json;

namespace VelnoNix.Interop;

/// <summary>PowerShell, lancé à part, qui répond en JSON.</summary>
public static class Ps
{
    /// <summary>
    /// Lance le script et rend les éléments JSON de sa sortie : ceux d'un tableau, ou l'objet seul.
    /// Pas de sortie, délai dépassé (le processus est tué) ou échec : rien.
    /// </summary>
    public static IEnumerable<JsonElement> Json(string script, int timeoutMs)
    {
        string sortie;
        try
        {
            var psi = new ProcessStartInfo("powershell")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (string a in new[] { "-NoProfile", "-NonInteractive", "-Command", script })
                psi.ArgumentList.Add(a);

            using Process p = Process.Start(psi)!;
            Task<string> lecture = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(timeoutMs))
            {
                p.Kill(true);
                return [];
            }
            sortie = lecture.Result;
            if (p.ExitCode != 0) return [];
        }
        catch
        {
            return [];
        }

        if (string.IsNullOrWhiteSpace(sortie)) return [];
        try
        {
            using JsonDocument doc = JsonDocument.Parse(sortie);
            JsonElement racine = doc.RootElement.Clone();
            return racine.ValueKind == JsonValueKind.Array ? racine.EnumerateArray().ToList() : [racine];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>La propriété en texte ; "" quand elle manque ou vaut null.</summary>
    public static string Texte(JsonElement e, string nom)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(nom, out JsonElement v))
            return "";
        return v.ValueKind switch
        {
            JsonValueKind.Null => "",
            JsonValueKind.String => v.GetString() ?? "",
            _ => v.GetRawText(),
        };
    }
}
