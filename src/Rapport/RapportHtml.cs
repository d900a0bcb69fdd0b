/*
 * Builds the whole scan report as one HTML string: the stylesheet is embedded in a style element,
 * so the report needs no external resource. Produire is the only public entry point; it writes
 * everything in a fixed order into a single StringBuilder: verdict box, key facts, timeline, data
 * sources, then counters and metadata, syntheses, findings to examine, per-module detail, tool
 * incidents, and the signature footer. The private helpers take the same builder and append their
 * section in place, so their call order is the page order. Every text taken from the report passes
 * through E before it is written.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace VelnoNix.Rapport;

/// <summary>
/// Rapport local en HTML : un seul fichier, sans ressource externe.
/// </summary>
public static class RapportHtml
{
    /// <summary>
    /// The light palette is held in CSS custom properties on :root. The dark palette replaces them
    /// under prefers-color-scheme:dark unless the root element carries data-theme="light", which
    /// forces light mode. The class names used by the helpers below (p-, c-, e-, v-, f-, n0/n2,
    /// src-ok/src-ko) must stay in step with the strings they build.
    /// </summary>
    private const string FeuilleDeStyle =
        ":root{\n" +
        "  --fond:#faf9f7; --carte:#ffffff; --texte:#1b1a17; --doux:#6b665e;\n" +
        "  --trait:#e3ded5; --accent:#7a5cff;\n" +
        "  --grave:#c1121f; --graveFond:#fdecee;\n" +
        "  --suspect:#c46200; --suspectFond:#fff4e6;\n" +
        "  --attention:#8a7400; --attentionFond:#fdf8e3;\n" +
        "  --info:#4a5a6a; --infoFond:#f1f4f7;\n" +
        "}\n" +
        "@media (prefers-color-scheme:dark){\n" +
        "  :root:not([data-theme=\"light\"]){\n" +
        "    --fond:#14140f; --carte:#1d1d17; --texte:#f0ece4; --doux:#a8a296;\n" +
        "    --trait:#302f26; --accent:#a48cff;\n" +
        "    --grave:#ff8a8a; --graveFond:#2a1416;\n" +
        "    --suspect:#ffb265; --suspectFond:#2a1c0c;\n" +
        "    --attention:#e8d47a; --attentionFond:#252008;\n" +
        "    --info:#a8c0d4; --infoFond:#151d24;\n" +
        "  }\n" +
        "}\n" +
        "*{box-sizing:border-box}\n" +
        "body{margin:0;background:var(--fond);color:var(--texte);\n" +
        "  font:15px/1.6 ui-sans-serif,system-ui,-apple-system,\"Segoe UI\",Roboto,sans-serif;}\n" +
        ".page{max-width:1000px;margin:0 auto;padding:32px 16px 96px}\n" +
        "h1{font-size:clamp(22px,4vw,30px);margin:0 0 4px;letter-spacing:-.02em}\n" +
        "h2{font-size:19px;margin:40px 0 12px;letter-spacing:-.01em}\n" +
        "h3{font-size:16px;margin:0}\n" +
        ".doux{color:var(--doux)}\n" +
        ".carte{background:var(--carte);border:1px solid var(--trait);border-radius:14px;\n" +
        "  padding:20px;margin:16px 0}\n" +
        ".entete{display:flex;flex-wrap:wrap;gap:24px;align-items:flex-start;\n" +
        "  justify-content:space-between}\n" +
        ".verdict{font-size:clamp(20px,3.6vw,26px);font-weight:650;margin:0 0 6px}\n" +
        ".compteurs{display:flex;flex-wrap:wrap;gap:8px;margin:14px 0 0}\n" +
        ".pastille{display:inline-flex;align-items:center;gap:6px;padding:5px 11px;\n" +
        "  border-radius:999px;font-size:13px;font-weight:600;border:1px solid transparent}\n" +
        ".p-grave{color:var(--grave);background:var(--graveFond);border-color:var(--grave)}\n" +
        ".p-suspect{color:var(--suspect);background:var(--suspectFond);border-color:var(--suspect)}\n" +
        ".p-attention{color:var(--attention);background:var(--attentionFond);border-color:var(--attention)}\n" +
        ".p-info{color:var(--info);background:var(--infoFond);border-color:var(--trait)}\n" +
        "table.meta{border-collapse:collapse;font-size:14px}\n" +
        "table.meta td{padding:3px 14px 3px 0;vertical-align:top}\n" +
        "table.meta td:first-child{color:var(--doux);white-space:nowrap}\n" +
        ".reserve{border-left:3px solid var(--accent);padding:2px 0 2px 14px;margin:18px 0 0;\n" +
        "  font-size:14px;color:var(--doux)}\n" +
        ".constat{border:1px solid var(--trait);border-left-width:4px;border-radius:10px;\n" +
        "  padding:14px 16px;margin:10px 0;background:var(--carte)}\n" +
        ".c-grave{border-left-color:var(--grave)}\n" +
        ".c-suspect{border-left-color:var(--suspect)}\n" +
        ".c-attention{border-left-color:var(--attention)}\n" +
        ".c-info{border-left-color:var(--trait)}\n" +
        ".etiquette{font-size:11px;font-weight:700;letter-spacing:.08em;text-transform:uppercase}\n" +
        ".e-grave{color:var(--grave)} .e-suspect{color:var(--suspect)}\n" +
        ".e-attention{color:var(--attention)} .e-info{color:var(--info)}\n" +
        ".titre-constat{display:flex;gap:10px;align-items:baseline;flex-wrap:wrap}\n" +
        ".code{font-family:ui-monospace,\"Cascadia Code\",Consolas,monospace;font-size:12px;\n" +
        "  color:var(--doux)}\n" +
        ".detail{margin:8px 0 0;font-size:14px;color:var(--doux);white-space:pre-wrap}\n" +
        "details{margin:10px 0 0}\n" +
        "summary{cursor:pointer;font-size:13px;color:var(--accent);font-weight:600}\n" +
        "pre{margin:8px 0 0;padding:12px;background:var(--fond);border:1px solid var(--trait);\n" +
        "  border-radius:8px;overflow-x:auto;font-family:ui-monospace,Consolas,monospace;\n" +
        "  font-size:12.5px;line-height:1.55;white-space:pre-wrap;word-break:break-word}\n" +
        ".module{border:1px solid var(--trait);border-radius:12px;margin:10px 0;\n" +
        "  background:var(--carte);overflow:hidden}\n" +
        ".module>summary{padding:14px 18px;font-size:15px;color:var(--texte);\n" +
        "  display:flex;justify-content:space-between;gap:12px;flex-wrap:wrap}\n" +
        ".module>div{padding:0 18px 16px}\n" +
        ".etat{font-size:12px;font-weight:600;color:var(--doux)}\n" +
        "footer{margin-top:56px;padding-top:20px;border-top:1px solid var(--trait);\n" +
        "  font-size:13px;color:var(--doux)}\n" +
        "code.empreinte{word-break:break-all;font-size:12px}\n" +
        "\n" +
        "/* L'ENCADRÉ DE VERDICT : la première chose qu'on voit, et\n" +
        "   souvent la seule qu'on lira. Il doit se comprendre de loin,\n" +
        "   en une seconde, sans faire défiler. */\n" +
        ".verdict{border-radius:16px;padding:26px 28px;margin:20px 0 8px;\n" +
        "  border:2px solid;display:flex;flex-direction:column;gap:6px}\n" +
        ".v-oui{border-color:var(--grave);background:var(--graveFond)}\n" +
        ".v-doute{border-color:var(--suspect);background:var(--suspectFond)}\n" +
        ".v-non{border-color:#1f7a3d;background:rgba(31,122,61,.09)}\n" +
        "@media (prefers-color-scheme:dark){:root:not([data-theme=\"light\"]) .v-non{\n" +
        "  border-color:#7fd79b;background:rgba(127,215,155,.10)}}\n" +
        ".v-mot{font-size:clamp(34px,7vw,52px);font-weight:800;line-height:1;\n" +
        "  letter-spacing:-.03em;margin:0}\n" +
        ".v-oui .v-mot{color:var(--grave)}\n" +
        ".v-doute .v-mot{color:var(--suspect)}\n" +
        ".v-non .v-mot{color:#1f7a3d}\n" +
        "@media (prefers-color-scheme:dark){:root:not([data-theme=\"light\"]) .v-non .v-mot{color:#7fd79b}}\n" +
        ".v-titre{font-size:clamp(17px,3vw,22px);font-weight:650;margin:2px 0 0}\n" +
        ".v-sous{font-size:15px;color:var(--doux);margin:0}\n" +
        ".v-preuves{margin:16px 0 0;padding:0;list-style:none;\n" +
        "  font-family:ui-monospace,Consolas,monospace;font-size:13.5px;line-height:1.7}\n" +
        ".v-preuves li{padding:5px 0 5px 14px;border-left:2px solid var(--trait);\n" +
        "  margin:4px 0;white-space:pre-wrap;word-break:break-word}\n" +
        ".v-demander{margin:16px 0 0;padding:14px 16px;border-radius:10px;\n" +
        "  background:var(--carte);border:1px solid var(--trait);font-size:14.5px}\n" +
        ".v-demander strong{display:block;margin-bottom:6px;font-size:12px;\n" +
        "  letter-spacing:.08em;text-transform:uppercase;color:var(--doux)}\n" +
        ".v-demander ul{margin:0;padding-left:20px}\n" +
        ".v-reserve{margin:14px 0 0;font-size:13.5px;color:var(--doux);\n" +
        "  white-space:pre-wrap;border-top:1px solid var(--trait);padding-top:12px}\n" +
        "\n" +
        "/* ═══════════════════════════════════════════════════════════════\n" +
        "   CE QU'IL FAUT REGARDER\n" +
        "\n" +
        "   Le bloc qui manquait. Le 20/09/2026, trois rapports contenaient\n" +
        "   la preuve d'un cheat réel et aucun ne la montrait : elle était\n" +
        "   en « remarque », ligne quarante d'une liste d'information.\n" +
        "   Retour de l'utilisateur : « je ne l'ai pas vu en regardant le\n" +
        "   scan ».\n" +
        "\n" +
        "   D'où la mise en forme : gros numéro, heure en évidence, écart au\n" +
        "   scan, chemin en monospace, et la question à poser encadrée. On\n" +
        "   doit pouvoir lire un fait sans lire une phrase entière.\n" +
        "   ═══════════════════════════════════════════════════════════════ */\n" +
        ".regarder{margin:28px 0 8px}\n" +
        ".regarder>h2{margin:0 0 4px;font-size:21px;display:flex;align-items:baseline;gap:10px;\n" +
        "  flex-wrap:wrap}\n" +
        ".regarder>p.doux{margin:0 0 14px;font-size:14px}\n" +
        ".fait{display:flex;gap:16px;padding:18px 20px;margin:10px 0;border-radius:14px;\n" +
        "  background:var(--carte);border:1px solid var(--trait);border-left:5px solid var(--suspect)}\n" +
        ".fait.f-fort{border-left-color:var(--grave);background:var(--graveFond)}\n" +
        ".fait.f-contexte{border-left-color:var(--info)}\n" +
        ".f-num{flex:0 0 auto;width:30px;height:30px;border-radius:50%;display:flex;\n" +
        "  align-items:center;justify-content:center;font-weight:800;font-size:15px;\n" +
        "  background:var(--suspect);color:var(--carte)}\n" +
        ".f-fort .f-num{background:var(--grave)}\n" +
        ".f-contexte .f-num{background:var(--info)}\n" +
        ".f-corps{min-width:0;flex:1}\n" +
        ".f-quand{font-size:13px;font-weight:700;letter-spacing:.02em;color:var(--doux);\n" +
        "  margin:0 0 3px;display:flex;gap:10px;flex-wrap:wrap;align-items:baseline}\n" +
        ".f-heure{font-family:ui-monospace,Consolas,monospace;font-size:15px;color:var(--texte)}\n" +
        ".f-ecart{padding:1px 9px;border-radius:999px;background:var(--fond);\n" +
        "  border:1px solid var(--trait);font-weight:600}\n" +
        ".f-fort .f-ecart{border-color:var(--grave);color:var(--grave)}\n" +
        ".f-quoi{font-size:17px;font-weight:650;margin:2px 0 0;line-height:1.35}\n" +
        ".f-ou{font-family:ui-monospace,Consolas,monospace;font-size:12.5px;margin:8px 0 0;\n" +
        "  padding:8px 10px;background:var(--fond);border:1px solid var(--trait);\n" +
        "  border-radius:7px;word-break:break-all;line-height:1.5}\n" +
        ".f-pourquoi{font-size:14px;color:var(--doux);margin:9px 0 0}\n" +
        ".f-demander{font-size:14.5px;margin:10px 0 0;padding:9px 12px;border-radius:7px;\n" +
        "  background:var(--fond);border:1px dashed var(--trait)}\n" +
        ".f-demander b{font-size:11px;letter-spacing:.08em;text-transform:uppercase;\n" +
        "  color:var(--doux);display:block;margin-bottom:3px}\n" +
        ".f-code{font-family:ui-monospace,Consolas,monospace;font-size:11px;color:var(--doux);\n" +
        "  margin:8px 0 0}\n" +
        ".rien{padding:18px 20px;border-radius:14px;background:rgba(31,122,61,.08);\n" +
        "  border:1px solid rgba(31,122,61,.35);font-size:15px}\n" +
        "\n" +
        "/* ── LA FRISE ─────────────────────────────────────────────────\n" +
        "   Une heure seule ne dit rien. « 15:10:09 » ne devient parlant\n" +
        "   qu'à côté de « 15:14:48 début du scan ». Les repères sont donc\n" +
        "   dans la même liste que les événements, pas dans une légende. */\n" +
        ".frise{margin:10px 0 0;padding:0;list-style:none;\n" +
        "  border-left:2px solid var(--trait);margin-left:10px}\n" +
        ".frise li{position:relative;padding:7px 0 7px 22px;font-size:14px}\n" +
        ".frise li::before{content:\"\";position:absolute;left:-6px;top:15px;width:10px;height:10px;\n" +
        "  border-radius:50%;background:var(--trait);border:2px solid var(--carte)}\n" +
        ".frise li.n2::before{background:var(--grave);width:12px;height:12px;left:-7px}\n" +
        ".frise li.n0::before{background:var(--accent)}\n" +
        ".frise .h{font-family:ui-monospace,Consolas,monospace;font-weight:700;\n" +
        "  margin-right:9px;color:var(--texte)}\n" +
        ".frise li.n2 .q{font-weight:700;color:var(--grave)}\n" +
        ".frise li.n0 .q{color:var(--accent);font-weight:600}\n" +
        ".frise .p{display:block;font-family:ui-monospace,Consolas,monospace;font-size:11.5px;\n" +
        "  color:var(--doux);word-break:break-all;margin-top:2px}\n" +
        "\n" +
        "/* ── SUR QUOI CE RAPPORT REPOSE ───────────────────────────────\n" +
        "   Huit mécanismes de Windows font tout ce que l'outil sait.\n" +
        "   Quand l'un s'éteint, le rapport sort quand même et a l'air\n" +
        "   complet : un silence se lit alors comme une innocence.\n" +
        "   D'où cette bande, avant le détail et pas après. */\n" +
        ".sources{display:flex;flex-wrap:wrap;gap:7px;margin:10px 0 0}\n" +
        ".src{display:inline-flex;align-items:baseline;gap:6px;padding:5px 11px;\n" +
        "  border-radius:999px;font-size:12.5px;border:1px solid var(--trait);\n" +
        "  background:var(--carte)}\n" +
        ".src b{font-weight:650}\n" +
        ".src span{color:var(--doux);font-size:11.5px}\n" +
        ".src-ok{border-color:rgba(31,122,61,.45)}\n" +
        ".src-ko{border-color:var(--suspect);background:var(--suspectFond);color:var(--suspect)}\n" +
        ".src-ko span{color:var(--suspect)}\n" +
        "\n" +
        "@media(max-width:620px){.page{padding:20px 16px 72px}\n" +
        "  .fait{padding:14px;gap:11px}.f-quoi{font-size:15.5px}}";

    /// <summary>
    /// Reads the report and returns the full HTML document without writing any file. Sections come
    /// in reading-priority order, so a collapsed per-module detail never hides the verdict or the
    /// key facts.
    /// </summary>
    public static string Produire(RapportScan r)
    {
        // The initial capacity of 256 K characters is only a starting size. It spares repeated
        // regrowth on large reports, and the builder still grows if the report is bigger.
        var b = new StringBuilder(256 * 1024);
        // The stylesheet is inlined between the style tags rather than linked, so the single file
        // renders the same when opened offline.
        b.Append("<!DOCTYPE html>\n<html lang=\"fr\">\n<head>\n<meta charset=\"utf-8\">\n<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n<title>VelnoNix — rapport de screenshare</title>\n<style>\n").Append(FeuilleDeStyle).Append("\n</style>\n</head>\n<body><div class=\"page\">");

        b.Append("<h1>VelnoNix — rapport de screenshare</h1>");
        b.Append($"<p class=\"doux\"><strong>version {E(r.Version)}</strong> — un rapport n'est pas une sanction. Il constate, il classe, et c'est un humain qui décide.</p>");

        // La réponse, avant tout le reste.
        Verdict v = r.Verdict;
        // Any Reponse value other than Oui or Doute falls to the default arm and gets the green
        // "v-non" box. A new enum member would therefore look like a clean result until it gets
        // its own arm here.
        string classe = v.Reponse switch
        {
            Reponse.Oui => "v-oui",
            Reponse.Doute => "v-doute",
            _ => "v-non",
        };

        // The box's colours come entirely from the class chosen above. The inner paragraphs are
        // styled through descendant selectors such as ".v-oui .v-mot".
        b.Append($"<div class=\"verdict {classe}\">");
        b.Append($"<p class=\"v-mot\">{E(v.Mot)}</p>");
        // The title goes through RetirerMot, so a short leading word followed by " — " is dropped;
        // the word is already printed in large type just above as Mot.
        b.Append($"<p class=\"v-titre\">{E(RetirerMot(v.Titre))}</p>");
        // Optional parts of the verdict (subtitle, proofs, actions, reservation) are written only
        // when non-empty, so an empty string or list leaves no blank element behind.
        if (v.SousTitre.Length > 0)
            b.Append($"<p class=\"v-sous\">{E(v.SousTitre)}</p>");

        // Each proof becomes its own list item. The CSS keeps pre-wrap on these items, so line
        // breaks inside a proof string are kept.
        if (v.Preuves.Count > 0)
        {
            b.Append("<ul class=\"v-preuves\">");
            foreach (string p in v.Preuves)
                b.Append($"<li>{E(p)}</li>");
            b.Append("</ul>");
        }

        // The actions to take are grouped under a fixed heading, and the whole block is skipped
        // when ADemander is empty.
        if (v.ADemander.Count > 0)
        {
            b.Append("<div class=\"v-demander\"><strong>À faire maintenant</strong><ul>");
            foreach (string d in v.ADemander)
                b.Append($"<li>{E(d)}</li>");
            b.Append("</ul></div>");
        }

        if (v.Reserve.Length > 0)
            b.Append($"<p class=\"v-reserve\">{E(v.Reserve)}</p>");

        b.Append("</div>");

        // These three helpers each append their own block and may write nothing at all: Regarder
        // always writes something, while FriseHtml and SourcesHtml return early on empty lists.
        Regarder(b, r);
        FriseHtml(b, r);
        SourcesHtml(b, r);

        b.Append("<div class=\"carte\"><div class=\"entete\"><div>");
        b.Append("<div class=\"compteurs\">");
        // The grave counter is passed first and is the only one Pastille shows at zero. A "0
        // grave" badge is still printed, while zero suspect, remark or info counts disappear.
        Pastille(b, "grave", r.NbGrave, "grave");
        Pastille(b, "suspect", r.NbSuspect, "suspect");
        Pastille(b, "attention", r.NbAttention, "remarque");
        Pastille(b, "info", r.NbInfo, "information");
        b.Append("</div></div>");

        b.Append("<table class=\"meta\">");
        // Empty player or token strings are replaced by readable fallbacks before encoding, so the
        // table never shows a blank cell for them.
        Ligne(b, "Joueur", r.Joueur.Length > 0 ? r.Joueur : "non renseigné");
        Ligne(b, "Jeton", r.Jeton.Length > 0 ? r.Jeton : "aucun (scan local)");
        // Times are stored in UTC and converted with ToLocalTime. They are shown in the time zone
        // of the machine that produces the HTML, not necessarily the player's.
        Ligne(b, "Début", r.DebutUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
        Ligne(b, "Durée", $"{r.DureeMs / 1000} s");
        // ConsentementUtc is nullable: with no value, the ?. chain yields null and the ?? fallback
        // "non enregistré" is shown.
        Ligne(b, "Consentement", r.ConsentementUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? "non enregistré");
        Ligne(b, "Machine", r.Machine.NomMachine + " / " + r.Machine.Utilisateur);
        Ligne(b, "Windows", r.Machine.Windows + " build " + r.Machine.Build + " " + r.Machine.Architecture);
        // A scan run without administrator rights is flagged in capitals in the table, since it
        // reads less than a full scan.
        Ligne(b, "Administrateur", r.Machine.Administrateur ? "oui" : "NON (scan dégradé)");
        Ligne(b, "Outil", r.Outil + " " + r.Version);
        b.Append("</table></div></div>");

        // This fixed paragraph is written for every report, whatever the verdict, and contains no
        // report data.
        b.Append("<p class=\"reserve\">\n<strong>À lire avant de conclure.</strong> VelnoNix cherche des traces\nd'exécution sur CE PC. Il ne voit pas : un cheat sur une deuxième machine\nou un boîtier KVM, une macro enregistrée dans la mémoire d'une souris, un\nPC réinstallé, ni ce qui tourne sur l'hôte quand le scan a lieu dans une\nmachine virtuelle. La signature en bas de page garantit que ce rapport n'a\npas été modifié après coup — pas que la machine examinée disait la vérité.\n</p>");

        // Syntheses get their own heading only when there is at least one; they are ordered from
        // the most serious Gravite down.
        if (r.Syntheses.Count > 0)
        {
            b.Append("<h2>Synthèse — les recoupements</h2>");
            // OrderByDescending is a stable sort, so syntheses of equal gravity keep their
            // original order.
            foreach (Constat c in r.Syntheses.OrderByDescending(x => x.Gravite))
                EcrireConstat(b, c);
        }

        // Collects findings from every module and keeps those at Suspect or above. This relies on
        // the Gravite enum ordering Suspect below Grave. Results are sorted by gravity descending,
        // then by module ascending. Example: a Grave from M07 comes before a Suspect from M02, and
        // two Suspects from M02 and M05 appear as M02 then M05. These findings are also repeated
        // later in their module's detail.
        List<Constat> examiner = r.Modules.SelectMany(m => m.Constats)
            .Where(c => c.Gravite >= Gravite.Suspect)
            .OrderByDescending(c => c.Gravite)
            .ThenBy(c => c.Module)
            .ToList();

        b.Append("<h2>Constats à examiner</h2>");
        // The heading is always written. When nothing reaches Suspect, a placeholder card points
        // the reader back to coverage, so an empty list is not read as a clean result.
        if (examiner.Count == 0)
        {
            b.Append("<div class=\"carte doux\">Aucun constat de niveau suspect ou grave. Lire la couverture du scan dans la synthèse avant d'en tirer une conclusion.</div>");
        }
        else
        {
            foreach (Constat c in examiner)
                EcrireConstat(b, c);
        }

        // Every module is listed, including modules with no findings. The details element keeps
        // each one collapsed until clicked.
        b.Append("<h2>Détail par module</h2>");
        foreach (ResultatModule m in r.Modules)
        {
            b.Append("<details class=\"module\"><summary>");
            b.Append($"<span><strong>{E(m.Code)}</strong> — {E(m.Nom)}</span>");
            // The summary line shows the state in words, the number of findings and the module's
            // own duration in milliseconds, so an unavailable or partial module stands out even
            // while collapsed.
            b.Append($"<span class=\"etat\">{E(EtatTexte(m))} · {m.Constats.Count} constat(s) · {m.DureeMs} ms</span>");
            b.Append("</summary><div>");
            // Message can be null or empty, and both skip the paragraph; IsNullOrEmpty covers null
            // here, unlike the Length checks used elsewhere.
            if (!string.IsNullOrEmpty(m.Message))
                b.Append($"<p class=\"detail\">{E(m.Message)}</p>");
            // The "Aucun constat." line and the loop below are mutually exclusive in effect,
            // because the loop writes nothing for an empty list.
            if (m.Constats.Count == 0)
                b.Append("<p class=\"doux\">Aucun constat.</p>");
            // Inside a module, findings of every gravity are shown, including Attention and Info.
            // The filter applied to the "examine" list does not apply here.
            foreach (Constat c in m.Constats.OrderByDescending(x => x.Gravite))
                EcrireConstat(b, c);
            b.Append("</div></details>");
        }

        // Incidents are the tool's own read failures. They are listed raw, one per line inside a
        // pre block, and kept apart from findings on the player.
        if (r.Incidents.Count > 0)
        {
            b.Append("<h2>Incidents de l'outil</h2>");
            b.Append("<p class=\"doux\">Ce que VelnoNix n'a pas réussi à lire, et pourquoi. Ce ne sont pas des constats sur le joueur.</p><pre>");
            foreach (string i in r.Incidents)
                b.Append(E(i)).Append('\n');
            b.Append("</pre>");
        }

        // The footer repeats the recorded consent text and shows the report fingerprint for
        // comparison with the panel's copy.
        b.Append("<footer>");
        b.Append($"<p>Consentement enregistré : {E(r.ConsentementTexte)}</p>");
        b.Append("<p>Empreinte du rapport (HMAC-SHA256) :<br><code class=\"empreinte\">");
        // An empty Empreinte is replaced by a readable "not signed" note rather than an empty code
        // element.
        b.Append(E(r.Empreinte.Length > 0 ? r.Empreinte : "non signé (scan local sans jeton)"));
        b.Append("</code></p>");
        b.Append("<p>Le panel refuse tout rapport dont l'empreinte ne correspond pas au jeton. Ce fichier est la copie du joueur : elle est identique à celle du staff.</p>");
        b.Append("</footer></div></body></html>");
        return b.ToString();
    }

    /// <summary>
    /// CE QU'IL FAUT REGARDER : les faits, numérotés, du plus établi au
    /// moins établi, chacun renvoyant au détail plus bas par son code.
    /// </summary>
    private static void Regarder(StringBuilder b, RapportScan r)
    {
        b.Append("<div class=\"regarder\">");
        // The heading counter reads "N fait(s)" when facts exist and "rien de flagrant" otherwise,
        // so the count is visible before any fact is read.
        b.Append($"<h2>Ce qu'il faut regarder <span class=\"doux\" style=\"font-size:14px;font-weight:400\">{(r.Faits.Count > 0 ? r.Faits.Count + " fait(s)" : "rien de flagrant")}</span></h2>");
        // With no facts, the block still closes its own outer div before the early return.
        // Otherwise the page structure written afterwards would nest inside it.
        if (r.Faits.Count == 0)
        {
            b.Append("<p class=\"doux\">Les faits flagrants se placent ici. Il n'y en a aucun.</p>");
            b.Append("<div class=\"rien\"><strong>Rien de flagrant à signaler.</strong><br>Aucun événement daté ne ressort. Ça ne veut pas dire que le scan n'a rien vu — le détail plus bas reste à lire si le doute vient du jeu — mais rien n'a l'évidence qu'il faudrait pour être mis en avant ici.</div>");
            b.Append("</div>");
            return;
        }

        b.Append("<p class=\"doux\">Classé du plus établi au moins établi. Tout le reste du rapport sert à vérifier ces lignes, pas à être lu en entier.</p>");
        // The counter is 1-based and follows the order of r.Faits as given. No sorting happens
        // here, so the "most established first" order has to arrive already in the list.
        int i = 0;
        foreach (Fait f in r.Faits)
        {
            i++;
            // Force picks the card style: 80 or more gives "f-fort" (red), below 50 gives
            // "f-contexte" (neutral), and 50 to 79 keeps the default suspect colour. Example: 80
            // is strong, 79 is default, 49 is context.
            string classe = f.Force >= 80 ? " f-fort" : f.Force < 50 ? " f-contexte" : "";
            b.Append($"<div class=\"fait{classe}\"><div class=\"f-num\">{i}</div><div class=\"f-corps\">");
            b.Append("<p class=\"f-quand\">");
            // The property pattern binds the non-null value of Quand to q. A fact without a date
            // is labelled as a machine state instead of showing a time.
            if (f.Quand is { } q)
            {
                b.Append($"<span class=\"f-heure\">{q.ToLocalTime():yyyy-MM-dd HH:mm:ss}</span>");
                // The relative gap to the scan is printed only next to a real date. A relative
                // text on an undated fact is ignored.
                if (f.Quand_Relatif.Length > 0)
                    b.Append($"<span class=\"f-ecart\">{E(f.Quand_Relatif)}</span>");
            }
            else
            {
                b.Append("<span class=\"f-ecart\">état de la machine, sans date</span>");
            }
            b.Append("</p>");
            b.Append($"<p class=\"f-quoi\">{E(f.Quoi)}</p>");
            if (f.Precision.Length > 0)
                b.Append($"<p class=\"f-ou\">{E(f.Precision)}</p>");
            if (f.Pourquoi.Length > 0)
                b.Append($"<p class=\"f-pourquoi\">{E(f.Pourquoi)}</p>");
            if (f.Demander.Length > 0)
                b.Append($"<p class=\"f-demander\"><b>À demander</b>{E(f.Demander)}</p>");
            // AutresCas counts further identical hits of the same rule that are not repeated here.
            // The number is shown, and the reader is sent to the detail section.
            if (f.AutresCas > 0)
                b.Append($"<p class=\"f-pourquoi\"><strong>+ {f.AutresCas} autre(s) cas identique(s)</strong> de la même règle, dans le détail plus bas.</p>");
            if (f.Code.Length > 0)
                b.Append($"<p class=\"f-code\">détail complet plus bas : {E(f.Code)}</p>");
            b.Append("</div></div>");
        }
        b.Append("</div>");
    }

    // ── La frise, en HTML ───────────────────────────────────────
    // N'apparaît dans le fichier que s'il y a quelque chose à lire.

    private static void FriseHtml(StringBuilder b, RapportScan r)
    {
        // Returns before writing anything, so a report with no timeline lines has no empty
        // timeline heading.
        if (r.Frise.Count == 0)
            return;

        b.Append("<div class=\"regarder\">");
        b.Append("<h2>Les heures qui précèdent le scan</h2>");
        b.Append("<p class=\"doux\">Uniquement ce qui se commente. Le bruit de Windows (svchost, RuntimeBroker) est écarté ; le détail brut est dans M05.</p>");
        b.Append("<ul class=\"frise\">");
        foreach (LigneFrise l in r.Frise)
        {
            // Niveau is turned straight into a class "n{Niveau}". The CSS styles only n0 (accent
            // dot) and n2 (larger red dot), so any other level gets the plain grey dot.
            b.Append($"<li class=\"n{l.Niveau}\">");
            // Only the time of day is shown, with no date. Two events on different days at the
            // same hour would look alike.
            b.Append($"<span class=\"h\">{l.Quand.ToLocalTime():HH:mm:ss}</span>");
            b.Append($"<span class=\"q\">{E(l.Quoi)}</span>");
            if (l.Precision.Length > 0)
                b.Append($"<span class=\"p\">{E(l.Precision)}</span>");
            b.Append("</li>");
        }
        b.Append("</ul></div>");
    }

    /// <summary>
    /// Returns early when no source states are supplied, so the coverage band appears only when
    /// there is something to report.
    /// </summary>
    private static void SourcesHtml(StringBuilder b, RapportScan r)
    {
        if (r.Sources.Count == 0)
            return;

        // A source counts as absent when Vivante is false. The heading shows live sources out of
        // the total, e.g. 8 sources with 2 absent gives "6 source(s) sur 8".
        int absentes = r.Sources.Count(s => !s.Vivante);

        b.Append("<div class=\"regarder\">");
        // The counts are integers written directly; only source names and states further down go
        // through E.
        b.Append($"<h2>Sur quoi ce rapport repose <span class=\"doux\" style=\"font-size:14px;font-weight:400\">{r.Sources.Count - absentes} source(s) sur {r.Sources.Count}</span></h2>");
        // Builds one paragraph from two independent parts: a coverage sentence chosen on whether
        // any source is absent, followed by a startup-programs sentence added only when
        // ProgrammesAuDemarrage is above zero.
        b.Append("<p class=\"doux\">" +
            (absentes == 0
                ? "Les huit mécanismes de Windows dont l'outil tire ses conclusions fonctionnent. "
                : $"<strong>{absentes} source(s) n'enregistrent plus rien.</strong> Ce n'est presque " +
                  "jamais un grief — les tutoriels d'optimisation font désactiver tout ça — mais " +
                  "dans ces zones, « aucune trace » ne veut pas dire « rien ne s'est passé ». ") +
            (r.ProgrammesAuDemarrage > 0
                ? $"Par ailleurs, <strong>{r.ProgrammesAuDemarrage} programmes</strong> se lancent " +
                  "automatiquement avec Windows : la liste complète est dans le module M10."
                : "") + "</p>");

        b.Append("<div class=\"sources\">");
        foreach (EtatSource s in r.Sources)
        {
            // Each source becomes a pill whose border colour comes from src-ok or src-ko, so a
            // dead source is visible without reading its state text.
            b.Append($"<span class=\"src {(s.Vivante ? "src-ok" : "src-ko")}\">");
            b.Append($"<b>{E(s.Nom)}</b><span>{E(s.Etat)}</span></span>");
        }
        b.Append("</div></div>");
    }

    /// <summary>
    /// Writes one counter badge; classe selects the "p-" colour class and is expected to be one of
    /// the four fixed names passed by Produire.
    /// </summary>
    private static void Pastille(StringBuilder b, string classe, int nombre, string mot)
    {
        // Zero counts are dropped except for "grave". The absence of serious findings is thus
        // stated explicitly instead of being silent.
        if (nombre == 0 && classe != "grave")
            return;
        // The plural "s" is added only above one: 0 and 1 give "0 grave" and "1 remarque", while 3
        // gives "3 remarques".
        string s = nombre > 1 ? "s" : "";
        b.Append($"<span class=\"pastille p-{classe}\">{nombre} {E(mot)}{s}</span>");
    }

    /// <summary>
    /// Renders one finding card, used for syntheses, the examine list and the per-module detail
    /// alike, so a change here affects all three sections.
    /// </summary>
    private static void EcrireConstat(StringBuilder b, Constat c)
    {
        // The first switch gives the CSS key used in the c- and e- class names. Any gravity that
        // is not Grave, Suspect or Attention falls back to "info".
        string classe = c.Gravite switch
        {
            Gravite.Grave => "grave",
            Gravite.Suspect => "suspect",
            Gravite.Attention => "attention",
            _ => "info",
        };
        // The label differs from the CSS key only for Attention, which is shown to readers as
        // "remarque"; unmatched values read "information".
        string etiquette = c.Gravite switch
        {
            Gravite.Grave => "grave",
            Gravite.Suspect => "suspect",
            Gravite.Attention => "remarque",
            _ => "information",
        };

        b.Append($"<div class=\"constat c-{classe}\">");
        b.Append("<div class=\"titre-constat\">");
        b.Append($"<span class=\"etiquette e-{classe}\">{etiquette}</span>");
        b.Append($"<h3>{E(c.Titre)}</h3>");
        b.Append($"<span class=\"code\">{E(c.Code)}</span>");
        b.Append("</div>");
        // Detail may be null or empty, and the paragraph is skipped in both cases.
        if (!string.IsNullOrEmpty(c.Detail))
            b.Append($"<p class=\"detail\">{E(c.Detail)}</p>");
        if (c.Preuves.Count > 0)
        {
            // Evidence lines are folded inside a details element whose summary gives their count.
            // Each line is encoded and ended with a newline inside the pre block.
            b.Append($"<details><summary>{c.Preuves.Count} élément(s) relevé(s)</summary><pre>");
            foreach (string p in c.Preuves)
                b.Append(E(p)).Append('\n');
            b.Append("</pre></details>");
        }
        b.Append("</div>");
    }

    /// <summary>
    /// Unknown EtatModule values fall back to the enum's ToString, and the caller still encodes the
    /// result.
    /// </summary>
    private static string EtatTexte(ResultatModule m) => m.Etat switch
    {
        EtatModule.Complet => "complet",
        EtatModule.Partiel => "partiel",
        EtatModule.Indisponible => "indisponible",
        EtatModule.Ignore => "ignoré",
        _ => m.Etat.ToString(),
    };

    /// <summary>
    /// Both the key and the value are encoded, so fixed labels and report data go through the same
    /// path.
    /// </summary>
    private static void Ligne(StringBuilder b, string cle, string valeur) =>
        b.Append($"<tr><td>{E(cle)}</td><td>{E(valeur)}</td></tr>");

    /// <summary>
    /// Removes a short leading word followed by " — " from a verdict title. Example: "OUI — traces
    /// trouvées" has the separator at index 3 and becomes "traces trouvées".
    /// </summary>
    private static string RetirerMot(string titre)
    {
        // An ordinal search matches the exact characters, space, em dash, space, without culture
        // rules.
        int sep = titre.IndexOf(" — ", StringComparison.Ordinal);
        // The title is kept whole when there is no separator (-1), when the separator opens the
        // title (0), or when it appears after index 6. Only a word of one to six characters is
        // treated as removable.
        if (sep <= 0 || sep > 6)
            return titre;
        // Skips the separator's three characters, the two spaces and the dash, and returns the
        // rest of the title.
        return titre[(sep + 3)..];
    }

    /// <summary>
    /// Single encoding point for report text: null becomes an empty string before
    /// WebUtility.HtmlEncode escapes characters such as &lt;, &gt; and &amp;.
    /// </summary>
    private static string E(string? s) => WebUtility.HtmlEncode(s ?? "");
}
