namespace pl.elmetix.MyDeskViewer;

/// <summary>
/// What the machine-authenticated calls send beside the machine id: the machine secret as the API
/// key, and the language the texts are shown in.
/// </summary>
internal static class UpdateService
{
    public static string GetCurrentApiKey() => LocalMachinePreferences.GetOrCreateMachineSecret();

    public static string GetCurrentLanguage() => LanguageSettings.CurrentCode.Split('-')[0];
}
