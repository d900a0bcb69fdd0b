using VelnoNix.Rapport;

namespace VelnoNix.Modules;

/// <summary>Un volume de la machine au moment du scan.</summary>
public sealed record Volume(string Nom, DriveType Type)
{
    public override string ToString() => $"{Nom} ({Type})";
}

/// <summary>
/// Ce que les modules partagent pendant un scan : le rapport en construction, le
/// résultat du module en cours et les indices qui feront le verdict.
/// </summary>
public sealed class Contexte
{
    public Contexte(IEnumerable<Volume> volumes) => Volumes = volumes.ToList();

    public IReadOnlyList<Volume> Volumes { get; }

    public RapportScan Rapport { get; } = new();

    /// <summary>Le résultat du module en cours, posé par <see cref="Analyse"/>.</summary>
    public ResultatModule Resultat { get; set; } = new();

    public List<IndiceCheat> Indices { get; } = new();

    public void Ajouter(Constat c) => Resultat.Constats.Add(c);

    public void Partiel(string message)
    {
        Resultat.Etat = EtatModule.Partiel;
        Resultat.Message = message;
    }

    public void NoterFait(Fait f)
    {
        if (f.Quand is { } quand)
            f.Quand_Relatif = Ecart((Rapport.DebutUtc - quand).Duration());
        Rapport.Faits.Add(f);
    }

    public void NoterFrise(DateTimeOffset quand, string quoi, string precision, int niveau, string code) =>
        Rapport.Frise.Add(new LigneFrise
        {
            Quand = quand, Quoi = quoi, Precision = precision, Niveau = niveau, Code = code,
        });

    public void Indice(IndiceCheat indice) => Indices.Add(indice);

    private static string Ecart(TimeSpan e) =>
        e < TimeSpan.FromHours(1) ? $"il y a {(int)e.TotalMinutes} min"
        : e < TimeSpan.FromDays(2) ? $"il y a {(int)e.TotalHours} h"
        : $"il y a {(int)e.TotalDays} j";
}
