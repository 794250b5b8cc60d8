/*
 * Record pairing a UI language code with its name shown to the user.
 */
using System.Resources;
using Avalonia.Markup.Xaml;

namespace PersonalRechnung.Localization;

public sealed record UiSpracheOption(string Code, string Name);
