namespace VelnoNix.Rapport;

/// <summary>Gravité d'un constat, de la moins à la plus lourde.</summary>
public enum Gravite { Info, Attention, Suspect, Grave }

/// <summary>Ce qu'un module a relevé, avec les éléments qui le prouvent.</summary>
public sealed class Constat
{
    /// <summary>Code du module qui l'a relevé (« M08 »).</summary>
    public string Module { get; set; } = "";
    public string Code { get; set; } = "";
    public string Titre { get; set; } = "";
    public string Detail { get; set; } = "";
    public Gravite Gravite { get; set; }
    public List<string> Preuves { get; set; } = new();

    public static Constat Info(string module, string code, string titre, string detail = "") =>
        Nouveau(Gravite.Info, module, code, titre, detail);
    public static Constat Attention(string module, string code, string titre, string detail = "") =>
        Nouveau(Gravite.Attention, module, code, titre, detail);
    public static Constat Suspect(string module, string code, string titre, string detail = "") =>
        Nouveau(Gravite.Suspect, module, code, titre, detail);
    public static Constat Grave(string module, string code, string titre, string detail = "") =>
        Nouveau(Gravite.Grave, module, code, titre, detail);

    private static Constat Nouveau(Gravite g, string module, string code, string titre, string detail) =>
        new() { Gravite = g, Module = module, Code = code, Titre = titre, Detail = detail };

    /// <summary>Ajoute une preuve ; une chaîne vide n'en est pas une.</summary>
    public Constat Avec(string preuve)
    {
        if (preuve.Length > 0) Preuves.Add(preuve);
        return this;
    }

    public Constat Avec(IEnumerable<string> preuves)
    {
        Preuves.AddRange(preuves);
        return this;
    }
}

/// <summary>Un fait à regarder en premier, avec la question à poser au joueur.</summary>
public sealed class Fait
{
    public DateTimeOffset? Quand { get; set; }
    public string Quoi { get; set; } = "";
    public string Precision { get; set; } = "";
    public string Pourquoi { get; set; } = "";
    public string Demander { get; set; } = "";
    public string Code { get; set; } = "";
    /// <summary>Écart entre Quand et le début du scan, en toutes lettres.</summary>
    public string Quand_Relatif { get; set; } = "";
    public int Force { get; set; }
    public int AutresCas { get; set; }
}

/// <summary>Une ligne de la frise chronologique.</summary>
public sealed class LigneFrise
{
    public DateTimeOffset Quand { get; set; }
    public string Quoi { get; set; } = "";
    public string Precision { get; set; } = "";
    public string Code { get; set; } = "";
    public int Niveau { get; set; }
}

/// <summary>État d'un mécanisme de Windows dont le rapport tire ses conclusions.</summary>
public sealed class EtatSource
{
    public string Nom { get; set; } = "";
    public string Etat { get; set; } = "";
    public bool Vivante { get; set; }
}

public enum Reponse { Non, Doute, Oui }

/// <summary>Le jugement de synthèse, en tête du rapport.</summary>
public sealed class Verdict
{
    public Reponse Reponse { get; set; }
    public string Mot { get; set; } = "";
    public string Titre { get; set; } = "";
    public string SousTitre { get; set; } = "";
    public string Reserve { get; set; } = "";
    public List<string> Preuves { get; set; } = new();
    public List<string> ADemander { get; set; } = new();
}

public enum EtatModule { Complet, Partiel, Indisponible, Ignore }

/// <summary>Ce qu'un module a donné pendant le scan.</summary>
public sealed class ResultatModule
{
    public string Code { get; set; } = "";
    public string Nom { get; set; } = "";
    public EtatModule Etat { get; set; }
    public string Message { get; set; } = "";
    public List<Constat> Constats { get; set; } = new();
    public long DureeMs { get; set; }
}

/// <summary>Nature d'un indice de cheat.</summary>
public enum Nature { Comportement }
