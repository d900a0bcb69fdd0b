// Stand-in du registre de Windows, pour les machines sans Windows : il n'est compilé que hors de
// Windows (voir src/VelnoNix.csproj). Il lit les clés dans le fichier JSON que nomme la variable
// VELNONIX_REGISTRE, relu à chaque OpenBaseKey : { "HKEY_CURRENT_USER\\Chemin\\Cle": { "Nom": valeur } }.
// Une chaîne JSON est une chaîne, un nombre un int, un tableau de nombres un byte[] (REG_BINARY) ;
// le nom "" est la valeur par défaut de la clé. Sans variable ni fichier, le registre est vide.
using System.Text.Json;

namespace Microsoft.Win32;

public enum RegistryHive { LocalMachine, CurrentUser }

public enum RegistryView { Registry64 }

public sealed class RegistryKey : IDisposable
{
    private readonly Dictionary<string, Dictionary<string, object>> _cles;
    private readonly string _chemin;

    private RegistryKey(Dictionary<string, Dictionary<string, object>> cles, string chemin)
    {
        _cles = cles;
        _chemin = chemin;
    }

    public static RegistryKey OpenBaseKey(RegistryHive hive, RegistryView view)
    {
        var cles = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
        string? fichier = Environment.GetEnvironmentVariable("VELNONIX_REGISTRE");
        if (!string.IsNullOrEmpty(fichier) && File.Exists(fichier))
        {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(fichier));
            foreach (JsonProperty cle in doc.RootElement.EnumerateObject())
            {
                var valeurs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (JsonProperty v in cle.Value.EnumerateObject())
                    valeurs[v.Name] = v.Value.ValueKind switch
                    {
                        JsonValueKind.String => v.Value.GetString()!,
                        JsonValueKind.Number => v.Value.GetInt32(),
                        _ => v.Value.EnumerateArray().Select(o => o.GetByte()).ToArray(),
                    };
                cles[cle.Name.TrimEnd('\\')] = valeurs;
            }
        }
        return new RegistryKey(cles, hive == RegistryHive.LocalMachine ? "HKEY_LOCAL_MACHINE" : "HKEY_CURRENT_USER");
    }

    /// <summary>La clé existe quand elle, ou une clé en dessous, figure dans le fichier.</summary>
    public RegistryKey? OpenSubKey(string name)
    {
        string chemin = _chemin + "\\" + name.Trim('\\');
        return _cles.Keys.Any(k => k.Equals(chemin, StringComparison.OrdinalIgnoreCase)
                || k.StartsWith(chemin + "\\", StringComparison.OrdinalIgnoreCase))
            ? new RegistryKey(_cles, chemin)
            : null;
    }

    public string[] GetSubKeyNames() =>
        _cles.Keys.Where(k => k.StartsWith(_chemin + "\\", StringComparison.OrdinalIgnoreCase))
            .Select(k => k[(_chemin.Length + 1)..].Split('\\')[0])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    public object? GetValue(string? name) =>
        _cles.TryGetValue(_chemin, out var valeurs) && valeurs.TryGetValue(name ?? "", out object? v) ? v : null;

    public void Dispose() { }
}
