using Microsoft.Win32;

namespace VelnoNix.Interop;

/// <summary>Lectures du registre, vue 64 bits : une clé absente ou illisible ne donne rien.</summary>
public static class Registre
{
    public static object? Hkcu(string chemin, string nom) => Valeur(RegistryHive.CurrentUser, chemin, nom);

    public static object? Hklm(string chemin, string nom) => Valeur(RegistryHive.LocalMachine, chemin, nom);

    /// <summary>Les noms des sous-clés ; aucun quand la clé manque ou ne se lit pas.</summary>
    public static string[] SousCles(RegistryHive ruche, string chemin)
    {
        try
        {
            using RegistryKey racine = RegistryKey.OpenBaseKey(ruche, RegistryView.Registry64);
            using RegistryKey? cle = racine.OpenSubKey(chemin);
            return cle?.GetSubKeyNames() ?? [];
        }
        catch
        {
            return [];
        }
    }

    private static object? Valeur(RegistryHive ruche, string chemin, string nom)
    {
        try
        {
            using RegistryKey racine = RegistryKey.OpenBaseKey(ruche, RegistryView.Registry64);
            using RegistryKey? cle = racine.OpenSubKey(chemin);
            return cle?.GetValue(nom);
        }
        catch
        {
            return null;
        }
    }
}
