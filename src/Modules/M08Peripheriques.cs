using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using VelnoNix.Donnees;
using VelnoNix.Interop;
using VelnoNix.Rapport;
using Microsoft.Win32;

namespace VelnoNix.Modules
{
    /// <summary>
    /// Périphériques, et surtout ce qu'ils peuvent faire d'eux-mêmes.
    ///
    /// La question qui compte n'est pas « combien de souris sont branchées » —
    /// c'est celle-ci :
    ///
    ///     Une macro gravée DANS la mémoire de la souris ou du clavier rejoue un
    ///     double-clic au bon moment, à la demande, et le PC ne voit JAMAIS le
    ///     clic.
    ///
    /// L'évidence, c'est que les souris Razer, Logitech, Corsair, SteelSeries,
    /// Bloody, A4Tech et compagnie stockent des macros en interne : c'est ce
    /// qu'est un « profil matériel », et c'est ce que le joueur a acheté pour ça.
    /// Le module ne transforme donc PAS cela en accusation. Il fait trois choses,
    /// dans cet ordre : énumérer ce qui est branché réellement, signaler la
    /// capacité de ces marques sous forme d'interrogation explicite, et dire où le
    /// scan logiciel ne peut pas aller.
    /// </summary>
    public sealed class M08Peripheriques : IModule
    {
        // Marques connues pour stocker des macros côté périphérique.
        private static readonly string[] MarquesMemoireEmbarquee =
        {
            "Razer", "Logitech", "Corsair", "SteelSeries", "Bloody", "A4Tech",
            "ROCCAT", "Glorious", "Redragon", "HyperX", "Cooler Master",
            "Sharkoon", "Genesis", "Mad Catz", "Zowie", "Endgame", "Pulsar", "Xtrfy", "Ducky",
        };

        public string Code => "M08";
        public string Nom => "Périphériques, macros et clés USB";

        public void Executer(Contexte ctx)
        {
            // The order of the calls decides the order of the findings in the report. Each step
            // records its own findings and does not depend on the ones before it.
            Souris(ctx);
            MouseKeys(ctx);
            LogicielsDeMacro(ctx);
            ScriptsAutoHotkey(ctx);
            UsbActuelles(ctx);
            HistoriqueUsb(ctx);
        }

