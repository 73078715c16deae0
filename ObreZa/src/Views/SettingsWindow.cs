/*
 * Builds and manages the app's settings window on top of the BelsaRel settings kit. ShowSingle
 * reuses the one window held in a static field, or creates one opened on the requested section or
 * the section last shown. The Closed handler clears that field when the window goes away. Config
 * maps each SettingsSection value to a kit section: an id, a title, a glyph and a page builder
 * that runs when the kit asks for the page and records that section as the last one shown. Pages
 * write straight into Preferences.Shared, and mode and shortcut edits also raise Changed. Without
 * a tray host, closing the window asks whether to keep running or quit.
 */
using Avalonia.Automation;
using BelsaRel.SettingsKit;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ObreZa.Platform;
using ObreZa.Dictation;
using ObreZa.Core;
using ObreZa.Core.Shortcuts;
using ObreZa.Audio;
using ObreZa.Resources;
using ObreZa.Foundation;
using ObreZa.Shell;

namespace ObreZa.Views;

public static class SettingsWindow
{
    public const double DefaultWidth = 900, DefaultHeight = 640, MinimumWidth = 760, MinimumHeight = 480;

    /// <summary>
    /// The window ShowSingle reuses. It is null until the first show, and becomes null again when
    /// that window raises Closed or when ResetForTests runs.
    /// </summary>
    private static BelsaRel.SettingsKit.SettingsWindow? s_window;
    /// <summary>
    /// The section a newly created window opens on. Shown updates it each time the kit builds a
    /// page, so reopening after a close returns to the last page viewed.
    /// </summary>
    private static SettingsSection s_last = SettingsSection.General;
    /// <summary>
    /// Read by ShortcutsGroup and Rebuildable. When it is null, the shortcuts group falls back to
    /// ShortcutWay.Unknown and adds no key rows, and no rebuild on shortcut changes is subscribed.
    /// </summary>
    internal static DictationController? Controller { get; set; }


    /// <summary>
    /// Replaceable prompt used by the Closing handler. A result of No quits the app, and any other
    /// result keeps it running.
    /// </summary>
    internal static Func<Window, Task<MessageBoxResult>> AskKeepRunning { get; set; } = owner =>
        MessageDialog.AskAsync(owner, Strings.NoTray_CloseTitle_linux, Strings.NoTray_CloseText_linux,
            MessageBoxImage.Question, MessageBoxResult.Yes,
            (Strings.Tray_Quit, MessageBoxResult.No), (Strings.NoTray_KeepRunning_linux, MessageBoxResult.Yes));

    /// <summary>
    /// Raised only after the hotkey mode or a dictate or translate shortcut is stored, not for the
    /// other preferences.
    /// </summary>
    internal static event Action? Changed;

    public static BelsaRel.SettingsKit.SettingsWindow? Current => s_window;


    /// <summary>
    /// Returns the holder and the remembered section to their start values, so the next ShowSingle
    /// builds a fresh window on General.
    /// </summary>
    internal static void ResetForTests()
    {
        s_window?.Close();
        s_window = null;
        s_last = SettingsSection.General;
    }

    /// <summary>
    /// Lower-cased enum name, for example SettingsSection.OpenAI gives "openai". The same id names
    /// the kit section and is compared against the kit's current page.
    /// </summary>
    public static string Id(SettingsSection section) => section.ToString().ToLowerInvariant();

    /// <summary>
    /// Trimmed and case-insensitive, so " privacy " gives Privacy. Null or unknown text gives null,
    /// which ShowSingle treats as no section requested. Enum.TryParse also accepts numeric text.
    /// </summary>
    public static SettingsSection? Parse(string? name)
        => Enum.TryParse(name?.Trim(), true, out SettingsSection section) ? section : null;

    public static void ShowSingle(string? section) => ShowSingle(Parse(section));

