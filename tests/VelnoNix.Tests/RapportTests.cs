/*
 * Checks RapportScan.Signer and RapportHtml.Produire on a small report holding one Grave finding
 * whose title contains markup, and one fact of Force 80.
 */
using System.Security.Cryptography;
using System.Text;
using VelnoNix.Rapport;
using Xunit;

namespace VelnoNix.Tests;

public class RapportTests
{
    private static RapportScan Rapport()
    {
        var r = new RapportScan { Jeton = "j-42" };
        r.Modules.Add(new ResultatModule { Code = "M08", Nom = "Périphériques" });
        // Avec("") adds nothing, leaving "preuve" as the only proof.
        r.Modules[0].Constats.Add(Constat.Grave("M08", "M08.X", "<b>balise</b>").Avec("preuve").Avec(""));
        r.Faits.Add(new Fait { Quoi = "un fait a lire", Force = 80 });
        return r;
    }

    [Fact]
    public void Signer_donne_le_hmac_des_octets_rendus_et_rien_sans_secret()
    {
        RapportScan r = Rapport();
        // Empreinte must be the lowercase hex HMAC-SHA256 of the exact bytes returned, keyed with
        // the UTF-8 secret. An empty secret clears it yet returns the same bytes, so the JSON does
        // not depend on the secret.
        byte[] octets = r.Signer("secret");
        string attendu = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes("secret"), octets)).ToLowerInvariant();
        Assert.Equal(attendu, r.Empreinte);

        byte[] nonSignes = r.Signer("");
        Assert.Equal("", r.Empreinte);
        Assert.Equal(octets, nonSignes);
    }

    [Fact]
    public void Produire_montre_le_fait_les_compteurs_et_l_empreinte_et_encode_les_donnees()
    {
        RapportScan r = Rapport();
        r.Signer("secret");
        string html = RapportHtml.Produire(r);

        Assert.Contains("un fait a lire", html);
        Assert.Contains("1 fait(s)", html);
        Assert.Contains("<span class=\"pastille p-grave\">1 grave</span>", html);
        Assert.Contains(r.Empreinte, html);
        Assert.Contains("1 élément(s) relevé(s)", html);
        // The markup in the title must come out HTML-encoded; the next check expects as many
        // opening as closing div tags.
        Assert.Contains("&lt;b&gt;balise&lt;/b&gt;", html);
        Assert.DoesNotContain("<b>balise</b>", html);
        Assert.Equal(html.Split("<div").Length, html.Split("</div>").Length);
    }
}