        private void Souris(Contexte ctx)
        {
            var souris = new List<string>();
            var claviers = new List<string>();

            foreach (JsonElement peri in Ps.Json(
                "Get-PnpDevice -Class Mouse,Keyboard -PresentOnly -ErrorAction SilentlyContinue | " +
                "Select-Object Class,FriendlyName,Status,InstanceId | ConvertTo-Json -Compress -Depth 2", 30000))
            {
                // For an element that lacks the field, the Texte helper gives back an empty
                // string. Only an exact "Mouse", compared without case, counts as a mouse; every
                // other class, including an empty one, is counted as a keyboard.
                string classe = Ps.Texte(peri, "Class");
                string nom = Ps.Texte(peri, "FriendlyName");
                string id = Ps.Texte(peri, "InstanceId");

                // The InstanceId is kept in the description so that two devices with the same name
                // stay distinct. The brand match below searches this whole string, ID included.
                string desc = nom + " [" + id + "]";
                if (classe.Equals("Mouse", StringComparison.OrdinalIgnoreCase)) souris.Add(desc);
                else claviers.Add(desc);
            }

            // When PowerShell returns nothing, is slow or fails, the lists stay empty. The module
            // then records a partial result instead of reporting zero devices.
            if (souris.Count == 0 && claviers.Count == 0)
            {
                ctx.Partiel("périphériques d'entrée non énumérés");
                return;
            }

            ctx.Ajouter(Constat.Info(Code, "M08.ENTREES",
                $"{souris.Count} souris et {claviers.Count} clavier(s) présents")
                .Avec(souris.Select(s => "Souris : " + s))
                .Avec(claviers.Select(c => "Clavier : " + c)));

            // Starting from two mice, the finding is raised as a warning. The text explains that a
            // laptop touchpad counts as one of them.
            if (souris.Count >= 2)
            {
                ctx.Ajouter(Constat.Attention(Code, "M08.PLUSIEURS_SOURIS",
                    $"{souris.Count} souris sont branchées en même temps",
                    "Un pavé tactile de portable, un récepteur sans fil et une souris " +
                    "filaire font déjà trois entrées : ce n'est pas anormal. Ce qui se " +
                    "vérifie en direct pendant le screenshare, c'est laquelle bouge le curseur.")
                    .Avec(souris));
            }

            // A device is reported once even if several brands appear in its description, because
            // Any stops at the first match.
            var aMacro = souris.Concat(claviers)
                .Where(d => MarquesMemoireEmbarquee.Any(
                    m => d.Contains(m, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            if (aMacro.Count > 0)
            {
                ctx.Ajouter(Constat.Info(Code, "M08.MEMOIRE_EMBARQUEE",
                    $"{aMacro.Count} périphérique(s) d'une marque capable de stocker une macro en interne",
                    "Ce n'est PAS un constat contre le joueur : ces marques équipent la moitié " +
                    "des joueurs. C'est une limite du scan à écrire noir sur blanc — une macro " +
                    "dans la souris ne laisse aucune trace sur le PC. Seule la vérification en " +
                    "direct (CPS, régularité des clics) peut la voir.")
                    .Avec(aMacro));
            }
        }

        private void MouseKeys(Contexte ctx)
        {
            object? flags = Registre.Hkcu(@"Control Panel\Accessibility\MouseKeys", "Flags");
            if (flags == null) return;

            // A Flags value that is not an integer makes the method stop without recording any
            // finding.
            if (!int.TryParse(flags.ToString(), out int f)) return;

            // Only bit 0 of Flags is tested to decide whether MouseKeys is active. The other bits
            // are left aside and shown in the raw number. For example, Flags = 3 has bit 0 set and
            // counts as active, while Flags = 2 counts as inactive.
            bool actif = (f & 1) != 0;
            object? vitesse = Registre.Hkcu(@"Control Panel\Accessibility\MouseKeys", "MaximumSpeed");

            if (!actif)
            {
                ctx.Ajouter(Constat.Info(Code, "M08.MOUSEKEYS_INACTIF",
                    $"MouseKeys désactivé (Flags = {f})"));
                return;
            }

            ctx.Ajouter(Constat.Suspect(Code, "M08.MOUSEKEYS", "MouseKeys est activé",
                "Cette fonction d'accessibilité permet de cliquer au clavier, et " +
                "maintenir la touche produit des clics répétés à cadence régulière : " +
                "c'est un autoclic intégré à Windows. Des joueurs l'activent par " +
                "accident avec le raccourci Alt gauche + Maj gauche + Verr. num. À demander.")
                .Avec($"Flags = {f}")
                .Avec(vitesse == null ? "" : $"MaximumSpeed = {vitesse}"));
        }

        // =================================================================== macros

        private void LogicielsDeMacro(Contexte ctx)
        {
            var trouves = new List<string>();

            foreach (string chemin in new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
            })
            {
                // The 64-bit view is opened explicitly, and each subkey comes from the path being
                // enumerated. An entry that fails to open is skipped by the catch without losing
                // the others.
                foreach (string cle in Registre.SousCles(RegistryHive.LocalMachine, chemin))
                {
                    try
                    {
                        using RegistryKey? key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                            RegistryView.Registry64).OpenSubKey(chemin + "\\" + cle);

                        string nom = key?.GetValue("DisplayName") as string ?? "";
                        // An entry with no DisplayName is skipped before it reaches the catalogue.
                        if (nom.Length == 0) continue;

                        var sig = Catalogue.Chercher(nom,
                            Famille.Macro, Famille.Nettoyeur, Famille.Outillage);
                        // Only programs the catalogue places in the macro, cleaner or tooling
                        // families are kept. Other installed programs are ignored.
                        if (sig.Count == 0) continue;

                        string version = key?.GetValue("DisplayVersion") as string ?? "";
                        string date = key?.GetValue("InstallDate") as string ?? "";
                        // Example: name "X", version "1.2" and date "20240101" give "X 1.2
                        // (installé 20240101) [Macro]". An empty version is removed by Trim.
                        trouves.Add((nom + " " + version).Trim() +
                            (date.Length > 0 ? " (installé " + date + ")" : "") +
                            " [" + string.Join(", ", sig.Select(c => c.Famille)) + "]");
                    }
                    catch { }
                }
            }

            // Dossiers de configuration des logiciels du constructeur. C'est là
            // que vivent les profils de macro ; leur date de dernière écriture
            // dit quand quelqu'un a programmé la souris pour la dernière fois.
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var dossiers = new[]
            {
                (Path.Combine(roaming, "Razer"),        "Razer Synapse"),
                (Path.Combine(local,   "LGHUB"),        "Logitech G HUB"),
                (Path.Combine(roaming, "Logishrd"),     "Logitech Gaming Software"),
                (Path.Combine(roaming, "Corsair"),      "Corsair iCUE"),
                (Path.Combine(roaming, "SteelSeries"),  "SteelSeries"),
                (Path.Combine(roaming, "Bloody7"),      "Bloody 7"),
                (Path.Combine(roaming, "ROCCAT"),       "ROCCAT Swarm"),
                (Path.Combine(roaming, "Glorious"),     "Glorious Core"),
                (Path.Combine(local,   "Redragon"),     "Redragon"),
            };

            var recents = new List<string>();

            foreach (var (dossier, nom) in dossiers)
            {
                try
                {
                    // A vendor folder that does not exist is skipped. An access error on one
                    // folder does not stop the others.
                    if (!Directory.Exists(dossier)) continue;

                    DateTime modif = Directory.GetLastWriteTime(dossier);
                    string desc = $"{nom} — {dossier} (dernière écriture {modif:yyyy-MM-dd HH:mm:ss})";
                    // Every folder found goes into the general list, and the recent ones are also
                    // counted in the warning below.
                    trouves.Add(desc);

                    // The two-day window is counted back from the local time of the scan, and the
                    // comparison is strict. A folder written exactly 48 hours earlier is not
                    // recent.
                    if (modif > DateTime.Now.AddDays(-2))
                        recents.Add(desc);
                }
                catch { }
            }

            if (trouves.Count > 0)
            {
                ctx.Ajouter(Constat.Info(Code, "M08.LOGICIELS",
                    $"{trouves.Count} logiciel(s) ou profil(s) de macro, de nettoyage ou d'outillage installé(s)")
                    .Avec(trouves));
            }

            if (recents.Count > 0)
            {
                ctx.Ajouter(Constat.Attention(Code, "M08.PROFIL_MACRO_RECENT",
                    $"{recents.Count} dossier(s) de configuration de périphérique modifié(s) ces deux derniers jours",
                    "Le logiciel du constructeur écrit dans son dossier quand on change un " +
                    "profil — y compris pour programmer une macro dans la souris. Une écriture " +
                    "juste avant un screenshare mérite la question ; une mise à jour automatique " +
                    "produit la même trace.")
                    .Avec(recents));
            }
        }

        /// <summary>
        /// Scripts AutoHotkey qui envoient des clics en boucle.
        ///
        /// C'est la piste qui NE se discute PAS. Une macro dans la mémoire d'une
        /// souris est de l'ordre du soupçon profilé ; un script .ahk qui contient
        /// le mot Click ET une temporisation est un autoclic, point. On le lit
        /// d'ailleurs tout seul à la main dans le Bloc-notes en deux minutes, mais
        /// il vaut mieux le faire ensemble — c'est là qu'on voit la date à laquelle
        /// il a été écrit.
        /// </summary>
        private void ScriptsAutoHotkey(Contexte ctx)
        {
            var trouves = new List<string>();
            var avecDate = new List<(string chemin, DateTimeOffset date)>();

            string profil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Both the English and the French folder names are tried, and a folder that does not
            // exist is skipped. If both spellings lead to the same folder, its scripts are listed
            // twice.
            foreach (string sous in new[] { "Desktop", "Bureau", "Documents", "Downloads", "Téléchargements" })
            {
                string racine = Path.Combine(profil, sous);
                if (!Directory.Exists(racine)) continue;

                try
                {
                    // At most 200 .ahk files are taken from each folder, searching subfolders as
                    // well. A subfolder that cannot be opened is skipped; if enumeration throws
                    // otherwise, the rest of that folder is skipped and the other folders are
                    // still scanned.
                    foreach (string f in Directory.GetFiles(racine, "*.ahk", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }).Take(200))
                    {
                        string texte;
                        try
                        {
                            // Files over 512 KiB (524 288 bytes) are skipped before ReadAllText
                            // loads them whole. A file that is unreadable or locked is also
                            // skipped.
                            if (new FileInfo(f).Length > 512 * 1024) continue;
                            texte = File.ReadAllText(f);
                        }
                        catch { continue; }

                        // Un script d'autoclic combine un envoi de clic ET une
                        // répétition temporisée. L'un des deux seul, c'est un
                        // script perso sans rapport avec le jeu.
                        bool clic = texte.Contains("Click", StringComparison.OrdinalIgnoreCase)
                            || texte.Contains("LButton", StringComparison.OrdinalIgnoreCase)
                            || texte.Contains("SendInput", StringComparison.OrdinalIgnoreCase)
                            || texte.Contains("MouseClick", StringComparison.OrdinalIgnoreCase);
                        bool temporise = texte.Contains("Loop", StringComparison.OrdinalIgnoreCase)
                            || texte.Contains("SetTimer", StringComparison.OrdinalIgnoreCase)
                            || texte.Contains("Sleep", StringComparison.OrdinalIgnoreCase);

                        if (clic && temporise)
                        {
                            DateTimeOffset modif;
                            // When the date cannot be read, MinValue stands for "unknown". Further
                            // down, that value leaves Quand empty and keeps the script off the
                            // timeline.
                            try { modif = File.GetLastWriteTime(f); } catch { modif = DateTimeOffset.MinValue; }
                            trouves.Add($"{f} (modifié le {modif:yyyy-MM-dd HH:mm:ss})");
                            avecDate.Add((f, modif));
                        }
                    }
                }
                catch { }
            }

            if (trouves.Count == 0) return;

            ctx.Ajouter(Constat.Grave(Code, "M08.SCRIPT_AUTOCLIC",
                $"{trouves.Count} script AutoHotkey qui envoie des clics en boucle",
                "Un script qui combine un envoi de clic et une temporisation est un autoclic, " +
                "quel que soit le nom du fichier. À ouvrir ensemble : le contenu se lit en " +
                "clair et ne laisse pas de place à l'interprétation.")
                .Avec(trouves));

            // Only the first two scripts become facts, and only the first becomes a cheat
            // indicator. Every script found is still listed in the Grave finding above.
            foreach (var (f, modif) in avecDate.Take(2))
            {
                ctx.NoterFait(new Fait
                {
                    Quand = modif > DateTimeOffset.MinValue ? modif : null,
                    Quoi = "« " + Path.GetFileName(f) + " » est un script d'autoclic",
                    Precision = f,
                    Pourquoi =
                        "Le script combine un envoi de clic et une temporisation : c'est un " +
                        "autoclic, quel que soit son nom. Et c'est la seule pièce de ce rapport " +
                        "qui se vérifie en dix secondes — un .ahk est un fichier texte, il " +
                        "s'ouvre dans le Bloc-notes et se lit à voix haute." +
                        "\n\nRÉSERVE. Beaucoup de joueurs ont des scripts AutoHotkey pour des " +
                        "raisons sans rapport avec le jeu. Le contenu tranche, pas le nom.",
                    Demander = "Fais-le ouvrir dans le Bloc-notes, à l'écran, et lis-le avec lui.",
                    Code = "M08.SCRIPT_AUTOCLIC",
                    Force = 80,
                });

                if (modif > DateTimeOffset.MinValue)
                    ctx.NoterFrise(modif, $"« {Path.GetFileName(f)} » modifié (script d'autoclic)",
                        f, 2, "M08.SCRIPT_AUTOCLIC");
            }

            foreach (var (f, modif) in avecDate.Take(1))
            {
                ctx.Indice(new IndiceCheat
                {
                    Source = "Script d'autoclic",
                    Nature = Nature.Comportement,
                    Code = "M08.SCRIPT_AUTOCLIC",
                    Ou = f,
                    Poids = 30,
                    Detail = $"AUTOCLIC — « {Path.GetFileName(f)} » envoie des clics en boucle",
                });
            }
        }

