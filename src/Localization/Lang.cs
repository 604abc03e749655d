/*
 * Serves every caption in the app, in Hungarian and English, from one static table keyed by
 * (language, key). The table is built once, when the class is initialized. BuildStrings fills it
 * with the rows written inline in AddLangCsRows first, then with every concrete ILangSection that
 * DiscoverSections finds in this assembly. Every row goes through the same Both callback, which
 * throws as soon as any key is registered twice. T and Get read the table and fall back to the key
 * text when a caption is missing, and the T overload with arguments adds string.Format
 * substitution. The current language is shared state that only Set changes: it is normalized to
 * "hu" or "en", and Changed fires only when the value really differs.
 */
using System.Reflection;

namespace SELVILOR.App.Localization
{
    /// <summary>
    /// Minden felirat innen jön. Felirat hozzáadásakor csak a
    /// Localization/Strings mappa megfelelő részfájlját keresd (menü-szekciók:
    /// MenuStrings*.cs, csúcsposter; ablak-szekciók: WindowStrings*.cs ahol
    /// van; maradék: Lang.cs) — mindkét nyelv EBBEN a szerkesztésben.
    /// </summary>
    public static class Lang
    {
        /// <summary>
        /// Read by T, IsHungarian and Set. It starts as "hu" and is only assigned in Set, with a
        /// value returned by Normalize, so it always holds exactly "hu" or "en". That is why T can
        /// use it directly as the language half of the dictionary key without normalizing it again,
        /// and why every lookup lands on a language that the builder fills for every key.
        /// </summary>
        public static string Current { get; private set; } = "hu";

        /// <summary>
        /// Raised by Set after Current has been updated, and only when the language really changes,
        /// so handlers that reload their captions through T already get texts in the new language.
        /// Handlers run synchronously on the thread that called Set. Calling Set with the language
        /// already in effect never reaches them, so subscribers need not guard against redundant
        /// notifications.
        /// </summary>
        public static event Action? Changed;

        /// <summary>
        /// Compares against the normalized value, so it is false exactly when Current is "en" and
        /// true in every other state.
        /// </summary>
        public static bool IsHungarian => Current == "hu";

        /// <summary>
        /// Switches the shared UI language. Any input is accepted: values other than "en", in any
        /// letter case, fall back to Hungarian, so an unsupported code such as "de" selects "hu"
        /// instead of failing. Only a real switch notifies listeners.
        /// </summary>
        public static void Set(string language)
        {
            // Normalizes first, so Set("EN") and Set("en") are the same request. For example, with
            // Current "hu", Set("EN") gives next = "en", passes the equality check below, assigns
            // "en" and raises Changed once.
            var next = Normalize(language);
            // Skips both the assignment and the event when nothing would change. For example,
            // Set("HU") while Current is "hu" normalizes to "hu" and returns here, so repeated
            // calls with the same language never make subscribers rebuild their captions.
            if (Current == next) return;
            // Assigned before the event is raised, so a handler that reads Current or calls T sees
            // the new language. If a handler throws, the exception leaves Set, but Current keeps
            // the new value and the remaining handlers may not have run.
            Current = next;
            // The null-conditional call covers the case with no subscribers, where Changed is null
            // and nothing is invoked.
            Changed?.Invoke();
        }

        /// <summary>
        /// Maps any input to one of the two table languages. Only "en", compared ordinally and
        /// ignoring case, gives "en". Null, the empty string, "hu", "de" or " en" with a leading
        /// space all give "hu". Get relies on this so that a lookup never uses a language for which
        /// no rows exist.
        /// </summary>
        public static string Normalize(string? language)
            => string.Equals(language, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "hu";

        /// <summary>Adott nyelv szövege (pl. induláskor a felületi nyelv szerint).</summary>
        public static string Get(string language, string key)
            => Strings.TryGetValue((Normalize(language), key), out var s) ? s : key;

        /// <summary>
        /// Looks up the caption for the current language. A missing key returns the key text
        /// itself, for example T("no_such_key") returns "no_such_key", so a missing caption shows
        /// on screen instead of throwing. The formatting overload below passes this result to
        /// string.Format, so a missing key becomes the format string. Because of that, a caption
        /// containing {2} that is called with fewer than three arguments throws FormatException.
        /// Through this plain overload, placeholders such as {0} stay in the text literally.
        /// </summary>
        public static string T(string key)
            => Strings.TryGetValue((Current, key), out var s) ? s : key;

        /// <summary>Helyettesítéses változat: Lang.T("saved_as", path).</summary>
        public static string T(string key, params object[] args)
            => string.Format(T(key), args);

        /// <summary>Profilnévtábla (a logika invariánsa) szerinti megjelenítendő név.</summary>
        public static string ProfileName(string profileId) => profileId switch
        {
            "dictate_hu" => T("profile_dictate_hu"),
            "dictate_en" => T("profile_dictate_en"),
            "translate_hu_en" => T("profile_translate_hu_en"),
            _ => profileId,
        };

        // ---------------------------------------------------------------
        // Felirat-szekciók felfedezése (duplikált-kulcs fail-fast)
        // ---------------------------------------------------------------

        /// <summary>
        /// Az adott assemblyben minden ILangSection példány (névtér szerint
        /// rendezve, hogy a regisztrálás sorrendje stabil legyen).
        /// </summary>
        internal static IReadOnlyList<ILangSection> DiscoverSections(Assembly assembly)
            => LoadableTypes(assembly)
                .Where(t => typeof(ILangSection).IsAssignableFrom(t)
                            && t is { IsAbstract: false, IsInterface: false })
                .OrderBy(t => t.FullName, StringComparer.Ordinal)
                .Select(t => (ILangSection)Activator.CreateInstance(t, true)!)
                .ToList();

        /// <summary>
        /// Supplies the types that DiscoverSections filters. DiscoverSections keeps the concrete
        /// classes assignable to ILangSection and sorts them by full name with ordinal comparison,
        /// so the registration order is the same on every run. It then creates each one through
        /// Activator.CreateInstance with nonPublic set. A section therefore needs a parameterless
        /// constructor, which may be private. A section class without one makes creation throw
        /// while Lang initializes.
        /// </summary>
        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            // GetTypes fails as a whole when any single type of the assembly cannot be loaded, so
            // the failure is caught here to keep the part that did load.
            try
            {
                // When every type loads, all of them are returned, and DiscoverSections filters
                // them.
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Types has one slot per type, holding null for each type that failed to load.
                // Filtering out the nulls keeps the other sections discoverable. A section that
                // cannot load is left out without any error, and its keys then fall back to their
                // key text in T. The null-forgiving operator only silences the nullability
                // warning.
                return ex.Types.Where(t => t != null)!;
            }
        }

        /// <summary>
        /// A szótár-felépítés tiszta magja: először a Lang.cs-beli sorok,
        /// utána a szekciók regisztrálási sorrendben.
        /// Bármely kulcs kétszeri felvétele ugyanazon nyelven belül
        /// azonnali, megnevező fail-fast — az összeolvasztás semmilyen
        /// esetben nem hallgathat el egy felülírást.
        /// </summary>
        internal static Dictionary<(string Language, string Key), string> BuildStrings(
            IEnumerable<ILangSection> sections)
        {
            // The table being built. Its keys are value tuples of two strings, compared with
            // ordinal, case-sensitive string equality, so "tray_exit" and "Tray_exit" count as
            // different keys and would not collide.
            var d = new Dictionary<(string, string), string>();
            // The single entry point for every row. AddLangCsRows and each section's Register
            // receive this local function as an Action<string, string, string>, so all captions
            // pass through the same duplicate check. Each call adds a key for both languages,
            // which keeps the invariant that every key has both a Hungarian and an English text.
            void Both(string key, string hu, string en)
            {
                // Hungarian is tried first and the || short-circuits, so a repeated key is caught
                // on the "hu" insert and the "en" insert is never attempted. Since d is only
                // written here and each call adds both languages, any key present for "en" is also
                // present for "hu". For example, registering "tray_exit" a second time fails on
                // ("hu", "tray_exit") and throws.
                if (!d.TryAdd(("hu", key), hu) || !d.TryAdd(("en", key), en))
                {
                    // The exception leaves BuildStrings and with it the static initializer of
                    // Strings. The runtime therefore reports it as a TypeInitializationException
                    // on the first use of Lang, and the class stays unusable for the rest of the
                    // process. The message names the key, which points straight at the clashing
                    // definition.
                    throw new InvalidOperationException(
                        $"Caption key \"{key}\" is defined twice (Lang.cs or a " +
                        "Localization/Strings section).");
                }
            }

            // The inline rows go first. When a section reuses one of their keys, the throw happens
            // while that section registers, not while these rows are added.
            AddLangCsRows(Both);
            // Sections register in the order DiscoverSections returned them, sorted by type full
            // name. When two sections share a key, the one whose full name sorts later triggers
            // the error, and it does so on every run.
            foreach (var section in sections)
            {
                // Each section adds its rows only through Both; it never receives the table
                // itself.
                section.Register(Both);
            }
            // The returned table becomes Strings, and T and Get only read it after this.
            return d;
        }