    /// <summary>
    /// An open window is reused. It switches page only when a section is requested and differs from
    /// the current one, and is then brought forward. Otherwise a window is created on the requested
    /// section or on s_last.
    /// </summary>
    public static void ShowSingle(SettingsSection? section = null)
    {
        BelsaRel.SettingsKit.SettingsWindow? window = s_window;
        if (window is not null)
        {
            if (section is { } wanted && window.View.Current.Id != Id(wanted)) window.View.Show(Id(wanted));
            Ui.Present(window);
            return;
        }
        // Stored before presenting, so a call made while presenting finds and reuses this window.
        s_window = Create(section ?? s_last);
        Ui.Present(s_window);
    }

    internal static BelsaRel.SettingsKit.SettingsWindow Create(SettingsSection first)
    {
        SettingsMotion.Reduced = () => ReducedMotion.IsOn;   // the kit settles for this process lifetime
        // Declared before Config so the owner lambda captures the variable. Pages built later call
        // owner() and get the finished window, while a call made before the assignment would get
        // null.
        BelsaRel.SettingsKit.SettingsWindow? window = null;
        SettingsConfig config = Config(() => window);
        window = new BelsaRel.SettingsKit.SettingsWindow(config, Id(first))
        {
            Title = Strings.Settings_WindowTitle,
            Width = DefaultWidth, Height = DefaultHeight,
            MinWidth = MinimumWidth, MinHeight = MinimumHeight,
        };
        AppIcons.Apply(window);
        SettingsParts.FluentInKitColours(window, config.Accent);   // same colours, any installed theme

        // Captures this instance so Closed clears the holder only if it still points here, not at
        // a newer window created since.
        BelsaRel.SettingsKit.SettingsWindow opened = window;
        window.Closed += (_, _) => { if (ReferenceEquals(s_window, opened)) s_window = null; };
        // Per-window flag. Once the user chooses to keep running, the reposted Close skips the
        // prompt.
        bool answered = false;
        window.Closing += async (_, e) =>
        {
            // Ask only when closing would quit, and only once per window.
            bool leavesTheApp = !answered && !TrayIcon.HostAvailable && !App.IsQuitting
                && e.CloseReason is not (WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown);
            if (!leavesTheApp) return;
            // Set before the first await: an async handler returns to the caller at that await,
            // and the close decision is taken then. The window is closed again later instead.
            e.Cancel = true;
            // No quits the app right away. Yes, or any other answer such as a dismissed dialog,
            // falls through to keep running.
            if (await AskKeepRunning(opened) == MessageBoxResult.No) { App.Quit(); return; }
            answered = true;
            // Posted so the close happens after this Closing handler has returned. Because
            // answered is now true, that second pass is not cancelled.
            Dispatcher.UIThread.Post(opened.Close);
        };
        return window;
    }

    /// <summary>
    /// Sections follow the enum's declaration order. Each page builder runs through Shown, so
    /// building a page also records it as last shown. The language is read once per config and
    /// shared by all web links.
    /// </summary>
    internal static BelsaRel.SettingsKit.SettingsConfig Config(Func<Window?> owner)
    {
        string language = AppInstallCount.Language;
        return new BelsaRel.SettingsKit.SettingsConfig
        {
            Sections = Enum.GetValues<SettingsSection>().Select(section =>
                new BelsaRel.SettingsKit.SettingsSection(Id(section), SectionTitle(section), Glyph(section),
                    context => Shown(section, Build(section, context, owner)))).ToList(),
            Accent = AppAccent.Value,
            Texts = new BelsaRel.SettingsKit.SettingsTexts
            {
                Close = Strings.Common_Close, Settings = Strings.Settings_WindowTitle,
                Sections = Strings.Settings_Sections_linux, Coffee = Strings.Settings_BuyCoffee,
                VersionFormat = Strings.About_Version, Links = Strings.Settings_Links, Privacy = Strings.Settings_TabPrivacy,
                PrivacyLabel = Strings.About_PrivacyText, PrivacyText = Strings.Privacy_BelsaRel,
            },
            App = new BelsaRel.SettingsKit.SettingsAppInfo
            {
                Icon = AppIcons.For(false), IconDark = AppIcons.For(true),
                Name = "Voice", Version = AppInfo.Version,
                Description = Strings.About_Description, CoffeeUrl = AppWeb.Coffee(language),
                Links = AboutLinks(language, ReviewWindow.IsSent),
                PrivacyPolicy = new BelsaRel.SettingsKit.SettingsLinkItem(Strings.Settings_PrivacyPolicy, AppWeb.Privacy(language)),
            },
            OpenUrl = FileManager.Open,
        };
    }

