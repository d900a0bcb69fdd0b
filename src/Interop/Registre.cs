using Microsoft.Win32;

namespace VelnoNix.Interop;

/// <summary>Lectures du registre, vue 64 bits : une clé absente ou illisible ne donne rien.</summary>
public static class Registre
{
    public static object? Hkcu(string chemin, string nom) =>
        Lire(RegistryHive.CurrentUser, chemin, cle => cle?.GetValue(nom));

    public static object? Hklm(string chemin, string nom) =>
        Lire(RegistryHive.LocalMachine, chemin, cle => cle?.GetValue(nom));

    /// <summary>Les noms des sous-clés ; aucun quand la clé manque ou ne se lit pas.</summary>
    public static string[] SousCles(RegistryHive ruche, string chemin) =>
        Lire(ruche, chemin, cle => cle?.GetSubKeyNames()) ?? [];

    private static T? Lire<T>(RegistryHive ruche, string chemin, Func<RegistryKey?, T?> lire) where T : class
    {
        try
        {
            using RegistryKey racine = RegistryKey.OpenBaseKey(ruche, RegistryView.Registry64);
            using RegistryKey? cle = racine.OpenSubKey(chemin);
            return lire(cle);
        }
        catch
        {
            return null;
        }
    }
}
