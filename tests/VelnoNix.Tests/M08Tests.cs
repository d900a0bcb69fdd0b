/*
 * Runs the M08 module through Poste, which supplies the registry JSON, the peripherals JSON and a
 * temporary home, then checks the findings by code. Each scenario builds a fresh Poste so registry
 * contents and files do not carry over. Findings are always read from the single module result,
 * Modules[0]. Covered areas are input devices, MouseKeys, macro software and profiles, AutoHotkey
 * autoclick scripts, plugged removable volumes and USB history.
 */
using VelnoNix.Modules;
using VelnoNix.Rapport;
using Xunit;

namespace VelnoNix.Tests;

public class M08Tests
{
    /// <summary>
    /// Fails unless exactly one finding has the code, so a duplicated finding fails too.
    /// </summary>
    private static Constat Trouver(RapportScan r, string code) =>
        Assert.Single(r.Modules[0].Constats, c => c.Code == code);

    /// <summary>
    /// True when no finding carries the code, including when the module produced none.
    /// </summary>
    private static bool Absent(RapportScan r, string code) =>
        r.Modules[0].Constats.All(c => c.Code != code);

    [Fact]
    public void Peripheriques_d_entree_listes_et_partiel_sans_liste()
    {
        // Two mice and one keyboard: the title counts them, PLUSIEURS_SOURIS has one proof per
        // mouse, and MEMOIRE_EMBARQUEE lists only the Razer device as "name [instance id]".
        using (new Poste(peripheriques: """
            [{"Class":"Mouse","FriendlyName":"Razer Viper","InstanceId":"HID\\1"},
             {"Class":"Mouse","FriendlyName":"Souris HID","InstanceId":"HID\\2"},
             {"Class":"Keyboard","FriendlyName":"Clavier HID","InstanceId":"HID\\3"}]
            """))
        {
            RapportScan r = Poste.Scanner();
            Assert.Equal("2 souris et 1 clavier(s) présents", Trouver(r, "M08.ENTREES").Titre);
            Assert.Equal(2, Trouver(r, "M08.PLUSIEURS_SOURIS").Preuves.Count);
            Assert.Equal(["Razer Viper [HID\\1]"], Trouver(r, "M08.MEMOIRE_EMBARQUEE").Preuves);
        }

        // Un seul périphérique : PowerShell rend un objet, pas un tableau.
        using (new Poste(peripheriques: """{"Class":"Keyboard","FriendlyName":"Clavier","InstanceId":"HID\\3"}"""))
        {
            RapportScan r = Poste.Scanner();
            Assert.Equal("0 souris et 1 clavier(s) présents", Trouver(r, "M08.ENTREES").Titre);
            Assert.True(Absent(r, "M08.PLUSIEURS_SOURIS"));
        }

        // Without peripherals JSON the variable is cleared; the module must then end Partiel with
        // this exact message instead of failing.
        using (new Poste())
        {
            ResultatModule m = Poste.Scanner().Modules[0];
            Assert.Equal(EtatModule.Partiel, m.Etat);
            Assert.Equal("périphériques d'entrée non énumérés", m.Message);
        }
    }

    [Fact]
    public void MouseKeys_actif_ou_inactif_selon_le_bit_0()
    {
        // Doubled backslashes in the verbatim string become single separators once parsed as JSON,
        // matching the paths the registry reader compares.
        const string cle = @"HKEY_CURRENT_USER\\Control Panel\\Accessibility\\MouseKeys";
        // Flags "3" has bit 0 set, so MouseKeys is reported as Suspect with MaximumSpeed as a
        // proof. Flags "2" has bit 0 clear, so only the inactive finding appears.
        using (new Poste($$"""{"{{cle}}": {"Flags": "3", "MaximumSpeed": "80"} }"""))
        {
            Constat c = Trouver(Poste.Scanner(), "M08.MOUSEKEYS");
            Assert.Equal(Gravite.Suspect, c.Gravite);
            Assert.Contains("MaximumSpeed = 80", c.Preuves);
        }
        using (new Poste($$"""{"{{cle}}": {"Flags": "2"} }"""))
        {
            RapportScan r = Poste.Scanner();
            Assert.Equal("MouseKeys désactivé (Flags = 2)", Trouver(r, "M08.MOUSEKEYS_INACTIF").Titre);
            Assert.True(Absent(r, "M08.MOUSEKEYS"));
        }
    }