    /// <summary>
    /// Six links normally. The review link sits in the middle and is dropped when reviewSent is
    /// true, leaving five.
    /// </summary>
    internal static IReadOnlyList<BelsaRel.SettingsKit.SettingsLinkItem> AboutLinks(string language, bool reviewSent) =>
    [
        new("belsarel.com/voice", AppWeb.Home(language)),
        new(Strings.About_WhatsNew, AppWeb.WhatsNew(language)),
        new(Strings.Settings_Support, AppWeb.Support(language)),
        // Once a review is sent, the link to write one is left out.
        .. reviewSent ? [] : new[] { new BelsaRel.SettingsKit.SettingsLinkItem(Strings.Review_Write, null, () => ReviewWindow.ShowSingle()) },
        new(Strings.Idea_Suggest, AppInstallCount.IdeaAddress.OriginalString),
        new(Strings.Settings_BuyCoffee, AppWeb.Coffee(language)),
    ];

    /// <summary>
    /// Called by each section's builder when the kit asks for that page, so s_last tracks the page
    /// the user actually opened.
    /// </summary>
    private static Control Shown(SettingsSection section, Control page)
    {
        s_last = section;
        return page;
    }

    /// <summary>
    /// Any value not listed, About included, gets the About title. Glyph and Build use the same
    /// fallback.
    /// </summary>
    public static string SectionTitle(SettingsSection section) => section switch
    {
        SettingsSection.General => Strings.Settings_TabGeneral,
        SettingsSection.Translate => Strings.Settings_TabTranslate,
        SettingsSection.OpenAI => Strings.Settings_TabOpenAI,
        SettingsSection.Privacy => Strings.Settings_TabPrivacy,
        _ => Strings.Settings_TabAbout,
    };

    private static BelsaRel.SettingsKit.SettingsIcon Glyph(SettingsSection section) =>
        BelsaRel.SettingsKit.SettingsIcon.Glyph(section switch
        {
            SettingsSection.General => Icons.Settings,
            SettingsSection.Translate => Icons.Translate,
            SettingsSection.OpenAI => Icons.Key,
            SettingsSection.Privacy => Icons.LockClosed,
            _ => Icons.Info,
        }, Icons.Regular);

    /// <summary>
    /// Only General needs the owner, for its warning dialog, and only About needs the kit context.
    /// </summary>
    private static Control Build(SettingsSection section, SettingsContext context, Func<Window?> owner) => section switch
    {
        SettingsSection.General => GeneralPage(owner),
        SettingsSection.Translate => TranslatePage(),
        SettingsSection.OpenAI => OpenAIPage(),
        SettingsSection.Privacy => PrivacyPage(),
        _ => AboutPage(context),
    };

    // Some sections are made in several places: rebuilding them in place keeps them in step.
    private static Border Rebuildable(Func<Control> build)
    {
        // The first build runs at once. Each later Rebuild replaces the whole child, so controls
        // and any unsaved input in them are built anew from Preferences.
        var host = new Border { Child = build() };
        void Rebuild() => host.Child = build();
        // Shortcut changes rebuild through the UI dispatcher queue, while tray host checks rebuild
        // immediately in the raising call.
        void RebuildLater() => Dispatcher.UIThread.Post(Rebuild);
        // Subscribing only while attached means a page that has left the window no longer receives
        // these app-wide events. The null-conditional assignment skips the subscription when there
        // is no Controller.
        host.AttachedToVisualTree += (_, _) =>
        {
            Controller?.ShortcutsChanged += RebuildLater;
            TrayIcon.HostChecked += Rebuild;
        };
        host.DetachedFromVisualTree += (_, _) =>
        {
            Controller?.ShortcutsChanged -= RebuildLater;
            TrayIcon.HostChecked -= Rebuild;
        };
        return host;
    }

