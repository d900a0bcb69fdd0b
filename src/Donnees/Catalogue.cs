namespace VelnoNix.Donnees;

/// <summary>Familles de programmes que le catalogue connaît.</summary>
public enum Famille { Macro, Nettoyeur, Outillage }

/// <summary>Une entrée du catalogue : un nom de programme et sa famille.</summary>
public sealed record Signature(string Nom, Famille Famille);

/// <summary>
/// Programmes connus, par famille. Une liste courte et assumée : elle nomme les
/// programmes que l'on retrouve d'un screenshare à l'autre, pas tous ceux qui existent.
/// </summary>
public static class Catalogue
{
    private static readonly Signature[] Entrees =
    {
        new("AutoHotkey", Famille.Macro),
        new("TinyTask", Famille.Macro),
        new("OP Auto Clicker", Famille.Macro),
        new("GS Auto Clicker", Famille.Macro),
        new("Pulover's Macro Creator", Famille.Macro),
        new("CCleaner", Famille.Nettoyeur),
        new("BleachBit", Famille.Nettoyeur),
        new("PrivaZer", Famille.Nettoyeur),
        new("Process Hacker", Famille.Outillage),
        new("System Informer", Famille.Outillage),
        new("Process Explorer", Famille.Outillage),
    };

    /// <summary>Les entrées dont le nom figure dans celui du programme (casse ignorée), parmi les familles demandées.</summary>
    public static List<Signature> Chercher(string nom, params Famille[] familles) =>
        Entrees.Where(s => familles.Contains(s.Famille)
                && nom.Contains(s.Nom, StringComparison.OrdinalIgnoreCase))
            .ToList();
}
