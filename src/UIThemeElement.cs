/*
 * The themable parts of the menu; UIThemeManager keeps one colour per value.
 */
namespace MivaRo.WorldSpawnManager
{
    internal enum UIThemeElement
    {
        MenuBackground,
        Borders,
        SectionBorders,
        Scrollbar,
        SettingsRows,
        HeaderFooterBars,
        Text,
        Buttons,
        ActiveButtons,
        DeleteButtons,
        DefaultButtons,
    }
}