        // =================================================================== USB

        private void UsbActuelles(Contexte ctx)
        {
            // Only volumes Windows reports as Removable are counted here. USB disks that report
            // themselves as fixed are not counted.
            var usb = ctx.Volumes.Where(v => v.Type == DriveType.Removable).ToList();
            if (usb.Count == 0) return;

            ctx.Ajouter(Constat.Attention(Code, "M08.USB_BRANCHEE",
                $"{usb.Count} volume(s) amovible(s) branché(s) pendant le scan",
                "Un cheat lancé depuis une clé USB ne laisse presque rien sur le disque " +
                "interne. Si une clé est branchée pendant le screenshare, elle fait partie " +
                "du périmètre : à examiner aussi.")
                .Avec(usb.Select(v => v.ToString())));
        }

        private void HistoriqueUsb(Contexte ctx)
        {
            var usb = new List<string>();

            foreach (string nom in Registre.SousCles(RegistryHive.LocalMachine,
                @"SYSTEM\CurrentControlSet\Enum\USBSTOR"))
            {
                foreach (string instance in Registre.SousCles(RegistryHive.LocalMachine,
                    @"SYSTEM\CurrentControlSet\Enum\USBSTOR\" + nom))
                {
                    // An instance that fails to open or read is skipped on its own and does not
                    // stop the other devices from being listed.
                    try
                    {
                        using RegistryKey? key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                            RegistryView.Registry64).OpenSubKey(
                            $@"SYSTEM\CurrentControlSet\Enum\USBSTOR\{nom}\{instance}");

                        // When the instance has no FriendlyName, the USBSTOR subkey name is shown
                        // instead, so the entry is never blank.
                        string ami = key?.GetValue("FriendlyName") as string ?? nom;

                        // Propriétés enregistrées par Windows : première et
                        // dernière connexion, dernier retrait. FILETIME en REG_BINARY.
                        string dates = "";
                        foreach (var (id, libelle) in new[]
                        {
                            ("0064", "1re connexion"),
                            ("0066", "dernière connexion"),
                            ("0067", "dernier retrait"),
                        })
                        {
                            string chemin =
                                $@"SYSTEM\CurrentControlSet\Enum\USBSTOR\{nom}\{instance}" +
                                $@"\Properties\{{83da6326-97a6-4088-9453-a1923f573b29}}\{id}";
                            // Only a binary value of at least eight bytes is read, because the
                            // first eight bytes hold the 64-bit FILETIME. A shorter or non-binary
                            // value adds no date, and the device is still listed with its name
                            // alone.
                            if (Registre.Hklm(chemin, "") is byte[] octets && octets.Length >= 8)
                            {
                                // BitConverter uses the machine's byte order, which on Windows is
                                // little-endian, the same order as the stored FILETIME.
                                long ft = BitConverter.ToInt64(octets, 0);
                                // Any date the conversion rejects is skipped, so the line shows
                                // whichever of the three dates could be read, in the order listed:
                                // first connection, last connection, last removal.
                                if (Natif.DepuisFileTime(ft) is DateTimeOffset d)
                                    dates += $" ; {libelle} {d:yyyy-MM-dd HH:mm:ss}";
                            }
                        }

                        usb.Add($"{ami} [{instance}]{dates}");
                    }
                    catch { }
                }
            }

            if (usb.Count == 0) return;

            // La présence d'une clé USB n'est pas un indice au sens du
            // catalogue : simple constat d'information.
            ctx.Ajouter(Constat.Info(Code, "M08.HISTORIQUE_USB",
                $"{usb.Count} périphérique(s) de stockage USB dans l'historique")
                .Avec(usb.Take(60)));
        }
    }
}