    /// <summary>
    /// Points at the restart row of the most recent General build. Each rebuild replaces it.
    /// </summary>
    internal static Control? RestartRow { get; private set; }

    // The stored language at the first General build, before any change can be made: the one the
    // app started with.
    private static string? s_startedWith;

    /// <summary>
    /// Wrapped in Rebuildable, so the body runs again on every rebuild and reads Preferences.Shared
    /// afresh each time.
    /// </summary>
    private static Control GeneralPage(Func<Window?> owner) => Rebuildable(() =>
    {
        Preferences preferences = Preferences.Shared;

        // Only IO and permission failures from Autostart.Set become a warning dialog owned by the
        // settings window. Other exceptions are not caught here.
        SettingsSwitch autostart = SettingsUi.Switch(Autostart.IsEnabled, on =>
        {
            try { Autostart.Set(on); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            { MessageDialog.Show(owner(), error.Message, "Voice", MessageBoxButton.OK, MessageBoxImage.Warning); }
        });

        // Language the app started with. The restart row compares against it, so it stays across
        // rebuilds while a change waits for a restart, and choosing the starting language again
        // hides it.
        string stored = preferences.Language ?? "";
        // Assigned once per process. Example: the app starts with "de" and the user picks "fr".
        // Stored becomes "fr" while startedWith stays "de", so the row stays visible after
        // rebuilds, and picking "de" again hides it.
        string startedWith = s_startedWith ??= stored;
        // The empty code stands for the system language. It is saved as null, and a null
        // preference reads back as "" at the next build.
        var languages = new List<(string, string)> { (Strings.Language_System_linux, "") };
        languages.AddRange(AppLanguage.Languages.Select(l => (l.NativeName, l.Code)));
        var restart = SettingsUi.Row(Strings.Language_RestartNote, null,
            SettingsUi.Button(Strings.Language_RestartNow, App.Restart));
        restart.IsVisible = stored != startedWith;
        RestartRow = restart;
        ComboBox language = Ui.Choice(languages, stored, chosen =>
        {
            preferences.Language = chosen.Length > 0 ? chosen : null;
            // Compared as codes, so with no language stored at start, choosing the system entry
            // ("") hides the row again.
            restart.IsVisible = chosen != startedWith;
        });

        // Storing the mode then raising Changed, in that order, lets listeners read the new value.
        ComboBox mode = Ui.Choice(new (string, HotkeyMode)[]
        {
            (Strings.Settings_ModeHold, HotkeyMode.Hold),
            (Strings.Settings_ModeToggle, HotkeyMode.Toggle),
        }, preferences.Mode, chosen => { Preferences.Shared.Mode = chosen; Changed?.Invoke(); }, 220);

        // "Default" is an empty stored name; a microphone chosen once and unplugged since still shows
        var microphones = new List<(string, string)> { (Strings.Settings_DefaultMicrophone, "") };
        // The entry shows the device description, but the stored value is the device name.
        microphones.AddRange(Microphone.List().Select(m => (m.Description, m.Name)));
        // Example: a stored name "usb-mic" that is absent from the list is appended as ("usb-mic",
        // "usb-mic"), so the box still shows the current choice selected.
        if (preferences.Microphone is { Length: > 0 } chosenMicrophone
            && microphones.All(m => m.Item2 != chosenMicrophone))
            microphones.Add((chosenMicrophone, chosenMicrophone));
        ComboBox microphone = Ui.Choice(microphones, preferences.Microphone,
            chosen => Preferences.Shared.Microphone = chosen);

        return SettingsUi.Page(
            SettingsUi.Group(null,
                [
                    SettingsUi.Row(Strings.Settings_StartAtSignIn, null, autostart),
                    SettingsUi.Row(Strings.Language_Label, null, language),
                    restart,
                ]),
            ShortcutsGroup(mode),
            SettingsUi.Group(Strings.Settings_SectionDictation,
                new[]
                {
                    SpokenLanguageRow(),
                    SettingsUi.Row(Strings.Settings_ShowWords, Strings.Settings_ShowWordsNote, SettingsUi.Switch(preferences.ShowWords, on => Preferences.Shared.ShowWords = on)),
                },
                Strings.Settings_FinalPassNote),
            SettingsUi.Group(Strings.Settings_SectionMicrophone,
                [SettingsUi.Row(Strings.Settings_Microphone, null, microphone)]),
            SettingsUi.Group(Strings.Update_Section,
                [
                    SettingsUi.Row(Strings.Update_CheckAutomatically, null, SettingsUi.Switch(preferences.CheckForUpdates, on => Preferences.Shared.CheckForUpdates = on)),
                    UpdateStatusRow(),
                ],
                Strings.Update_Note));
    });

    // Automatic detection first, then every language the translation list knows.
    internal static Control SpokenLanguageRow()
    {
        // "auto" is the value stored for automatic detection, ahead of the translation list's
        // codes.
        var languages = new List<(string, string)> { (Strings.Settings_SpokenLanguageAutomatic, "auto") };
        languages.AddRange(ObreZa.Core.Translation.Languages.Select(l => (l.NativeName, l.Code)));
        var choice = Ui.Choice(languages, Preferences.Shared.SpokenLanguage,
            chosen => Preferences.Shared.SpokenLanguage = chosen);
        return SettingsUi.Row(Strings.Settings_SpokenLanguage, Strings.Settings_SpokenLanguageNote, choice);
    }

    /// <summary>
    /// Rows depend on how shortcuts are delivered. The mode row always comes first, and notes
    /// collect in order under the group.
    /// </summary>
    private static Control ShortcutsGroup(Control mode)
    {
        var rows = new List<Control> { SettingsUi.Row(Strings.Settings_Mode, Strings.Settings_ModeNote, null, mode) };
        var note = new List<string> { Strings.Settings_ShortcutsNote };
        Preferences preferences = Preferences.Shared;
        IReadOnlyList<BoundShortcut> bound;
        // Unknown, and any value without a case, adds nothing beyond the mode row and the notes.
        switch (Controller?.Shortcuts ?? ShortcutWay.Unknown)
        {
            case ShortcutWay.Portal:
                // The desktop holds the keys and may rebind them under the menu's back — hence a button.
                bound = Controller!.Portal?.Bound ?? [];
                rows.Add(SettingsUi.Row(Strings.Settings_DictateKeys, null, SettingsUi.Value(Shown(Shortcut.DictateId))));
                rows.Add(SettingsUi.Row(Strings.Settings_TranslateKeys, null, SettingsUi.Value(Shown(Shortcut.TranslateId))));
                // The setup button starts BindAsync without awaiting it. A later ShortcutsChanged
                // rebuilds the page with the new bindings.
                rows.Add(SettingsUi.Row(null, null, SettingsUi.Button(Strings.Settings_ShortcutsSetUp_linux,
                    () => Controller!.BindAsync())));
                note.Add(Strings.Settings_ShortcutsDesktop_linux);
                break;
            // Refused or not, X11 offers the fixed choice boxes, and each change is stored and
            // then announced through Changed.
            case ShortcutWay.X11:
            case ShortcutWay.X11Refused:
                rows.Add(SettingsUi.Row(Strings.Settings_DictateKeys, null, ShortcutChoice(DictateChoices,
                    preferences.DictateKeys, chosen => Preferences.Shared.DictateKeys = chosen)));
                rows.Add(SettingsUi.Row(Strings.Settings_TranslateKeys, null, ShortcutChoice(TranslateChoices,
                    preferences.TranslateKeys, chosen => Preferences.Shared.TranslateKeys = chosen)));
                break;
            case ShortcutWay.None:
                // With no way to bind keys, the row shows the command the user can bind
                // themselves.
                rows.Add(SettingsUi.Row(null, Strings.Settings_ShortcutsNone_linux, null, SettingsUi.PathBox("obreza --dictate")));
                break;
        }
        // Looks up a bound trigger's display text by id. It is called only in the Portal case,
        // after bound is assigned.
        string Shown(string id) => bound.FirstOrDefault(l => l.Id == id)?.Trigger?.Display ?? Strings.Settings_ShortcutNotSet_linux;

        // On KDE under Wayland the portal speaks no keyboard layouts without ibus, so the note
        // names the way out — and is gone the moment the input method is found.
        if (Desktop.IsKde && Desktop.IsWayland && IBusInput.FindAddress() is null)
            note.Add(Strings.Settings_KdeIBus_linux);

        return SettingsUi.Group(Strings.Settings_SectionShortcuts, rows, note.ToArray());
    }

    /// <summary>
    /// The first entry in each list is the default, followed by fixed alternatives.
    /// </summary>
    internal static readonly string[] DictateChoices = [Shortcut.DefaultDictate, "Ctrl+Alt+Space", "Ctrl+Super+D", "F9"];
    internal static readonly string[] TranslateChoices = [Shortcut.DefaultTranslate, "Ctrl+Alt+Shift+Space", "Ctrl+Super+T", "F10"];

    // Spelled as one keyboard would show it; remembered as the string xkbcommon reads back ("Super+").
    private static ComboBox ShortcutChoice(string[] choices, string current, Action<string> changed)
    {
        // Copied so the shared static arrays are never extended.
        var all = choices.ToList();
        // Example: a stored "Ctrl+Shift+K" that parses and is not listed is appended. Text that
        // does not parse is left out, so the box then has no matching entry.
        if (Shortcut.Parse(current) is not null && !all.Contains(current)) all.Add(current);   // a retyped accelerator keeps its row
        // Each entry shows the parsed display form, or the raw text when parsing fails, and stores
        // the raw text.
        return Ui.Choice(all.Select(c => (Shortcut.Parse(c)?.Display ?? c, c)), current, chosen =>
        {
            changed(chosen);
            Changed?.Invoke();
        });
    }

    // The version row: the live figure, a check for it, and a button that appears when
    // one is ready. The kit's plain text row carries none of those three things.
    private static Control UpdateStatusRow()
    {
        SettingsButton check = SettingsUi.Button(Strings.Update_CheckNow);
        SettingsButton apply = SettingsUi.Button(Strings.Update_Now, null, SettingsButtonKind.Primary);
        SettingsRow row = SettingsUi.Row($"Voice {AppInfo.Version}", null, SettingsUi.Buttons(check, apply));
        // The status line every page's Check-now and a finished download write into, so a reader
        // learns of an answer that happened elsewhere — and gets a word, not a button's silence.
        AutomationProperties.SetLiveSetting(row.Label, AutomationLiveSetting.Polite);
        // With an updater, it drives the label and both buttons. Without one, checking is disabled
        // and the apply button is hidden.
        if (Updater.Shared is { } updater) updater.AttachSettings(row.Label, check, apply);
        else { check.IsEnabled = false; apply.IsVisible = false; }
        return row;
    }

    private static Control TranslatePage()
    {
        ComboBox target = Ui.Choice(
            Translation.Languages.Select(l => (TargetName(l), l.Code)),
            Preferences.Shared.TranslateTo, chosen => Preferences.Shared.TranslateTo = chosen);
        return SettingsUi.Page(
            SettingsUi.Group(null,
                [SettingsUi.Row(Strings.Settings_TranslateInto, Strings.Settings_TranslateIntoNote, target)],
                Strings.Settings_TranslateNote));
    }

    // The own name first; the local name follows in brackets only where it differs.
    internal static string TargetName(TargetLanguage language)
    {
        // Keeps the text before the first " (", for example "Deutsch (Schweiz)" gives "Deutsch". A
        // name without it is kept whole.
        string own = language.NativeName.Split(" (")[0];
        string? local = AppLanguage.Text("TargetLanguage_" + language.Code);
        // The comparison is case-insensitive in the current culture: own "English" with local
        // "english" gives "English", while local "Englisch" gives "English (Englisch)".
        return local is not null && !string.Equals(local, own, StringComparison.CurrentCultureIgnoreCase)
            ? $"{own} ({local})" : own;
    }

    /// <summary>
    /// Status text of the most recently built OpenAI page. Each build replaces it.
    /// </summary>
    internal static TextBlock? KeyStatus { get; private set; }

    /// <summary>
    /// Null from KeyStore.Masked means no key is stored. Otherwise the masked form is placed into
    /// the localized sentence.
    /// </summary>
    internal static string StoredText()
    {
        string? masked = KeyStore.Masked;
        return masked is null ? Strings.Settings_NoKey : string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Settings_KeyStoredMasked_linux, masked);
    }

