/*
 * Asks for consent on the console and, only on an exact "oui", builds the context from the drives
 * and records the token, player, consent time and consent text. It then runs the scan with the M08
 * module, signs the JSON with the token, and writes rapport.json and rapport.html in the current
 * directory. Finally it prints the verdict, the counts and both paths. A refusal returns 1 before
 * anything is read or written; a completed run returns 0.
 */
using VelnoNix.Modules;
using VelnoNix.Rapport;

namespace VelnoNix;

/// <summary>VelnoNix [jeton] [joueur] : consentement, scan, signature, puis rapport.json et rapport.html.</summary>
public static class Program
{
    /// <summary>
    /// The exact text shown to the player is also copied into the report, so the report keeps what
    /// was agreed to.
    /// </summary>
    private const string TexteConsentement =
        "VelnoNix va examiner ce PC : les souris et claviers branchés, le registre de Windows, " +
        "les dossiers de votre profil, les clés USB présentes et leur historique. " +
        "Le rapport est remis au staff.";

    public static int Main(string[] args)
    {
        // Both arguments are optional; a missing one becomes empty, and an empty token leaves the
        // report unsigned.
        string jeton = args.Length > 0 ? args[0] : "";
        string joueur = args.Length > 1 ? args[1] : "";

        Console.WriteLine(TexteConsentement);
        Console.Write("Tapez « oui » pour accepter : ");
        // Trim tolerates surrounding spaces, but the comparison is case-sensitive: "Oui", "yes" or
        // end of input (ReadLine gives null) all cancel.
        if (Console.ReadLine()?.Trim() != "oui")
        {
            Console.WriteLine("Scan annulé : rien n'a été lu ni écrit.");
            return 1;
        }

        var ctx = new Contexte(DriveInfo.GetDrives().Select(d => new Volume(d.Name, d.DriveType)));
        ctx.Rapport.Jeton = jeton;
        ctx.Rapport.Joueur = joueur;
        ctx.Rapport.ConsentementUtc = DateTimeOffset.UtcNow;
        ctx.Rapport.ConsentementTexte = TexteConsentement;

        RapportScan r = Analyse.Executer(ctx, new IModule[] { new M08Peripheriques() });

        // Sans jeton, le rapport n'est pas signé : c'est le scan local dont parle le pied de page.
        byte[] json = r.Signer(jeton);
        // Both paths are relative to the current directory, which the tests point at a temporary
        // folder.
        string cheminJson = Path.GetFullPath("rapport.json");
        string cheminHtml = Path.GetFullPath("rapport.html");
        File.WriteAllBytes(cheminJson, json);
        // The HTML is produced after Signer, so it can show the fingerprint that AnalyseTests
        // recomputes from rapport.json.
        File.WriteAllText(cheminHtml, RapportHtml.Produire(r));

        Console.WriteLine(r.Verdict.Titre);
        Console.WriteLine($"{r.NbGrave} grave, {r.NbSuspect} suspect, {r.NbAttention} remarque(s), {r.NbInfo} information(s)");
        Console.WriteLine(cheminJson);
        Console.WriteLine(cheminHtml);
        return 0;
    }
}
