namespace ObreZa.Views;

/// <summary>The pages of Settings, in the order the sidebar shows them.</summary>
public enum SettingsSection
{
    General,
    Translate,
    OpenAI,
    Privacy,
    About,
}
