using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using VelnoNix.Modules;
using VelnoNix.Rapport;

namespace VelnoNix;

/// <summary>Le déroulé d'un scan : la machine, chaque module à son tour, puis le verdict.</summary>
public static class Analyse
{
    public static RapportScan Executer(Contexte ctx, IEnumerable<IModule> modules)
    {
        RapportScan r = ctx.Rapport;
        r.DebutUtc = DateTimeOffset.UtcNow;
        r.Machine = Machine(ctx);

        foreach (IModule module in modules)
        {
            ctx.Resultat = new ResultatModule { Code = module.Code, Nom = module.Nom, Etat = EtatModule.Complet };
            r.Modules.Add(ctx.Resultat);
            var chrono = Stopwatch.StartNew();
            // Un module qui plante ne prive pas les suivants de leur tour.
            try
            {
                module.Executer(ctx);
            }
            catch (Exception e)
            {
                ctx.Resultat.Etat = EtatModule.Indisponible;
                ctx.Resultat.Message = e.Message;
                r.Incidents.Add($"{module.Code} : {e.Message}");
            }
            ctx.Resultat.DureeMs = chrono.ElapsedMilliseconds;
        }

        // Le HTML numérote les faits dans l'ordre reçu : du plus fort au plus faible, à égalité
        // dans l'ordre où ils ont été notés (le tri de LINQ est stable).
        r.Faits = r.Faits.OrderByDescending(f => f.Force).ToList();
        r.Frise = r.Frise.OrderBy(l => l.Quand).ToList();
        r.FinUtc = DateTimeOffset.UtcNow;
        r.Verdict = Juger(ctx.Indices, r.Faits);
        return r;
    }

    private static InfoMachine Machine(Contexte ctx)
    {
        long ms = Environment.TickCount64;
        return new InfoMachine
        {
            NomMachine = Environment.MachineName,
            Utilisateur = Environment.UserName,
            Sid = OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().User?.Value ?? "" : "",
            Windows = RuntimeInformation.OSDescription,
            Build = Environment.OSVersion.Version.Build.ToString(),
            Architecture = RuntimeInformation.OSArchitecture.ToString(),
            FuseauHoraire = TimeZoneInfo.Local.Id,
            UptimeSecondes = ms / 1000,
            DemarrageWindows = DateTimeOffset.Now.AddMilliseconds(-ms),
            Administrateur = Environment.IsPrivilegedProcess,
            Volumes = ctx.Volumes.Select(v => v.ToString()).ToList(),
        };
    }

    /// <summary>Oui dès qu'un indice est décisif, Doute s'il y en a au moins un, Non sinon.</summary>
    private static Verdict Juger(List<IndiceCheat> indices, List<Fait> faits)
    {
        var (reponse, mot, titre) =
            indices.Any(i => i.Decisif) ? (Reponse.Oui, "OUI", "OUI — Cheat détecté")
            : indices.Count > 0 ? (Reponse.Doute, "DOUTE", "DOUTE — Indices à vérifier avec le joueur")
            : (Reponse.Non, "NON", "NON — Aucun indice de cheat");

        return new Verdict
        {
            Reponse = reponse,
            Mot = mot,
            Titre = titre,
            Preuves = indices.OrderByDescending(i => i.Poids).Select(i => i.Detail).ToList(),
            ADemander = faits.Select(f => f.Demander).Where(d => d.Length > 0).Distinct().ToList(),
        };
    }
}
