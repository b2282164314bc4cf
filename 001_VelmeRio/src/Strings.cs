/*
 * Looks up interface texts by key in one static table, where each entry pairs a Lithuanian text
 * with its English one. The shared English flag picks one of the pair each time Get is called. F
 * layers string.Format on top, filling {0}-style placeholders and formatting numbers with the
 * Lithuanian culture or the invariant one to match the chosen language. Nothing is cached per
 * language, so flipping English changes every text fetched afterwards; texts already on screen
 * stay as they were until read again. Unknown keys come back as themselves and a null key as empty
 * text, so neither throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VelmeRio
{
    /// <summary>Interface texts: Lithuanian by default, English when <see cref="English" /> is set.
    /// A key without a text is shown as the key itself, so a gap is visible instead of throwing.</summary>
    internal static class Strings
    {
        /// <summary>
        /// Process-wide and false by default, so the interface starts in Lithuanian. The setter
        /// only stores the flag.
        /// </summary>
        public static bool English { get; set; }

        /// <summary>
        /// Returns the text for key in the current language. For example, "card_pages" gives
        /// "Puslapiai" by default and "Pages" with English set. In the table, "tip_lang" names the
        /// current language and "tipx_lang" names the one a click switches to, so each language's
        /// tooltip points at the other.
        /// </summary>
        public static string Get(string key)
        {
            // Each table entry is { Lithuanian, English }, so index 0 or 1 picks the language.
            string[] t;
            // Keys compare case-sensitively, so "Card_pages" finds nothing and is shown as
            // "Card_pages" itself.
            if (key == null || !Texts.TryGetValue(key, out t)) return key ?? "";
            // English is read at the moment of the call, so the same key returns different text
            // before and after the flag changes.
            return English ? t[1] : t[0];
        }

        /// <summary>
        /// The key's text becomes the format string. For example, F("ocr_progress", 3, 10) gives
        /// "Atpažįstamas tekstas: 3 iš 10…" in Lithuanian or "Recognising text: 3 of 10…" in
        /// English. If a text names {1} but only one argument is passed, string.Format throws
        /// FormatException. An unknown key is itself used as the format string.
        /// </summary>
        public static string F(string key, params object[] args)
        {
            // Numbers are formatted the way the interface language writes them.
            return string.Format(English ? CultureInfo.InvariantCulture : Lt, Get(key), args);
        }

        /// <summary>
        /// lt-LT writes decimals with a comma, so 1.5 passed to F shows as "1,5" in Lithuanian and
        /// "1.5" in English. The culture is created once and shared by every call.
        /// </summary>
        static readonly CultureInfo Lt = new CultureInfo("lt-LT");

        // key -> { Lithuanian, English }
        static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>
        {
            // window, theme, language, log
            { "tip_theme_light", new[] { "Šviesi tema", "Light theme" } },
            { "tip_theme_dark", new[] { "Tamsi tema", "Dark theme" } },
            { "tipx_theme", new[] { "Perjungia šviesią ir tamsią išvaizdą. Pasirinkimas įsimenamas.", "Switches between the light and dark look. The choice is remembered." } },
            { "tip_lang", new[] { "Kalba: lietuvių", "Language: English" } },
            { "tipx_lang", new[] { "Spustelėkite, kad visi tekstai būtų angliškai.", "Click to show every text in Lithuanian." } },
            { "tip_log", new[] { "Žurnalas", "Log" } },
            { "tipx_log", new[] { "Rodo arba slepia programos žurnalą: ką programa darė ir ką atsakė skeneris.", "Shows or hides the program's log: what it did and what the scanner answered." } },
            { "tip_close", new[] { "Uždaryti pranešimą", "Close the message" } },
            { "card_scan", new[] { "Skenavimas", "Scanning" } },
            { "card_pages", new[] { "Puslapiai", "Pages" } },
            { "card_log", new[] { "Žurnalas", "Log" } },
            { "ready", new[] { "Pasiruošęs", "Ready" } },
            { "details", new[] { "Išsamiau", "Details" } },

            // profiles
            { "def_docs", new[] { "Dokumentai", "Documents" } },
            { "def_duplex", new[] { "Dvipusiai", "Two-sided" } },
            { "def_photo", new[] { "Nuotrauka", "Photo" } },
            { "tip_add_profile", new[] { "Įsiminti nustatymus kaip profilį", "Keep the settings as a profile" } },
            { "tipx_add_profile", new[] { "Išsaugo dabartinį skenerį, šaltinį, spalvas, DPI ir popieriaus dydį vienu pavadinimu.", "Saves the current scanner, source, colour, DPI and paper size under one name." } },
            { "profile_name", new[] { "Profilio pavadinimas", "Profile name" } },
            { "profile_saved", new[] { "Profilis „{0}“ išsaugotas", "Profile “{0}” saved" } },
            { "profile_delete_q", new[] { "Ištrinti profilį „{0}“?", "Delete the profile “{0}”?" } },
            { "profile_any_scanner", new[] { "Bet kuris skeneris", "Any scanner" } },
            { "profile_modified", new[] { "Nustatymai pakeisti po šio profilio pritaikymo.", "The settings were changed after this profile was applied." } },
            { "profile_hint", new[] { "Spustelėjimas – pritaikyti, dvigubas – pritaikyti ir skenuoti, Ctrl+{0}, dešinysis mygtukas – meniu.", "Click: apply, double-click: apply and scan, Ctrl+{0}, right-click: menu." } },
            { "menu_update", new[] { "Atnaujinti pagal dabartinius nustatymus", "Update from the current settings" } },
            { "menu_unbind", new[] { "Atsieti nuo skenerio", "Unbind from the scanner" } },
            { "menu_bind", new[] { "Susieti su pasirinktu skeneriu", "Bind to the selected scanner" } },
            { "menu_rename", new[] { "Pervadinti…", "Rename…" } },
            { "menu_left", new[] { "Perkelti kairiau", "Move left" } },
            { "menu_delete", new[] { "Ištrinti", "Delete" } },

            // devices
            { "tip_device", new[] { "Skeneris", "Scanner" } },
            { "tipx_device", new[] { "Tinklo (eSCL), WIA ir TWAIN skeneriai. Pasirinktas įsimenamas.", "Network (eSCL), WIA and TWAIN scanners. The selection is remembered." } },
            { "tip_refresh", new[] { "Ieškoti skenerių (F5)", "Look for scanners (F5)" } },
            { "tipx_refresh", new[] { "Iš naujo ieško tinklo ir prijungtų skenerių.", "Searches the network and attached scanners again." } },
            { "tip_add_ip", new[] { "Pridėti skenerį pagal adresą", "Add a scanner by address" } },
            { "tipx_add_ip", new[] { "Kai tinklo skeneris nerandamas savaime, įveskite jo IP adresą.", "When a network scanner is not found on its own, enter its IP address." } },
            { "add_ip_title", new[] { "Skeneris pagal adresą", "Scanner by address" } },
            { "add_ip_prompt", new[] { "IP adresas, adresas:prievadas arba eSCL adresas (http://…/eSCL):", "IP address, host:port or eSCL address (http://…/eSCL):" } },
            { "probing", new[] { "Tikrinamas adresas {0}…", "Checking {0}…" } },
            { "add_ip_found", new[] { "Rastas skeneris: {0}", "Scanner found: {0}" } },
            { "add_ip_notfound", new[] { "Adresu {0} skenerio nerasta", "No scanner found at {0}" } },
            { "finding", new[] { "Ieškoma skenerių…", "Looking for scanners…" } },
            { "found", new[] { "Rasta skenerių: {0}", "Scanners found: {0}" } },
            { "none_found", new[] { "Skenerių nerasta", "No scanners found" } },
            { "no_device", new[] { "Nepasirinktas skeneris. Ieškokite iš naujo (F5) arba pridėkite jį pagal adresą.", "No scanner selected. Search again (F5) or add one by address." } },
            { "dev_pending", new[] { "dar neaptiktas", "not seen yet" } },
            { "dev_unreachable", new[] { "nepasiekiamas", "unreachable" } },
            { "badge_free", new[] { "Laisvas", "Free" } },
            { "badge_busy", new[] { "Užimtas", "Busy" } },
            { "badge_offline", new[] { "Nepasiekiamas", "Offline" } },
            { "badge_adf_loaded", new[] { "Tiektuve yra lapų", "Paper in the feeder" } },
            { "badge_adf_empty", new[] { "Tiektuvas tuščias", "The feeder is empty" } },
            { "badge_checked", new[] { "Tikrinta {0}", "Checked at {0}" } },

            // settings
            { "src_glass", new[] { "Stiklas", "Glass" } },
            { "src_feeder", new[] { "Tiektuvas", "Feeder" } },
            { "src_duplex", new[] { "Tiektuvas, abi pusės", "Feeder, both sides" } },
            { "srcx_glass", new[] { "Vienas lapas nuo skenerio stiklo.", "One sheet from the scanner glass." } },
            { "srcx_feeder", new[] { "Visi lapai iš automatinio tiektuvo, viena pusė.", "Every sheet from the automatic feeder, one side." } },
            { "srcx_duplex", new[] { "Visi lapai iš tiektuvo, abi pusės.", "Every sheet from the feeder, both sides." } },
            { "col_color", new[] { "Spalvotai", "Colour" } },
            { "col_gray", new[] { "Pilkais tonais", "Greyscale" } },
            { "col_bw", new[] { "Juodai baltai", "Black and white" } },
            { "colx_color", new[] { "Nuotraukoms ir spalvotiems dokumentams.", "For photos and colour documents." } },
            { "colx_gray", new[] { "Įprastiems dokumentams: aiškus ir nedidelis failas.", "For ordinary documents: clear and small." } },
            { "colx_bw", new[] { "Tik tekstas: mažiausias failas, be pilkų tonų.", "Text only: the smallest file, no grey tones." } },
            { "tip_dpi", new[] { "Raiška", "Resolution" } },
            { "tipx_dpi", new[] { "Taškai colyje. Dokumentams pakanka 200, nuotraukoms – 300 ir daugiau.", "Dots per inch. 200 is enough for documents, 300 or more for photos." } },
            { "tip_paper", new[] { "Popieriaus dydis", "Paper size" } },
            { "tipx_paper", new[] { "Skenuojamas plotas. „Didžiausias“ – visas skenerio plotas.", "The area scanned. “Largest” is the scanner's whole area." } },
            { "paper_max", new[] { "Didžiausias", "Largest" } },
            { "tip_driver", new[] { "Tvarkyklės langas", "Driver window" } },
            { "tipx_driver", new[] { "TWAIN skeneriams: rodyti gamintojo tvarkyklės nustatymų langą.", "For TWAIN scanners: show the maker's driver settings window." } },

            // scanning
            { "scan", new[] { "Skenuoti", "Scan" } },
            { "tipx_scan", new[] { "Pradėti skenuoti su šiais nustatymais (Ctrl+Enter).", "Start scanning with these settings (Ctrl+Enter)." } },
            { "tip_stop", new[] { "Stabdyti", "Stop" } },
            { "tipx_stop", new[] { "Nutraukia skenavimą (Esc). Jau gauti puslapiai lieka.", "Cancels the scan (Esc). Pages already received stay." } },
            { "scanning_tile", new[] { "Skenuojama…", "Scanning…" } },
            { "connecting", new[] { "Jungiamasi prie skenerio…", "Connecting to the scanner…" } },
            { "busy", new[] { "Skeneris užimtas, laukiama ({0} s)…", "The scanner is busy, waiting ({0} s)…" } },
            { "scanning", new[] { "Skenuojamas {0} puslapis…", "Scanning page {0}…" } },
            { "next", new[] { "Laukiama kito puslapio…", "Waiting for the next page…" } },
            { "finishing", new[] { "Baigiama…", "Finishing…" } },
            { "done", new[] { "Gauta puslapių: {0}", "Pages received: {0}" } },
            { "page_n", new[] { "Puslapis {0}", "Page {0}" } },
            { "err_FeederEmpty", new[] { "Tiektuve nėra popieriaus", "The feeder is empty" } },
            { "err_PaperJam", new[] { "Užstrigo popierius", "Paper jam" } },
            { "err_Busy", new[] { "Skeneris užimtas", "The scanner is busy" } },
            { "err_Offline", new[] { "Skeneris nepasiekiamas", "The scanner cannot be reached" } },
            { "err_Canceled", new[] { "Skenavimas nutrauktas.", "Scan cancelled." } },
            { "err_DriverHang", new[] { "Skenerio tvarkyklė nebeatsako", "The scanner driver stopped responding" } },
            { "err_NotSupported", new[] { "Skeneris nepalaiko šių nustatymų", "The scanner does not support these settings" } },
            { "err_NoPages", new[] { "Negautas nė vienas puslapis", "No pages were received" } },
            { "err_Failed", new[] { "Skenuoti nepavyko", "Scanning failed" } },

            // pages
            { "empty_pages", new[] { "Puslapių dar nėra. Įdėkite lapus ir spauskite „Skenuoti“ (Ctrl+Enter).", "No pages yet. Load the paper and press Scan (Ctrl+Enter)." } },
            { "tip_preview", new[] { "Dukart spustelėkite – peržiūra", "Double-click to preview" } },
            { "tip_rotl", new[] { "Pasukti į kairę", "Rotate left" } },
            { "tip_rotr", new[] { "Pasukti į dešinę", "Rotate right" } },
            { "tipx_selected", new[] { "Pažymėtiems puslapiams (Ctrl, Shift, Ctrl+A).", "For the selected pages (Ctrl, Shift, Ctrl+A)." } },
            { "tip_up", new[] { "Perkelti anksčiau", "Move earlier" } },
            { "tip_down", new[] { "Perkelti vėliau", "Move later" } },
            { "tipx_one", new[] { "Pažymėkite vieną puslapį.", "Select one page." } },
            { "tip_remove", new[] { "Pašalinti pažymėtus", "Remove the selected" } },
            { "tipx_remove", new[] { "Pašalina pažymėtus puslapius (Delete).", "Removes the selected pages (Delete)." } },
            { "tip_clear", new[] { "Pašalinti visus", "Remove all" } },
            { "tipx_clear", new[] { "Pašalina visus puslapius ir leidžia pradėti iš naujo.", "Removes every page, to start again." } },
            { "confirm_clear", new[] { "Pašalinti visus puslapius? Neišsaugoti puslapiai bus prarasti.", "Remove every page? Pages not saved will be lost." } },
            { "no_pages", new[] { "Puslapių dar nėra", "There are no pages yet" } },

            // output
            { "tip_saveimg", new[] { "Išsaugoti paveikslėlius", "Save as images" } },
            { "tipx_saveimg", new[] { "Kiekvienas puslapis atskiru JPEG arba PNG failu, sunumeruotas.", "Each page as its own numbered JPEG or PNG file." } },
            { "tip_savepdf", new[] { "Išsaugoti PDF (Ctrl+S)", "Save PDF (Ctrl+S)" } },
            { "tipx_savepdf", new[] { "Visi puslapiai vienu PDF failu pasirinktos kokybės.", "Every page in one PDF file at the chosen quality." } },
            { "tip_mail", new[] { "Siųsti el. paštu (Ctrl+E)", "Send by e-mail (Ctrl+E)" } },
            { "tipx_mail", new[] { "Išsaugo PDF ir atidaro naują laišką su juo.", "Saves the PDF and opens a new e-mail with it attached." } },
            { "tip_size", new[] { "PDF dydis", "PDF size" } },
            { "tipx_size", new[] { "Numatomas PDF dydis. Spustelėkite ir pasirinkite kokybę.", "The expected PDF size. Click to choose the quality." } },
            { "size_calc", new[] { "skaičiuojama…", "calculating…" } },
            { "q_original", new[] { "Originali kokybė", "Original quality" } },
            { "q_balanced", new[] { "Subalansuota", "Balanced" } },
            { "q_small", new[] { "Mažiausias failas", "Smallest file" } },
            { "q_short_original", new[] { "Originalas", "Original" } },
            { "q_short_balanced", new[] { "Vidutinis", "Balanced" } },
            { "q_short_small", new[] { "Mažas", "Small" } },
            { "tip_ocr", new[] { "Ieškomas tekstas", "Searchable text" } },
            { "tipx_ocr", new[] { "Atpažįsta tekstą (lietuvių ir anglų), kad PDF būtų galima ieškoti ir kopijuoti.", "Recognises the text (Lithuanian and English), so the PDF can be searched and copied." } },
            { "tipx_ocr_off", new[] { "Teksto atpažinimas neprieinamas: {0}", "Text recognition is not available: {0}" } },
            { "ocr_progress", new[] { "Atpažįstamas tekstas: {0} iš {1}…", "Recognising text: {0} of {1}…" } },
            { "saving", new[] { "Išsaugoma…", "Saving…" } },
            { "saved", new[] { "Išsaugota: {0}", "Saved: {0}" } },
            { "tip_open_folder", new[] { "Atverti aplanką", "Open the folder" } },
            { "mail_opening", new[] { "Atidaroma pašto programa…", "Opening the mail program…" } },
            { "mail_subject", new[] { "Skenuoti dokumentai {0}", "Scanned documents {0}" } },
            { "mail_done", new[] { "Atidarytas naujas laiškas su {0}", "A new e-mail with {0} is open" } },
            { "mail_eml", new[] { "Laiško juodraštis (.eml) su {0} įrašytas šalia PDF; jei pašto programa neatsidarė, atverkite jį iš aplanko.", "An e-mail draft (.eml) with {0} was written next to the PDF; if no mail program opened, open it from the folder." } },
            { "mail_manual", new[] { "Pašto programos atidaryti nepavyko. PDF išsaugotas – pridėkite jį prie laiško patys.", "No mail program could be opened. The PDF is saved: attach it yourself." } },

            // log
            { "tip_verbose", new[] { "Išsamus žurnalas", "Detailed log" } },
            { "tipx_verbose", new[] { "Rodo ir derinimo eilutes (DBG).", "Also shows the debug lines (DBG)." } },
            { "tip_copylog", new[] { "Kopijuoti žurnalą", "Copy the log" } },
            { "tipx_copylog", new[] { "Nukopijuoja visą šios sesijos žurnalą, kad galėtumėte jį nusiųsti.", "Copies the whole log of this session, so it can be sent." } },
            { "copied", new[] { "Žurnalas nukopijuotas", "Log copied" } },
            { "tip_savelog", new[] { "Išsaugoti žurnalą…", "Save the log…" } },
            { "log_saved", new[] { "Žurnalas išsaugotas: {0}", "Log saved: {0}" } },
            { "tip_openlogs", new[] { "Atverti žurnalų aplanką", "Open the log folder" } },
            { "tip_clearlog", new[] { "Išvalyti langą", "Clear the view" } },
            { "tipx_clearlog", new[] { "Išvalo tik rodomą tekstą; žurnalo failas lieka.", "Clears only the text shown; the log file stays." } },

            // dialogs, closing
            { "w_add", new[] { "Pridėti", "Add" } },
            { "w_cancel", new[] { "Atšaukti", "Cancel" } },
            { "w_delete", new[] { "Ištrinti", "Delete" } },
            { "w_save", new[] { "Išsaugoti", "Save" } },
            { "unsaved", new[] { "Yra neišsaugotų puslapių. Uždaryti vis tiek?", "Some pages are not saved. Close anyway?" } },
            { "close_anyway", new[] { "Uždaryti", "Close" } },
        };
    }
}