    private static Control OpenAIPage()
    {
        SettingsTextField keyField = SettingsUi.TextField();
        keyField.Box.PasswordChar = '•';
        keyField.MinWidth = 240;   // the wide default left a short key floating to the edge
        AutomationProperties.SetName(keyField.Box, Strings.Settings_ApiKey);
        TextBlock status = SettingsUi.Note(StoredText());
        status.TextWrapping = TextWrapping.Wrap;
        KeyStatus = status;

        // Saves the field if it holds text. False means storing failed, and the failure is on screen.
        async Task<bool> SaveFieldAsync()
        {
            // The field is trimmed first. With an empty field, the result is whether a key is
            // already stored, so Test can go on with the stored key.
            string text = keyField.Text.Trim();
            if (text.Length == 0) return KeyStore.Key is not null;
            // The field is cleared only after a successful write. On failure the typed text stays
            // for another try.
            try { await KeyStore.WriteAsync(text); keyField.Text = ""; status.Text = $"{Strings.Settings_KeySaved} {StoredText()}"; return true; }
            catch (Exception error) { status.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Settings_KeySaveFailed, string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Settings_KeyStoreError_linux, error.Message)); return false; }
        }

        bool busy = false;
        // Declared before Test so Test can disable the button. It is assigned once the button
        // exists.
        SettingsButton? test = null;

        async void Test()
        {
            if (busy) return;   // one probe at a time; a second tap meant two seconds of confusion
            busy = true;
            // The outer finally re-enables the button and clears busy on every path, including the
            // early return and any failed test.
            try
            {
                // A failed save has already written its message. Only a missing key replaces the
                // status here.
                if (!await SaveFieldAsync() || KeyStore.Key is not { } key)
                {
                    if (KeyStore.Key is null) status.Text = Strings.Settings_NoKey;
                    return;
                }
                test!.IsEnabled = false;
                status.Text = Strings.Settings_KeyTesting;
                // Any exception other than OutOfMemoryException ends up as the status line,
                // showing its innermost exception's message.
                try
                {
                    // The key is tried first; the Realtime check follows only when that passes.
                    OpenAIProblem? problem = await OpenAIHttp.TestKeyAsync(OpenAI.ApiBase, key)
                        ?? await RealtimeTranscriber.CheckAsync(OpenAI.ApiBase, key);
                    status.Text = problem?.Message ?? Strings.Settings_KeyWorks;
                }
                catch (Exception error) when (error is not OutOfMemoryException) { status.Text = new OpenAIProblem(ProblemKind.Other, Message: error.GetBaseException().Message).Message; }
            }
            finally { if (test is not null) test.IsEnabled = true; busy = false; }
        }

        test = SettingsUi.Button(Strings.Settings_TestKey, Test, SettingsButtonKind.Primary);

        // The returned task is discarded. SaveFieldAsync catches store errors itself and reports
        // them in the status line.
        SettingsButton save = SettingsUi.Button(Strings.Settings_SaveKey, () => _ = SaveFieldAsync());

        // Reports the outcome in the status line only. The text field is left as it is.
        async void Remove()
        {
            try { await KeyStore.DeleteAsync(); status.Text = Strings.Settings_KeyRemoved; }
            catch (Exception error) { status.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Settings_KeyStoreError_linux, error.Message); }
        }

        SettingsButton remove = SettingsUi.Button(Strings.Settings_RemoveKey, Remove);

        // Enter saves.
        keyField.Box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { _ = SaveFieldAsync(); e.Handled = true; } };

        return SettingsUi.Page(
            SettingsUi.Group(
                Strings.Settings_SectionKey,
                [
                    SettingsUi.Row(Strings.Settings_ApiKey, Strings.Settings_ApiKeyNote_linux, null, keyField),
                    SettingsUi.Row(null, null, SettingsUi.Buttons(remove, save, test), status),
                ]),
            SettingsUi.Group(null,
                [SettingsUi.LinkRow(new SettingsLinkItem(Strings.Settings_GetKey, "https://platform.openai.com/api-keys"))],
                Strings.Settings_PayNote));
    }

    // The Privacy page: what is sent, what is kept, and the installation count with
    // this machine's identifier, so a reader can match the server's answer to any count they have.
    private static Control PrivacyPage()
    {
        Preferences preferences = Preferences.Shared;
        TextBlock needsCounting = SettingsUi.Note(Strings.Settings_InstallationIdNeedsCount, SettingsTone.Muted);
        // The note is visible exactly while installation counting is off. The switch below keeps
        // it in step.
        needsCounting.IsVisible = !preferences.CountInstallation;
        string identifier = AppInstallCount.Id;
        SettingsButton copy = SettingsUi.Button(Strings.Common_Copy);
        copy.Click += (_, _) =>
        {
            Ui.CopyText(copy, identifier);
            copy.Text = Strings.Common_Copied;
            // Each click starts its own timer, so rapid clicks may restore the label earlier than
            // 1.5 s after the last one.
            DispatcherTimer.RunOnce(() => { copy.Text = Strings.Common_Copy; }, TimeSpan.FromSeconds(1.5));
        };
        // Selectable: the whole point of showing it is that someone can compare it with the server's answer.
        SettingsPathBox identifierBox = SettingsUi.PathBox(identifier);
        AutomationProperties.SetName(identifierBox.Text, Strings.Settings_InstallationId);   // an empty focus stop names nothing
        return SettingsUi.Page(
            SettingsUi.Group(null,
                [
                    SettingsUi.Row(Strings.Privacy_SentTitle, Strings.Privacy_Sent, null),
                    SettingsUi.Row(Strings.Privacy_KeptTitle, Strings.Privacy_Kept_linux, null),
                ]),
            SettingsUi.Group(Strings.Privacy_SectionBelsaRel,
                [
                    SettingsUi.Row(Strings.Settings_CountInstallation, Strings.Settings_CountInstallationNote_linux,
                        SettingsUi.Switch(preferences.CountInstallation, on =>
                        {
                            // The preference is stored before AppInstallCount is told, so it reads
                            // the new setting.
                            Preferences.Shared.CountInstallation = on;
                            needsCounting.IsVisible = !on;
                            AppInstallCount.SwitchChanged();
                        })),
                    SettingsUi.Row(Strings.Settings_InstallationId, Strings.Settings_InstallationIdNote, copy, identifierBox),
                ],
                Strings.Privacy_BelsaRel),
            needsCounting);
    }

    // The kit's About page, with the copyright, licence and made-in lines added at its foot.
    private static Control AboutPage(SettingsContext context)
    {
        // The footer is added only when the kit's page is a Panel. Any other control is returned
        // unchanged.
        Control page = SettingsAbout.Page(context);
        if (page is Panel panel)
        {
            var footer = new StackPanel { Spacing = 2 };
            foreach (string line in new[] { AppInfo.Copyright, Strings.About_License_linux, Strings.About_MadeInSwitzerland }.Where(l => l.Length > 0))
                footer.Children.Add(SettingsUi.Note(line));
            panel.Children.Add(footer);
        }
        return page;
    }
}
