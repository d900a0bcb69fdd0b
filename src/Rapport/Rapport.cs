using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelnoNix.Rapport;

/// <summary>Ce que l'outil sait de la machine analysée.</summary>
public sealed class InfoMachine
{
    public string NomMachine { get; set; } = "";
    public string Utilisateur { get; set; } = "";

    /// <summary>SID de l'utilisateur courant : c'est lui qui relie le scan à un compte Windows précis.</summary>
    public string Sid { get; set; } = "";

    public string Windows { get; set; } = "";
    public string Build { get; set; } = "";
    public string Architecture { get; set; } = "";
    public string FuseauHoraire { get; set; } = "";

    /// <summary>Depuis quand Windows tourne-t-il ?</summary>
    public long UptimeSecondes { get; set; }

    /// <summary>Date du dernier démarrage de Windows.</summary>
    public DateTimeOffset? DemarrageWindows { get; set; }

    public bool Administrateur { get; set; }
    public List<string> Volumes { get; set; } = new();
}

/// <summary>Le rapport complet d'un scan.</summary>
public sealed class RapportScan
{
    public string Outil { get; set; } = "VelnoNix";
    public string Version { get; set; } = "1.4.2";
    public string Jeton { get; set; } = "";
    public string Joueur { get; set; } = "";
    public DateTimeOffset DebutUtc { get; set; }
    public DateTimeOffset FinUtc { get; set; }
    /// <summary>
    /// Truncated toward zero, so 1500.9 ms becomes 1500. It is negative if FinUtc precedes
    /// DebutUtc.
    /// </summary>
    public long DureeMs => (long)(FinUtc - DebutUtc).TotalMilliseconds;

    /// <summary>Quand et quoi le joueur a accepté.</summary>
    public DateTimeOffset? ConsentementUtc { get; set; }
    public string ConsentementTexte { get; set; } = "";

    public InfoMachine Machine { get; set; } = new();
    public List<ResultatModule> Modules { get; set; } = new();
    public List<Constat> Syntheses { get; set; } = new();
    public List<string> Incidents { get; set; } = new();
    public int ProgrammesAuDemarrage { get; set; }

    public List<Fait> Faits { get; set; } = new();

    /// <summary>Frise chronologique de la machine.</summary>
    public List<LigneFrise> Frise { get; set; } = new();

    /// <summary>État de chaque référentiel côté client.</summary>
    public List<EtatSource> Sources { get; set; } = new();

    /// <summary>Le jugement de synthèse.</summary>
    public Verdict Verdict { get; set; } = new();

    /// <summary>Empreinte HMAC-SHA256 du rapport, calculée par <see cref="Signer"/>.</summary>
    [JsonIgnore]
    public string Empreinte { get; private set; } = "";

    /// <summary>
    /// Excluded from the JSON so findings are not written twice, since they already appear under
    /// Modules and Syntheses. It is re-enumerated for each count below.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<Constat> TousConstats =>
        Modules.SelectMany(m => m.Constats).Concat(Syntheses);

    /// <summary>
    /// These counts are serialized and are recomputed from the findings on every read.
    /// </summary>
    public int NbGrave => TousConstats.Count(c => c.Gravite == Gravite.Grave);
    public int NbSuspect => TousConstats.Count(c => c.Gravite == Gravite.Suspect);
    public int NbAttention => TousConstats.Count(c => c.Gravite == Gravite.Attention);
    public int NbInfo => TousConstats.Count(c => c.Gravite == Gravite.Info);

    private static readonly JsonSerializerOptions OptionsJson = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>Le rapport en JSON indenté — ce que l'on signe.</summary>
    public string VersJson() => JsonSerializer.Serialize(this, OptionsJson);

    /// <summary>
    /// Signe le rapport avec le secret partagé (HMAC-SHA256) ; sans secret, l'empreinte reste vide.
    /// Retourne les octets signés, ceux que l'on envoie.
    /// </summary>
    public byte[] Signer(string secret)
    {
        // The returned bytes are exactly the ones hashed, so they must be sent unchanged. Any
        // re-serialization or change to the report afterwards breaks the match with Empreinte.
        byte[] msg = Encoding.UTF8.GetBytes(VersJson());
        // A null or empty secret leaves Empreinte empty, but the JSON bytes are still returned.
        // The hex digest is lowercased, giving 64 characters.
        Empreinte = string.IsNullOrEmpty(secret)
            ? ""
            : Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), msg)).ToLowerInvariant();
        return msg;
    }
}

public sealed class IndiceCheat
{
    public string Produit { get; init; } = "";
    public Nature Nature { get; init; }
    public bool Decisif { get; init; }
    public string Source { get; init; } = "";
    public string Code { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Ou { get; init; } = "";
    /// <summary>
    /// Defaults to 1 when no weight is given.
    /// </summary>
    public int Poids { get; init; } = 1;
}