        /// <summary>
        /// A Lang.cs-ben helyben tartott feliratok (kulcs, magyar, angol),
        /// a szekciók előtt regisztrálva.
        /// </summary>
        private static void AddLangCsRows(Action<string, string, string> Both)
        {
            // Each row is (key, Hungarian, English) and goes through Both. A key used here must
            // not appear anywhere else in this method or in any section, or Lang fails to
            // initialize with an error naming that key.
            Both("lang_hu", "Magyar", "Hungarian");
            Both("lang_en", "Angol", "English");
            Both("settings_ui_language", "A grafikus felület nyelve", "User interface language");
            // The two texts are identical, but both arguments are still needed, because the
            // Hungarian and English entries are stored as separate rows of the table.
            Both("tray_ready", "GarriRa", "GarriRa");
            Both("tray_preparing", "GarriRa — Előkészület", "GarriRa — Preparing");
            Both("tray_model_switching", "GarriRa — Modellváltás", "GarriRa — Switching model");
            Both("tray_model_preparing", "GarriRa — Modell előkészítése", "GarriRa — Preparing model");
            // {0} is filled only through the formatting T overload and uses the same index in both
            // languages. Fetched through plain T, the text keeps "{0}" literally.
            Both("tray_recording", "GarriRa — Felvétel: {0}", "GarriRa — Recording: {0}");
            Both("tray_processing", "GarriRa — Feldolgozás…", "GarriRa — Processing…");
            Both("tray_settings", "Beállítások…", "Settings…");
            Both("tray_overlay_fixed", "Overlay mindig látszik", "Keep overlay always visible");
            Both("tray_last_transcript", "Diktálás eredménye…", "Dictation result…");
            // The key combination is literal text in both languages, not a placeholder. It does
            // not change when the actual hotkey changes, so both texts need editing together.
            Both("tray_redo_last", "Előző felvétel újra (Ctrl+Shift+Alt+R)", "Redo last recording (Ctrl+Shift+Alt+R)");
            Both("dictation_result_title", "GarriRa — Diktálás eredménye", "GarriRa — Dictation result");
            Both("dictation_result_auto_show", "Diktálás után automatikusan megjelenjen", "Show automatically after dictation");
            Both("dictation_result_hotkeys", "Gyors: Ctrl+Shift+Alt+V beillesztés · Ctrl+Shift+Alt+R újrafeldolgozás · Ctrl+Shift+Alt+P panel", "Quick: Ctrl+Shift+Alt+V paste · Ctrl+Shift+Alt+R redo last recording · Ctrl+Shift+Alt+P panel");
            Both("dictation_result_redo", "Újrafeldolgozás", "Redo recording");
            Both("dictation_result_possibly_incomplete", "Lehet, hogy az átirat hiányos — nézd át. Ha valami kimaradt, az Újrafeldolgozás (Ctrl+Shift+Alt+R) újra lefuttatja ugyanazt a felvételt.", "The transcript may be incomplete — please check it. If something is missing, Redo recording (Ctrl+Shift+Alt+R) runs the same recording again.");
            Both("notify_possibly_incomplete", "Lehet, hogy az átirat hiányos — nézd át az eredmény-panelen.", "The transcript may be incomplete — please check it in the result panel.");
            Both("dictation_result_show_action", "Diktálás eredménye panel", "Dictation result panel");
            Both("settings_show_result_panel", "Diktálás után eredmény-panel (jobb felső)", "Show result panel after dictation (top-right)");
            Both("settings_auto_paste", "Szöveg automatikus beillesztése diktálás után", "Auto-paste text after dictation");
            Both("settings_keep_last_recording", "Az utolsó felvétel megőrzése 24 órán át, hogy újra feldolgozható legyen (csak ezen a gépen)", "Keep the last recording for 24 hours so it can be reprocessed (stays on this PC)");
            Both("settings_show_in_taskbar", "GarriRa ikon a Windows feladatsávon (lecsukható a kezelőpult, kattintással visszahozható)", "GarriRa icon in the Windows taskbar (the overlay can be sent there and reopened with a click)");
            Both("settings_overlay_scale", "Kezelőpult mérete", "Overlay size");
            // The percent sign is plain text to string.Format. For example,
            // T("settings_overlay_scale_auto", 115) with Current "en" gives "Automatic (115% on
            // this screen)".
            Both("settings_overlay_scale_auto", "Automatikus ({0}% ezen a képernyőn)", "Automatic ({0}% on this screen)");
            Both("settings_recording_hotkey", "Diktálás felvétele", "Recording");
            // The same text under several keys, as with the other close captions further down, is
            // allowed. Uniqueness applies only to keys, never to texts.
            Both("last_dictation_close", "Bezárás", "Close");
            // Three placeholders with nothing but separators between them, and the same layout in
            // both languages, so the caller supplies all the visible content. With fewer than
            // three arguments, the formatting overload throws.
            Both("last_dictation_meta", "{0} · {1} · {2}", "{0} · {1} · {2}");
            Both("last_dictation_backend_none", "Whisper", "Whisper");
            Both("last_dictation_backend_local", "Lokális AI", "Local AI");
            Both("last_dictation_backend_cloud", "Felhő AI", "Cloud AI");
            Both("last_dictation_repaste_action", "Utolsó szöveg beillesztése", "Paste last text");
            Both("last_dictation_redo_action", "Előző felvétel újrafeldolgozása", "Redo last recording");
            Both("notify_redo_busy", "Most felvétel vagy feldolgozás fut — várj az újrafeldolgozással.", "Recording or processing is active — wait before redoing the last recording.");
            Both("redo_unavailable_none", "Nincs megőrzött előző felvétel (még nem volt felvétel, vagy 24 óránál régebbi).", "No previous recording is kept (none yet, or it is older than 24 hours).");
            Both("redo_unavailable_disabled", "Az utolsó felvétel megőrzése ki van kapcsolva a Beállításokban.", "Keeping the last recording is turned off in Settings.");
            Both("hotkey_recording_toggle", "Felvétel indítása / leállítása", "Start / stop recording");
            Both("notify_repaste_busy", "Most feldolgozás vagy felvétel fut — várj a beillesztéssel.", "Recording or processing is active — wait before pasting.");
            Both("notify_repaste_empty", "Még nincs utolsó szöveg. Diktálj először.", "No last text yet. Dictate first.");
            Both("error_repaste_failed", "Nem sikerült beilleszteni az utolsó szöveget.", "Could not paste the last text.");
            Both("error_no_transcript_short", "Még nincs sikeres diktálás.", "No successful dictation yet.");
            Both("tray_dictionary", "Személyes szótár", "Personal dictionary");
            Both("tray_check_updates", "Frissítés keresése", "Check for updates");
            Both("tray_exit", "Kilépés", "Exit");
            Both("update_available_prompt", "Új verzió érhető el ({0}). Letöltöd és frissítesz most?", "A new version is available ({0}). Download and update now?");
            Both("update_up_to_date", "A program naprakész.", "You are on the latest version.");
            Both("update_check_failed", "Nem sikerült ellenőrizni a frissítést — ellenőrizd az internetkapcsolatot.", "Couldn't check for updates — please check your internet connection.");
            Both("update_not_installed", "Az automatikus frissítés csak a telepített verzióban érhető el.", "Automatic updates are only available in the installed version.");
            Both("update_download_failed", "A frissítés letöltése nem sikerült. Próbáld újra később.", "Update download failed. Please try again later.");
            // Two placeholders. The Hungarian text wraps {1} in „ ” quotes, and the English one
            // uses double quotes written with the \" escape sequence of the C# literal.
            Both("update_available_card", "Új verzió érhető el ({0}). A tálcamenü „{1}” pontjával telepítheted.", "A new version is available ({0}). Install it with \"{1}\" in the tray menu.");
            Both("update_installed_notice", "A GarriRa frissült a(z) {0} verzióra.", "GarriRa was updated to version {0}.");
            Both("overlay_preparing", "Előkészület…", "Preparing…");
            Both("overlay_gate_wait", "Előkészület — még ne beszélj", "Preparing — don't speak yet");
            Both("overlay_model_switching", "Modellváltás…", "Switching model…");
            Both("overlay_model_preparing", "Modell előkészítése…", "Preparing model…");
            Both("overlay_recording", "Felvétel", "Recording");
            Both("overlay_idle_ready", "Kész — indíthatod", "Ready — start anytime");
            // For example, T("overlay_max_duration_processing", 15) with Current "en" gives "15
            // min — processing".
            Both("overlay_max_duration_processing", "{0} perc — feldolgozás", "{0} min — processing");
            Both("overlay_transcribing", "Átírás", "Transcribing");
            Both("overlay_cloud_light", "Felhős átírás", "Cloud transcribing");
            Both("overlay_ai_processing", "Finomítás", "Polish");
            Both("overlay_translation", "Fordítás", "Translation");
            Both("overlay_cloud_ai", "Felhős finomítás", "Cloud polish");
            Both("overlay_cloud_translation", "Felhős fordítás", "Cloud translation");
            Both("overlay_still_working", "Még dolgozik — ne nyomd újra", "Still working — don't press again");
            Both("overlay_still_working_long", "Hosszú szöveg, még tart…", "Long text, still working…");
            // With Current "en", T("overlay_eta_seconds", 12) gives "~12s left". Choosing between
            // this caption and the minutes variant below is up to the caller; Lang does not do it.
            Both("overlay_eta_seconds", "kb. még {0} mp", "~{0}s left");
            Both("overlay_eta_minutes", "kb. még {0} perc", "~{0} min left");
            Both("overlay_pasting", "Beillesztés", "Pasting");
            Both("overlay_ai_raw_tip", "Átirat - finomítás nélkül", "As spoken - no polish");
            Both("overlay_ai_tone_privacy_raw_only_tip", "Privacy (közepes gép): csak Átirat érhető el", "Privacy (medium PC): only As spoken is available");
            Both("overlay_ai_friendly_tip", "Baráti stílus", "Friendly style");
            Both("overlay_ai_business_tip", "Üzleti stílus", "Business style");
            Both("overlay_start_tip", "Felvétel indítása (Gyorsgomb: Ctrl+Shift+Space)", "Start recording (Hotkey: Ctrl+Shift+Space)");
            Both("overlay_stop_tip", "Felvétel leállítása és feldolgozás", "Stop recording and process");
            Both("overlay_redo_tip", "Előző felvétel újra a most beállított nyelvvel, móddal és stílussal (Ctrl+Shift+Alt+R)", "Redo the last recording with the language, mode and style set now (Ctrl+Shift+Alt+R)");
            Both("overlay_redo_start_tip", "Indítás (Ctrl+Shift+Alt+R) · Kilépés: Esc", "Start (Ctrl+Shift+Alt+R) · Cancel: Esc");
            Both("overlay_redo_cancel_tip", "Kilépés újrafeldolgozás nélkül (Esc)", "Cancel without reprocessing (Esc)");
            Both("overlay_redo_ready_tag", "Előző felvétel · {0}", "Previous recording · {0}");
            Both("overlay_redo_ready_hint", "Állítsd be, majd ↺", "Set it up, then ↺");
            Both("overlay_presence_fixed_on_tip", "Overlay mindig látszik", "Overlay always visible");
            Both("overlay_presence_fixed_off_tip", "Overlay csak felvételkor", "Overlay only while recording");
            Both("overlay_mode_hu_tip", "Magyar diktálás", "Hungarian dictation");
            Both("overlay_mode_en_tip", "Angol diktálás", "English dictation");
            Both("overlay_mode_translate_tip", "Magyar–angol fordítás", "Hungarian–English translation");
            // These three keys are the ones ProfileName maps from the profile ids dictate_hu,
            // dictate_en and translate_hu_en. If a key here is renamed without updating that
            // switch, ProfileName shows the key text, because T falls back to the key. A profile
            // id outside the switch gets its own id back.
            Both("profile_dictate_hu", "Diktálás – Magyarul", "Dictation – Hungarian");
            Both("profile_dictate_en", "Diktálás – Angolul", "Dictation – English");
            Both("profile_translate_hu_en", "Fordítás – Magyar → Angol", "Translate – Hungarian → English");
            Both("settings_title", "GarriRa — Beállítások", "GarriRa — Settings");
            Both("settings_startup_header", "Indítás", "Startup");
            Both("settings_startup_check", "GarriRa indítása a Windows-zal", "Start GarriRa with Windows");
            Both("settings_hardware_header", "Gép — felismerés", "Machine — detection");
            Both("settings_hardware_detected", "Detektált gép", "Detected machine");
            Both("hardware_detected_not_measured", "Még nem mért", "Not measured yet");
            Both("settings_runtime_profile", "Futtatási profil (teszt)", "Runtime profile (test)");
            Both("runtime_profile_option_dedicated", "GPU — dedikált (max)", "GPU — dedicated (max)");
            Both("runtime_profile_option_non_dedicated", "GPU — integrált (iGPU)", "GPU — integrated (iGPU)");
            Both("runtime_profile_option_cpu", "Csak CPU", "CPU only");
            // Each \n inside the literal becomes a line break in the displayed text, so {0} starts
            // the second line.
            Both("settings_runtime_profile_blocked", "Ez a profil nem választható ezen a gépen.\nDetektált: {0}", "This profile is not available on this machine.\nDetected: {0}");
            Both("hardware_tier_unknown", "Még nem mért (indulás után frissül)", "Not probed yet (updates after startup)");
            Both("hardware_tier_label_measuring", "Mérés folyamatban…", "Measuring…");
            Both("hardware_tier_label_strong", "Maximális", "Ultra");
            Both("hardware_tier_label_medium", "Közepes", "High");
            Both("hardware_tier_label_local_ai_not_measured", "Videokártya rendben — a helyi AI még nincs lemérve", "Graphics card OK — local AI not measured yet");
            Both("hardware_tier_label_weak", "Alap", "Standard");
            Both("hardware_probing", "Gép felismerése…", "Detecting hardware…");
            Both("hardware_tier_strong", "Dedikált videokártya — helyi Whisper (GPU) + helyi AI (Gemma)", "Dedicated graphics card — local Whisper (GPU) + local AI (Gemma)");
            // The medium and weak tiers have identical texts in both languages. They remain two
            // separate keys, so each can be changed on its own later.
            Both("hardware_tier_medium", "Felhős feldolgozás (átírás + AI)", "Cloud processing (transcribing + AI)");
            Both("hardware_tier_weak", "Felhős feldolgozás (átírás + AI)", "Cloud processing (transcribing + AI)");
            Both("hardware_bench_whisper_line", "Whisper: {0}", "Whisper: {0}");
            Both("hardware_bench_local_ai_line", "Lokális AI: {0}", "Local AI: {0}");
            Both("hardware_whisper_not_probed", "még nem mért", "not probed yet");
            Both("hardware_whisper_gpu_ok", "GPU ✓", "GPU ✓");
            Both("hardware_whisper_cpu", "CPU (GPU nem elérhető)", "CPU (GPU unavailable)");
            Both("hardware_local_ai_not_probed", "még nem mért", "not probed yet");
            Both("hardware_local_ai_not_applicable", "nem alkalmazható", "not applicable");
            Both("hardware_local_ai_pending", "mérés folyamatban (modell / motor)", "measurement pending (model / engine)");
            Both("hardware_local_ai_model_missing", "nem mérhető — a Gemma modell nincs letöltve", "not measurable — Gemma model not downloaded");
            Both("hardware_bench_model_missing_prompt", "Egyelőre nem mérhető a lokális AI, mert a(z) {0} modell nincs letöltve.\n\nLetöltöd most, és utána lefuttatom a mérést?", "Local AI can't be measured yet because the {0} model is not downloaded.\n\nDownload it now and then run the measurement?");
            Both("hardware_bench_model_download_failed", "A modell letöltése nem sikerült. Próbáld újra később.", "Model download failed. Please try again later.");
            Both("hardware_local_ai_strong", "helyi AI elérhető — Gemma ajánlott ✓", "local AI available — Gemma recommended ✓");
            Both("hardware_local_ai_medium", "felhő AI ajánlott ✓", "cloud AI recommended ✓");
            Both("hardware_rec_local_ai_yes", "lokális Gemma ajánlott", "local Gemma recommended");
            Both("hardware_rec_local_ai_no", "csak felhő AI", "cloud AI only");
            // Three placeholders spread over lines split by \n. For example, arguments "A", "B"
            // and "C" in English give a four-line text whose second line reads "• Configuration:
            // A", and each argument ends its own bullet line.
            Both("hardware_rec_summary", "Ajánlás (nem írja felül a beállításokat):\n• Konfiguráció: {0}\n• Whisper: {1}\n• AI: {2}", "Recommendation (does not change your settings):\n• Configuration: {0}\n• Whisper: {1}\n• AI: {2}");
            Both("settings_remeasure_hardware", "Újra mérés", "Measure again");
            Both("settings_apply_hardware_suggestions", "Javasolt beállítások", "Apply recommended settings");
            Both("settings_whisper_profile", "Átírás módja", "Transcription mode");
            Both("settings_whisper_profile_accurate", "Whisper (lokális)", "Whisper (local)");
            Both("settings_whisper_profile_cloud_light", "Gemini (felhő)", "Gemini (cloud)");
            Both("settings_asr_engine_cloud_light", "Gemini (felhő) — MP3 → Gemini", "Gemini (cloud) — MP3 → Gemini");
            Both("settings_asr_engine_whisper_local", "Whisper (lokális) — {0}", "Whisper (local) — {0}");
            Both("settings_whisper_blocked_igpu_ai", "Integrált GPU-n AI finomítás / fordítás mellett csak a Gemini (felhő) átírás használható.", "On integrated GPU with AI polish or translation, only Gemini (cloud) transcription is available.");
            Both("settings_whisper_local_disables_ai", "Ezen a gépen a lokális Whisper átírás csak AI finomítás nélkül használható — az AI-t kikapcsoltam. Az AI-t a felhős átírással használhatod, vagy dedikált videokártyával rendelkező gépen a lokális Whisperrel együtt is.", "On this machine, local Whisper transcription works only without AI polish — AI has been turned off. You can use AI with cloud transcribing, or together with local Whisper on a machine with a dedicated graphics card.");
            Both("settings_cloud_model", "Felhő modell (Gemini)", "Cloud model (Gemini)");
            Both("settings_cloud_model_flash_lite", "1 — 3.1 Flash-Lite (gyorsabb)", "1 — 3.1 Flash-Lite (faster)");
            Both("settings_cloud_model_flash", "2 — 3.5 Flash (minőség)", "2 — 3.5 Flash (quality)");
            Both("settings_local_backend_requires_dedicated", "Lokális Gemma csak „erős” gép mérés után érhető el (Whisper GPU + elég gyors Gemma).", "Local Gemma is only available after an „strong” machine benchmark (Whisper GPU + fast enough Gemma).");
            Both("settings_ai_header", "AI — finomítás és fordítás", "AI — polish and translation");
            Both("settings_ai_enabled_on", "AI bekapcsolva", "AI enabled");
            Both("settings_ai_enabled_off", "AI kikapcsolva", "AI disabled");
            Both("settings_ai_enabled_hint", "Bekapcsolva: szövegfinomítás és fordítás is elérhető. A finomítást felvétel közben az Indikátoron (✦ AI) kapcsolhatod ki/be; a fordító gyorsgomb a hardver és az átírás útvonalától függ.", "When on: polish and translation are available. Toggle polish during recording on the indicator (✦ AI); the translate hotkey follows your hardware and transcription path.");
            Both("settings_ai_backend", "Forrás", "Source");
            Both("ai_backend_cloud", "Gemini (felhő)", "Gemini (cloud)");
            Both("ai_backend_local", "Gemma (lokális)", "Gemma (local)");
            Both("settings_local_model", "Lokális modell", "Local model");
            Both("local_model_gemma3_12b_q5", "Gemma 3 12B Q5", "Gemma 3 12B Q5");
            Both("settings_style", "Stílus", "Style");
            Both("settings_ai_translate", "Fordítás (magyar → angol)", "Translation (Hungarian → English)");
            Both("settings_ai_translate_note", "A fordító gyorsgombhoz kapcsold be.", "Enable this for the translate hotkey.");
            Both("ai_style_raw", "Átirat", "As spoken");
            Both("ai_style_friendly", "Baráti", "Friendly");
            Both("ai_style_business", "Üzleti", "Business");
            Both("settings_asr_header", "Átírás", "Transcription");
            Both("settings_asr_engine", "Átírás motorja", "Transcription engine");
            Both("backend_gpu", "GPU", "GPU");
            Both("backend_cpu", "CPU", "CPU");
            Both("settings_save", "Mentés", "Save");
            Both("settings_close", "Bezárás", "Close");
            Both("settings_legal_notices", "Licencek", "Licenses");
            Both("tray_referral", "Ajánlás", "Refer a friend");
            Both("referral_title", "GarriRa — Ajánlás", "GarriRa — Refer a friend");
            Both("referral_intro", "Ajánld a GarriRa-et két ismerősödnek. Ha mindketten előfizetnek, és legalább 30 napig használják a GarriRa-et, kapsz plusz egy hónap használatot.", "Recommend GarriRa to two people you know. If both subscribe and use GarriRa for at least 30 days, you get an extra month of use.");
            Both("referral_link_label", "A te ajánlólinked", "Your referral link");
            Both("referral_copy", "Link másolása", "Copy link");
            Both("referral_copied", "Másolva", "Copied");
            // For example, T("referral_counter", 1, 2) with Current "en" gives "Completed: 1 / 2".
            Both("referral_counter", "Teljesült: {0} / {1}", "Completed: {0} / {1}");
            Both("referral_shared", "Már kiajánlottad a linkedet. Itt követheted, hány feltétel teljesült.", "You already shared your link. Track how many conditions are met here.");
            Both("referral_granted", "Megvan: kaptál plusz egy hónap használatot. Köszönjük, hogy ajánlottad a GarriRa-et.", "Done: you received an extra month of use. Thank you for recommending GarriRa.");
            Both("referral_banked", "A két ajánlás megvan. A plusz hónap használat akkor kerül a fiókodra, amikor előfizetsz.", "Both referrals are in. The extra month of use is added when you subscribe.");
            Both("referral_missing_id", "Az ajánlólinked a Support ID-dból készül. Indítsd el a GarriRa-et online, hogy megjelenjen.", "Your referral link is built from your Support ID. Start GarriRa online so it can appear.");
            Both("referral_celebrate_title", "Kaptál plusz egy hónap használatot", "You got an extra month of use");
            Both("referral_close", "Bezárás", "Close");
            Both("settings_referral_header", "Ajánlás", "Refer a friend");
            Both("tray_usage_tips", "Használati tippek", "Usage tips");
            Both("tray_usage_tips_intro", "A tálca mellett felugró „Azt tudtad, hogy…” tippek. Itt bármikor újraolvashatod őket — akkor is, ha már bezártad vagy kikapcsoltad a sorozatot.", "The “Did you know…” tips that appear beside the tray. You can reread them here anytime — even if you closed or turned off the series.");
            Both("tray_usage_tips_close", "Bezárás", "Close");
            Both("tray_practice", "Interaktív bemutató", "Interactive demo");
            // General dialog button captions. Several other keys repeat these texts under their
            // own names, which is allowed because only keys are checked for duplicates.
            Both("dialog_ok", "OK", "OK");
            Both("dialog_cancel", "Mégse", "Cancel");
            Both("dialog_yes", "Igen", "Yes");
            Both("dialog_no", "Nem", "No");
            Both("dialog_retry", "Újra", "Retry");
            Both("overlay_privacy_on_tip", "Privacy be — helyi feldolgozás (kattints a kikapcsoláshoz)", "Privacy on — on-device processing (click to turn off)");
            Both("overlay_privacy_off_tip", "Privacy ki — felhő engedélyezve (kattints a bekapcsoláshoz)", "Privacy off — cloud allowed (click to turn on)");
            Both("overlay_privacy_coach_locked_tip", "A bemutató idejére a Privacy ki van kapcsolva — utána visszaáll.", "Privacy is off for the demo — it will turn back on afterward.");
            Both("overlay_presence_coach_locked_tip", "A bemutató alatt a kezelőpult rögzítve marad — utána újra állítható.", "During the demo the overlay stays pinned — you can change it afterward.");
            Both("wizard_back", "Vissza", "Back");
            Both("context_preset_privacy_name", "Privacy", "Privacy");
            Both("context_preset_privacy_tip", "Csak a gépen — felhős átírás és felhő AI tiltva.", "On-device only — cloud transcribing and cloud AI blocked.");
            Both("context_preset_modified_hint", "Egyéni beállítás — az utolsó választásod érvényes.", "Custom settings — your last choices apply.");
            Both("onboarding_start", "Kezdjük", "Let's go");
            Both("onboarding_next", "Tovább", "Next");
            Both("onboarding_done", "Kész", "Done");
            Both("onboarding_skip", "Kihagyás", "Skip");
            Both("onboarding_sample_phrase", "Szia, nagyon örülök, hogy írsz, és küldöm is a bevásárlólistát.", "Hi, I'm really glad you reached out, and I'm sending you the grocery list.");
            Both("onboarding_try_title", "Próba: nyomd meg a mikrofon gombot", "Try it: press the microphone button");
            Both("onboarding_try_recording_title", "Mondd ki, majd nyomd a stopot", "Say it, then press stop");
            Both("onboarding_try_processing_title", "Készül a szöveg", "Preparing your text");
            // Numbered steps separated by \n. {0} is already enclosed in language-specific
            // quotation marks („ ” in Hungarian, “ ” in English), so any quotes inside the
            // argument would appear doubled.
            Both("onboarding_try_body", "1. Kattints a sáv közepén a nagy mikrofon gombra.\n2. Mondd ki: „{0}”\n3. Nyomd meg ugyanott a stop gombot.", "1. Click the big microphone button in the middle of the bar.\n2. Say: “{0}”\n3. Press stop in the same spot.");
            Both("onboarding_try_recording_body", "Megy a felvétel. Mondd ki: „{0}” — utána nyomd meg a stop gombot.", "Recording. Say: “{0}” — then press the stop button.");
            Both("onboarding_try_processing_body", "Egy pillanat — készül a szöveg.", "One moment — turning your speech into text.");
            Both("onboarding_try_retry_body", "Megszakadt. Semmi baj — nyomd meg újra a mikrofon gombot, és mondj egy rövid mondatot.", "Cancelled. No problem — press the microphone button again and say a short sentence.");
            Both("onboarding_success_title", "Sikerült!", "It worked!");
            Both("onboarding_success_body", "Ez került a kurzorodhoz. Wordben, Outlookban, Teamsben — bárhol így működik.\n\nNézzük meg még egyszer, hol találod a sáv gombjait.", "This was inserted at your cursor. Word, Outlook, Teams — it works the same everywhere.\n\nLet's look once more at where the bar buttons are.");
            Both("onboarding_legend_title", "A GarriRa sáv gombjai", "The GarriRa bar buttons");
            Both("onboarding_legend_intro", "Így néz ki a sáv a képernyőd alján. A számok a gombokat jelölik:", "This is the bar at the bottom of your screen. The numbers mark the buttons:");
            Both("onboarding_legend_tray_tip", "A tálcán a GarriRa ikonra kattintva megnyílik a menü — ott találod a további beállításokat.", "Click the GarriRa tray icon for the menu — further settings are there.");
            Both("onboarding_legend_group_mode", "Bal oldal — mód", "Left — mode");
            Both("onboarding_legend_group_capsule", "Középen", "Middle");
            Both("onboarding_legend_group_tone", "Jobb oldal — hangnem", "Right — tone");
            Both("onboarding_legend_caption_start", "Start / Stop", "Start / Stop");
            Both("onboarding_legend_caption_pin", "Pin", "Pin");
            Both("onboarding_legend_caption_redo", "Előző újra", "Redo last");
            Both("settings_pipeline_status_hint", "Ezeket felvétel közben az Indikátoron állítod.", "Change these on the indicator while recording.");
            Both("legal_notices_title", "GarriRa — Licenc és harmadik felek", "GarriRa — License and third parties");
            Both("legal_notices_ok", "Bezárás", "Close");
            Both("legal_document_missing", "A jogi dokumentum fájl nem található.", "Legal document file not found.");
            Both("legal_accept_title", "Jogi dokumentumok", "Legal documents");
            Both("legal_accept_intro", "Jelöld be külön-külön mindhárom dokumentumot. A teljes szöveget a Megnyitás gombbal olvashatod.", "Tick each of the three documents separately. Use Open to read the full text.");
            Both("legal_accept_checkbox", "Elfogadom", "I accept");
            Both("legal_accept_privacy_checkbox", "Megismertem", "I have read it");
            Both("settings_legal_header", "Jogi dokumentumok", "Legal documents");
            // {0} takes one argument. How a value such as a date is shown depends on the value
            // passed and on the current culture, which string.Format uses for this overload.
            Both("settings_legal_accepted_at", "Elfogadva: {0}", "Accepted: {0}");
            // Here the three versions have separate placeholders, as in the acceptance
            // confirmation.
            Both("settings_legal_versions", "Elfogadott verziók: EULA {0} · Adatkezelési tájékoztató {1} · Harmadik felek {2}", "Accepted versions: EULA {0} · Privacy Policy {1} · Third parties {2}");
            Both("settings_legal_status_none", "Még nincs rögzített elfogadás.", "No acceptance recorded yet.");
            Both("settings_legal_open_web", "Elfogadott változat a weben", "Accepted version on the web");
            Both("settings_legal_open_local", "Elfogadott változat ezen a gépen", "Accepted version on this PC");
            Both("settings_legal_marketing_opt_out", "Nem kérek ajánlatokat az alkalmazásban", "Do not show me offers in the app");
            Both("legal_marketing_opt_out", "Nem kérek ajánlatokat az alkalmazásban (nem kötelező)", "Do not show me offers in the app (optional)");
            // {1} fills the agreement line, {2} the privacy policy line and {3} the third-party
            // line. The archive address is fixed text inside the caption, not a parameter.
            Both("legal_accept_confirmed", "Az elfogadást rögzítettük ({0}).\n\nVégfelhasználói szerződés: {1} verzió\nAdatkezelési tájékoztató: {2} verzió (megismerve)\nHarmadik felek tájékoztatója: {3} verzió\n\nAz elfogadott dokumentumok a https://vendor.example/legal/archive/ oldalon bármikor elérhetők, letölthetők és kinyomtathatók (Beállítások → Jogi dokumentumok).", "Your acceptance has been recorded ({0}).\n\nEnd User Agreement: version {1}\nPrivacy Policy: version {2} (read)\nThird-party notice: version {3}\n\nThe accepted documents are available at https://vendor.example/legal/archive/ at any time and can be downloaded and printed (Settings → Legal documents).");
            Both("legal_accept_confirmed_local_copy", "Az elfogadott dokumentumok változatlan példányát erre a gépre is elmentettük.", "An unchanged copy of the accepted documents has also been saved on this PC.");
            Both("legal_accept_confirmed_title", "Elfogadás visszaigazolása", "Acceptance confirmation");
            Both("legal_accept_eula", "Elfogadom a Végfelhasználói szerződést (EULA)", "I accept the End User Agreement (EULA)");
            Both("legal_accept_eula_checkbox", "Elfogadom, üzleti felhasználóként a 2. mellékletét (adatfeldolgozási megállapodás) is", "I accept it, and as a business user also its Annex 2 (data processing agreement)");
            Both("legal_accept_eula_title", "Végfelhasználói szerződés (EULA)", "End User Agreement (EULA)");
            Both("legal_accept_privacy", "Megismertem az Adatkezelési tájékoztatót", "I have read the Privacy Policy");
            Both("legal_accept_privacy_title", "Adatkezelési tájékoztató", "Privacy Policy");
            Both("legal_accept_third_party", "Elfogadom a harmadik féltől származó modellek tájékoztatóját", "I accept the third-party models notice");
            Both("legal_accept_third_party_title", "Harmadik féltől származó modellek", "Third-party models");
            Both("legal_accept_open", "Megnyitás", "Open");
            Both("legal_accept_continue", "Tovább", "Continue");
            Both("data_folder_title", "Hova kerüljön a GarriRa?", "Where should GarriRa store your data?");
            Both("data_folder_intro", "Ide kerülnek a beállítások, modellek, engines és naplók. Minden Windows-felhasználónak külön adatai vannak.", "Your settings, models, engines, and logs will be stored here. Each Windows user has separate data.");
            Both("data_folder_recommended", "Ajánlott (ehhez a fiókhoz)", "Recommended (for this account)");
            Both("data_folder_browse", "Más mappa…", "Choose folder…");
            Both("data_folder_browse_hint", "Válaszd ki, hova kerüljenek a GarriRa adatok.", "Choose where GarriRa should store its data.");
            // {0} receives the folder path. Braces inside a path argument are printed as they are,
            // because only the format string is parsed for placeholders.
            Both("data_folder_effective_default", "Adatmappa: {0}", "Data folder: {0}");
            Both("data_folder_effective_custom", "Adatmappa (Windows-fiók almappa): {0}", "Data folder (per Windows account): {0}");
            Both("data_folder_free_space", "Szabad hely: {0} GB", "Free space: {0} GB");
            // The 5 GB figure is fixed text in both languages; only {0} varies, and a numeric
            // argument is written with the current culture's decimal separator.
            Both("data_folder_low_space", "Kevés a szabad hely (legalább 5 GB ajánlott). Szabad: {0} GB", "Low free space (at least 5 GB recommended). Free: {0} GB");
            Both("data_folder_space_unknown", "Szabad hely: nem ellenőrizhető", "Free space: could not be checked");
            Both("data_folder_not_writable", "Erre a mappába nem lehet írni. Válassz másikat.", "Cannot write to this folder. Choose another one.");
            Both("data_folder_continue", "Tovább", "Continue");
            Both("local_ai_choice_title", "Lokális AI (Gemma)?", "Local AI (Gemma)?");
            Both("local_ai_choice_intro", "A finomítás és a teljes Privacy lokálisan futhat a gépeden. Ehhez kb. 8 GB modellt töltünk le.", "Polish and full Privacy can run on your PC. This downloads about 8 GB of models.");
            Both("local_ai_choice_gpu_warning", "A lokális AI-hoz dedikált videokártya kell (NVIDIA, AMD stb.). Jelöld be az alábbi pipát, ha van ilyen a gépeden — pipa nélkül csak a felhős opció választható.", "Local AI needs a dedicated graphics card (NVIDIA, AMD, etc.). Check the box below if your PC has one — without it, only the cloud option is available.");
            Both("local_ai_choice_gpu_card_title", "Dedikált videokártya", "Dedicated graphics card");
            Both("local_ai_choice_cloud", "Csak felhő (ajánlott)", "Cloud only (recommended)");
            Both("local_ai_choice_cloud_hint", "Gyorsabb telepítés. Finomítás a Gemini felhőn.", "Faster setup. Polish uses Gemini in the cloud.");
            Both("local_ai_choice_local", "Lokális AI / Privacy", "Local AI / Privacy");
            Both("local_ai_choice_local_hint", "Kb. 8 GB extra letöltés. Finomításkor semmi nem megy fel a netre.", "About 8 GB extra download. Nothing goes online during polish.");
            Both("local_ai_choice_gpu_checkbox", "Van dedikált videokártyám (NVIDIA / AMD / stb.)", "I have a dedicated graphics card (NVIDIA / AMD / etc.)");
            Both("local_ai_disabled_not_opted_in", "Telepítéskor a csak felhő opciót választottad. A lokális AI a Beállításokban tölthető le.", "You chose cloud-only at setup. Download local AI from Settings.");
            Both("local_ai_disabled_no_model", "A Gemma modell nincs letöltve.", "The Gemma model is not downloaded.");
            Both("local_ai_disabled_no_gpu", "Dedikált videokártya szükséges a lokális AI-hoz.", "A dedicated graphics card is required for local AI.");
            Both("local_ai_disabled_not_measured", "A helyi AI-t még nem mértük le ezen a gépen. Az „Újra mérés” gombbal lemérheted.", "Local AI has not been measured on this PC yet. Use “Measure again” to measure it.");
            Both("local_ai_disabled_too_slow", "A géped a mérésünk alapján túl lassú a helyi Gemma AI-hoz. Maradj a felhő AI-nál — a helyi diktálás (Whisper) továbbra is a videokártyán fut.", "Based on our measurement, your machine is too slow for local Gemma AI. Stay on cloud AI — local dictation (Whisper) still runs on your graphics card.");
            Both("local_ai_too_slow_after_download", "A helyi Gemma modell letöltődött, de a mérésünk szerint a géped túl lassú a gyors helyi AI-hoz, ezért nem kapcsoljuk be. A felhő AI és a helyi diktálás (Whisper, videokártyán) továbbra is teljes sebességgel működik.", "The local Gemma model has been downloaded, but our measurement shows your machine is too slow for fast local AI, so we won't enable it. Cloud AI and local dictation (Whisper, on your graphics card) keep working at full speed.");
            Both("local_ai_download_later", "Lokális AI modell letöltése (~8 GB)", "Download local AI model (~8 GB)");
            Both("local_ai_enable_existing", "Lokális AI bekapcsolása", "Turn on local AI");
            Both("local_ai_measuring", "Mérjük, elég gyors-e a géped a helyi Gemmához… Ez fél percig is eltarthat.", "Checking whether your PC is fast enough for local Gemma… This can take up to half a minute.");
            Both("local_ai_enable_privacy_hint", "A Gemma modell már a gépeden van. Kapcsold be a teljes Privacy módhoz — utána lemérjük, elég gyors-e hozzá a géped.", "The Gemma model is already on your PC. Turn it on for full Privacy mode — we will then check that your PC is fast enough.");
            Both("local_ai_download_privacy_hint", "A teljes Privacy presethez kell (kb. 8 GB).", "Required for the full Privacy preset (~8 GB).");
            Both("local_ai_download_confirm_title", "Lokális AI (Gemma) letöltése?", "Download local AI (Gemma)?");
            Both("local_ai_download_confirm_intro", "Kb. 8 GB letöltés. A finomítás és a teljes Privacy mód a gépeden fut — ilyenkor semmi nem megy fel a netre.\n\nDedikált videokártya ajánlott.", "About 8 GB download. Polish and full Privacy mode run on your PC — nothing goes online.\n\nA dedicated graphics card is recommended.");
            Both("local_ai_download_confirm_download", "Letöltés", "Download");
            Both("local_ai_download_ready", "Lokális AI kész — a teljes Privacy mód mostantól elérhető.", "Local AI is ready — full Privacy mode is now available.");
            Both("privacy_unavailable_hardware", "Bocs, de a gépeden nem érhető el a Privacy.", "Sorry — Privacy is not available on this PC.");
            Both("privacy_needs_gemma", "A teljes Privacy-hoz töltsd le a helyi AI-t (Gemma) a Beállításokban.", "For full Privacy, download the on-device AI (Gemma) in Settings.");
            Both("privacy_preset_disabled_hint", "Bocs, de a gépeden nem érhető el a Privacy.", "Sorry — Privacy is not available on this PC.");
            Both("context_preset_privacy_tip_whisper_only_unmeasured", "Helyi átírás — csak Átirat, felhő AI tiltva. Teljes Privacy (Baráti/Üzleti): kapcsold be a helyi AI-t (Gemma) a Beállításokban, és lemérjük, elég gyors-e hozzá a géped.", "Local transcription only — As spoken only, cloud AI blocked. Full Privacy (Friendly/Business): turn on local AI (Gemma) in Settings and we will check that your PC is fast enough.");
            Both("context_preset_privacy_tip_whisper_only", "Helyi átírás — csak Átirat, felhő AI tiltva. Teljes Privacy (Baráti/Üzleti): erős gép + Gemma a Beállításokban.", "Local transcription only — As spoken only, cloud AI blocked. Full Privacy (Friendly/Business): strong PC + Gemma in Settings.");
            Both("bootstrap_hint_whisper_only", "A Whisper modell töltődik — ez néhány percig tarthat.", "Downloading the Whisper model — this may take a few minutes.");
            Both("hotkey_capture", "Nyomd le a kombinációt…", "Press the key combo…");
            Both("hotkey_invalid", "{0}: érvénytelen hotkey ({1})", "{0}: invalid hotkey ({1})");
            // Three placeholders. The text "Win32={2}" puts the third argument right after the
            // equals sign, so an argument of 7 gives "Win32=7".
            Both("hotkey_register_fail", "{0}: nem regisztrálható ({1}) — Win32={2}", "{0}: cannot register ({1}) — Win32={2}");
            Both("notify_hotkey_register_failed", "Ez a gyorsgomb nem működik, mert egy másik program már használja: {0}. Zárd be azt a programot, majd indítsd újra a GarriRaet.", "This hotkey does not work because another program is already using it: {0}. Close that program, then restart GarriRa.");
            Both("notify_whisper_missing", "Whisper nincs beállítva — lásd a hibaablakot.", "Whisper is not set up — see the error dialog.");
            Both("notify_preparing_busy", "Előkészület folyamatban — várj, vagy nyomj Esc-et.", "Preparing — wait or press Esc.");
            Both("notify_model_switch_busy", "Modellváltás folyamatban — várj a befejezésre.", "Model switch in progress — please wait.");
            Both("notify_boot_prewarm_busy", "Modell előkészítése folyamatban — várj a befejezésre.", "Model preparation in progress — please wait.");
            Both("notify_boot_prewarm_ready", "Modell előkészítve — indítható a diktálás.", "Model prepared — you can start dictating.");
            Both("notify_model_switch_ready", "Új modell kész — indítható a felvétel.", "New model ready — you can start recording.");
            Both("notify_model_switch_failed", "Modellváltás sikertelen: {0}", "Model switch failed: {0}");
            Both("notify_recording_busy", "Felvétel folyamatban — ugyanazzal a gyorsgombbal állíthatod le.", "Recording in progress — press the same hotkey again to stop.");
            Both("notify_recording_cancelled", "Felvétel megszakítva.", "Recording cancelled.");
            Both("notify_processing_cancelled", "Feldolgozás megszakítva — a már beírt szöveg megmaradt.", "Processing cancelled — text already typed was kept.");
            Both("notify_processing_busy", "Feldolgozás folyamatban — várj.", "Processing in progress — please wait.");
            Both("notify_startup_initializing_timeout", "Az inicializálás túl sokáig tart — indítsd újra a GarriRaot.", "Initialization is taking too long — restart GarriRa.");
            Both("notify_gemma_warmup_timeout", "A Gemma betöltése túl sokáig tart — próbáld újra, vagy válassz kisebb modellt.", "Gemma load is taking too long — try again or choose a smaller model.");
            Both("notify_gemma_warmup_failed", "A helyi AI most nem áll készen (például épp modellt vált). Próbáld újra egy perc múlva.", "Local AI is not ready right now (for example, it is switching models). Try again in a minute.");
            Both("notify_recording_error", "Felvétel hiba: {0}", "Recording error: {0}");
            Both("notify_no_recording", "Nincs aktív felvétel.", "No active recording.");
            Both("notify_processing", "Feldolgozás… (Whisper)", "Processing… (Whisper)");
            Both("notify_done", "Kész — szöveg beillesztve / vágólapon.", "Done — text pasted / on clipboard.");
            // Format specifiers belong to the placeholders: {0:F1} rounds to one decimal, {1:F0}
            // rounds to none, and {2} and {3} are printed as given. For example, the arguments
            // 3.46, 12.6, 180 and 950 in English give "3.5 s total (audio 13 s, MP3 180 ms, …950
            // ms)". The decimal separator follows the current culture.
            Both("notify_cloud_light_done", "Felhős átírás kész: {0:F1} s összesen (hang {1:F0} s, MP3 {2} ms, Gemini {3} ms).", "Cloud transcribing done: {0:F1} s total (audio {1:F0} s, MP3 {2} ms, Gemini {3} ms).");
            // The next row repeats these texts word for word under a separate key, and each key
            // keeps its own single {0} argument.
            Both("notify_max_recording_duration", "Elérted a {0} perces felvétel-limitet — feldolgozás indul.", "{0} minute recording limit reached — processing now.");
            Both("notify_cloud_light_max_duration", "Elérted a {0} perces felvétel-limitet — feldolgozás indul.", "{0} minute recording limit reached — processing now.");
            Both("notify_error", "Hiba: {0}", "Error: {0}");
            Both("notify_file_missing", "A felvétel fájl nem található.", "Recording file not found.");
            Both("progress_transcribe", "Átírás (Whisper)…", "Transcribing (Whisper)…");
            Both("progress_refine", "AI finomítás…", "AI polish…");
            Both("progress_translate", "Fordítás angolra…", "Translating to English…");
            Both("error_empty_transcript", "Az átírás üres — próbáld újra hangosabban.", "Transcript is empty — try again, speak louder.");
            Both("error_no_speech_detected", "Nem érzékeltem a beszédet a felvételen — beszélj hangosabban, érthetőbben, vagy közelebb a mikrofonhoz.", "No speech detected in the recording — speak louder, more clearly, or closer to the mic.");
            Both("error_recording_too_short", "A felvétel túl rövid — beszélj hosszabban.", "Recording is too short — speak for longer.");
            Both("error_hallucination_filtered", "Csak zaj vagy csend volt — nem találtam diktált szöveget. Próbáld újra hangosabban vagy érthetőbben.", "Only noise or silence — no dictated speech was found. Try again, a bit louder or more clearly.");
            Both("error_recording_unclear", "A felvétel nem volt elég tiszta — kérlek, mondd újra.", "The recording wasn't clear — please try again.");
            Both("error_translate_failed", "A fordítás nem sikerült — ellenőrizd a licencet és az internetet.", "Translation failed — check your license and internet.");
            Both("error_privacy_cloud_blocked", "Privacy módban semmi nem mehet felhőbe, ezért ez a lépés nem futott le. Kapcsold ki a Privacy módot, ha felhős feldolgozást szeretnél.", "In Privacy mode nothing is sent to the cloud, so this step did not run. Turn Privacy mode off if you want cloud processing.");
            // Each \n\n inserts an empty line, so the text shows as two paragraphs. It has no
            // placeholders, so plain T returns it unchanged.
            Both("error_network_unavailable", "Nincs internetkapcsolat, ezért a diktálást nem tudtuk feldolgozni. Ellenőrizd a kapcsolatot, és próbáld újra. (Ha az internet működik, a GarriRa szervere lehet átmenetileg elérhetetlen.)\n\nInternet nélkül csak Privacy módban lehet diktálni, ha a gépeden elérhető.", "No internet connection, so the dictation couldn't be processed. Check your connection and try again. (If your internet works, the GarriRa server may be temporarily unreachable.)\n\nWithout internet you can only dictate in Privacy mode, if it's available on your computer.");
            Both("notify_network_unavailable", "Nincs internetkapcsolat — a diktálás nem lett feldolgozva.", "No internet connection — the dictation wasn't processed.");
            Both("notify_privacy_translate_skipped", "Privacy mód: a fordítás csak felhőben menne, ezért kimaradt — a magyar szöveget illesztettem be.", "Privacy mode: translation would need the cloud, so it was skipped — the Hungarian text was inserted.");
            Both("notify_privacy_translate_unavailable", "Privacy módban a fordítás ezen a gépen nem érhető el, mert felhőt igényelne.", "Translation is not available in Privacy mode on this PC, because it would need the cloud.");
            Both("error_cloud_rate_limited", "Túl gyorsan érkeztek a kérések — várj pár másodpercet, majd próbáld újra.", "Too many requests too quickly — wait a few seconds and try again.");
            Both("error_cloud_quota_exceeded", "Mára elérted a felhő AI keretet — holnap újra elérhető, vagy válts lokális AI-ra a Beállításokban.", "You've reached today's cloud AI limit — it resets tomorrow, or switch to local AI in Settings.");
            Both("error_cloud_text_too_long", "A szöveg túl hosszú a felhő AI-hoz — diktálj rövidebben, vagy bontsd részekre.", "The text is too long for cloud AI — dictate in shorter parts.");
            Both("error_cloud_audio_too_long", "A felvétel túl hosszú a felhő feldolgozáshoz — vegyél fel rövidebb részeket.", "The recording is too long for cloud processing — record shorter parts.");
            Both("error_cloud_server_busy", "A felhő szolgáltatás pillanatnyilag túlterhelt — próbáld újra kicsit később.", "The cloud service is busy right now — please try again shortly.");
            Both("error_cloud_too_many_concurrent", "Túl sok egyidejű felhő-kérés — várd meg az előzőt, majd próbáld újra.", "Too many simultaneous cloud requests — wait for the previous one to finish.");
            Both("error_cloud_quota_exceeded_month", "Erre a hónapra elérted a felhő AI keretet — jövő hónapban újra, vagy válts lokális AI-ra a Beállításokban.", "You've reached this month's cloud AI limit — it resets next month, or switch to local AI in Settings.");
            Both("error_cloud_gemini_empty", "A felhő AI most nem adott használható választ — próbáld újra. Ha ismét előjön, diktálj kicsit tisztábban, vagy próbáld később.", "Cloud AI returned an empty response — please try again. If it keeps happening, dictate a bit more clearly, or try later.");
            Both("error_cloud_light_truncated", "A felhős átírás nem sikerült teljesen (csonka válasz). Próbáld újra ugyanazzal a diktálással.", "Cloud transcription did not finish completely (truncated response). Please try dictating again.");
            Both("error_cloud_gemini_blocked", "A felhő AI nem tudta feldolgozni ezt a felvételt. Próbáld újra, vagy rövidítsd a diktálást.", "Cloud AI could not process this recording. Please try again, or dictate a shorter passage.");
            Both("error_ai_disabled", "Az AI ki van kapcsolva — kapcsold be a Beállításokban az „AI bekapcsolva” gombbal.", "AI is disabled — turn it on in Settings with the „AI enabled” button.");
            Both("error_ai_disabled_translate", "A fordításhoz kapcsold be a „Fordítás (magyar → angol)” opciót a Beállításokban.", "Enable “Translation (Hungarian → English)” in Settings to use translation.");
            Both("health_cloud_light_api", "Felhős átírás: nincs API cím (Beállítások / config).", "Cloud transcribing: API base URL is missing (Settings / config).");
            Both("health_cloud_light_license", "Felhős átírás: nincs licenckulcs.", "Cloud transcribing: license key is missing.");
            // Backslashes are written as \\ in the C# literal, so the screen shows single
            // backslashes in the paths. The row has no placeholders, so plain T returns it as it
            // is.
            Both("health_whisper_cli", "Whisper program hiányzik.\nTedd ide: engines\\whisper\\whisper-cli.exe\n(lásd engines\\whisper\\README.txt)", "Whisper executable missing.\nPlace it at: engines\\whisper\\whisper-cli.exe\n(see engines\\whisper\\README.txt)");
            // {0} builds a file name inside fixed text. For example, an argument "x" gives
            // "ggml-x.bin" on the first line, and the folder hint follows after the \n.
            Both("health_whisper_model", "Whisper modell hiányzik: ggml-{0}.bin\nTedd a models\\ mappába.", "Whisper model missing: ggml-{0}.bin\nPlace it in the models\\ folder.");
            Both("health_vulkan", "GPU (Vulkan) backend kérve, de nincs ggml-vulkan.dll.\nFuttasd: Install-Whisper-Vulkan.bat", "GPU (Vulkan) backend requested but ggml-vulkan.dll is missing.\nRun: Install-Whisper-Vulkan.bat");
            Both("health_vulkan_optional", "Whisper csak CPU build (nincs GPU / Vulkan DLL).\nGyorsabb: Install-Whisper-Vulkan.bat", "Whisper is CPU-only (no GPU / Vulkan DLL).\nFaster: Install-Whisper-Vulkan.bat");
            Both("health_llama_server", "Lokális AI motor hiányzik (llama-server.exe).\nAz első indításkor automatikusan letöltődik.", "Local AI engine missing (llama-server.exe).\nIt downloads automatically on first startup.");
            Both("health_llama_vulkan", "GPU (Vulkan) kérve a lokális AI-hoz, de nincs ggml-vulkan.dll az engines\\llama\\ mappában.\nIndítsd újra az alkalmazást.", "GPU (Vulkan) requested for local AI but ggml-vulkan.dll is missing in engines\\llama\\.\nRestart the app.");
            Both("health_local_llm_model", "Lokális AI modell hiányzik: {0}\nFelvétel indításakor letöltődik (vagy várd meg a háttérletöltést).", "Local AI model missing: {0}\nIt downloads when you start recording (or wait for background download).");
            Both("balloon_settings_saved", "Beállítások mentve.", "Settings saved.");
            // The ^ character means nothing to string.Format and is displayed as written.
            Both("balloon_tray_ready", "GarriRa kész. Ha nem látod az ikont: kattints a tálca melletti ^ nyílra. Jobb klikk az ikonon = menü.", "GarriRa is ready. Can't see the icon? Click the ^ arrow by the tray. Right-click the icon for the menu.");
            Both("balloon_overlay_auto", "Overlay elrejtve. Felvétel: Ctrl+Shift+Space. Visszakapcsolás: tálca ikon → Overlay mindig látszik.", "Overlay hidden. Record: Ctrl+Shift+Space. Turn it back on: tray icon → Keep overlay always visible.");
            // For example, T("tray_edu_progress", 3, 12) with Current "en" gives "Tip 3 / 12".
            Both("tray_edu_progress", "Tipp {0} / {1}", "Tip {0} / {1}");
            Both("tray_edu_hotkey", "Azt tudtad, hogy a Ctrl+Shift+Space billentyűkkel azonnal indíthatod és leállíthatod a felvételt? Ez akkor is működik, ha a kezelőpultot nem rögzíted a képernyőn.", "Did you know Ctrl+Shift+Space instantly starts and stops recording? It works even when you have not pinned the overlay to your screen.");
            Both("tray_edu_styles", "Azt tudtad, hogy a kezelőpult jobb oldalán a toll, a mosolygós fej és az aktatáska gombokkal különböző stílusban kaphatod a szöveget? A toll a nyers átirat, a mosolygós fej a barátságos, az aktatáska az üzleti hangnem — a finomítást a GarriRa végzi helyetted.", "Did you know on the right side of the overlay, the pen, smiley face, and briefcase buttons give you different text styles? The pen is raw transcript, the smiley is friendly tone, and the briefcase is business tone — GarriRa polishes the text for you.");
            Both("tray_edu_privacy", "Azt tudtad, hogy a GarriRa Privacy módot is támogat? A kezelőpult bal oldalán, a lakattal kapcsolhatod be: ilyenkor minden adat és minden feldolgozás a gépeden marad — semmi nem kerül a felhőbe.", "Did you know GarriRa supports Privacy mode? On the left side of the overlay, tap the lock — then all data and processing stay on your device; nothing goes to the cloud.");
            Both("tray_edu_paste_target", "Azt tudtad, hogy a szöveg mindig oda kerül, ahol épp a kurzorod van — legyen ez Messenger, e-mail, dokumentum vagy bármi más?", "Did you know text always goes where your cursor is — whether that is Messenger, email, a document, or anything else?");
            Both("tray_edu_lang_input", "Azt tudtad, hogy magyarul vagy angolul is diktálhatsz, ahogy neked kényelmes? A beviteli nyelvet a kezelőpult bal oldalán választhatod; a hangnemet jobb oldalon, a stílus gombokkal.", "Did you know you can dictate in Hungarian or English, whichever suits you? Pick the input language on the left side of the overlay, and the tone on the right with the style buttons.");
            Both("tray_edu_translate", "Azt tudtad, hogy a GarriRa le is fordít helyetted — a megfelelő stílusban? Magyarul mondod, és a GarriRa angolra fordítja, oda, ahol a kurzorod van.", "Did you know GarriRa can translate for you — in the right style? You speak Hungarian, and GarriRa translates to English right where your cursor is.");
            Both("tray_edu_redo_last", "Azt tudtad, hogy ha rossz nyelven, módban vagy stílusban diktáltál, nem kell újra elmondanod? Nyomd meg a Ctrl+Shift+Alt+R-t, állítsd be a kezelőpulton, amit szeretnél, majd kattints a ↺ gombra. Ha előtte kijelölöd a rossz szöveget, az új a helyére kerül.", "Did you know that if you dictated in the wrong language, mode, or style, you don't have to say it again? Press Ctrl+Shift+Alt+R, choose what you want on the overlay, then click ↺. If you select the wrong text first, the new text replaces it.");
            Both("tray_edu_cloud_vs_privacy", "Azt tudtad, hogy a legjobb minőségű szöveg általában a felhőben készül, míg Privacy módban minden a gépeden marad — ilyenkor az adataid nem hagyják el a gépedet.", "Did you know the highest-quality polish usually comes from cloud processing, while Privacy mode keeps everything on your device — in that mode, your data never leaves your PC.");
            Both("tray_edu_pin_overlay", "Azt tudtad, hogy a kezelőpultot el is rejtheted, vagy a kis tű ikonnal rögzítheted a képernyőn? Te döntöd el, mi neked a kényelmes.", "Did you know you can hide the overlay or pin it to your screen with the little pin icon? You choose what feels comfortable.");
            Both("tray_edu_result_panel", "Azt tudtad, hogy a Ctrl+Shift+Alt+P billentyűkkel mindig előhívod az eredménypanelt, és látod az utolsó diktált szöveget?", "Did you know Ctrl+Shift+Alt+P always opens the result panel so you can see your last dictated text?");
            Both("tray_edu_dictionary", "Azt tudtad, hogy az eredménypanelről személyes szótárat is készíthetsz? Ha van tulajdonnév vagy speciális szó, amit ritkán ért jól, rögzítsd — a GarriRa megtanulja.", "Did you know you can build a personal dictionary from the result panel? If a name or special word is often wrong, save it — GarriRa will learn it.");
            Both("tray_edu_tray_menu", "Azt tudtad, hogy a tálcáról több funkciót is elérsz? Például a személyes szótárat, a diktálás eredményét, a használati tippeket, és itt indíthatod újra az interaktív bemutatót is.", "Did you know the tray menu opens more features? Personal dictionary, dictation result, usage tips, and you can restart the interactive demo from there too.");
            Both("tray_edu_change_while_recording", "Azt tudtad, hogy felvétel közben is változtathatsz beviteli nyelvet, módot és stílust? Addig, amíg meg nem nyomod a feldolgozást (stop), az utolsó beállításaid érvényesek lesznek.", "Did you know you can change input language, mode, and style while recording? Until you press stop to process, your latest choices apply.");
            Both("tray_edu_processing_wait", "Azt tudtad, hogy feldolgozás közben látod, körülbelül mennyi idő van még hátra? A becslés folyamatosan javul, és általában rövidebb idő alatt elkészül, mint amennyit először mutat — ilyenkor ne indíts új felvételt, várd meg, hogy elkészüljön.", "Did you know that while processing, you can see roughly how much time is left? The estimate keeps improving, and it usually finishes sooner than the first guess — don't start a new recording; wait until it's done.");
            Both("tray_edu_max_duration", "Azt tudtad, hogy akár 15 percig is beszélhetsz egyhuzamban? Utána el kell küldened feldolgozásra — ha az kész (általában hamar), nyugodtan folytathatod a diktálást.", "Did you know you can speak for up to 15 minutes in one go? Then you send it for processing — when that's done (usually soon), you can continue dictating.");
            Both("tray_edu_taskbar_park", "Azt tudtad, hogy a GarriRa ott van a Windows feladatsávon? A feladatsáv GarriRa ikonjára kattintva lerakhatod a kezelőpultot, és ugyanígy egy kattintással vissza is hozhatod — pont úgy, ahogy a legtöbb programnál. Ha nem kéred a feladatsáv-ikont, a Beállításokban kikapcsolhatod.", "Did you know GarriRa sits on the Windows taskbar? Click its taskbar icon to park the overlay, and click again to bring it back — just like most programs. If you don't want the taskbar icon, you can turn it off in Settings.");
            // The listed percentages are fixed text in both languages, not values computed here.
            Both("tray_edu_overlay_size", "Azt tudtad, hogy a kezelőpult méretét te állíthatod be? A Beállításokban a „Kezelőpult mérete” sorban választhatsz: automatikus (a képernyődhöz igazítva), vagy kézzel 70% és 130% között (70, 85, 100, 115, 130%). Kisebb kijelzőn az alacsonyabb érték kevesebb helyet foglal, nagy monitoron a magasabb érték olvashatóbb.", "Did you know you can choose the size of the overlay? In Settings, the “Overlay size” row offers automatic (fitted to your screen), or a manual value between 70% and 130% (70, 85, 100, 115, 130%). On a smaller display a lower value takes up less room, while on a large monitor a higher value is easier to read.");
            Both("tray_edu_referral", "Azt tudtad, hogy ajánlhatod a GarriRa-et a barátaidnak? Ha ketten előfizetnek a linkeddel, és legalább 30 napig használják a GarriRa-et, kapsz plusz egy hónap használatot. A tálca Ajánlás menüjében és a Beállításokban megtalálod a saját linkedet.", "Did you know you can recommend GarriRa to friends? If two people subscribe with your link and use GarriRa for at least 30 days, you get an extra month of use. Your link is in the tray Refer a friend menu and in Settings.");
            Both("tray_edu_rating", "Azt tudtad, hogy értékelheted a GarriRa-et? A Beállításokban nyisd meg a Segítség és visszajelzést, és válaszd az Értékelést. Egyszer adhatsz 1–5 csillagot és egy rövid szöveget — ezért kapsz plusz egy hetet. Csak előfizetőként.", "Did you know you can rate GarriRa? In Settings open Help & Feedback and choose Rate GarriRa. You can send 1–5 stars and a short text once — and you get one extra week. Subscribers only.");
            Both("tray_edu_auto_paste_toggle", "Azt tudtad, hogy ki- és bekapcsolhatod, hogy a GarriRa automatikusan beillessze a szöveget ott, ahol a kurzorod van? A kapcsolót a Beállításokban találod — kikapcsolva a szöveg az eredménypanelben és a vágólapon vár rád, beillesztés nélkül.", "Did you know you can turn automatic pasting on or off — whether GarriRa drops the text right at your cursor? You'll find the switch in Settings; turned off, the text waits for you in the result panel and on the clipboard, without being pasted.");
            Both("error_no_transcript", "Még nincs sikeres diktálás.\nDiktálj először, vagy nyomd meg a Ctrl+Shift+Alt+V billentyűt az utolsó szöveg beillesztéséhez.", "No successful dictation yet.\nDictate first, or press Ctrl+Shift+Alt+V to paste the last text.");
            Both("startup_fatal", "GarriRa indítási hiba:\n{0}", "GarriRa startup error:\n{0}");
            Both("startup_already_running", "A GarriRa már fut (tálca ikon). Ha nem látod, zárd be a beragadt GarriRa folyamatokat a Feladatkezelőben, majd indítsd újra.", "GarriRa is already running (tray icon). If you do not see it, end stuck GarriRa processes in Task Manager, then start again.");
            Both("bootstrap_title", "GarriRa — Első beállítás", "GarriRa — First-time setup");
            Both("bootstrap_title_local_model", "GarriRa — Lokális modell letöltése", "GarriRa — Downloading local model");
            Both("bootstrap_hint_local_model", "A kiválasztott Gemma modell töltődik — ez több percig tarthat.", "Downloading the selected Gemma model — this may take several minutes.");
            Both("notify_local_model_downloading", "Lokális modell letöltése a háttérben…", "Downloading local model in the background…");
            Both("notify_local_model_ready", "Lokális modell kész.", "Local model ready.");
            Both("bootstrap_downloading", "A program részei letöltődnek…", "Downloading program components…");
            Both("bootstrap_hint", "Az első indítás több percig tarthat.", "First launch may take several minutes.");
            Both("bootstrap_hint_installer", "A letöltés a háttérben fut — nyugodtan dolgozhatsz más ablakban. A telepítő állapotsora mutatja a folyamatot.", "Download runs in the background — you can work in other windows. The installer status line shows progress.");
            // %LocalAppData% is shown literally. Neither T overload expands environment variables,
            // and string.Format treats % as an ordinary character.
            Both("bootstrap_failed", "Az első beállítás nem sikerült. Indítsd újra a GarriRa-et. Log: %LocalAppData%\\GarriRa-Data\\logs\\wf.log", "First-time setup failed. Restart GarriRa. Log: %LocalAppData%\\GarriRa-Data\\logs\\wf.log");
            Both("bootstrap_ssl_failed", "Biztonságos kapcsolat (HTTPS) nem jött létre a letöltéshez.\n\nPróbáld újra (Újrapróbálás). Ha VPN-t, proxy-t vagy vírusirtót használsz, kapcsold ki egy próbára, majd indítsd újra a GarriRa-et.\n\nTechnikai részlet: {0}", "Secure connection (HTTPS) failed during download.\n\nTry again (Retry). If you use VPN, proxy, or antivirus HTTPS scanning, disable it briefly and restart GarriRa.\n\nDetails: {0}");
            // The placeholder indexes are not in reading order: {3} comes before {1} on the
            // free-space line. Arguments are still passed in index order 0 to 3. For example, 8,
            // 2, "folder" and "X" in English give "Required: ~8 GB", then "Free on X: 2 GB", then
            // "Folder: folder".
            Both("bootstrap_disk_space_insufficient", "Nincs elég szabad hely a lemezen a letöltéshez.\n\nSzükséges: kb. {0} GB\nSzabad ({3}): {1} GB\nMappa: {2}\n\nSzabadíts fel helyet, majd indítsd újra a GarriRa-et.", "Not enough free disk space for the download.\n\nRequired: ~{0} GB\nFree on {3}: {1} GB\nFolder: {2}\n\nFree up space, then restart GarriRa.");
            // Uses the same four placeholders with the same meaning per index as the row above, so
            // one argument list fits both captions.
            Both("bootstrap_disk_full", "A lemez megtelt a letöltés közben.\n\nSzükséges: kb. {0} GB\nSzabad ({3}): {1} GB\nMappa: {2}\n\nSzabadíts fel helyet, majd indítsd újra a GarriRa-et.", "The disk ran out of space during download.\n\nRequired: ~{0} GB\nFree on {3}: {1} GB\nFolder: {2}\n\nFree up space, then restart GarriRa.");
            Both("bootstrap_engine_missing", "A(z) {0} motor hiányzik a GarriRa telepítési mappájából.\n\nTelepítsd újra a GarriRa-et a vendor.example oldalról.\n\nMappa: {1}", "The {0} engine is missing from the GarriRa install folder.\n\nReinstall GarriRa from vendor.example.\n\nFolder: {1}");
            // {0} and {1} both appear in the first sentence in each language, each filled from its
            // own argument.
            Both("bootstrap_engine_in_use", "A(z) {0} motor egyik fájlja használatban van, ezért nem frissíthető ({1}).\n\nLépj ki a GarriRa-ből a tálcán, majd indítsd újra.", "A file of the {0} engine is in use, so it cannot be updated ({1}).\n\nQuit GarriRa from the tray, then start it again.");
            Both("bootstrap_disk_unavailable", "Nem sikerült ellenőrizni a lemezterületet ({0}).\n\nGyőződj meg róla, hogy a célmeghajtó elérhető és írható.", "Could not check disk space ({0}).\n\nMake sure the target drive is available and writable.");
            Both("bootstrap_already_running", "A komponensek letöltése már fut (másik GarriRa ablak vagy telepítő). Várd meg, amíg befejeződik.", "Component download is already running (another GarriRa window or installer). Wait until it finishes.");
            Both("license_prompt_title", "GarriRa — Licenc", "GarriRa — License");
            Both("license_prompt_intro", "Add meg a licenckulcsod. Egy kulcs egy gépre kötődik.", "Enter your license key. One key is bound to one PC.");
            Both("license_prompt_ok", "Aktiválás", "Activate");
            Both("license_prompt_cancel", "Kilépés", "Exit");
            Both("license_key_required", "Licenckulcs szükséges.", "License key is required.");
            Both("license_invalid", "Érvénytelen licenckulcs.", "Invalid license key.");
            Both("license_revoked", "A licenc visszavonva.", "License has been revoked.");
            Both("license_expired", "A licenc lejárt.", "License has expired.");
            Both("license_other_machine", "Ez a kulcs már másik gépen aktiválva.", "This key is already activated on another PC.");
            Both("license_not_activated", "A licenc még nincs aktiválva.", "License is not activated yet.");
            Both("license_denied", "A licenc nem használható.", "License cannot be used.");
            // The three-day limit is fixed text; nothing in Lang computes it.
            Both("license_offline_expired", "Nincs internet, és az offline licenc időszak lejárt (max. 3 nap).", "No internet, and the offline license period expired (max. 3 days).");
            Both("license_check_failed", "Licenc ellenőrzés sikertelen.", "License check failed.");
            Both("license_api_missing", "Nincs beállítva licenc szerver URL.", "License server URL is not configured.");
            Both("license_retry_hint", "Az Újra gombbal újra ellenőrizzük a licencet (például ha helyreállt az internetkapcsolat). A Mégse gomb bezárja a GarriRaet.", "Click Retry to check the license again (for example once your internet connection is back). Cancel closes GarriRa.");
            Both("license_exit_hint", "A GarriRa most bezárul. Ha szerinted ez tévedés, vedd fel velünk a kapcsolatot a vendor.example oldalon, és add meg a támogatási azonosítódat.", "GarriRa will now close. If you think this is a mistake, contact us via vendor.example and include your Support ID.");
            Both("move_button", "Már van előfizetésem", "I already have a subscription");
            Both("move_title", "GarriRa — Előfizetés áthozása", "GarriRa — Bring your subscription");
            Both("move_email_intro", "Add meg az e-mail-címet, amellyel fizettél. Küldünk rá egy kódot, és azzal az előfizetésed átkerül erre a gépre. A régi gépen a program ezután leáll.", "Enter the e-mail address you paid with. We will send a code to it, and with that code your subscription moves to this computer. The program then stops on your old computer.");
            Both("move_request_code", "Kód kérése", "Send code");
            Both("move_code_intro", "Ha ezzel a címmel van előfizetés, elküldtük a kódot; az érvényességét a levél írja. Ha nem jön levél, nézd meg a levélszemét mappát, és ellenőrizd a címet, vagy írj nekünk: info@vendor.example.", "If there is a subscription with this address, we have sent the code; the e-mail says how long it is valid. If no e-mail arrives, check your spam folder and the address, or write to us: info@vendor.example.");
            Both("move_submit", "Áthozás erre a gépre", "Move to this computer");
            Both("move_new_code", "Új kód vagy másik cím", "New code or different address");
            Both("move_choose_intro", "Ehhez a címhez több előfizetés tartozik. Válaszd ki, melyiket hozzuk át erre a gépre.", "There are several subscriptions with this address. Choose which one to move to this computer.");
            Both("move_choose_required", "Válassz egyet a listából.", "Choose one from the list.");
            Both("move_cancel", "Mégse", "Cancel");
            Both("move_done", "Kész: az előfizetésed mostantól ezen a gépen él. A régi gépen a program a következő online ellenőrzéskor leáll. Értesítőt is küldtünk e-mailben.", "Done: your subscription now lives on this computer. The program on your old computer stops at its next online check. We have also sent you a notice by e-mail.");
            Both("move_already_here", "Kész: az előfizetésed már ehhez a géphez tartozott, visszatöltöttük.", "Done: your subscription already belonged to this computer, and we have restored it.");
            Both("move_offer", "Ha ez az új géped, és te fizetsz ezért az előfizetésért, áthozhatod ide. Áthozod most? A Nem gomb bezárja a GarriRaet.", "If this is your new computer and you pay for this subscription, you can move it here. Move it now? No closes GarriRa.");
            Both("move_rate_limited", "Túl sok próbálkozás. Várj egy kicsit, és próbáld újra.", "Too many attempts. Please wait a little and try again.");
            Both("move_invalid_email", "Ez nem tűnik érvényes e-mail-címnek.", "This does not look like a valid e-mail address.");
            Both("move_email_failed", "A levélküldés most nem sikerült, próbáld pár perc múlva.", "The e-mail could not be sent right now. Please try again in a few minutes.");
            Both("move_code_invalid", "A kód hibás vagy lejárt. Ellenőrizd, vagy kérj újat.", "The code is wrong or has expired. Check it, or ask for a new one.");
            Both("move_license_expired", "Az előfizetésed lejárt, ezért nem hozható át. Az előfizetés-ablakban megújíthatod.", "Your subscription has expired, so it cannot be moved. You can renew it in the subscription window.");
            Both("move_not_movable", "Ez az előfizetés nem hozható át. Írj nekünk: info@vendor.example.", "This subscription cannot be moved. Please write to us: info@vendor.example.");
            Both("move_limit_reached", "Elérted az évi áthelyezési korlátot. A következőhöz írj nekünk: info@vendor.example.", "You have reached the yearly limit for moves. For another move, please write to us: info@vendor.example.");
            Both("move_device_has_subscription", "Ezen a gépen már van másik licenc, így nem hozható át. Írj nekünk, hogy ne fizess kétszer: info@vendor.example.", "This computer already has another licence, so it cannot be moved here. Please write to us so you don't pay twice: info@vendor.example.");
            Both("move_failed", "Az áthozás nem sikerült. Próbáld újra, vagy írj nekünk: info@vendor.example.", "The move did not succeed. Try again, or write to us: info@vendor.example.");
            Both("move_network", "Nem érjük el a szervert. Ellenőrizd az internetkapcsolatot, és próbáld újra.", "We cannot reach the server. Check your internet connection and try again.");
            Both("license_choice_title", "GarriRa — Licenc", "GarriRa — License");
            // The 7-day figure is fixed text here and in the other trial captions below, each in
            // both languages.
            Both("license_choice_intro", "Indíts 7 napos ingyenes próbaidőt (kártya nélkül), vagy fizess elő a teljes hozzáférésért.", "Start a free 7-day trial (no card required), or subscribe for full access.");
            Both("license_choice_intro_subscribe_only", "Válassz havi vagy éves előfizetést a GarriRa használatához.", "Choose monthly or yearly subscription to use GarriRa.");
            Both("license_choice_trial", "Próbaidő indítása (7 nap)", "Start free trial (7 days)");
            Both("license_choice_subscribe", "Előfizetek…", "Subscribe…");
            Both("license_subscribe_coming_soon", "Először indítsd el a 7 napos próbaidőt, majd a lejárat után itt tudsz előfizetni.", "Start the 7-day free trial first. After it ends, you can subscribe here.");
            Both("subscribe_plan_title", "GarriRa előfizetés", "GarriRa subscription");
            Both("subscribe_plan_intro", "Válaszd ki a havi vagy éves csomagot. A fizetés a böngészőben történik (Stripe). Az árak nettók; EU-s magánvásárlónál az országod áfája a fizetési oldalon jön rá.", "Choose monthly or yearly. Payment happens in your browser (Stripe). Prices exclude VAT; EU consumers pay their country's VAT on top at checkout.");
            Both("subscribe_plan_intro_expired", "A próbaidőd lejárt. Válaszd ki a csomagot — a fizetés a böngészőben történik (Stripe). Az árak nettók; EU-s magánvásárlónál az országod áfája a fizetési oldalon jön rá.", "Your trial has ended. Choose a plan — payment happens in your browser (Stripe). Prices exclude VAT; EU consumers pay their country's VAT on top at checkout.");
            // The price is fixed text in both languages, not a placeholder, and the same applies
            // to the yearly row.
            Both("subscribe_plan_monthly", "Havi — $9.90 / hó", "Monthly — $9.90 / month");
            Both("subscribe_support_id", "Támogatási azonosító:", "Support ID:");
            Both("subscribe_support_email_link", "E-mail küldése", "Email us");
            // {0} fills the subject line and uses the same index in both languages.
            Both("subscribe_support_email_subject", "GarriRa támogatás — {0}", "GarriRa support — {0}");
            Both("subscribe_support_id_tip", "Ha írsz nekünk, ezzel az azonosítóval gyorsan megtaláljuk az előfizetésedet.", "If you write to us, this ID helps us find your subscription quickly.");
            Both("subscribe_plan_yearly", "Éves — $99 / év (2 hónap ingyen)", "Yearly — $99 / year (2 months free)");
            Both("subscribe_plan_verify", "Fizettem — ellenőrzés", "I paid — verify");
            Both("subscribe_waiting_intro", "A fizetés a böngészőben folyik.", "Payment is in progress in your browser.");
            Both("subscribe_waiting_hint", "Ha kész, válts vissza ide (Alt+Tab) — az app automatikusan ellenőrzi. A böngészőlapot bezárhatod.", "When finished, switch back here (Alt+Tab) — the app checks automatically. You may close the browser tab.");
            Both("subscribe_reopen_checkout", "Fizetési oldal újranyitása", "Open checkout again");
            Both("subscribe_back_to_plans", "Vissza a csomagválasztáshoz", "Back to plan selection");
            Both("subscribe_verifying", "Ellenőrzés…", "Verifying…");
            Both("subscribe_payment_likely_failed", "Úgy tűnik, a fizetés nem sikerült. Próbáld újra más kártyával, vagy nézd meg: vendor.example/subscribe/failed", "It looks like payment did not go through. Try again with another card, or see: vendor.example/subscribe/failed");
            Both("subscribe_checkout_opened", "Megnyílt a fizetési oldal. Ha kész, zárd be, majd kattints az „Ellenőrzés” gombra.", "Checkout opened in your browser. When finished, close it and click “Verify payment”.");
            Both("subscribe_checkout_failed", "Nem sikerült megnyitni a fizetést. Próbáld újra később.", "Could not start checkout. Try again later.");
            Both("subscribe_not_available", "Az előfizetés még nem érhető el. Próbáld később.", "Subscription is not available yet. Try again later.");
            Both("subscribe_already_active", "Már van aktív előfizetésed.", "You already have an active subscription.");
            Both("subscribe_license_revoked", "Ez a licenc le van tiltva, ezért nem lehet hozzá előfizetést vásárolni. Ha szerinted ez tévedés, írj nekünk, és add meg a támogatási azonosítódat.", "This license is blocked, so a subscription cannot be bought for it. If you think this is a mistake, write to us and include your Support ID.");
            Both("subscribe_not_paid", "Még nem található aktív előfizetés. Ha most fizettél, várj egy percet, majd próbáld újra.", "No active subscription found yet. If you just paid, wait a minute and try again.");
            Both("subscribe_sync_failed", "Nem sikerült szinkronizálni az előfizetést. Próbáld újra később.", "Could not sync subscription. Try again later.");
            Both("subscribe_requires_trial", "Először indítsd el a 7 napos próbaidőt.", "Start the 7-day free trial first.");
            Both("ai_accuracy_notice_title", "GarriRa — Fontos", "GarriRa — Important");
            Both("ai_accuracy_notice_body", "A diktálás és az AI-finomítás nem mindig pontos. Mindig ellenőrizd a szöveget, különösen fontos dokumentumoknál. A részletek az EULA 11. pontjában.", "Dictation and AI polish are not always accurate. Always review the text, especially for important documents. See EULA section 11 for details.");
            Both("ai_accuracy_notice_ok", "Értem", "Got it");
            Both("ai_accuracy_notice_dont_show", "Ne mutassa újra", "Don't show again");
            Both("trial_engage_checkpoint0", "Azt tudtad, hogy ha rendszeresen használod a GarriRaet, ajándékba kapsz még egy hetet?", "Did you know that if you use GarriRa regularly, you get an extra week as a gift?");
            Both("trial_engage_progress_5", "Elkezdted megismerni a GarriRaet. Azt tudtad, hogy levelet is diktálhatsz vele Gmailben, Outlookban, vagy bárhol?", "You're getting to know GarriRa. Did you know you can dictate emails with it in Gmail, Outlook, or anywhere?");
            Both("trial_engage_progress_10", "Szépen haladsz. Próbáld ki Messengeren vagy Slacken egy barátodnak vagy kollégádnak.", "You're making great progress. Try it on Messenger or Slack with a friend or colleague.");
            Both("trial_engage_progress_15", "Már félúton vagy a bónusz hétig. Írj vele Wordben vagy Google Docsban.", "You're halfway to the bonus week. Write with it in Word or Google Docs.");
            Both("trial_engage_progress_20", "Majdnem ott vagy. Diktálhatsz vele promptot is egy AI-chatbe.", "You're almost there. You can even dictate prompts into an AI chat.");
            Both("trial_engage_progress_25", "Már csak egy hajszál — még egy kicsi a bónusz hétig.", "Just a little more — just a bit further to the bonus week.");
            Both("trial_engage_reward", "Szuper — már rutinos GarriRa-használó vagy. Ajándékba adunk még egy hetet!", "Amazing — you're a real GarriRa pro now. We're giving you an extra week as a gift!");
            Both("trial_engage_grace", "A 7 napos próbaidőd holnap lejár. Úgy látjuk, még nem volt elég időd használni — ajándékba adunk még 7 napot, hogy levelekben, chatben és dokumentumokban is kipróbáld.", "Your 7-day trial expires tomorrow. It looks like you haven't had enough time to use it — we're giving you 7 more days as a gift so you can try it in emails, chats, and documents too.");
            Both("vm_blocked_title", "GarriRa — Virtuális gép", "GarriRa — Virtual machine");
            Both("vm_blocked_body", "A GarriRa nem futtatható virtuális gépen. Kérjük, telepítsd és használd fizikai számítógépen.", "GarriRa cannot run on a virtual machine. Please install and use it on a physical computer.");
            Both("trial_already_used", "Ezen a gépen már volt próbaidő. Válassz havi vagy éves előfizetést a folytatáshoz.", "A trial was already used on this PC. Choose monthly or yearly subscription to continue.");
            Both("trial_expired", "A 7 napos próbaidő lejárt. Válassz havi vagy éves előfizetést a folytatáshoz.", "Your 7-day trial has ended. Choose monthly or yearly subscription to continue.");
            Both("settings_support_header", "Támogatás", "Support");
            Both("settings_support_id", "Támogatási azonosító", "Support ID");
            Both("settings_support_id_missing", "—", "—");
            Both("support_id_copy", "Azonosító másolása", "Copy Support ID");
            Both("settings_support_contact", "Kérdésed van, vagy hibába ütköztél? Küldj visszajelzést közvetlenül az appból.", "Have a question or hit a bug? Send feedback directly from the app.");
            Both("settings_support_help_feedback", "Segítség és visszajelzés", "Help & Feedback");
            Both("help_feedback_title", "Segítség és visszajelzés", "Help & Feedback");
            Both("help_feedback_intro", "Mivel segíthetünk? Válaszd ki, mit szeretnél beküldeni.", "How can we help? Choose what you'd like to send.");
            Both("help_feedback_bug", "Hibabejelentés", "Report a problem");
            Both("help_feedback_bug_desc", "Valami nem működik, vagy hibaüzenetet látsz.", "Something isn't working or you see an error.");
            Both("help_feedback_feature", "Új funkció kérése", "Request a feature");
            Both("help_feedback_feature_desc", "Van egy ötleted, amivel jobb lehetne.", "You have an idea to make it better.");
            Both("help_feedback_rating", "Értékelés", "Rate GarriRa");
            Both("help_feedback_rating_desc", "Csillag + rövid szöveg. Egyszer, és kapsz plusz egy hetet.", "Stars plus a short text. Once, and you get one extra week.");
            Both("rating_title", "GarriRa — Értékelés", "GarriRa — Rate the app");
            Both("rating_intro", "Hány csillagot adnál, és miért? A szöveg kötelező. Előfizetőként egyszer küldheted el, és azonnal kapsz plusz egy hetet.", "How many stars, and why? Text is required. Subscribers can send this once, and you get one extra week right away.");
            Both("rating_legal", "Az értékelésed (csillag és szöveg) név nélkül megjelenhet a vendor.example weboldalon. Az e-mailed és a támogatási azonosítód nem.", "Your rating (stars and text) may be published without your name on the vendor.example website. Your email and support ID will not.");
            Both("rating_stars", "Értékelés", "Rating");
            Both("rating_body", "Szöveg (legalább egy-két mondat)", "Text (at least a couple of sentences)");
            Both("rating_submit", "Küldés és hozzájárulás a közzétételhez", "Send and agree to publication");
            Both("rating_sending", "Küldés…", "Sending…");
            Both("rating_thanks", "Köszönjük. A plusz egy hét rákerült a licencedre.", "Thank you. One extra week was added to your license.");
            Both("rating_already", "Ezt az értékelést már elküldted. Köszönjük — a plusz hét megvan.", "You already sent this rating. Thank you — the extra week is yours.");
            Both("rating_not_paid", "Értékelni előfizetés után lehet. Akkor kapsz plusz egy hetet.", "You can rate after you subscribe. Then you get one extra week.");
            Both("rating_trial_locked", "Ez most a próbaverzió — próbaidő alatt még nem tudsz értékelést írni.", "This is the trial version — you can't write a review during the trial yet.");
            Both("rating_need_stars", "Válassz csillagot.", "Choose a star rating.");
            // The roughly 30-character figure is text only; Lang performs no length check.
            Both("rating_need_body", "Írj legalább egy rövid indoklást (kb. 30 karakter).", "Please write a short reason (about 30 characters).");
            Both("rating_failed", "Most nem sikerült elküldeni. Próbáld újra online.", "Could not send it now. Try again while online.");
            Both("rating_close", "Bezárás", "Close");
            Both("rating_celebrate_title", "Kaptál plusz egy hetet", "You got an extra week");
            Both("support_bug_title", "Hibabejelentés", "Report a problem");
            Both("support_feature_title", "Új funkció kérése", "Request a feature");
            Both("support_bug_intro", "Írd le, mi történt, és csatolj legalább egy képernyőfotót. A támogatási azonosítót és a technikai adatokat automatikusan mellékeljük.", "Describe what happened and attach at least one screenshot. We automatically include your support ID and technical details.");
            Both("support_feature_intro", "Írd le az ötleted. Ha segít, csatolhatsz képernyőfotót is.", "Describe your idea. You can attach a screenshot if it helps.");
            Both("support_desc_label", "Leírás", "Description");
            Both("support_desc_hint_bug", "Mit csináltál, mi történt, és mit vártál volna?", "What did you do, what happened, and what did you expect?");
            Both("support_desc_hint_feature", "Milyen funkciót szeretnél, és miben segítene?", "What feature would you like, and how would it help?");
            Both("support_email_label", "E-mail cím (a válaszunkhoz)", "Email address (for our reply)");
            Both("support_attach_label_bug", "Képernyőfotó (kötelező)", "Screenshot (required)");
            Both("support_attach_label_feature", "Csatolmány (nem kötelező)", "Attachment (optional)");
            Both("support_attach_add", "Csatolás…", "Attach…");
            Both("support_attach_remove", "Kattints az eltávolításhoz", "Click to remove");
            Both("support_filter_images", "Képek", "Images");
            Both("support_filter_all", "Minden fájl", "All files");
            Both("support_meta_note", "Automatikusan mellékeljük: támogatási azonosító, app-verzió, előfizetés és a hibakereséshez szükséges technikai adatok. A diktált szöveget soha nem küldjük el.", "We automatically include: support ID, app version, plan and technical diagnostics needed for troubleshooting. We never send your dictated text.");
            Both("support_send", "Küldés", "Send");
            Both("support_cancel", "Mégse", "Cancel");
            Both("support_close", "Bezárás", "Close");
            Both("support_sending", "Küldés…", "Sending…");
            Both("support_success", "Köszönjük! Megkaptuk a jelzésed, és hamarosan válaszolunk.", "Thank you! We received your message and will get back to you soon.");
            Both("support_error_body", "Kérlek, írd le röviden, miről van szó.", "Please briefly describe what this is about.");
            Both("support_error_body_long", "A leírás túl hosszú.", "The description is too long.");
            Both("support_error_email", "Adj meg egy érvényes e-mail címet.", "Please enter a valid email address.");
            Both("support_error_screenshot", "Hibabejelentéshez legalább egy képernyőfotó szükséges.", "A bug report requires at least one screenshot.");
            // The size and count limits in these two rows are written into the texts; Lang does
            // not enforce them.
            Both("support_error_attachment_large", "A csatolmány túl nagy (max. 10 MB).", "The attachment is too large (max 10 MB).");
            Both("support_error_too_many", "Túl sok csatolmány (max. 6).", "Too many attachments (max 6).");
            Both("support_send_failed", "A küldés nem sikerült. Ellenőrizd az internetkapcsolatot, és próbáld újra.", "Sending failed. Check your internet connection and try again.");
            Both("support_inbox_reply_title", "GarriRa Support", "GarriRa Support");
            Both("settings_manage_subscription", "Előfizetés kezelése", "Manage subscription");
            Both("settings_manage_subscription_opening", "Megnyitás…", "Opening…");
            Both("settings_portal_failed", "Nem sikerült megnyitni az előfizetés-kezelőt. Próbáld újra később.", "Could not open subscription management. Try again later.");
            Both("settings_portal_unavailable", "Ehhez a fiókhoz még nincs Stripe előfizetés-kezelő. Ha most fizettél, várj egy percet, majd próbáld újra.", "Subscription management is not available for this account yet. If you just paid, wait a minute and try again.");
            // For example, T("settings_trial_days_left", 3) with Current "en" gives "Trial: 3 days
            // left".
            Both("settings_trial_days_left", "Próbaidő: {0} nap hátra", "Trial: {0} days left");
            Both("settings_plan_trial", "Próbaidő", "Trial");
            Both("settings_plan_monthly", "Havi előfizetés", "Monthly subscription");
            Both("settings_plan_yearly", "Éves előfizetés", "Yearly subscription");
            Both("settings_subscription_expires", "Lejárat: {0}", "Expires: {0}");
            Both("settings_plan_legacy", "Licenckulcs", "License key");
            Both("settings_plan_manual", "Manuális / béta", "Manual / beta");
            Both("dictionary_title", "GarriRa — Személyes szótár", "GarriRa — Personal dictionary");
            Both("dictionary_intro", "A bejegyzések a diktálás legvégén futnak le (a te szabályaid mindig nyernek). Lokális és felhős feldolgozásnál is.", "Entries run at the very end of dictation (your rules always win). On both local and cloud processing.");
            Both("dictionary_empty_hint", "Még nincs bejegyzés. Adj hozzá egy szócserét a „Hozzáadás” gombbal.", "No entries yet. Add a replacement with the “Add” button.");
            Both("dictionary_col_from", "Miből", "From");
            Both("dictionary_col_to", "Mire", "To");
            Both("dictionary_col_match", "Illesztés", "Match");
            Both("dictionary_col_language", "Nyelv", "Language");
            Both("dictionary_add", "Hozzáadás", "Add");
            Both("dictionary_edit", "Szerkesztés", "Edit");
            Both("dictionary_delete", "Törlés", "Delete");
            Both("dictionary_save", "Mentés", "Save");
            Both("dictionary_close", "Bezárás", "Close");
            Both("dictionary_entry_add_title", "Új bejegyzés", "New entry");
            Both("dictionary_entry_edit_title", "Bejegyzés szerkesztése", "Edit entry");
            Both("dictionary_field_from", "Miből", "From");
            Both("dictionary_field_to", "Mire", "To");
            Both("dictionary_field_match", "Illesztés", "Match");
            Both("dictionary_field_case", "Kis/nagybetű", "Case");
            Both("dictionary_field_language", "Nyelv", "Language");
            Both("dictionary_match_whole_word", "Egész szó", "Whole word");
            Both("dictionary_match_substring", "Részlet (bárhol)", "Substring (anywhere)");
            Both("dictionary_case_smart", "Okos (kis/nagybetűtől független)", "Smart (case-insensitive)");
            Both("dictionary_case_exact", "Pontos (kis/nagybetű számít)", "Exact (case-sensitive)");
            Both("dictionary_language_all", "Mindegyik", "All");
            Both("dictionary_language_hu", "Magyar", "Hungarian");
            Both("dictionary_language_en", "Angol", "English");
            Both("dictionary_error_from_required", "A „Miből” mező nem lehet üres.", "The “From” field cannot be empty.");
            Both("dictionary_error_to_required", "A „Mire” mező nem lehet üres.", "The “To” field cannot be empty.");
            Both("dictionary_error_same", "A „Miből” és a „Mire” nem lehet azonos.", "“From” and “To” cannot be the same.");
            // {0} already sits inside quotation marks in both languages, so the argument should be
            // the bare entry text.
            Both("dictionary_warn_duplicate", "Már van „{0}” bejegyzés ehhez a nyelvhez — felülírod?", "An entry for “{0}” already exists for this language — overwrite it?");
            Both("dictionary_delete_confirm", "Biztosan törlöd ezt a bejegyzést?", "Delete this entry?");
            Both("dictionary_add_failed", "Nem sikerült hozzáadni a személyes szótárhoz.", "Couldn't add to the personal dictionary.");
            Both("dictionary_quickadd_action", "Kijelölés hozzáadása a szótárhoz", "Add selection to dictionary");
            // Two placeholders, with {0} before {1} in both languages. For example, "teh" and
            // "the" in English give "Saved to dictionary: “teh” → “the”. Applies from your next
            // dictation."
            Both("dictionary_quickadd_success", "Szótárba mentve: „{0}” → „{1}”. A következő diktálástól érvényes.", "Saved to dictionary: “{0}” → “{1}”. Applies from your next dictation.");
            Both("dictionary_quickadd_no_selection", "Nincs kijelölt szöveg.", "No text selected.");
            Both("dictionary_quickadd_too_long", "A kijelölés túl hosszú a szótárhoz.", "The selection is too long for the dictionary.");
            // Rows added after this one still register before any section, because BuildStrings
            // runs this whole method before looping over the sections.
            Both("transcript_add_to_dictionary", "Hozzáadás a személyes szótárhoz…", "Add to personal dictionary…");
        }

        // ---------------------------------------------------------------
        // Szótár (kulcs, magyar felirat, angol felirat)
        // ---------------------------------------------------------------

        private static readonly Dictionary<(string, string), string> Strings
            = BuildStrings(DiscoverSections(typeof(Lang).Assembly));

    }
}
