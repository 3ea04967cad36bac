/*
 * Flag set controlling what happens after settings are saved; ApplyUserInterface (3) is
 * NotifyTitleBars plus ApplyAppearance.
 */
using System;

[Flags]
public enum AppSettingsSaveOptions
{
    PersistOnly = 0,
    NotifyTitleBars = 1 << 0,
    ApplyAppearance = 1 << 1,
    ApplyUserInterface = 3
}
