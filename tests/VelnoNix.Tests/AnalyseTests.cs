/*
 * Checks Analyse.Executer and Program.Main using small inline modules. A throwing module must not
 * stop the next one, and facts, timeline and verdict must be sorted and derived as expected. The
 * program must write nothing without consent and must sign with the token when it is given.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using VelnoNix.Modules;
using VelnoNix.Rapport;
using Xunit;

namespace VelnoNix.Tests;

public class AnalyseTests
{
    /// <summary>
    /// A minimal IModule whose body is a lambda, so each test decides exactly what a module records
    /// in the context.
    /// </summary>
    private sealed class ModuleDeTest(string code, Action<Contexte> corps) : IModule
    {
        public string Code => code;
        public string Nom => "module " + code;
        public void Executer(Contexte ctx) => corps(ctx);
    }

    [Fact]
    public void Un_module_qui_plante_est_indisponible_et_le_suivant_tourne()
    {
        // An empty Contexte means no volumes; M01 throws before recording anything.
        RapportScan r = Analyse.Executer(new Contexte([]), new IModule[]
        {
            new ModuleDeTest("M01", _ => throw new IOException("accès refusé")),
            new ModuleDeTest("M02", ctx => ctx.Ajouter(Constat.Info("M02", "M02.OK", "lu"))),
        });

        Assert.Equal(EtatModule.Indisponible, r.Modules[0].Etat);
        Assert.Equal("accès refusé", r.Modules[0].Message);
        // An incident line is the module code, " : ", then the exception message.
        Assert.Equal(["M01 : accès refusé"], r.Incidents);
        Assert.Equal(EtatModule.Complet, r.Modules[1].Etat);
        Assert.Equal("M02.OK", Assert.Single(r.Modules[1].Constats).Code);
    }

    [Fact]
    public void Faits_classes_par_force_ecarts_et_verdict_oui_sur_indice_decisif()
    {
        RapportScan r = Analyse.Executer(new Contexte([]), new IModule[]
        {
            new ModuleDeTest("M01", ctx =>
            {
                DateTimeOffset debut = ctx.Rapport.DebutUtc;
                // Fact a is 3 h before DebutUtc and b is 5 days before, while c has no date, so
                // its relative text stays empty. Sorting by Force puts b (90) first; a and c tie
                // at 40 and keep their recording order.
                ctx.NoterFait(new Fait { Quoi = "a", Force = 40, Quand = debut.AddHours(-3), Demander = "Q1" });
                ctx.NoterFait(new Fait { Quoi = "b", Force = 90, Quand = debut.AddDays(-5), Demander = "Q2" });
                ctx.NoterFait(new Fait { Quoi = "c", Force = 40, Demander = "Q1" });
                // The entries are noted late then early to show that Executer sorts the timeline
                // by date, ascending.
                ctx.NoterFrise(debut.AddHours(-1), "tard", "", 1, "");
                ctx.NoterFrise(debut.AddHours(-2), "tôt", "", 1, "");
                ctx.Indice(new IndiceCheat { Detail = "léger", Poids = 5 });
                // One decisive clue is enough for Oui; Preuves are ordered by Poids, so 50 comes
                // before 5.
                ctx.Indice(new IndiceCheat { Detail = "lourd", Poids = 50, Decisif = true });
            }),
        });

        Assert.Equal(["b", "a", "c"], r.Faits.Select(f => f.Quoi));
        Assert.Equal(["il y a 5 j", "il y a 3 h", ""], r.Faits.Select(f => f.Quand_Relatif));
        Assert.Equal(["tôt", "tard"], r.Frise.Select(l => l.Quoi));
        Assert.Equal(Reponse.Oui, r.Verdict.Reponse);
        Assert.Equal("OUI — Cheat détecté", r.Verdict.Titre);
        Assert.Equal(["lourd", "léger"], r.Verdict.Preuves);
        // ADemander follows the sorted facts: Q2 from b, then Q1 from a, with c's repeated Q1
        // removed by Distinct.
        Assert.Equal(["Q2", "Q1"], r.Verdict.ADemander);
    }

    [Fact]
    public void Le_programme_n_ecrit_rien_sans_consentement_et_signe_avec_le_jeton()
    {
        // The working directory and console input are process-wide, so both are restored in
        // finally.
        using var poste = new Poste();
        string avant = Environment.CurrentDirectory;
        TextReader entree = Console.In;
        try
        {
            Environment.CurrentDirectory = poste.Dossier;
            Console.SetIn(new StringReader("non\n"));
            Assert.Equal(1, Program.Main(["jeton-7", "Steve"]));
            Assert.False(File.Exists("rapport.json") || File.Exists("rapport.html"));

            Console.SetIn(new StringReader("oui\n"));
            Assert.Equal(0, Program.Main(["jeton-7", "Steve"]));
            byte[] json = File.ReadAllBytes("rapport.json");
            // Recomputes HMAC-SHA256 over the written JSON bytes with the UTF-8 token as key, and
            // expects the lowercase hex inside the element of class empreinte.
            string hmac = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes("jeton-7"), json)).ToLowerInvariant();
            Assert.Equal(hmac, Regex.Match(File.ReadAllText("rapport.html"), "class=\"empreinte\">([0-9a-f]{64})<").Groups[1].Value);
        }
        finally
        {
            Environment.CurrentDirectory = avant;
            Console.SetIn(entree);
        }
    }
}
