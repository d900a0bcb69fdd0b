/*
 * Builds a throwaway player machine for the tests: a temporary folder with a home tree, and
 * environment variables pointing HOME, PATH and the registry and peripherals JSON files into it.
 * Dispose restores every variable it changed and deletes the folder. These variables are shared by
 * the whole process, hence the assembly attribute turning off parallel test runs.
 */
using VelnoNix.Modules;
using VelnoNix.Rapport;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelnoNix.Tests;

/// <summary>
/// Un poste de joueur fictif : un HOME temporaire, le registre et les périphériques des
/// stand-ins de stubs/, et stubs/ en tête du PATH. Les variables sont rendues à la fin.
/// </summary>
public sealed class Poste : IDisposable
{
    private readonly Dictionary<string, string?> _avant = new();
    public string Dossier { get; } = Directory.CreateTempSubdirectory("velnonix-").FullName;
    public string Home => Path.Combine(Dossier, "home");

    public Poste(string registre = "{}", string? peripheriques = null)
    {
        foreach (string d in new[] { "Desktop", ".config", ".local/share" })
            Directory.CreateDirectory(Path.Combine(Home, d));
        string stubs = AppContext.BaseDirectory;
        // Walks up from the test binaries until a directory containing stubs/powershell is found.
        while (!File.Exists(Path.Combine(stubs, "stubs", "powershell")))
            stubs = Path.GetDirectoryName(stubs)!;

        Poser("HOME", Home);
        Poser("XDG_CONFIG_HOME", null);
        Poser("XDG_DATA_HOME", null);
        // Puts stubs first so the powershell started by Ps.Json is found there; the colon is the
        // Unix PATH separator.
        Poser("PATH", Path.Combine(stubs, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Poser("VELNONIX_REGISTRE", Ecrire("registre.json", registre));
        // A null value clears the variable, so no peripherals list is offered at all.
        Poser("VELNONIX_PERIPHERIQUES", peripheriques == null ? null : Ecrire("peripheriques.json", peripheriques));
    }

    public string Ecrire(string relatif, string texte)
    {
        string chemin = Path.Combine(Dossier, relatif);
        Directory.CreateDirectory(Path.GetDirectoryName(chemin)!);
        File.WriteAllText(chemin, texte);
        return chemin;
    }

    public static RapportScan Scanner(params Volume[] volumes) =>
        Analyse.Executer(new Contexte(volumes), new IModule[] { new M08Peripheriques() });

    private void Poser(string nom, string? valeur)
    {
        // TryAdd keeps the first value seen, so setting one variable twice still restores what it
        // held before this Poste.
        _avant.TryAdd(nom, Environment.GetEnvironmentVariable(nom));
        Environment.SetEnvironmentVariable(nom, valeur);
    }

    public void Dispose()
    {
        foreach (var (nom, valeur) in _avant)
            Environment.SetEnvironmentVariable(nom, valeur);
        Directory.Delete(Dossier, true);
    }
}