    [Fact]
    public void Logiciels_de_macro_du_catalogue_et_profil_recent()
    {
        const string cle = @"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        // The ahk and npp subkeys are found under Uninstall. Only AutoHotkey matches a catalogue
        // Macro entry, and it appears as name, version, install date and family.
        using var poste = new Poste($$"""
            {"{{cle}}\\ahk": {"DisplayName": "AutoHotkey", "DisplayVersion": "1.1.37", "InstallDate": "20261201"},
             "{{cle}}\\npp": {"DisplayName": "Notepad++", "DisplayVersion": "8.6"} }
            """);
        // With XDG_CONFIG_HOME cleared by Poste, ApplicationData resolves to .config under the
        // temporary HOME; an empty Razer folder there is expected to give one recent profile.
        Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Razer"));

        RapportScan r = Poste.Scanner();
        List<string> logiciels = Trouver(r, "M08.LOGICIELS").Preuves;
        Assert.Equal("AutoHotkey 1.1.37 (installé 20261201) [Macro]", logiciels[0]);
        Assert.DoesNotContain(logiciels, l => l.Contains("Notepad++"));
        Assert.StartsWith("Razer Synapse — ", Assert.Single(Trouver(r, "M08.PROFIL_MACRO_RECENT").Preuves));
    }

    [Fact]
    public void Script_AutoHotkey_d_autoclic_donne_grave_fait_frise_et_doute()
    {
        using (var poste = new Poste())
        {
            // A hotkey starting an endless Loop of Click with a short Sleep must give a Grave
            // finding, one fact of Force 80 dated now ("il y a 0 min"), and a timeline entry
            // pointing at the file. The verdict must be Doute, not Oui, so the clue is not
            // decisive.
            string script = poste.Ecrire("home/Desktop/clic.ahk", "F1::\nLoop {\n  Click\n  Sleep 40\n}\n");
            RapportScan r = Poste.Scanner();

            Assert.Equal(Gravite.Grave, Trouver(r, "M08.SCRIPT_AUTOCLIC").Gravite);
            Fait f = Assert.Single(r.Faits);
            Assert.Equal(80, f.Force);
            Assert.Equal("il y a 0 min", f.Quand_Relatif);
            Assert.Equal(script, Assert.Single(r.Frise).Precision);
            Assert.Equal(Reponse.Doute, r.Verdict.Reponse);
            Assert.Equal("DOUTE", r.Verdict.Mot);
            Assert.Contains("AUTOCLIC — « clic.ahk » envoie des clics en boucle", r.Verdict.Preuves);
            Assert.Equal([f.Demander], r.Verdict.ADemander);
        }
        using (var poste = new Poste())
        {
            // A single Click with no loop is not flagged: no fact and no clue, so the verdict is
            // Non.
            poste.Ecrire("home/Desktop/clic.ahk", "F1::Click\n");
            RapportScan r = Poste.Scanner();
            Assert.True(Absent(r, "M08.SCRIPT_AUTOCLIC"));
            Assert.Empty(r.Faits);
            Assert.Equal(Reponse.Non, r.Verdict.Reponse);
        }
    }

    [Fact]
    public void Volume_amovible_branche()
    {
        using var poste = new Poste();
        // Plugged volumes come from the Contexte, not the registry: only the Removable one is
        // listed, while Machine.Volumes shows every volume via Volume.ToString.
        RapportScan r = Poste.Scanner(new Volume("C:\\", DriveType.Fixed), new Volume("E:\\", DriveType.Removable));
        Assert.Equal(["E:\\ (Removable)"], Trouver(r, "M08.USB_BRANCHEE").Preuves);
        Assert.Equal(["C:\\ (Fixed)", "E:\\ (Removable)"], r.Machine.Volumes);
    }

    [Fact]
    public void Historique_USB_avec_date_de_premiere_connexion_ou_nom_de_cle()
    {
        const string cle = @"HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Enum\\USBSTOR";
        const string prop = @"Properties\\{83da6326-97a6-4088-9453-a1923f573b29}";
        var premiere = new DateTimeOffset(2026, 3, 1, 10, 0, 0, TimeSpan.Zero);
        // The date is passed as the BitConverter bytes of its FILETIME, written as a JSON number
        // array that the registry reader turns into a byte[].
        string octets = string.Join(",", BitConverter.GetBytes(premiere.ToFileTime()));
        using var poste = new Poste($$"""
            {"{{cle}}\\Disk&Ven_SanDisk\\AA11": {"FriendlyName": "SanDisk Cruzer"},
             "{{cle}}\\Disk&Ven_SanDisk\\AA11\\{{prop}}\\0064": {"": [{{octets}}]},
             "{{cle}}\\Disk&Ven_Kingston\\BB22\\{{prop}}\\0066": {"": [0,0,0,0,0,0,0,0]} }
            """);

        // SanDisk has a FriendlyName and a valid date, so both appear, in local time. Kingston has
        // no FriendlyName and a zero FILETIME, which DepuisFileTime turns into null, so only its
        // vendor subkey and serial remain.
        List<string> usb = Trouver(Poste.Scanner(), "M08.HISTORIQUE_USB").Preuves;
        Assert.Equal($"SanDisk Cruzer [AA11] ; 1re connexion {premiere.ToLocalTime():yyyy-MM-dd HH:mm:ss}", usb[0]);
        Assert.Equal("Disk&Ven_Kingston [BB22]", usb[1]);
    }
}
